using System;
using System.IO;
using Microsoft.UI.Xaml.Controls;
using StreamMixDisplay.Utilities;

namespace StreamMixDisplay.Views;

public sealed partial class TermsOfServiceDialog : ContentDialog
{
    /// <summary>
    /// The version number of the current terms of service.
    /// Incrementing this will require users to accept the terms again.
    /// </summary>
    public const int CurrentTermsVersion = 2;

    private static string StorageDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "StreamMixDisplay");
    private static string FilePath => Path.Combine(StorageDir, "acceptedTermsVersion.txt");

    public TermsOfServiceDialog()
    {
        InitializeComponent();
        Closing += OnDialogClosing;
    }

    /// <summary>
    /// Prevents the dialog from closing unless the user explicitly accepts.
    /// Back button, Escape key, and any other dismissal path are blocked.
    /// </summary>
    private void OnDialogClosing(ContentDialog sender, ContentDialogClosingEventArgs args)
    {
        // Only the primary (accept) button may close the dialog; every other result is cancelled
        // here.
        if (args.Result != ContentDialogResult.Primary)
            args.Cancel = true;
    }

    /// <summary>
    /// Returns true when the user has not yet accepted the current terms version.
    /// </summary>
    public static bool NeedsAcceptance()
    {
        try
        {
            if (!File.Exists(FilePath))
                return true;
            var text = File.ReadAllText(FilePath).Trim();
            // A missing, unparsable or older number means the terms must be accepted again; a
            // saved value above CurrentTermsVersion also counts as accepted.
            return !int.TryParse(text, out var saved) || saved < CurrentTermsVersion;
        }
        catch
        {
            // Any read failure asks again rather than letting the dialog be skipped.
            return true;
        }
    }

    /// <summary>Persists acceptance of the current terms version.</summary>
    public static void MarkAccepted()
    {
        try
        {
            // Creates the folder on first run so the write cannot fail on a missing directory.
            Directory.CreateDirectory(StorageDir);
            File.WriteAllText(FilePath, CurrentTermsVersion.ToString());
        }
        catch (Exception ex)
        {
            // A failed write is only logged, so NeedsAcceptance keeps returning true and the
            // dialog reappears on the next check.
            Log.App.Error($"config_save_fail reason=terms {LogErrorFields.Fields(ex)}");
        }
    }
}
