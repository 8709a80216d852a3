/*
 * Tests a Shell window against a local HttpListener that returns one fixed page for every path and
 * records each requested path. The tests point XDG_DATA_HOME at a fresh temp path, build and show
 * a Shell, then pump the message loop with Until until its view has a Source. Shell's private
 * fields view and tray and its static IsExternal are reached by reflection, so renaming any of
 * them breaks these tests. The tests cover window placement and browser settings, which links may
 * navigate, hiding to the tray, the error box and the IsExternal check.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

//Each test opens the window as Program.Main does, on a page served here on 127.0.0.1.
public sealed class ShellTests : IDisposable
{
    private const string Page = "<title>Phoneport test</title><a href=\"/local\">local</a>" +
        "<a href=\"https://example.invalid/\">outside</a><a href=\"http://example.invalid/\" target=\"_blank\">new</a>";
    private readonly HttpListener server = new HttpListener();
    private readonly ConcurrentBag<string> fetched = new ConcurrentBag<string>();
    private readonly string root;
    private readonly string profile = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

    /// <summary>
    /// Port 0 makes the OS choose a free loopback port; the probe listener is stopped so that
    /// HttpListener can bind that port.
    /// </summary>
    public ShellTests()
    {
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        root = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
        free.Stop();
        server.Prefixes.Add(root);
        server.Start();
        server.BeginGetContext(Serve, null);
        //LocalApplicationData, where the window keeps its profile.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", profile);
    }

    private void Serve(IAsyncResult request)
    {
        HttpListenerContext c;
        // The next BeginGetContext is armed before this request is answered. After Dispose closes
        // the listener, EndGetContext throws, so the chain ends quietly.
        try { c = server.EndGetContext(request); server.BeginGetContext(Serve, null); }
        catch (Exception) { return; }
        fetched.Add(c.Request.Url.AbsolutePath);
        var body = Encoding.UTF8.GetBytes(Page);
        c.Response.OutputStream.Write(body, 0, body.Length);
        c.Response.Close();
    }

    public void Dispose() { server.Close(); }

    private static T Field<T>(Shell shell, string name)
    {
        // GetField returns null for an unknown name, so a wrong name fails here with a
        // NullReferenceException.
        return (T)typeof(Shell).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(shell);
    }

    private static void Until(Func<bool> done)
    {
        var end = DateTime.Now.AddSeconds(30);
        // Application.DoEvents lets queued window messages run while the test thread waits. After
        // 30 seconds the final assert reports the timeout as a failure.
        while (!done() && DateTime.Now < end) { Application.DoEvents(); Thread.Sleep(10); }
        Assert.True(done());
    }

    private static Shell Open(string url)
    {
        var shell = new Shell(url);
        shell.Show();
        Until(() => Field<WebView2>(shell, "view").Source != null);
        return shell;
    }

    [Fact]
    public void OpensThePageInAPlacedWindow()
    {
        var shell = Open(root + "start");
        var view = Field<WebView2>(shell, "view");
        Assert.Equal(root + "start", view.Source.AbsoluteUri);
        Assert.Contains("/start", fetched);
        Assert.True(Directory.Exists(Path.Combine(profile, "Phoneport", "window")));
        var settings = view.CoreWebView2.Settings;
        Assert.False(settings.AreDevToolsEnabled || settings.AreDefaultContextMenusEnabled || settings.IsStatusBarEnabled);
        var area = Screen.FromHandle(shell.Handle).WorkingArea;
        var b = shell.Bounds;
        // The window must be centred in the working area. For example, a 1920x1040 area at (0,0)
        // and a 1200x800 window give (360,120).
        Assert.Equal(new Point(area.Left + (area.Width - b.Width) / 2, area.Top + (area.Height - b.Height) / 2), b.Location);
        Assert.True(b.Width <= area.Width - 48 && b.Height <= area.Height - 48);
        Assert.True(shell.MinimumSize.Width <= b.Width && shell.MinimumSize.Height <= b.Height);
    }

    [Fact]
    public void KeepsOutsideLinksOut()
    {
        var view = Field<WebView2>(Open(root + "start"), "view");
        // Controls[0] is the view's page panel. ToDictionary keys the links by their text (local,
        // outside, new) and would throw on duplicate texts.
        var links = view.Controls[0].Controls.OfType<LinkLabel>().ToDictionary(l => l.Text);
        Action<string, string> click = (name, then) =>
        {
            // OnLinkClicked is protected, so it is invoked by reflection to stand in for a user
            // click.
            typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(links[name], new object[] { new LinkLabelLinkClickedEventArgs(links[name].Links[0]) });
            Assert.Equal(root + then, view.Source.AbsoluteUri);
        };
        // Neither the outside link nor the _blank link may move the view, so Source stays on
        // start. Only local navigates, and the server then records its path.
        click("outside", "start");
        click("new", "start");
        click("local", "local");
        Assert.Contains("/local", fetched);
    }

    [Fact]
    public void ClosingHidesToTheTray()
    {
        var shell = Open(root + "start");
        shell.Close();
        Assert.False(shell.Visible || shell.IsDisposed);
        var menu = Field<NotifyIcon>(shell, "tray").ContextMenuStrip.Items;
        menu[0].PerformClick();
        Assert.True(shell.Visible);
        menu[1].PerformClick();
        Until(() => shell.IsDisposed);
    }

    //The error box comes up modal; a timer answers it as the user would.
    [Theory]
    [InlineData("not a url", false)]
    [InlineData("about:blank", true)]
    public void SaysWhatFailedAndQuits(string url, bool profileBlocked)
    {
        // A file at the profile path makes creating the profile folder under it fail.
        if (profileBlocked) File.WriteAllText(profile, "");
        var shell = new Shell(url);
        Form box = null;
        var answer = new System.Windows.Forms.Timer { Interval = 50 };
        answer.Tick += (s, e) =>
        {
            // This timer's ticks still arrive while the modal box runs its own message loop. The
            // box is any modal form other than the shell.
            box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != shell && f.Modal);
            if (box != null) { answer.Stop(); box.Close(); }
        };
        answer.Start();
        shell.Show();
        Until(() => shell.IsDisposed);
        Assert.Equal("Phoneport", box.Text);
    }

    [Theory]
    [InlineData("http://localhost:8000/")]
    [InlineData("mailto:help@example.com")]
    [InlineData("no address")]
    public void LocalAndOtherAddressesAreNotExternal(string uri)
    {
        // The result of Invoke is boxed, so it is compared with a boxed false through
        // Equal(object, object).
        Assert.Equal(false, typeof(Shell).GetMethod("IsExternal", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { uri }));
    }
}
