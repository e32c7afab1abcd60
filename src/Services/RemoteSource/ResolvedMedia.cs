using System;

namespace StreamMixDisplay.Services.RemoteSource;

/// <summary>
/// Invidious API のベース URL と、この URL に求める経路方針の組。
/// </summary>
/// <param name="Host">API のベース URL（例: <c>https://invidious.example/</c>）。</param>
/// <param name="Proxy">経路の方針。<see cref="ProxyPolicy.Auto"/> が既定。</param>
internal sealed record InvidiousInstance(
    string Host,
    ProxyPolicy Proxy = ProxyPolicy.Auto);

/// <summary>
/// 動画検索の結果の1件。
/// </summary>
internal sealed record VideoSearchItem(
    string VideoId,
    string Title,
    string Author,
    int? LengthSeconds,
    Uri? ThumbnailUrl);

/// <summary>
/// 解決済みの再生元。派生型はこの型の内部にのみ定義される。
/// </summary>
internal abstract record ResolvedMedia
{
    /// <summary>
    /// The private constructor means only records nested inside ResolvedMedia can derive from it,
    /// so the set of cases is closed: code matching on ResolvedMedia sees only Remote today. Adding
    /// another case means nesting a new record here and updating every match that handles Remote.
    /// </summary>
    private ResolvedMedia()
    {
    }

    /// <summary>直接取得する URL。</summary>
    public sealed record Remote(Uri Url) : ResolvedMedia;
}

/// <summary>
/// フォーマットを見分けるための情報。
/// </summary>
/// <param name="Itag">フォーマットの識別子（itag）。</param>
/// <param name="ContentLength">
/// 取得側で確認できたサイズ。未知の場合は <c>null</c>。
/// </param>
/// <param name="LastModified">
/// 取得側で確認できた更新時刻。未知の場合は <c>null</c>。
/// </param>
internal sealed record MediaIdentity(
    int Itag,
    long? ContentLength,
    string? LastModified);

/// <summary>
/// 解決済みの再生トラック。
/// </summary>
internal sealed record ResolvedTrack(
    ResolvedMedia Media,
    string? MimeType,
    string? Codec,
    int? Bitrate,
    MediaIdentity Identity);
