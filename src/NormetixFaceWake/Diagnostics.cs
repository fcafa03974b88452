using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;

namespace Normetix.FaceWake;

internal enum DiagnosticLevel
{
    Pass,
    Attention,
    Failure
}

internal sealed record DiagnosticItem(DiagnosticLevel Level, string Name, string Detail);

internal sealed record DiagnosticReport(IReadOnlyList<DiagnosticItem> Items)
{
    /// <summary>
    /// Only Failure counts, so items at Attention level do not fail the report.
    /// </summary>
    internal bool HasFailures => Items.Any(item => item.Level == DiagnosticLevel.Failure);
}

internal static class StartupManager
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

    internal static bool IsEnabled
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: false);
            // This is true only when the stored command matches the current executable path,
            // compared case-insensitively. A moved executable reads as disabled.
            return key?.GetValue(AppPaths.StartupValueName) is string value
                && string.Equals(value, StartupCommand, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// The path is quoted so that directories containing spaces still parse as one argument.
    /// </summary>
    private static string StartupCommand => $"\"{ExecutablePath}\" --background";

    private static string ExecutablePath
    {
        get
        {
            var location = Assembly.GetEntryAssembly()?.Location;
            // The entry assembly's Location can be empty, for example in single-file deployments,
            // so the WinForms executable path is used instead.
            return Path.GetFullPath(string.IsNullOrEmpty(location) ? Application.ExecutablePath : location);
        }
    }

    internal static void SetEnabled(bool enabled)
    {
        if (enabled)
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath)
                ?? throw new InvalidOperationException("The startup registry key could not be opened.");
            key.SetValue(AppPaths.StartupValueName, StartupCommand, RegistryValueKind.String);
        }
        else
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
            // A missing key or value is ignored, so disabling is idempotent.
            key?.DeleteValue(AppPaths.StartupValueName, throwOnMissingValue: false);
        }
    }
}

internal static class AuthenticodeCheck
{
    /// <summary>
    /// True means a signer certificate could be read from the file. Any exception, including for an
    /// unsigned or missing file, gives false.
    /// </summary>
    internal static bool IsSigned(string path)
    {
        try
        {
            using var certificate = X509Certificate.CreateFromSignedFile(path);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
