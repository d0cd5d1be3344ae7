/*
 * Page tools for the browser window: find-in-page, Save As, a reader view and clearing browsing
 * data, plus the async setup that runs when a window starts. Each per-tab action first takes the
 * current tab from Cur() and does nothing when it has no CoreWebView2 yet. Init must create or
 * reuse the WebView2 environment in env before any tab exists, because tab creation and the find
 * options depend on it. WebView2 failures in the page actions are swallowed, so the window stays
 * usable.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace WelnoTec
{
    partial class BrowserForm : Form
    {
        private async void FindInPage()
        {
            Tab t = Cur();
            if (t == null || t.Core == null) return;
            try
            {
                // The options come from the shared environment in env, so this only works after
                // Init has set it.
                CoreWebView2FindOptions o = env.CreateFindOptions();
                o.SuppressDefaultFindDialog = false;
                o.ShouldHighlightAllMatches = true;                // tüm eşleşmeleri aynı anda

                // Focus moves to the web view first so the find bar opens on the page that is
                // being searched.
                t.View.Focus();
                await t.Core.Find.StartAsync(o);
            }
            catch { }
        }

        private async void SavePageAs()
        {
            Tab t = Cur();
            if (t == null || t.Core == null) return;
            try
            {
                await t.Core.ShowSaveAsUIAsync();
            }
            catch { }
        }

        /// <summary>
        /// Local records are trimmed first (history in Store, finished downloads), then WebView2
        /// clears the matching kinds from a profile taken from an open tab.
        /// </summary>
        internal async Task ClearBrowsingData(DateTime since, bool history, bool site, bool cache, bool downloads)
        {
            CoreWebView2BrowsingDataKinds kinds = 0;
            if (history) kinds |= CoreWebView2BrowsingDataKinds.BrowsingHistory;
            if (site) kinds |= CoreWebView2BrowsingDataKinds.AllSite;
            if (cache) kinds |= CoreWebView2BrowsingDataKinds.DiskCache;
            if (downloads) kinds |= CoreWebView2BrowsingDataKinds.DownloadHistory;

            if (history) Store.ClearHistorySince(since);
            if (downloads)
            {
                // Active downloads are kept whatever their time, so a running transfer never
                // disappears from the list.
                Downloads.RemoveAll(x => !x.Active && x.Time >= since);
                SaveAndRefreshDownloads();
            }

            CoreWebView2Profile profile = null;
            // Private windows and tabs whose Profile field is set are skipped. The inner break
            // only ends that window's tab scan, so a later window can replace the profile already
            // found.
            foreach (BrowserForm w in windows)
            {
                if (w.priv) continue;
                foreach (Tab t in w.tabs)
                {
                    if (t.Core != null && t.Profile == null)
                    {
                        profile = t.Core.Profile;
                        break;
                    }
                }
            }
            // With no suitable tab open, or no kind selected, only the local lists above are
            // cleared.
            if (profile == null || kinds == 0) return;
            try
            {
                // The end bound is one minute past now so that data written right up to the click
                // is still inside the range.
                await profile.ClearBrowsingDataAsync(kinds, since, DateTime.Now.AddMinutes(1));
            }
            catch { }
        }

        private async void ToggleReader()
        {
            Tab t = Cur();
            if (t == null || t.Core == null) return;
            // Reader pages carry this marker in Internal, so calling again leaves reader view by
            // going back to the original page.
            if (t.Internal == "torvavo://okuma")
            {
                if (t.Core.CanGoBack) t.Core.GoBack();
                return;
            }
            // Other internal pages are never turned into reader view.
            if (t.Internal != null) return;

            string json;
            try
            {
                json = await t.Core.ExecuteScriptAsync(ReaderJs);
            }
            catch { return; }

            Dictionary<string, object> r = null;
            try
            {
                JavaScriptSerializer js = new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024 };
                // ExecuteScriptAsync returns the script's result as JSON. The script returns a
                // JSON string, so it is decoded twice: first to that string, then to the
                // dictionary.
                r = js.Deserialize<Dictionary<string, object>>(js.Deserialize<string>(json));
            }
            catch { }
            if (r == null || !(r["ok"] is bool) || !(bool)r["ok"])
            {
                Status("Bu sayfada okunacak bir yazı bulunamadı");
                return;
            }

            string title = WebUtility.HtmlEncode((string)r["title"]);
            StringBuilder sb = new StringBuilder();
            // Title, host and url are HTML-encoded, but the extracted html is inserted as it is.
            // The Content-Security-Policy blocks scripts and allows only images and inline styles.
            sb.Append("<!doctype html><html lang=tr><meta charset=utf-8>")
              .Append("<meta http-equiv=Content-Security-Policy content=\"default-src 'none'; img-src https: http: data:; style-src 'unsafe-inline'\">")
              .Append("<title>").Append(title).Append("</title><style>")
              .Append("body{margin:0;background:#faf8f3;color:#222;font:20px/1.75 Georgia,'Times New Roman',serif}")
              .Append("main{max-width:680px;margin:0 auto;padding:48px 24px 96px}")
              .Append(".kaynak{font:14px 'Segoe UI',sans-serif;color:#777;margin:0 0 10px}.kaynak a{color:inherit}")
              .Append("h1{font-size:34px;line-height:1.25;margin:0 0 28px}h2,h3{line-height:1.3;margin:1.6em 0 .5em}")
              .Append("img{max-width:100%;height:auto;border-radius:6px}figure{margin:1.5em 0}figcaption{font:14px 'Segoe UI',sans-serif;color:#777}")
              .Append("a{color:#0077a8}blockquote{margin:1.2em 0;padding-left:18px;border-left:3px solid #00bffe;color:#555}")
              .Append("pre{overflow:auto;font-size:15px;background:#f0ede6;padding:12px;border-radius:6px}table{border-collapse:collapse}td,th{border:1px solid #ddd;padding:4px 8px}")
              .Append("@media (prefers-color-scheme:dark){body{background:#1c1d20;color:#ddd}.kaynak,figcaption{color:#999}a{color:#5fd4ff}blockquote{color:#bbb}pre{background:#26282c}td,th{border-color:#444}}")
              .Append("</style><main><p class=kaynak>")
              .Append(WebUtility.HtmlEncode((string)r["host"]))
              .Append(" · <a href=\"").Append(WebUtility.HtmlEncode((string)r["url"])).Append("\">Özgün sayfa</a> · Çıkmak için F9</p>")
              .Append("<h1>").Append(title).Append("</h1>")
              .Append((string)r["html"])
              .Append("</main>");
            string html = sb.ToString();
            // The limit counts UTF-8 bytes, not characters, because Turkish letters take two bytes
            // each. A 1,000,000-character text with many such letters can go past 1,900,000 bytes
            // and is refused.
            if (Encoding.UTF8.GetByteCount(html) > 1900000)
            {
                Status("Yazı okuma modu için çok uzun");
                return;
            }
            t.Core.NavigateToString(html);
            // Internal is set after navigating so the next toggle knows the tab is in reader view.
            t.Internal = "torvavo://okuma";
            t.Title = (string)r["title"];
            UpdateChrome(true);
            strip.Invalidate();
        }

        private async void Init()
        {
            btnMax.Text = WindowState == FormWindowState.Maximized ? "\uE1CA" : "\uE45E";
            // A window that receives an existing tab (adopt) takes it over and skips all other
            // startup work.
            if (adopt != null)
            {
                Adopt(adopt);
                return;
            }
            // env is created only once and reused by later windows. If creation fails, the user is
            // told and the window closes.
            if (env == null)
            {
                try
                {
                    CoreWebView2EnvironmentOptions opts = new CoreWebView2EnvironmentOptions("--disable-sync --disable-default-apps --autoplay-policy=user-gesture-required");
                    opts.Language = "tr-TR";
                    env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Store.Dir, "profil"), opts);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("WebView2 motoru başlatılamadı.\n\n" + ex.Message, "torvavo", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    Close();
                    return;
                }
            }
            // Private windows open a single tab and skip session restore, the what's-new page, the
            // update check and the rest.
            if (priv)
            {
                NewTab(ToUrl(startUrl) ?? Home);
                return;
            }
            RestoreOrStart();
            MaybeShowWhatsNew();
            if (!updateChecked)
            {
                // The flag is set before the check runs, so the update check happens only once.
                updateChecked = true;
                CheckUpdate();
            }
            StartWhatsAppIfNeeded();
            SetOverlay();
        }
    }
}
