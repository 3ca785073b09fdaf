using System.Diagnostics;

namespace DorvoNix.LocalEngine;

/// <summary>
/// The helper's local address, and what the tray and protocol links open in the browser.
/// </summary>
internal static class BrowserActions
{
    private const int DefaultPort = 47651;
    private const string DefaultAppUrl = "https://dorvonix.com/";

    public static string HealthUrl => $"http://127.0.0.1:{GetPort()}/health";

    public static int GetPort()
    {
        // A missing, non-numeric or out-of-range value falls back to the default port.
        return int.TryParse(Environment.GetEnvironmentVariable("QC_OFFICE_HELPER_PORT"), out var port) && port is > 0 and <= 65535
            ? port
            : DefaultPort;
    }

    public static void OpenApp()
    {
        var appUrl = Environment.GetEnvironmentVariable("QC_APP_URL");
        OpenUrl(string.IsNullOrWhiteSpace(appUrl) ? DefaultAppUrl : appUrl!);
    }

    public static void OpenStatus() => OpenUrl(HealthUrl);

    /// <summary>
    /// Handles the first <c>dorvonix:</c> link among the arguments and returns true; returns false
    /// when there is none.
    /// </summary>
    public static bool HandleProtocolArgs(string[] args)
    {
        var link = args.FirstOrDefault(arg => arg.StartsWith("dorvonix:", StringComparison.OrdinalIgnoreCase));
        if (link is null)
        {
            return false;
        }

        if (link.TrimEnd('/').Equals("dorvonix://status", StringComparison.OrdinalIgnoreCase))
        {
            OpenStatus();
        }
        else
        {
            OpenApp();
        }

        return true;
    }

    private static void OpenUrl(string url)
    {
        var startInfo = new ProcessStartInfo(url) { UseShellExecute = true };
        if (Environment.OSVersion.Platform == PlatformID.Unix)
        {
            // Mono on Unix cannot shell-open a URL, so there the desktop's opener takes it.
            startInfo = new ProcessStartInfo("xdg-open") { UseShellExecute = false };
            startInfo.ArgumentList.Add(url);
        }

        Process.Start(startInfo)?.Dispose();
    }
}
