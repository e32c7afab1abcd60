using System.Collections.Generic;

namespace StreamMixDisplay.Models
{
    /// <summary>
    /// Represents an OSC address pattern, such as "/mix/deck/1/state/musicTitle".
    /// </summary>
    public record OscAddress(string Value);

    /// <summary>
    /// Base type for OSC 1.0 message arguments supported by this client.
    /// </summary>
    public abstract record OscArgument
    {
        /// <summary>
        /// Nested types keep the set of argument kinds closed to this client's use.
        /// </summary>
        public record Int32Value(int Value) : OscArgument;

        public record FloatValue(float Value) : OscArgument;

        public record StringValue(string Value) : OscArgument;

        /// <summary>
        /// Holds the array as given; record equality compares the reference, not the bytes.
        /// </summary>
        public record BlobValue(byte[] Data) : OscArgument;
    }

    /// <summary>
    /// Represents a complete OSC message: address pattern plus ordered arguments.
    /// </summary>
    public record OscMessage(
        OscAddress Address,
        IReadOnlyList<OscArgument> Arguments);
}
