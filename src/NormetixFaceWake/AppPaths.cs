namespace Normetix.FaceWake;

internal static class AppPaths
{
    internal const string ProductName = "Normetix Face Wake";
    /// <summary>
    /// This is the value name under the per-user Run key, so renaming it would orphan existing
    /// startup entries.
    /// </summary>
    internal const string StartupValueName = "Normetix Face Wake";
    internal const string CascadeFileName = "haarcascade_frontalface_alt.xml";

    /// <summary>
    /// Install files are only read. Settings and the profile live per user under local application
    /// data.
    /// </summary>
    internal static string InstallDirectory => AppContext.BaseDirectory;
    internal static string AssetsDirectory => Path.Combine(InstallDirectory, "assets");
    internal static string ModelsDirectory => Path.Combine(InstallDirectory, "models");
    internal static string ManifestPath => Path.Combine(ModelsDirectory, "model-manifest.json");
    internal static string CascadePath => Path.Combine(ModelsDirectory, CascadeFileName);

    internal static string DataDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "PRINOVIO",
        ProductName);

    internal static string SettingsPath => Path.Combine(DataDirectory, "settings.json");
    internal static string ProfilePath => Path.Combine(DataDirectory, "face-profile.dat");

    /// <summary>
    /// This does nothing when the directory already exists, and it creates any missing parent
    /// directories.
    /// </summary>
    internal static void EnsureDataDirectory() => Directory.CreateDirectory(DataDirectory);
}
