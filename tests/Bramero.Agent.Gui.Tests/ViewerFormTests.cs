/*
 * Drives ViewerForm through the WebView2 control it creates, raising page events with that
 * control's own public methods and reading Source to see where a tab went. All walks the whole
 * control tree, so the helpers find labels and the browser control however deeply the form nests
 * them. Core expects exactly one WebView2, so only single-tab tests use it. Each test gets a fresh
 * form with its own temporary folder, and Dispose releases it.
 */
using System.Reflection;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Bramero.Agent.Gui.Tests;

/// <summary>The technician's viewer over the WebView2 stand-in, as RenleRen's start opens it.</summary>
public sealed class ViewerFormTests : IDisposable
{
    private const string Url = "https://bramero.test";
    /// <summary>
    /// The base address ends in a slash, yet the asserts expect Url + "/sessions…", so the form
    /// must join paths without doubling the slash; the GUID folder under the temp directory differs
    /// for each test instance.
    /// </summary>
    private readonly ViewerForm _form = new(Url + "/", Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));

    /// <summary>
    /// Recursive: each child comes before its own descendants, so the result is every control below
    /// c, in pre-order, without c itself.
    /// </summary>
    private static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));

    private CoreWebView2 Core => All(_form).OfType<WebView2>().Single().CoreWebView2;

    /// <summary>
    /// InvokeOnClick is protected on Control, so a subclass is needed to raise a target's Click the
    /// way a user click would; the Clicker is never added to the form.
    /// </summary>
    private sealed class Clicker : Control
    {
        public void ClickOn(Control target) => InvokeOnClick(target, EventArgs.Empty);
    }

    /// <summary>
    /// OnKeyDown is protected, so reflection calls it on the form directly, as if the key had
    /// reached the form.
    /// </summary>
    private void Press(Keys keys) =>
        typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(_form, [new KeyEventArgs(keys)]);

    [Fact]
    public void OpenCode_AddsATitledTabOnTheJoinPage()
    {
        _form.OpenCode("123456789");

        // The nine digits appear in groups of three, both on the tab label and in the window
        // title.
        Assert.Contains(All(_form).OfType<Label>(), l => l.Text == "123 456 789");
        Assert.Equal("RenleRen — 123 456 789", _form.Text);
        Assert.Equal(Url + "/sessions?tab=join&code=123456789", Core.Source);
    }

    [Fact]
    public void OpenCode_SameCodeAgain_SelectsItsTab()
    {
        _form.OpenCode("123456789");
        _form.OpenCode("987654321");

        // Reopening the first code must reselect its tab: two browser controls remain, not three,
        // and the title follows the reselected tab.
        _form.OpenCode("123456789");

        Assert.Equal(2, All(_form).OfType<WebView2>().Count());
        Assert.Equal("RenleRen — 123 456 789", _form.Text);
    }

    [Fact]
    public void ClosingTheLastTab_ClosesTheWindow()
    {
        // The form is shown first, because closing a form whose window was never created does not
        // raise FormClosed.
        _form.Show();
        _form.OpenCode("123456789");
        var closed = false;
        _form.FormClosed += (_, _) => closed = true;

        // The close label is the multiplication sign U+00D7; Single also fails the test if more
        // than one tab exists.
        new Clicker().ClickOn(All(_form).OfType<Label>().Single(l => l.Text == "\u00D7"));

        Assert.True(closed);
    }

    [Fact]
    public void Navigation_OffTheBrameroOrigin_IsCancelled()
    {
        _form.OpenCode("123456789");

        // Neither navigation changes the page: plain http on the same host is refused as well, so
        // the origin check compares the scheme, not just the host.
        Core.Navigate("http://bramero.test/sessions");
        Core.Navigate("https://elsewhere.test/");

        Assert.Equal(Url + "/sessions?tab=join&code=123456789", Core.Source);
    }

    [Fact]
    public void ClipboardRead_IsAllowedForTheOriginOnly()
    {
        _form.OpenCode("123456789");

        // Allow needs both the server origin and the ClipboardRead kind; another page or another
        // kind gets Deny, not Default.
        Assert.Equal(CoreWebView2PermissionState.Allow, Core.RequestPermission(Url + "/sessions", CoreWebView2PermissionKind.ClipboardRead));
        Assert.Equal(CoreWebView2PermissionState.Deny, Core.RequestPermission("https://elsewhere.test/", CoreWebView2PermissionKind.ClipboardRead));
        Assert.Equal(CoreWebView2PermissionState.Deny, Core.RequestPermission(Url + "/sessions", CoreWebView2PermissionKind.UnknownPermission));
    }

    [Fact]
    public void F11_TogglesFullScreen()
    {
        _form.OpenCode("123456789");
        // The starting border style is kept because the second F11 must restore exactly that
        // style.
        var border = _form.FormBorderStyle;

        Press(Keys.F11);
        Assert.Equal(FormBorderStyle.None, _form.FormBorderStyle);
        Press(Keys.F11);
        Assert.Equal(border, _form.FormBorderStyle);

        // A page element entering full screen, raised through the control's event, makes the form
        // borderless just as F11 does.
        Core.SetFullScreenElement(true);
        Assert.Equal(FormBorderStyle.None, _form.FormBorderStyle);
    }

    public void Dispose() => _form.Dispose();
}

/// <summary>
/// Points XDG_DATA_HOME at a fresh folder so Localizer reads and writes language.txt there; the
/// variable is process-wide, so it is restored in finally.
/// </summary>
public sealed class LocalizerTests
{
    [Fact]
    public void SavedLanguage_PicksTheTexts()
    {
        var home = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
        try
        {
            Directory.CreateDirectory(Path.Combine(dir, "RenleRen"));
            // The saved tag ends in a newline, which Init has to tolerate.
            File.WriteAllText(Path.Combine(dir, "RenleRen", "language.txt"), "de\n");
            Localizer.Init();
            Assert.Equal("Mit einem anderen Computer verbinden", Localizer.Translate("viewerNewTab"));

            // Save takes an index rather than a tag; after Save(1) and another Init the English
            // text comes back.
            Localizer.Save(1);
            Localizer.Init();
            Assert.Equal("Connect to another computer", Localizer.Translate("viewerNewTab"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        }
    }
}
