// STAND-IN of Microsoft Edge WebView2 (a browser engine these machines lack), for running RenleRen off Windows
// and in tests: the members that ViewerForm and NativeBundle use, and no engine. A WebView2 shows, as its page,
// the address it was last sent to. What a page would raise (a new window, a permission request, full screen) has
// one public method each, so that a test can raise it.
using System.Drawing;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2PermissionKind { UnknownPermission, ClipboardRead }

    public enum CoreWebView2PermissionState { Default, Allow, Deny }

    public sealed class WebView2RuntimeNotFoundException : Exception
    {
        public WebView2RuntimeNotFoundException(string message) : base(message) { }
    }

    public sealed class CoreWebView2Environment
    {
        private CoreWebView2Environment(string userDataFolder) => UserDataFolder = userDataFolder;

        /// <summary>The folder the loader was pointed at, if any.</summary>
        public static string? LoaderDllFolderPath { get; private set; }

        public string UserDataFolder { get; }

        public static void SetLoaderDllFolderPath(string folderPath) => LoaderDllFolderPath = folderPath;

        /// <summary>Makes the user-data folder (default: beside the program).</summary>
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null)
        {
            var folder = userDataFolder ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WebView2Data");
            Directory.CreateDirectory(folder);
            return Task.FromResult(new CoreWebView2Environment(folder));
        }
    }

    public sealed class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
    }

    public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) => Uri = uri;
        public string Uri { get; }
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri) => Uri = uri;
        public string Uri { get; }
        public bool Handled { get; set; }
    }

    public sealed class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        internal CoreWebView2PermissionRequestedEventArgs(string uri, CoreWebView2PermissionKind kind)
        {
            Uri = uri;
            PermissionKind = kind;
        }

        public string Uri { get; }
        public CoreWebView2PermissionKind PermissionKind { get; }
        public CoreWebView2PermissionState State { get; set; }
    }

    public sealed class CoreWebView2
    {
        private readonly Action _changed;

        internal CoreWebView2(Action changed) => _changed = changed;

        public CoreWebView2Settings Settings { get; } = new();

        /// <summary>The address of the page shown: the last navigation that was not cancelled.</summary>
        public string Source { get; private set; } = "about:blank";

        public bool ContainsFullScreenElement { get; private set; }

        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs>? PermissionRequested;
        public event EventHandler<object>? ContainsFullScreenElementChanged;

        public void Navigate(string uri)
        {
            var e = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, e);
            if (e.Cancel) return;
            Source = uri;
            _changed();
        }

        /// <summary>The page opens a new window (window.open, a target=_blank link); true when the host handled it.</summary>
        public bool RequestNewWindow(string uri)
        {
            var e = new CoreWebView2NewWindowRequestedEventArgs(uri);
            NewWindowRequested?.Invoke(this, e);
            return e.Handled;
        }

        /// <summary>The page at <paramref name="uri"/> asks for a permission; gives the host's answer.</summary>
        public CoreWebView2PermissionState RequestPermission(string uri, CoreWebView2PermissionKind kind)
        {
            var e = new CoreWebView2PermissionRequestedEventArgs(uri, kind);
            PermissionRequested?.Invoke(this, e);
            return e.State;
        }

        /// <summary>An element of the page enters or leaves full screen.</summary>
        public void SetFullScreenElement(bool on)
        {
            ContainsFullScreenElement = on;
            ContainsFullScreenElementChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    /// <summary>The browser control: paints its background and the address of its page.</summary>
    public class WebView2 : Control
    {
        public Color DefaultBackgroundColor { get; set; } = Color.White;

        public CoreWebView2 CoreWebView2 { get; private set; } = null!;

        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
        {
            CoreWebView2 ??= new CoreWebView2(Invalidate);
            return Task.FromResult(0);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(DefaultBackgroundColor);
            TextRenderer.DrawText(e.Graphics, CoreWebView2?.Source ?? "", Font, new Point(16, 16), Color.Gainsboro, TextFormatFlags.NoPrefix);
        }
    }
}
