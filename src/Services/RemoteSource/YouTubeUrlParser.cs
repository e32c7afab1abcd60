namespace StreamMixDisplay.Services.RemoteSource;

/// <summary>Finds the video id in pasted YouTube link text.</summary>
internal static class YouTubeUrlParser
{
    /// <summary>A YouTube video id: 11 characters of A-Z, a-z, 0-9, '-' and '_'.</summary>
    public static bool IsValidVideoId(string? id)
        => id is { Length: 11 } && id.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

    /// <summary>The id of a youtube.com/watch?v=, youtu.be/, /shorts/, /embed/ or /live/ link, with or
    /// without a scheme; null for keywords or any other text.</summary>
    public static string? VideoIdFromUrlText(string text)
    {
        var s = text.Trim();
        if (s.Length == 0 || s.Any(char.IsWhiteSpace)) return null;
        if (!s.Contains("://", StringComparison.Ordinal)) s = "https://" + s;
        if (!Uri.TryCreate(s, UriKind.Absolute, out var uri) || uri.Scheme is not ("https" or "http")) return null;

        var host = uri.Host.ToLowerInvariant();
        var segments = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        string? id = null;
        if (host is "youtu.be" or "www.youtu.be")
        {
            id = segments.FirstOrDefault();
        }
        else if (host == "youtube.com" || host.EndsWith(".youtube.com", StringComparison.Ordinal))
        {
            if (segments is ["watch"]) id = QueryValue(uri.Query, "v");
            else if (segments.Length >= 2 && segments[0] is "shorts" or "embed" or "live") id = segments[1];
        }
        return IsValidVideoId(id) ? id : null;
    }

    private static string? QueryValue(string query, string name)
    {
        foreach (var pair in query.TrimStart('?').Split('&'))
        {
            var eq = pair.IndexOf('=');
            if (eq > 0 && pair[..eq] == name) return Uri.UnescapeDataString(pair[(eq + 1)..]);
        }
        return null;
    }
}
