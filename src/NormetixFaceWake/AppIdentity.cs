using System.Diagnostics;

namespace Normetix.FaceWake;

internal static class AppBrand
{
    internal const string WebsiteUrl = "https://vendor.example";
    internal const string LogoFileName = "Normetix-FaceWake.png";
    internal const string IconFileName = "Normetix-FaceWake.ico";

    internal static string LogoPath => Path.Combine(AppPaths.AssetsDirectory, LogoFileName);
    internal static string IconPath => Path.Combine(AppPaths.AssetsDirectory, IconFileName);

    /// <summary>
    /// Both loaders return a new object that the caller owns and must dispose.
    /// </summary>
    internal static Icon LoadIcon()
    {
        if (!File.Exists(IconPath))
        {
            // The shared system icon is cloned so that disposing the returned icon leaves the
            // system-wide instance intact.
            return (Icon)SystemIcons.Application.Clone();
        }

        using var icon = new Icon(IconPath);
        return (Icon)icon.Clone();
    }

    internal static Image? LoadLogo()
    {
        if (!File.Exists(LogoPath))
        {
            return null;
        }

        using var stream = File.OpenRead(LogoPath);
        using var image = Image.FromStream(stream);
        // Image.FromStream needs its stream open for the image's lifetime, so the pixels are
        // copied into a Bitmap before the stream closes.
        return new Bitmap(image);
    }

    internal static void OpenWebsite()
    {
        Process.Start(new ProcessStartInfo(WebsiteUrl) { UseShellExecute = true });
    }
}
