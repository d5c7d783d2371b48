/*
 * Hosts several web sessions in one dark, tabbed WinForms window, one WebView2 per session code.
 * Codes come from OpenCode or the digit-only dialog, and each tab gets a header in the strip and a
 * hidden browser in the body. Select is the one place that changes which tab is active. InitAsync
 * then creates the browser on a single shared environment, limits navigation and permissions to
 * the configured HTTPS host, and loads the join page for the tab's code. The active tab's
 * fullscreen state, or F11, switches the whole window to borderless fullscreen.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Bramero.Agent.Gui;

/// <summary>
/// Technician-side window with in-app tabs (browser-style chrome) — one technician can sit in several
/// sessions at once, each a full web app tab. The "+" button (or Ctrl+T) pops a small dialog asking for a
/// new code. The tabs are WebView2 instances sharing one environment, all opening the configured /sessions
/// page (the web app's join flow); the default context menu is kept, navigation stays on the Bramero origin,
/// and tabs follow the active surface's fullscreen. Needs the Edge WebView2 Runtime; if missing, offers
/// the runtime download.
/// </summary>
internal sealed class ViewerForm : Form
{
    /// <summary>
    /// Groups one session's controls, so that selecting or closing a tab can restyle or dispose
    /// them together. Code is also the key that OpenCode uses to find duplicates.
    /// </summary>
    private sealed class Tab
    {
        public required string Code;
        public required WebView2 Web;
        public required Panel Header;
        public required Label Title;
        public required Panel Underline;
    }

    /// <summary>
    /// Kept in the same order as the headers in the strip, which is what the Ctrl+Tab cycling and
    /// the choice of next tab after a close rely on.
    /// </summary>
    private readonly List<Tab> _tabs = new();
    private readonly FlowLayoutPanel _strip = new FlowLayoutPanel
    {
        Dock = DockStyle.Top,
        Height = 38,
        BackColor = Panel,
        WrapContents = false,
        AutoScroll = false,
        Padding = new Padding(6, 4, 6, 0),
    };
    private readonly Panel _body = new Panel { Dock = DockStyle.Fill, BackColor = Bg };
    private readonly Button _plus = new Button();
    private readonly string _baseUrl;
    /// <summary>
    /// The only host that IsBramero accepts, so baseUrl must be an absolute URI or the Uri
    /// constructor throws here.
    /// </summary>
    private readonly string _host;
    private readonly string _dataDir;
    /// <summary>
    /// Created lazily by the first InitAsync and then awaited by every later tab, so all tabs share
    /// one user data folder and browser process group.
    /// </summary>
    private Task<CoreWebView2Environment>? _env;
    private Tab? _active;
    /// <summary>
    /// Saved on entering fullscreen and restored on leaving it.
    /// </summary>
    private FormWindowState _prevState;
    private FormBorderStyle _prevBorder;
    private bool _full;

    public ViewerForm(string baseUrl, string dataDir)
    {
        _baseUrl = baseUrl.TrimEnd('/');
        _host = new Uri(_baseUrl).Host;
        _dataDir = Path.Combine(dataDir, "viewer");
        Text = "RenleRen";
        BackColor = Bg;
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(1280, 820);
        WindowState = FormWindowState.Maximized;
        MinimumSize = new Size(800, 560);
        KeyPreview = true;
        // If the icon can't be read, the window keeps the default icon.
        try { Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!); } catch (Exception) { }

        _plus.Text = "+";
        _plus.FlatStyle = FlatStyle.Flat;
        _plus.FlatAppearance.BorderSize = 0;
        _plus.ForeColor = Accent;
        _plus.BackColor = Panel;
        _plus.Font = new Font("Segoe UI Semibold", 13f);
        _plus.Size = new Size(34, 30);
        _plus.Margin = new Padding(4, 0, 0, 0);
        _plus.Cursor = Cursors.Hand;
        _plus.Click += (_, _) => AskNewTab();
        new ToolTip().SetToolTip(_plus, Localizer.Translate("viewerNewTab"));
        _strip.Controls.Add(_plus);

        var sep = new Panel { Dock = DockStyle.Top, Height = 1, BackColor = Border };
        // Docking works from the last-added control first. The strip therefore takes the top edge,
        // the separator sits below it, and the fill body gets what is left.
        Controls.Add(_body);
        Controls.Add(sep);
        Controls.Add(_strip);

        KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.F11) { ToggleFullScreen(); e.Handled = true; return; }
            if (e.Control && e.KeyCode == Keys.T) { AskNewTab(); e.Handled = true; return; }
            if (e.Control && e.KeyCode == Keys.Tab && _tabs.Count > 1 && _active is not null)
            {
                // Wraps in both directions. With 3 tabs, Shift at index 0 gives (0-1+3)%3 = 2, and
                // plain Ctrl+Tab at index 2 gives (2+1+3)%3 = 0.
                var i = (_tabs.IndexOf(_active) + (e.Shift ? -1 : 1) + _tabs.Count) % _tabs.Count;
                Select(_tabs[i]);
                e.Handled = true;
            }
        };
    }

    // --- tabs -----------------------------------------------------------------------------------------

    public void OpenCode(string code)
    {
        // A code that is already open only switches to its tab, so each code has at most one tab.
        var existing = _tabs.FirstOrDefault(t => t.Code == code);
        if (existing is not null) { Select(existing); return; }

        // Starts hidden; Select makes only the active browser visible.
        var web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Bg, Visible = false };
        var header = new Panel { Size = new Size(190, 34), BackColor = Panel, Margin = new Padding(0, 0, 2, 0), Cursor = Cursors.Hand };
        var title = new Label
        {
            Text = Format(code),
            ForeColor = Muted,
            Font = new Font("Segoe UI", 9.5f),
            Location = new Point(10, 8),
            Size = new Size(146, 20),
            AutoEllipsis = true,
            Cursor = Cursors.Hand,
        };
        var close = new Label
        {
            Text = "\u00D7",
            ForeColor = Muted,
            Font = new Font("Segoe UI", 12f),
            Location = new Point(160, 4),
            Size = new Size(24, 24),
            TextAlign = ContentAlignment.MiddleCenter,
            Cursor = Cursors.Hand,
        };
        var underline = new Panel { Dock = DockStyle.Bottom, Height = 2, BackColor = Panel };
        header.Controls.AddRange(new Control[] { title, close, underline });
        var tab = new Tab { Code = code, Web = web, Header = header, Title = title, Underline = underline };
        new ToolTip().SetToolTip(close, Localizer.Translate("viewerCloseTab"));

        header.Click += (_, _) => Select(tab);
        title.Click += (_, _) => Select(tab);
        header.MouseUp += (_, e) => { if (e.Button == MouseButtons.Middle) CloseTab(tab); };
        close.Click += (_, _) => CloseTab(tab);
        close.MouseEnter += (_, _) => close.ForeColor = Fg;
        close.MouseLeave += (_, _) => close.ForeColor = Muted;

        _tabs.Add(tab);
        _strip.Controls.Add(header);
        // Moves "+" back to the end so it stays to the right of the newest header.
        _strip.Controls.SetChildIndex(_plus, _strip.Controls.Count - 1);
        _body.Controls.Add(web);
        Select(tab);
        // Runs without being awaited; InitAsync catches its own failures.
        _ = InitAsync(tab);
    }

    /// <summary>Groups a nine-digit code as XXX YYY ZZZ.</summary>
    private static string Format(string c) =>
        c.Length == 9 ? $"{c.Substring(0, 3)} {c.Substring(3, 3)} {c[6..]}" : c;

    private void Select(Tab tab)
    {
        _active = tab;
        foreach (var t in _tabs)
        {
            var sel = ReferenceEquals(t, tab);
            t.Web.Visible = sel;
            t.Header.BackColor = sel ? Bg : Panel;
            t.Title.ForeColor = sel ? Fg : Muted;
            // Unselected tabs get an underline in the header colour, which makes it invisible.
            t.Underline.BackColor = sel ? Accent : t.Header.BackColor;
        }
        tab.Web.BringToFront();
        Text = "RenleRen — " + tab.Title.Text;
        // Focus is only given once the browser exists; otherwise InitAsync focuses it after
        // navigation if the tab is still active.
        if (tab.Web.CoreWebView2 is not null) tab.Web.Focus();
    }

    private void CloseTab(Tab tab)
    {
        var i = _tabs.IndexOf(tab);
        if (i < 0) return;
        _tabs.RemoveAt(i);
        _strip.Controls.Remove(tab.Header);
        _body.Controls.Remove(tab.Web);
        tab.Web.Dispose();
        tab.Header.Dispose();
        // Closing the last tab closes the window. Otherwise the tab that slid into the closed slot
        // is picked, or the new last one. Closing index 1 of A,B,C selects C; closing index 2 of
        // those selects B.
        if (_tabs.Count == 0) { Close(); return; }
        if (ReferenceEquals(_active, tab)) Select(_tabs[Math.Min(i, _tabs.Count - 1)]);
    }

    /// <summary>Custom dark dialog. Keeps only the digits typed and only closes on 9 digits.</summary>
    private void AskNewTab()
    {
        using var dlg = new Form
        {
            Text = Localizer.Translate("viewerNewTab"),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            ClientSize = new Size(340, 120),
            MaximizeBox = false,
            MinimizeBox = false,
            BackColor = Panel,
            ForeColor = Fg,
            ShowInTaskbar = false,
        };
        var box = new TextBox { Location = new Point(16, 18), Width = 308, BackColor = Bg, ForeColor = Fg, BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 12f), PlaceholderText = Localizer.Translate("techPlaceholder") };
        var go = new Button { Text = Localizer.Translate("helpBtn"), Location = new Point(194, 68), Size = new Size(130, 34), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(0x3A, 0x7B, 0xD5), ForeColor = Fg, DialogResult = DialogResult.OK };
        go.FlatAppearance.BorderSize = 0;
        dlg.Controls.AddRange(new Control[] { box, go });
        dlg.AcceptButton = go;
        // The same dialog is shown again, with its text kept, until 9 digits are entered or it is
        // cancelled. "123-456 789" reduces to "123456789".
        while (dlg.ShowDialog(this) == DialogResult.OK)
        {
            var code = new string(box.Text.Where(char.IsDigit).ToArray());
            if (code.Length == 9) { OpenCode(code); return; }
            MessageBox.Show(dlg, Localizer.Translate("codeNineDigits"), "RenleRen", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    private async Task InitAsync(Tab tab)
    {
        try
        {
            // The steps run in order: the folder, the native preparation, then the environment
            // that uses that folder. Only then can the browser be created and configured.
            Directory.CreateDirectory(_dataDir);
            NativeBundle.PrepareWebView(_dataDir);
            _env ??= CoreWebView2Environment.CreateAsync(null, _dataDir);
            await tab.Web.EnsureCoreWebView2Async(await _env);
            var core = tab.Web.CoreWebView2;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = true;
            // Any navigation outside the allowed set is cancelled, and HTTP(S) targets go to the
            // system browser instead.
            core.NavigationStarting += (_, e) => { if (!IsBramero(e.Uri)) { e.Cancel = true; OpenExternal(e.Uri); } };
            core.NewWindowRequested += (_, e) =>
            {
                e.Handled = true;
                // Popups never open a new window: allowed targets load in this same tab.
                if (IsBramero(e.Uri)) core.Navigate(e.Uri);
                else OpenExternal(e.Uri);
            };
            // Clipboard read on allowed URIs is the only permission granted; every other request,
            // on any origin, is denied.
            core.PermissionRequested += (_, e) =>
                e.State = IsBramero(e.Uri) && e.PermissionKind == CoreWebView2PermissionKind.ClipboardRead
                    ? CoreWebView2PermissionState.Allow
                    : CoreWebView2PermissionState.Deny;
            // Only the active tab's fullscreen changes affect the window, so a background tab
            // cannot resize it.
            core.ContainsFullScreenElementChanged += (_, _) => { if (ReferenceEquals(_active, tab)) SetFullScreen(core.ContainsFullScreenElement); };
            core.Navigate(_baseUrl + "/sessions?tab=join&code=" + Uri.EscapeDataString(tab.Code));
            if (ReferenceEquals(_active, tab)) tab.Web.Focus();
        }
        catch (ObjectDisposedException) { }
        catch (Exception ex) when (ex is WebView2RuntimeNotFoundException or DllNotFoundException or COMException or InvalidOperationException)
        {
            // Any of these failures ends the whole viewer, with every tab, after offering the
            // runtime download.
            if (MessageBox.Show(this, Localizer.Translate("webviewMissing"), "RenleRen", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                OpenExternal("https://go.microsoft.com/fwlink/p/?LinkId=2124703");
            Close();
        }
    }

    private bool IsBramero(string uri)
    {
        // Accepts only HTTPS on exactly the configured host (case-insensitive), so plain HTTP and
        // subdomains fail. The about, data and blob schemes also pass.
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var u)) return false;
        return u.Scheme == Uri.UriSchemeHttps && string.Equals(u.Host, _host, StringComparison.OrdinalIgnoreCase)
               || u.Scheme is "about" or "data" or "blob"; // inert internal documents
    }

    private static void OpenExternal(string uri)
    {
        // Only HTTP(S) URIs are handed to the shell; others are dropped silently, as is a missing
        // handler (Win32Exception).
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var u) || (u.Scheme != Uri.UriSchemeHttps && u.Scheme != Uri.UriSchemeHttp)) return;
        try { Process.Start(new ProcessStartInfo(u.ToString()) { UseShellExecute = true }); }
        catch (System.ComponentModel.Win32Exception) { }
    }

    // F11 (and the surfaces' fullscreen requests): the window goes borderless and maximized, the tab strip hides.
    private void ToggleFullScreen() => SetFullScreen(!_full);

    private void SetFullScreen(bool on)
    {
        // Calling it again with the current state does nothing, so repeated page events cannot
        // overwrite the saved window state.
        if (on == _full) return;
        _full = on;
        _strip.Visible = !on;
        if (on)
        {
            _prevState = WindowState;
            _prevBorder = FormBorderStyle;
            FormBorderStyle = FormBorderStyle.None;
            // Going through Normal re-applies Maximized under the borderless style, even if the
            // window was already maximized.
            WindowState = FormWindowState.Normal;
            WindowState = FormWindowState.Maximized;
        }
        else
        {
            FormBorderStyle = _prevBorder;
            WindowState = _prevState;
        }
    }

    /// <summary>
    /// Dark palette shared by the strip, the tab headers, the browsers' background and the new-tab
    /// dialog.
    /// </summary>
    private static readonly Color Bg = Color.FromArgb(11, 15, 25);
    private static readonly Color Panel = Color.FromArgb(22, 27, 42);
    private static readonly Color Border = Color.FromArgb(45, 52, 70);
    private static readonly Color Accent = Color.FromArgb(0, 210, 255);
    private static readonly Color Fg = Color.FromArgb(230, 234, 242);
    private static readonly Color Muted = Color.FromArgb(138, 147, 168);
}
