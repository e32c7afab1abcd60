namespace StreamMixDisplay.Services.RemoteSource;

/// <summary>ProxyPolicy の保存表現と説明文。</summary>
internal static class ProxyPolicyExtensions
{
    /// <summary>設定ファイルへ保存する値。</summary>
    public static string ToWire(this ProxyPolicy policy)
        => policy switch
        {
            ProxyPolicy.DirectOnly => "direct",
            ProxyPolicy.ProxyOnly => "proxy",
            _ => "auto",
        };

    /// <summary>保存値を読み取る。不明値は既定の自動へ戻す。</summary>
    public static ProxyPolicy ParseWire(string text)
        => text switch
        {
            "direct" => ProxyPolicy.DirectOnly,
            "proxy" => ProxyPolicy.ProxyOnly,
            _ => ProxyPolicy.Auto,
        };

    /// <summary>設定画面のコンボボックスに出す短い名称。</summary>
    public static string DisplayName(this ProxyPolicy policy)
        => policy switch
        {
            ProxyPolicy.DirectOnly => "直リンクのみ",
            ProxyPolicy.ProxyOnly => "プロキシ経由のみ",
            _ => "自動（直リンク優先）",
        };

    /// <summary>それぞれの挙動を日本語で説明する。</summary>
    public static string Detail(this ProxyPolicy policy)
        => policy switch
        {
            ProxyPolicy.DirectOnly =>
                "常に YouTube 直リンクで再生します。プロキシへは切り替えないため、直リンクが弾かれるインスタンスでは再生に失敗します。",
            ProxyPolicy.ProxyOnly =>
                "常に Invidious プロキシ経由で再生します。直リンクが IP 制限などで弾かれるインスタンス向け。帯域はインスタンス依存になります。",
            _ =>
                "まず YouTube 直リンクで再生し、失敗したら Invidious プロキシ経由に切り替えます。通常はこれで問題ありません。",
        };

    /// <summary>この方針がプロキシ経由を優先するか。</summary>
    public static bool PrefersProxy(this ProxyPolicy policy) => policy == ProxyPolicy.ProxyOnly;
}
