/*
 * Exercises LogExporter against the process-wide FileLog. The first test logs two marker-tagged
 * entries and checks the export's layout: a meta line, a launch line for the current session, then
 * entries, with the returned counts matching the file. The second plants a launch directory
 * holding a segment but no manifest, and expects it listed as truncated with its entries left out.
 * The collection keeps these tests from running alongside others that flush the same log.
 */
using System.Text.Json.Nodes;
using StreamMixDisplay.Tests.Helpers;
using StreamMixDisplay.Utilities;
using Xunit;

namespace StreamMixDisplay.Tests.Storage;

// Run alone: another test's error-triggered flush, running while Export's own flush is asked for,
// could leave this test's entries out of the manifest that Export reads.
[CollectionDefinition(nameof(LogExportTests), DisableParallelization = true)]
public class LogExportCollection;

[Collection(nameof(LogExportTests))]
public class LogExportTests
{
    [Fact]
    public void ExportWritesMetaLaunchAndLoggedEntries()
    {
        FileLog.Shared.Start();
        // Eight hex characters from a fresh GUID tag this run's entries and file names, so
        // leftovers from other tests or runs are not mistaken for them.
        string marker = Guid.NewGuid().ToString("N")[..8];
        Log.Network.Notice($"test_entry n=1 marker={marker}");
        Log.Osc.Notice($"test_entry n=2 marker={marker}");
        string path = Path.Combine(Path.GetTempPath(), $"smd-export-{marker}.jsonl");
        try
        {
            var result = LogExporter.Export(path, launchLimit: 1, scopeLabel: "current");

            var lines = File.ReadAllLines(path).Select(l => JsonNode.Parse(l)!.AsObject()).ToList();
            Assert.Equal("export_meta", (string?)lines[0]["type"]);
            Assert.Equal("launch", (string?)lines[1]["type"]);
            Assert.Equal(AppConfig.Network.SessionId, (string?)lines[1]["launch_id"]);
            // The shared log also holds other tests' entries, so only lines ending in this marker
            // are compared, in the order they were logged.
            var mine = lines.Skip(2).Where(l => ((string?)l["msg"])?.EndsWith("marker=" + marker) == true).ToList();
            Assert.Equal(["network notice", "osc notice"], mine.Select(l => $"{l["cat"]} {l["level"]}"));
            // EntryCount leaves out the meta and launch lines that head the file.
            Assert.Equal(lines.Count - 2, result.EntryCount);
            Assert.Equal(new FileInfo(path).Length, result.ByteCount);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void LaunchWithoutManifestIsMarkedTruncated()
    {
        FileLog.Shared.Start();
        // The launch directory sits in the LogRing folder under the test data root; its name
        // becomes the launch_id the export reports.
        string orphan = Path.Combine(TestDataHome.Root, "StreamMixDisplay", "LogRing", "ORPHAN-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(orphan);
        // Only a segment file is written, with no manifest, so the exporter has nothing that says
        // how many entries it holds.
        File.WriteAllText(Path.Combine(orphan, "seg-000001.ndjson"), "{\"msg\":\"orphan\"}\n");
        string path = Path.Combine(Path.GetTempPath(), $"smd-export-{Path.GetFileName(orphan)}.jsonl");
        try
        {
            LogExporter.Export(path, launchLimit: null, scopeLabel: "all");

            var lines = File.ReadAllLines(path).Select(l => JsonNode.Parse(l)!.AsObject()).ToList();
            var launch = lines.Single(l => (string?)l["launch_id"] == Path.GetFileName(orphan));
            // A missing manifest yields truncated true and a null entry_count rather than a count
            // taken from the segment.
            Assert.Equal((true, null), ((bool)launch["truncated"]!, (int?)launch["entry_count"]));
            Assert.DoesNotContain(lines, l => (string?)l["msg"] == "orphan");
        }
        finally
        {
            File.Delete(path);
            // The planted launch directory is removed so it does not show up in later exports.
            Directory.Delete(orphan, recursive: true);
        }
    }
}
