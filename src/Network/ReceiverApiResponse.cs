/*
 * Holds one response's integer status together with its body as raw bytes.
 */
using System.Net.Http;
using System.Net.Http.Headers;

namespace StreamMixDisplay.Network;

internal sealed record ReceiverApiResponse(int Status, byte[] Body);
