namespace StreamMixDisplay.Network;

/// <summary>
/// 상대 버전 정보.
/// </summary>
public record PeerVersionInfo(
    VersionCompatibility Compatibility,
    int? ProtocolVersion,
    string AppVersion,
    IReadOnlyList<string> Features);
