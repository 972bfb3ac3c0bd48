using System.Diagnostics;

namespace Daltedor.Revit.Services;

public static class Platform
{
    /// <summary>
    /// Opens the URL in the user's default browser.
    /// </summary>
    public static void OpenUrl(string url)
    {
        Log.Info($"Opening {url}");
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
    }
}
