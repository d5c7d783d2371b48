using System.Runtime.InteropServices;
using Microsoft.Web.WebView2.Core;

namespace Bramero.Agent.Gui;

/// <summary>Native pieces that ship with the app and must be reachable at run time.</summary>
internal static class NativeBundle
{
    private static bool _webViewReady;

    /// <summary>
    /// Makes the WebView2 loader that ships with the app (runtimes/win-{x86,x64,arm64}/native) usable from the viewer's
    /// data folder: copies the one for this process's architecture into <paramref name="dataDir"/> and points WebView2
    /// at it. Once a process: WebView2 takes the loader's folder only before it loads the loader.
    /// </summary>
    public static void PrepareWebView(string dataDir)
    {
        // PrepareWebView runs only once per process. WebView2 takes the loader folder only before
        // the loader is loaded, so a second call would change nothing.
        if (_webViewReady) return;
        var shipped = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "runtimes",
            "win-" + RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant(), "native", "WebView2Loader.dll");
        // If no loader ships for this architecture, WebView2 is left to find its loader the
        // default way.
        if (!File.Exists(shipped)) return;
        var copy = Path.Combine(dataDir, "WebView2Loader.dll");
        // The size comparison is a cheap staleness check, and it avoids rewriting the copy on
        // every start.
        if (!File.Exists(copy) || new FileInfo(copy).Length != new FileInfo(shipped).Length)
            File.Copy(shipped, copy, overwrite: true);
        CoreWebView2Environment.SetLoaderDllFolderPath(dataDir);
        _webViewReady = true;
    }
}
