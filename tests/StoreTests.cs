/*
 * Checks the stores against real storage: the per-user Run registry key for startup, a profile
 * file in the temp directory, and a temporary models directory validated against the manifest.
 * Each case restores or deletes what it created in a finally block.
 */
using Microsoft.Win32;

namespace Normetix.FaceWake.Tests;

public sealed class StoreTests
{
    [Fact]
    public void StartupRegistrationRoundTripsThroughRegistry()
    {
        // The user's own setting is kept so the finally block can restore it whatever the
        // assertions do.
        var wasEnabled = StartupManager.IsEnabled;
        try
        {
            StartupManager.SetEnabled(true);
            Assert.True(StartupManager.IsEnabled);
            using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            {
                // The Run value must end with the quoted executable path followed by the
                // background switch.
                Assert.EndsWith("\" --background", (string)key!.GetValue(AppPaths.StartupValueName)!);
            }
            StartupManager.SetEnabled(false);
            Assert.False(StartupManager.IsEnabled);
        }
        finally
        {
            StartupManager.SetEnabled(wasEnabled);
        }
    }

    [Fact]
    public void MissingProfileIsNullAndDamagedProfileIsRefused()
    {
        var path = Path.Combine(Path.GetTempPath(), "Normetix.FaceWake.damaged-" + Guid.NewGuid().ToString("N") + ".dat");
        // The file does not exist yet, so loading returns null instead of throwing.
        Assert.Null(ProfileStore.LoadFromPath(new string('a', 64), path));
        // The JSON envelope has the expected fields, but its short payload cannot hold a valid
        // profile.
        File.WriteAllText(path, "{\"version\":1,\"modelSha256\":\"" + new string('a', 64) + "\",\"payload\":\"AAAA\"}");
        try
        {
            Assert.Throws<InvalidDataException>(() => ProfileStore.LoadFromPath(new string('a', 64), path));
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public async Task ManifestOfAnotherVersionWithoutCascadeOrWithMissingFileIsNotReady()
    {
        var directory = Path.Combine(Path.GetTempPath(), "Normetix.FaceWake.models-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        var manifest = Path.Combine(directory, Path.GetFileName(AppPaths.ManifestPath));
        var pinned = File.ReadAllText(AppPaths.ManifestPath);
        try
        {
            // Three manifests: version raised to 2; the cascade renamed to other.xml, which is
            // present; and the unchanged manifest, whose cascade file is missing because only
            // other.xml is copied.
            foreach (var text in new[] { pinned.Replace("\"version\": 1", "\"version\": 2"), pinned.Replace(AppPaths.CascadeFileName, "other.xml"), pinned })
            {
                File.WriteAllText(manifest, text);
                File.Copy(AppPaths.CascadePath, Path.Combine(directory, "other.xml"), overwrite: true);
                Assert.False((await ModelIntegrity.ValidateDirectoryAsync(directory)).IsReady);
            }
        }
        finally
        {
            Directory.Delete(directory, recursive: true);
        }
    }
}
