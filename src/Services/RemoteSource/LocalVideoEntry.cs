namespace StreamMixDisplay.Services.RemoteSource;

internal sealed record LocalVideoEntry(string Id, string FilePath, ContentVersion Content)
{
    /// <summary>
    /// For example, "C:\v\clip.mp4" gives "clip".
    /// </summary>
    public string Title => Path.GetFileNameWithoutExtension(FilePath);
}
