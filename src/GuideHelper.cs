using System;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Windows;

namespace ConnectIVRTester;

/// <summary>
/// Single place that opens the user guide, so every Help button shows the same page the
/// same way. The online page is tried first; when it can't be opened, the copy shipped
/// beside the program is used instead.
/// </summary>
public static class GuideHelper
{
    public const string OnlineUrl = "https://www.product.example/guide.html";

    public static string LocalPath => Path.Combine(AppContext.BaseDirectory, "Guide.html");

    public static void Open(string anchor = "")
    {
        bool online;
        // Network availability only means some adapter is up, not that the site is reachable.
        try { online = NetworkInterface.GetIsNetworkAvailable(); }
        catch { online = false; }

        // The anchor is only appended online; the local copy always opens at the top.
        if (online && TryOpen(OnlineUrl + anchor)) return;

        // Both attempts fail quietly, so the message below covers every failure.
        if (File.Exists(LocalPath) && TryOpen(LocalPath)) return;

        MessageBox.Show(
            "Couldn't open the user guide. You can read it at https://www.product.example/guide.html",
            "User guide", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    // The default browser is chosen per link type; some PCs register https:// but not a
    // local .html file, so the two need separate attempts.
    private static bool TryOpen(string target)
    {
        try
        {
            // UseShellExecute is required on .NET for the shell to pick a browser for a URL or
            // file.
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
            return true;
        }
        catch
        {
            return false;
        }
    }
}
