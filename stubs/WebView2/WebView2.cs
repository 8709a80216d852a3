//A stand-in for WebView2 (Edge's engine), which can't run here: only the members that Shell.cs
//uses. It fetches a page for real and shows it plainly: its title (or text) and its links.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception { }

    public class CoreWebView2Environment
    {
        /// <summary>
        /// browserExecutableFolder is ignored and no runtime is looked for, so this stub never
        /// throws WebView2RuntimeNotFoundException, which the real CreateAsync throws when no
        /// runtime is installed.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
        {
            return Task.Run(() => { Directory.CreateDirectory(userDataFolder); return new CoreWebView2Environment(); });
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled = true, AreDefaultContextMenusEnabled = true, IsStatusBarEnabled = true;
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool IsUserInitiated { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2
    {
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;

        //Each answers whether the navigation goes on.
        internal bool Starting(string uri, bool user)
        {
            var e = new CoreWebView2NavigationStartingEventArgs { Uri = uri, IsUserInitiated = user };
            NavigationStarting?.Invoke(this, e);
            return !e.Cancel;
        }

        internal bool NewWindow(string uri)
        {
            var e = new CoreWebView2NewWindowRequestedEventArgs { Uri = uri };
            NewWindowRequested?.Invoke(this, e);
            return !e.Handled;
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private Uri source;
        private readonly FlowLayoutPanel page = new FlowLayoutPanel
            { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };

        public WebView2() { Controls.Add(page); }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2();
            return Task.FromResult(0);
        }

        public Uri Source
        {
            get { return source; }
            // In this stub, setting Source before EnsureCoreWebView2Async has run throws, because
            // CoreWebView2 is still null; the real control starts its own initialization instead.
            set { if (CoreWebView2.Starting(value.AbsoluteUri, false)) Open(value); }
        }

        //A page that can't be loaded shows the error's text, as a browser's error page does.
        private void Open(Uri uri)
        {
            source = uri;
            string html;
            try { html = uri.AbsoluteUri == "about:blank" ? "" : new WebClient { Encoding = Encoding.UTF8 }.DownloadString(uri); }
            catch (Exception ex) { html = WebUtility.HtmlEncode(ex.Message); }
            page.Controls.Clear();
            var title = Regex.Match(html, "<title[^>]*>(.*?)</title>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            page.Controls.Add(new Label { AutoSize = true, Text = Plain(title.Success ? title.Groups[1].Value : html) });
            foreach (Match a in Regex.Matches(html, "<a\\s([^>]*)>(.*?)</a>", RegexOptions.Singleline | RegexOptions.IgnoreCase))
            {
                var href = Regex.Match(a.Groups[1].Value, "href\\s*=\\s*[\"']?([^\"'\\s>]+)", RegexOptions.IgnoreCase);
                Uri to;
                if (!href.Success || !Uri.TryCreate(uri, WebUtility.HtmlDecode(href.Groups[1].Value), out to)) continue;
                var blank = Regex.IsMatch(a.Groups[1].Value, "target\\s*=\\s*[\"']?_blank", RegexOptions.IgnoreCase);
                var link = new LinkLabel { AutoSize = true, Text = Plain(a.Groups[2].Value) };
                link.LinkClicked += (s, e) =>
                {
                    // A new-window request that no handler marks Handled opens the link in this
                    // same view here, whereas the real control opens a new popup window.
                    if (blank ? CoreWebView2.NewWindow(to.AbsoluteUri) : CoreWebView2.Starting(to.AbsoluteUri, true)) Open(to);
                };
                page.Controls.Add(link);
            }
        }

        private static string Plain(string html)
        {
            return Regex.Replace(WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]*>", " ")), "\\s+", " ").Trim();
        }
    }
}
