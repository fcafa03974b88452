/*
 * Runs the built program as a separate process under mono and checks its command-line modes by
 * exit code and by the files it writes. The self-test case reads the fixed result file in the temp
 * directory twice: once after a normal run, then after a run from a copied install whose cascade
 * differs by one space, which must exit with 2 and write FAIL first. The diagnostics case parses
 * the JSON report and expects it ready with the face feed and not ready without a feed.
 */
using System.Text.Json;

namespace Normetix.FaceWake.Tests;

public sealed class ProgramTests
{
    /// <summary>
    /// The path is fixed, so each self-test run overwrites it and only the latest run's lines are
    /// read.
    /// </summary>
    private static readonly string ResultPath = Path.Combine(Path.GetTempPath(), "Normetix.FaceWake.internal-self-test.txt");

    [Fact]
    public void InstallerSelfTestPassesAndFailsOnAlteredCascade()
    {
        Assert.Equal(0, TestSupport.RunProgram(TestSupport.ExePath, "--internal-codec-test", feed: null).ExitCode);
        Assert.Equal(["PASS", "Cascade=PASS", "LBPH=PASS", "DPAPI-CurrentUser=PASS", "Runtime-regressions=PASS"],
            File.ReadAllLines(ResultPath));

        // A fresh Guid keeps each copied install apart from earlier runs and from the real output
        // folder.
        var copy = Path.Combine(Path.GetTempPath(), "Normetix.FaceWake.Altered." + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(copy, "models"));
        foreach (var file in Directory.EnumerateFiles(TestSupport.Output).Where(file => file.EndsWith(".exe") || file.EndsWith(".dll") || file.EndsWith(".so")))
        {
            File.Copy(file, Path.Combine(copy, Path.GetFileName(file)));
        }
        File.Copy(AppPaths.ManifestPath, Path.Combine(copy, "models", Path.GetFileName(AppPaths.ManifestPath)));
        // One inserted space keeps the XML well-formed but changes the file's content, so it no
        // longer matches the copied manifest.
        File.WriteAllText(Path.Combine(copy, "models", AppPaths.CascadeFileName), File.ReadAllText(AppPaths.CascadePath).Replace("<stages>", "<stages> "));
        try
        {
            Assert.Equal(2, TestSupport.RunProgram(Path.Combine(copy, "NormetixFaceWake.exe"), "--internal-codec-test", feed: null).ExitCode);
            Assert.Equal("FAIL", File.ReadAllLines(ResultPath)[0]);
        }
        finally
        {
            Directory.Delete(copy, recursive: true);
        }
    }

    [Fact]
    public void DiagnosticsWritesReportAndExitCodes()
    {
        var report = Path.Combine(TestSupport.DataHome, "report.json");
        Directory.CreateDirectory(TestSupport.DataHome);
        // With the face feed the report must hold six items, none at the Failure level.
        Assert.Equal(0, TestSupport.RunProgram(TestSupport.ExePath, $"--diagnostics \"{report}\"", "face.avi").ExitCode);
        using (var json = JsonDocument.Parse(File.ReadAllText(report)))
        {
            Assert.Equal("Normetix Face Wake", json.RootElement.GetProperty("Application").GetString());
            Assert.True(json.RootElement.GetProperty("Ready").GetBoolean());
            var items = json.RootElement.GetProperty("Items").EnumerateArray().ToList();
            Assert.Equal(6, items.Count);
            Assert.All(items, item => Assert.NotEqual("Failure", item.GetProperty("Level").GetString()));
        }

        // The same report path is rewritten; without a feed the run exits with 2 and reports Ready
        // as false.
        Assert.Equal(2, TestSupport.RunProgram(TestSupport.ExePath, $"--diagnostics \"{report}\"", feed: null).ExitCode);
        using (var json = JsonDocument.Parse(File.ReadAllText(report)))
        {
            Assert.False(json.RootElement.GetProperty("Ready").GetBoolean());
        }
        // Without a report path, diagnostics also exits with 2.
        Assert.Equal(2, TestSupport.RunProgram(TestSupport.ExePath, "--diagnostics", feed: null).ExitCode);
    }
}
