namespace StreamMixDisplay.Services.Bpm;

/// <summary>A decoded picture: BGRA rows top to bottom, stride Width×4 bytes.</summary>
internal sealed record BgraImage(int Width, int Height, byte[] Pixels);
