using System.Text.Json.Serialization;

namespace StreamMixDisplay.Network;

/// <summary>
/// 협상 확인 메시지 (HandshakeAck) 수신 결과.
/// </summary>
public record HandshakeAckInfo(string? Device, string? InterfaceName, string? InterfaceType);
