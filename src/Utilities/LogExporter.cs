/*
 * Builds one JSONL bug-report file from the launch directories kept by the shared FileLog. Export
 * flushes pending log entries, asks FileLog for the recent launch directories, and hands them to
 * WriteExport. WriteExport writes one export_meta line, then for each launch a launch header line
 * followed by the raw bytes of every segment listed in that launch's manifest. WriteLine
 * serializes each header and returns its size, so the byte total counts headers as well as
 * segments. Segment bytes are copied as they are, with no separator added between them.
 */
using System.Buffers;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using StreamMixDisplay.Services;

namespace StreamMixDisplay.Utilities;

/// <summary>
/// Saves the recent session logs as one JSONL file for a bug report.
/// Reads the shared <see cref="FileLog"/>'s own directory -- no second logger.
/// </summary>
public static class LogExporter
{
    /// <summary>
    /// EntryCount sums the manifest entry counts of segments that were copied. ByteCount covers
    /// both the header lines and the segment lengths.
    /// </summary>
    public readonly record struct ExportResult(int EntryCount, long ByteCount);

    private sealed class ExportMetaLine
    {
        [JsonPropertyName("type")] public string Type => "export_meta";
        [JsonPropertyName("app")] public string App { get; set; } = "";
        [JsonPropertyName("version")] public string Version { get; set; } = "";
        [JsonPropertyName("os")] public string Os { get; set; } = "";
        [JsonPropertyName("device")] public string Device { get; set; } = "";
        [JsonPropertyName("exported_at")] public string ExportedAt { get; set; } = "";
        [JsonPropertyName("scope")] public string Scope { get; set; } = "";
        [JsonPropertyName("vocab_version")] public int VocabVersion { get; set; }
    }

    private sealed class LaunchLine
    {
        [JsonPropertyName("type")] public string Type => "launch";
        [JsonPropertyName("launch_id")] public string LaunchId { get; set; } = "";
        [JsonPropertyName("started_at")] public string? StartedAt { get; set; }
        [JsonPropertyName("clean")] public bool? Clean { get; set; }
        [JsonPropertyName("truncated")] public bool Truncated { get; set; }
        [JsonPropertyName("entry_count")] public int? EntryCount { get; set; }
        /// <summary>Whether the entry stream carries the vocabulary-v4 terminal events
        /// (<c>*.session_end</c>); omitted when unknown.</summary>
        [JsonPropertyName("terminal_tracked"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public bool? TerminalTracked { get; set; }
    }

    /// <summary>
    /// The name uses local time and has no extension, so the caller must add one.
    /// </summary>
    public static string SuggestedFileName() =>
        $"StreamMixDisplay-Log-{DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)}";

    /// <summary>Exports up to <paramref name="launchLimit"/> recent launches (null = all on record) to <paramref name="destinationPath"/>.</summary>
    public static ExportResult Export(string destinationPath, int? launchLimit, string scopeLabel)
    {
        Log.App.Notice($"export_start scope={scopeLabel}");
        try
        {
            // Flushing first writes the current launch's buffered entries to its segment files
            // before those files are read.
            FileLog.Shared.FlushNow();
            IReadOnlyList<string> launchDirs = FileLog.Shared.CollectLaunchDirectories(launchLimit);
            ExportResult result = WriteExport(destinationPath, launchDirs, scopeLabel);
            Log.App.Notice($"export_complete scope={scopeLabel} entries={result.EntryCount} size_b={result.ByteCount}");
            return result;
        }
        catch (Exception e)
        {
            Log.App.Error($"export_fail scope={scopeLabel} {LogErrorFields.Fields(e)}");
            // The failure is rethrown after logging. Any destination file already created keeps
            // whatever was written up to that point.
            throw;
        }
    }

    private static ExportResult WriteExport(string destinationPath, IReadOnlyList<string> launchDirs, string scopeLabel)
    {
        // FileMode.Create truncates any file already at the path. FileShare.Read lets other
        // readers open the file while it is being written.
        using var output = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.Read);
        var totalEntries = 0;
        long totalBytes = 0;
        totalBytes += WriteLine(output, new ExportMetaLine
        {
            App = "StreamMix Display",
            Version = AppConfig.Versioning.AppVersion,
            Os = Environment.OSVersion.VersionString,
            Device = Log.Hash(Environment.MachineName),
            ExportedAt = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture),
            Scope = scopeLabel,
            VocabVersion = AppConfig.Logging.VocabVersion,
        });
        foreach (string launchDir in launchDirs)
        {
            FileLog.Manifest? manifest = FileLog.ReadManifest(launchDir);
            // A launch with no manifest still gets a header, using its directory name as the id,
            // marked truncated, with null fields. Its segments are skipped because their list is
            // unknown.
            if (manifest is null)
            {
                totalBytes += WriteLine(output, new LaunchLine
                {
                    LaunchId = Path.GetFileName(launchDir),
                    StartedAt = null, Clean = null, Truncated = true, EntryCount = null,
                });
                continue;
            }
            totalBytes += WriteLine(output, new LaunchLine
            {
                LaunchId = manifest.LaunchId, StartedAt = manifest.StartedAt, Clean = manifest.Clean,
                Truncated = manifest.Truncated, EntryCount = manifest.EntryCount,
                TerminalTracked = false,
            });
            foreach (FileLog.Segment segment in manifest.Segments)
            {
                string segmentPath = Path.Combine(launchDir, segment.File);
                try
                {
                    // ReadWrite sharing lets a segment be opened even while FileLog may still hold
                    // it open for writing.
                    using var segmentStream = new FileStream(segmentPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    segmentStream.CopyTo(output);
                    totalBytes += segmentStream.Length;
                    // The entry count comes from the manifest, not from counting lines in the
                    // copied bytes.
                    totalEntries += segment.Entries;
                }
                catch (Exception)
                {
                    // this segment's bytes are intentionally absent; keep the rest
                }
            }
        }
        // flushToDisk pushes the data to storage before the totals are returned.
        output.Flush(flushToDisk: true);
        return new ExportResult(totalEntries, totalBytes);
    }

    private static long WriteLine<T>(Stream output, T value)
    {
        // Default options apply, so the JsonPropertyName names are used, and the getter-only Type
        // is serialized too.
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(value);
        output.Write(bytes, 0, bytes.Length);
        output.WriteByte((byte)'\n');
        // The extra byte is the newline, so a 40-byte JSON object counts as 41.
        return bytes.Length + 1;
    }
}
