/*
 * Hosts a web page in a tray-resident WinForms window built on WebView2. The constructor builds
 * the view, icon and tray menu, and OnHandleCreated sizes the window for the monitor's DPI. Load
 * then creates a per-user WebView2 environment in two asynchronous steps, returning to the UI
 * thread after each, before Wire applies settings and navigates. A user close only hides the
 * window; Quit sets the flag that lets the close proceed and dispose the tray. Any startup failure
 * is shown in a message box and ends the program.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

//The window Phoneport lives in: WebView2 (Edge's engine) with no address bar, no
//back buttons and no tabs, kept in the tray.
internal sealed class Shell : Form
{
    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(IntPtr hwnd);


    /// <summary>
    /// Passed from Program and navigated to only in Wire, once the browser core is ready.
    /// </summary>
    private readonly string url;
    private readonly WebView2 view = new WebView2();
    private readonly NotifyIcon tray = new NotifyIcon();
    /// <summary>
    /// Set only by Quit, so OnFormClosing lets that close through instead of hiding to the tray.
    /// </summary>
    private bool quitting;
    /// <summary>
    /// Ensures the tray balloon appears at most once per run.
    /// </summary>
    private bool trayTold;

    public Shell(string url)
    {
        this.url     = url;
        Text         = "Phoneport";
        //Scaling is done by hand in Place().
        AutoScaleMode = AutoScaleMode.None;
        StartPosition = FormStartPosition.Manual;
        view.Dock    = DockStyle.Fill;
        Controls.Add(view);

        var ico = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "phoneport.ico");
        if (!File.Exists(ico)) ico = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "apptools.ico");
        if (File.Exists(ico)) Icon = new Icon(ico);

        tray.Text = "Phoneport";
        // Falls back to the system icon when neither icon file exists.
        tray.Icon = Icon ?? SystemIcons.Application;
        var menu = new ContextMenuStrip();
        menu.Items.Add("Открыть", null, (s, ev) => ShowFromTray());
        menu.Items.Add("Выйти",  null, (s, ev) => Quit());
        tray.ContextMenuStrip = menu;
        tray.MouseClick += (s, ev) => { if (ev.Button == MouseButtons.Left) ShowFromTray(); };
        tray.Visible = true;

        Load += OnLoad;
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Placement runs here because GetDpiForWindow and Screen.FromHandle both need a live
        // handle.
        Place();
    }

    //A fixed pixel size is too small on a scaled screen (DPI). WinForms does not
    //rescale us, so we measure, then place manually.
    private void Place()
    {
        //GetDpiForWindow returns 0 until the handle exists and 96 on a 100% display.
        uint dpi = GetDpiForWindow(Handle);
        // Clamps the 0 returned before the handle exists, so scale is never below 1.
        if (dpi < 96) dpi = 96;
        var scale = dpi / 96f;
        var area  = Screen.FromHandle(Handle).WorkingArea;
        // At 144 DPI the scale is 1.5, so 1680x1110 is asked for; on a 1920x1040 working area this
        // gives w=1680 and h=992, capped at the area minus 48 pixels.
        int w = Math.Min(area.Width  - 48, (int)(1120 * scale));
        int h = Math.Min(area.Height - 48, (int)( 740 * scale));
        Bounds = new Rectangle(
            area.Left + Math.Max(0, (area.Width  - w) / 2),
            area.Top  + Math.Max(0, (area.Height - h) / 2),
            w, h);
        // The minimum is capped by the chosen size, so it never exceeds the window itself.
        MinimumSize = new Size(Math.Min(w, (int)(800 * scale)), Math.Min(h, (int)(560 * scale)));
    }

    private void OnLoad(object sender, EventArgs e)
    {
        //A browser profile per user, never in Program Files.
        var dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                   "Phoneport", "window");
        try { Directory.CreateDirectory(dataDir); }
        catch (Exception ex) { Fail(ex); return; }

        // The continuations run off the UI thread, so each one BeginInvokes back before touching
        // the form or view.
        CoreWebView2Environment.CreateAsync(BundledBrowser(), dataDir).ContinueWith(created =>
        BeginInvoke(new Action(() =>
        {
            if (created.IsFaulted) { Fail(created.Exception); return; }
            view.EnsureCoreWebView2Async(created.Result).ContinueWith(ready =>
            BeginInvoke(new Action(() =>
            {
                if (ready.IsFaulted) { Fail(ready.Exception); return; }
                Wire();
            })));
        })));
    }

    private void Wire()
    {
        try
        {
            view.CoreWebView2.Settings.AreDevToolsEnabled = false;
            view.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            view.CoreWebView2.Settings.IsStatusBarEnabled = false;

            //Support links must leave in the browser, not open a window of ours
            view.CoreWebView2.NewWindowRequested += (s, ev) =>
            {
                // Without Handled, WebView2 would open its own popup window.
                ev.Handled = true;
                OpenOutside(ev.Uri);
            };
            view.CoreWebView2.NavigationStarting += (s, ev) =>
            {
                // Only user-initiated http(s) navigations away from loopback leave; script
                // redirects stay inside the view.
                if (ev.IsUserInitiated && IsExternal(ev.Uri)) { ev.Cancel = true; OpenOutside(ev.Uri); }
            };
            // A malformed url throws here and is reported through Fail.
            view.Source = new Uri(url);
        }
        catch (Exception ex) { Fail(ex); }
    }

    private void Fail(Exception ex)
    {
        // Task faults arrive wrapped, so the innermost exception is what identifies a missing
        // runtime.
        var inner = ex;
        while (inner.InnerException != null) inner = inner.InnerException;
        var text = inner is WebView2RuntimeNotFoundException
            ? "В комплекте Phoneport нет файлов окна. Скачайте программу заново."
            : "Окно Phoneport не открылось.\n" + inner.Message;
        MessageBox.Show(this, text, "Phoneport", MessageBoxButtons.OK, MessageBoxIcon.Error);
        Quit();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Other close reasons, such as a Windows shutdown, are not cancelled and go straight to
        // cleanup.
        if (!quitting && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            HideToTray();
            return;
        }
        // Hiding and disposing the tray keeps a stale icon from lingering after exit.
        tray.Visible = false;
        tray.Dispose();
        base.OnFormClosing(e);
    }

    //Closing the window only hides it; the program keeps running in the tray.
    private void HideToTray()
    {
        Hide();
        ShowInTaskbar = false;
        if (trayTold) return; trayTold = true;
        tray.BalloonTipTitle = "Phoneport";
        tray.BalloonTipText  = "Программа работает в трее. Чтобы закрыть её, нажмите правой кнопкой по значку и выберите «Выйти».";
        tray.ShowBalloonTip(4000);
    }

    private void ShowFromTray()
    {
        ShowInTaskbar = true;
        Show();
        // Restores the window if it was minimized before it was hidden.
        WindowState = FormWindowState.Normal;
        Activate();
    }

    private void Quit()
    {
        quitting = true;
        Close();
    }

    //The WebView2 files sit next to our exe (bundled under webview2\). Without
    //them the installed runtime is used.
    private static string BundledBrowser()
    {
        var dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "webview2");
        // A null folder makes CreateAsync use the installed runtime.
        return File.Exists(Path.Combine(dir, "msedgewebview2.exe")) ? dir : null;
    }


    private static bool IsExternal(string uri)
    {
        Uri u;
        if (!Uri.TryCreate(uri, UriKind.Absolute, out u)) return false;
        if (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps) return false;
        // Non-http(s) URIs return false, so they keep navigating inside the view.
        return u.Host != "127.0.0.1" && u.Host != "localhost";
    }

    private static void OpenOutside(string uri)
    {
        // Invalid, relative or non-http(s) input is silently ignored.
        if (string.IsNullOrEmpty(uri)) return;
        Uri u;
        if (!Uri.TryCreate(uri, UriKind.Absolute, out u)) return;
        if (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps) return;
        // A failure to launch the default browser is swallowed, so the window stays as it was.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true }); }
        catch (Exception) { }
    }
}
