using System.Text.Json;
using System.Text.Json.Serialization;

namespace Normetix.FaceWake;

internal sealed record AppSettings
{
    /// <summary>
    /// The version defaults to the current one so that a freshly built instance passes the check in
    /// Load.
    /// </summary>
    public int Version { get; init; } = AppSettingsStore.CurrentVersion;
    public int CameraIndex { get; init; }
}

internal static class AppSettingsStore
{
    internal const int CurrentVersion = 1;
    internal const int MaximumCameraIndex = 15;

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// This never throws. A missing file, unreadable JSON, a different version or a camera index
    /// outside 0..15 all yield defaults.
    /// </summary>
    internal static AppSettings Load()
    {
        try
        {
            if (!File.Exists(AppPaths.SettingsPath))
            {
                return new();
            }

            var settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(AppPaths.SettingsPath), JsonOptions);
            return settings is null || settings.Version != CurrentVersion || settings.CameraIndex is < 0 or > MaximumCameraIndex
                ? new()
                : settings;
        }
        catch
        {
            return new();
        }
    }

    internal static async Task SaveAsync(AppSettings settings, CancellationToken cancellationToken = default)
    {
        AppPaths.EnsureDataDirectory();
        var json = JsonSerializer.SerializeToUtf8Bytes(settings, JsonOptions);
        // Writing to a temporary file and then moving it means a reader never sees a half-written
        // settings file.
        var temporaryPath = AppPaths.SettingsPath + ".tmp";
        try
        {
            await File.WriteAllBytesAsync(temporaryPath, json, cancellationToken).ConfigureAwait(false);
            File.Move(temporaryPath, AppPaths.SettingsPath, overwrite: true);
        }
        finally
        {
            // The serialized bytes are wiped once written, and a temporary file left by a failed
            // write or move is removed on a best-effort basis.
            Array.Clear(json);
            try
            {
                if (File.Exists(temporaryPath))
                {
                    File.Delete(temporaryPath);
                }
            }
            catch
            {
            }
        }
    }
}
