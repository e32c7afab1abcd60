namespace StreamMixDisplay.Services.RemoteSource;

internal static class IpadSearchSettings
{
    private static string _source = "youtube";
    private static string _folder = "";

    public static bool IsLocalEnabled => Volatile.Read(ref _source) == "localFiles";

    public static string? Folder
    {
        get
        {
            var folder = Volatile.Read(ref _folder);
            return string.IsNullOrEmpty(folder) ? null : folder;
        }
    }

    public static void Apply(string source, string? folder)
    {
        // Any source other than "localFiles" is stored as "youtube". A null folder is stored as
        // empty and read back as null.
        Volatile.Write(ref _source, source == "localFiles" ? "localFiles" : "youtube");
        Volatile.Write(ref _folder, folder ?? "");
    }
}
