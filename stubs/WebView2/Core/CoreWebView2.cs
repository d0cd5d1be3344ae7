// A plain stand-in for Microsoft's WebView2: the Edge WebView2 runtime is a renderer no Linux
// machine has, so this assembly gives the browser's own code the few types it uses and lets it run
// under Mono. This file: the core of one view. It reads pages for real (file: from disk, http(s):
// over the network) but runs no script and renders nothing; the WinForms control paints the title
// and address. Every event is posted to the UI thread, so it arrives after the call that caused it.
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>
    /// Imitates the WebView2 core of one view, with navigation, a back/forward list, downloads into
    /// ~/Downloads and events posted to the UI thread. Unlike the real engine, it takes the title
    /// and the first icon link from the HTML text by regular expressions. It reports each src
    /// attribute to WebResourceRequested instead of fetching it, and treats a non-HTML response as
    /// a download. A cancelled, stopped or replaced navigation still raises NavigationCompleted
    /// with IsSuccess false.
    /// </summary>
    public class CoreWebView2
    {
        static readonly Regex TagRx = new Regex(@"<(\w+)(\s[^>]*)?>", RegexOptions.Compiled);
        static readonly Regex TitleRx = new Regex(@"<title[^>]*>(.*?)</title>", RegexOptions.Singleline | RegexOptions.IgnoreCase);

        // One entry of the back/forward list; Html is set for a NavigateToString page.
        class Page { public string Uri; public string Html; }

        // What a load found: a page (Html), or a download (Body), or a failure (Ok false).
        class Result
        {
            public string Uri, Html = "", FileName;
            public Stream Body;
            public bool Ok;
        }

        readonly WinForms.WebView2 view;
        readonly SynchronizationContext ui;
        readonly List<Page> history = new List<Page>();
        readonly List<string> filters = new List<string>();
        readonly List<string> scripts = new List<string>();
        int index = -1;
        ulong lastId, loading;      // loading: the id of the navigation in progress, 0 when none
        HttpWebRequest request;
        bool closed;

        static CoreWebView2()
        {
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        }

        internal CoreWebView2(WinForms.WebView2 view, CoreWebView2Profile profile, SynchronizationContext ui)
        {
            this.view = view; this.ui = ui; Profile = profile;
        }

        public string Source { get; private set; } = "about:blank";
        public string DocumentTitle { get; private set; } = "";
        public string FaviconUri { get; private set; } = "";
        public bool CanGoBack => index > 0;
        public bool CanGoForward => index < history.Count - 1;
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public CoreWebView2Profile Profile { get; }
        public CoreWebView2Find Find { get; } = new CoreWebView2Find();
        /// <summary>
        /// IsMuted and MemoryUsageTargetLevel are only stored here, while the real properties mute
        /// the page's audio and change how much memory the engine uses.
        /// </summary>
        public bool IsMuted { get; set; }
        /// <summary>
        /// This stub always reports false and never raises the matching change events, while the
        /// real WebView2 tracks audio playing in the page and elements in full screen.
        /// </summary>
        public bool IsDocumentPlayingAudio => false;
        public bool ContainsFullScreenElement => false;
        public bool IsSuspended { get; private set; }
        public CoreWebView2MemoryUsageTargetLevel MemoryUsageTargetLevel { get; set; }

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2SourceChangedEventArgs> SourceChanged;
        public event EventHandler<object> HistoryChanged;
        public event EventHandler<object> DocumentTitleChanged;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<object> FaviconChanged;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
#pragma warning disable CS0067 // raised by a page's script; there is no script engine here
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2ServerCertificateErrorDetectedEventArgs> ServerCertificateErrorDetected;
        public event EventHandler<object> IsDocumentPlayingAudioChanged;
        public event EventHandler<object> ContainsFullScreenElementChanged;
#pragma warning restore CS0067

        // --- navigation ---

        public void Navigate(string uri)
        {
            // Mono reads "/path" as an absolute file uri: a real address names its scheme.
            Uri u;
            if (uri == null || uri.IndexOf(':') < 0 || !Uri.TryCreate(uri, UriKind.Absolute, out u))
                throw new ArgumentException("The uri is not absolute: " + uri, nameof(uri));
            Go(new Page { Uri = u.AbsoluteUri }, -1);
        }

        public void NavigateToString(string htmlContent) { Go(new Page { Uri = "about:blank", Html = htmlContent ?? "" }, -1); }

        public void GoBack() { if (CanGoBack) Go(history[index - 1], index - 1); }

        public void GoForward() { if (CanGoForward) Go(history[index + 1], index + 1); }

        public void Reload() { if (index >= 0) Go(history[index], index); }

        public void Stop() { Abort(); }

        // target: the history index the page is at, or -1 for a new entry.
        void Go(Page page, int target)
        {
            IsSuspended = false;
            Abort();
            ulong id = loading = ++lastId;
            Post(() =>
            {
                var a = new CoreWebView2NavigationStartingEventArgs(page.Uri);
                NavigationStarting?.Invoke(this, a);
                if (loading != id) return;      // stopped or replaced meanwhile: its end is already posted
                if (a.Cancel) { loading = 0; Completed(false); return; }
                Load(page, target, id);
            });
        }

        // Ends the navigation in progress, if any, with IsSuccess false.
        void Abort()
        {
            if (loading == 0) return;
            loading = 0;
            if (request != null) { request.Abort(); request = null; }
            Post(() => Completed(false));
        }

        async void Load(Page page, int target, ulong id)
        {
            Result r = await Task.Run(() => Fetch(page)).ConfigureAwait(false);
            Post(() => Commit(page, target, id, r));
        }

        async Task<Result> Fetch(Page page)
        {
            var r = new Result { Uri = page.Uri };
            try
            {
                if (page.Html != null) { r.Html = page.Html; r.Ok = true; return r; }
                Uri u = new Uri(page.Uri);
                if (u.Scheme == "about") r.Ok = true;
                else if (u.IsFile)
                {
                    string path = u.LocalPath;
                    if (!File.Exists(path)) return r;
                    r.Ok = true;
                    if (IsPage(path, null, false)) r.Html = File.ReadAllText(path);
                    else { r.Body = File.OpenRead(path); r.FileName = Path.GetFileName(path); }
                }
                else if (u.Scheme == "http" || u.Scheme == "https")
                {
                    HttpWebRequest req = request = WebRequest.CreateHttp(u);
                    req.UserAgent = "Mozilla/5.0 (X11; Linux x86_64) torvavo WebView2 stand-in";
                    req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                    HttpWebResponse resp;
                    try { resp = (HttpWebResponse)await req.GetResponseAsync().ConfigureAwait(false); }
                    catch (WebException e) when (e.Response is HttpWebResponse) { resp = (HttpWebResponse)e.Response; }
                    r.Uri = resp.ResponseUri.AbsoluteUri;
                    r.Ok = (int)resp.StatusCode < 400;
                    if (!r.Ok || IsPage(resp.ResponseUri.AbsolutePath, resp.ContentType, true))
                    {
                        using (resp)
                        using (var sr = new StreamReader(resp.GetResponseStream(), Charset(resp.ContentType)))
                            r.Html = sr.ReadToEnd();
                    }
                    else
                    {
                        r.Body = resp.GetResponseStream();
                        Match m = Regex.Match(resp.Headers["Content-Disposition"] ?? "", "filename=\"?([^\";]+)");
                        r.FileName = m.Success ? m.Groups[1].Value : Path.GetFileName(Uri.UnescapeDataString(resp.ResponseUri.AbsolutePath));
                    }
                }
            }
            catch (Exception) { r.Ok = false; }
            return r;
        }

        // Runs on the UI thread once the load has its answer: a page enters the history, anything
        // else becomes a download and leaves Source as it was.
        void Commit(Page page, int target, ulong id, Result r)
        {
            if (loading != id) { r.Body?.Dispose(); return; }
            loading = 0;
            request = null;
            if (r.Body != null)
            {
                Download(r);
                Completed(false);
                return;
            }
            if (target >= 0) index = target;
            else
            {
                history.RemoveRange(index + 1, history.Count - index - 1);
                history.Add(page.Html != null ? page : new Page { Uri = r.Uri });
                index = history.Count - 1;
            }
            Source = r.Uri;
            DocumentTitle = Title(r.Html);
            FaviconUri = Icon(r.Html, r.Uri);
            view.Invalidate();
            SourceChanged?.Invoke(this, new CoreWebView2SourceChangedEventArgs());
            HistoryChanged?.Invoke(this, EventArgs.Empty);
            DocumentTitleChanged?.Invoke(this, EventArgs.Empty);
            if (filters.Count > 0) RequestResources(r.Html, r.Uri);
            Completed(r.Ok);
            FaviconChanged?.Invoke(this, EventArgs.Empty);
        }

        void Completed(bool ok)
        {
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(ok));
        }

        void Post(Action a) { ui.Post(_ => { if (!closed) a(); }, null); }

        internal void Close()
        {
            closed = true;
            if (request != null) request.Abort();
        }

        // --- downloads ---

        void Download(Result r)
        {
            var op = new CoreWebView2DownloadOperation(r.Uri, FreePath(r.FileName), ui);
            DownloadStarting?.Invoke(this, new CoreWebView2DownloadStartingEventArgs(op));
            op.Start(r.Body);
        }

        // ~/Downloads/<name>, with " (n)" added when the name is taken.
        static string FreePath(string name)
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            if (string.IsNullOrWhiteSpace(name)) name = "download";
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            string path = Path.Combine(dir, name);
            for (int i = 1; File.Exists(path); i++)
                path = Path.Combine(dir, Path.GetFileNameWithoutExtension(name) + " (" + i + ")" + Path.GetExtension(name));
            return path;
        }

        // --- resource requests ---

        // The browser adds only "*" for every kind, so a filter here stands for all requests.
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext) { filters.Add(uri); }

        public void RemoveWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext) { filters.Remove(uri); }

        // The stand-in fetches no subresources: it only asks the handlers about every src= of the page.
        void RequestResources(string html, string baseUri)
        {
            foreach (Match m in TagRx.Matches(html))
            {
                string uri = Resolve(baseUri, Attr(m.Groups[2].Value, "src"));
                if (uri.Length > 0) WebResourceRequested?.Invoke(this, new CoreWebView2WebResourceRequestedEventArgs(uri));
            }
        }

        // --- reading the page ---

        static bool IsPage(string path, string contentType, bool web)
        {
            if (!string.IsNullOrEmpty(contentType)) return contentType.IndexOf("html", StringComparison.OrdinalIgnoreCase) >= 0;
            string ext = Path.GetExtension(path).ToLowerInvariant();
            return ext == ".htm" || ext == ".html" || (web && ext.Length == 0);
        }

        static Encoding Charset(string contentType)
        {
            Match m = Regex.Match(contentType ?? "", @"charset=""?([\w-]+)", RegexOptions.IgnoreCase);
            try { return m.Success ? Encoding.GetEncoding(m.Groups[1].Value) : Encoding.UTF8; }
            catch (ArgumentException) { return Encoding.UTF8; }
        }

        static string Title(string html)
        {
            Match m = TitleRx.Match(html);
            return m.Success ? Regex.Replace(WebUtility.HtmlDecode(m.Groups[1].Value), @"\s+", " ").Trim() : "";
        }

        // The first <link rel="icon"> (or "shortcut icon"), resolved against the page.
        static string Icon(string html, string baseUri)
        {
            foreach (Match m in TagRx.Matches(html))
            {
                if (!m.Groups[1].Value.Equals("link", StringComparison.OrdinalIgnoreCase)) continue;
                string rel = " " + Attr(m.Groups[2].Value, "rel").ToLowerInvariant() + " ";
                if (rel.Contains(" icon ")) return Resolve(baseUri, Attr(m.Groups[2].Value, "href"));
            }
            return "";
        }

        static string Attr(string attrs, string name)
        {
            Match m = Regex.Match(attrs, @"\s" + name + @"\s*=\s*(?:""([^""]*)""|'([^']*)'|([^\s""'>]+))", RegexOptions.IgnoreCase);
            if (!m.Success) return "";
            string v = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value;
            return WebUtility.HtmlDecode(v).Trim();
        }

        // An http(s) or file uri for href against the page, or "" when there is none.
        static string Resolve(string baseUri, string href)
        {
            Uri b, u;
            if (href.Length == 0 || !Uri.TryCreate(baseUri, UriKind.Absolute, out b) || !Uri.TryCreate(b, href, out u)) return "";
            return u.Scheme == "http" || u.Scheme == "https" || u.Scheme == "file" ? u.AbsoluteUri : "";
        }

        public async Task<Stream> GetFaviconAsync(CoreWebView2FaviconImageFormat format)
        {
            if (FaviconUri.Length == 0) return null;
            try
            {
                Uri u = new Uri(FaviconUri);
                if (u.IsFile) return new MemoryStream(await Task.Run(() => File.ReadAllBytes(u.LocalPath)).ConfigureAwait(false));
                using (var wc = new WebClient())
                    return new MemoryStream(await wc.DownloadDataTaskAsync(u).ConfigureAwait(false));
            }
            catch (Exception) { return null; }
        }

        // --- engine features that have no counterpart here ---

        public Task<string> ExecuteScriptAsync(string javaScript) { return Task.FromResult("null"); }

        /// <summary>
        /// The script is kept in a list and never run, unlike the real method, which runs it in
        /// every new document before the page's own scripts. The id returned here is simply the
        /// list's new count.
        /// </summary>
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            scripts.Add(javaScript);
            return Task.FromResult(scripts.Count.ToString());
        }

        /// <summary>
        /// This does nothing in this stub, while the real method opens the print dialog for the
        /// page.
        /// </summary>
        public void ShowPrintUI() { }

        /// <summary>
        /// This completes at once with no dialog, while the real method shows a Save As dialog for
        /// the page.
        /// </summary>
        public Task ShowSaveAsUIAsync() { return Task.CompletedTask; }

        /// <summary>
        /// This does nothing in this stub, while the real method opens the developer tools window.
        /// </summary>
        public void OpenDevToolsWindow() { }

        /// <summary>
        /// This saves the control's own painting of the title and address, not a rendered page as
        /// the real method does. It writes synchronously before returning the completed task.
        /// </summary>
        public Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
        {
            view.SavePicture(imageStream, imageFormat == CoreWebView2CapturePreviewImageFormat.Jpeg ? ImageFormat.Jpeg : ImageFormat.Png);
            return Task.CompletedTask;
        }

        /// <summary>
        /// This only sets the flag and always reports success at once, while the real method may
        /// return false.
        /// </summary>
        public Task<bool> TrySuspendAsync()
        {
            IsSuspended = true;
            return Task.FromResult(true);
        }

        public void Resume() { IsSuspended = false; }
    }
}
