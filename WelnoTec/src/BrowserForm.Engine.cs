/*
 * Connects each tab's WebView2 engine to the form and runs the form's background jobs: putting
 * idle tabs to sleep, checking for updates, importing or clearing history, and loading favicons.
 * MakeView creates the engine, hooks its events to update the tab's state and the window chrome,
 * and only then sends the tab to the address it was waiting for. Most methods are async void, so
 * they return to the caller at their first await, and each one catches its own failures. Several
 * of them check again after an await that the tab still owns the same engine, because the tab may
 * have been closed or rebuilt meanwhile.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace WelnoTec
{
    internal partial class BrowserForm : Form
    {
        async void MakeView(Tab t)
        {
            // Initializing stays true only while the engine is being created; it is reset on both
            // the success and the failure path.
            t.Initializing = true;
            var view = t.View;
            CoreWebView2ControllerOptions opts = null;
            // İki tür özel alan:
            //  · adlı profil  t.Profile
            //  · gizli        priv       → InPrivate (diskte bir şey tutulmaz)
            if (t.Profile != null) { opts = env.CreateCoreWebView2ControllerOptions(); opts.ProfileName = t.Profile; }
            else if (t.Owner.priv) { opts = env.CreateCoreWebView2ControllerOptions(); opts.IsInPrivateModeEnabled = true; }
            // A creation failure ends setup with the tab titled "Hata" and the error shown in the
            // status bar, and the pending address is never loaded.
            try { await view.EnsureCoreWebView2Async(env, opts); }
            catch (Exception e) { t.Initializing = false; t.Title = "Hata"; t.Owner.Status(e.Message); return; }
            t.Initializing = false;
            // The tab may have been closed, or given a new view, during the await; in that case
            // this engine is left without any handlers.
            if (!(t.Owner.tabs.Contains(t) || t.Owner.apps.Contains(t)) || t.View != view) return;
            var c = t.Core = view.CoreWebView2;
            t.ReadyAt = DateTime.Now;
            view.ZoomFactorChanged += (o, e) =>
            {
                if (Cur() != t) return;              // pasif sekmenin yüzdesini yazma
                // The zoom factor is stored as a whole percent, so 1.25 is saved as 125, and the
                // chrome is only refreshed when the percent actually changes.
                int p = (int)Math.Round(view.ZoomFactor * 100);
                if (p != t.Zoom) { t.Zoom = p; AnnounceAudio(t); UpdateChrome(); }
            };

            // Reklam engeli — kapalıyken hiç filtre eklenmez (istekler doğrudan iner); gezgin
            // sayfaların (t.Wa) reklamına dokunulmaz. Olay temsilcisi aynı kalır, filtreyi toggle keser.
            if (AdBlock.Enabled && !t.Wa) c.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
            // This handler is always attached, but it checks Enabled again on each request, so
            // turning blocking off takes effect even where the filter stays registered.
            c.WebResourceRequested += (o, e) =>
            {
                if (!AdBlock.Enabled || !AdBlock.IsBlocked(e.Request.Uri)) return;
                // A blocked request gets an empty 403 response instead of reaching the network,
                // and the Blocked counter counts each one.
                e.Response = env.CreateWebResourceResponse(null, 403, "Engellendi", "");
                AdBlock.Blocked++;
            };
            c.Settings.IsStatusBarEnabled = true;    // bağlantıya gelince url göster
            c.Settings.IsPasswordAutosaveEnabled = false;
            c.Settings.IsGeneralAutofillEnabled = false;
            c.Profile.PreferredColorScheme = SchemeFor();
            // The engine starts with the mute state the tab already had, so a tab that is rebuilt
            // keeps it.
            c.IsMuted = t.Muted;
            c.FaviconChanged += (o, e) => { RefreshIcon(t); };
            c.IsDocumentPlayingAudioChanged += (o, e) =>
            {
                // Audio events that arrive after the tab has dropped its engine are ignored.
                if (t.Core == null) return;
                AnnounceAudio(t);
                // A background tab only needs its strip repainted to show the audio mark; the
                // current tab refreshes the whole chrome.
                if (Cur() == t) UpdateChrome(); else strip.Invalidate();
            };
            c.DocumentTitleChanged += (o, e) =>
            {
                // When a page has no title, its address is used as the title, so the tab label is
                // never blank.
                string nt = c.DocumentTitle; if (string.IsNullOrEmpty(nt)) nt = c.Source;
                t.Title = nt; if (Cur() == t) Text = nt + TitleSuffix();
                strip.Invalidate();
            };
            c.SourceChanged += (o, e) =>
            {
                t.Url = c.Source;
                // A real address ends an internal page (history, reader); their own source is about:blank.
                if (t.Url != Home) t.Internal = null;
                if (Cur() == t) UpdateChrome();
                // The tray tooltip follows the last tab that changed address, with a speaker mark
                // added while that tab is playing audio.
                if (Tray != null) Tray.Text = TrayClip(t.Title + (audioTabs.Contains(t) ? " 🔊" : ""));
            };
            c.HistoryChanged += (o, e) => { if (Cur() == t) UpdateChrome(); };
            c.NavigationStarting += (o, e) => { t.Loading = true; if (Cur() == t) UpdateChrome(); strip.Invalidate(); };
            c.NavigationCompleted += (o, e) =>
            {
                // Loading is cleared whether or not the navigation succeeded.
                t.Loading = false;
                // Internal pages and private windows leave no history.
                if (e.IsSuccess && t.Internal == null && !priv && Store.AddHistory(c.Source, c.DocumentTitle)) Suggest(c.Source);
                if (Cur() == t) UpdateChrome();
                strip.Invalidate();
                // The list of open tabs is saved after every finished navigation, so a restart can
                // restore the latest addresses.
                SaveOpen();
            };
            // Pop-ups only go to the tab's OnNewWindow callback; when it is null, WebView2 handles
            // the request its own way.
            c.NewWindowRequested += (o, e) => { if (t.OnNewWindow != null) t.OnNewWindow(e); };
            // Any server certificate error cancels the load, and the user is never asked whether
            // to continue.
            c.ServerCertificateErrorDetected += (o, e) => { e.Action = CoreWebView2ServerCertificateErrorAction.Cancel; };
            c.ContainsFullScreenElementChanged += (o, e) =>
            {
                if (Cur() != t) return;                       // pasif sekmenin durumunu yazma
                SetFullScreen(c.ContainsFullScreenElement);
            };

            // If the auto-scroll script fails to register, setup still goes on; pages simply load
            // without it.
            try { await c.AddScriptToExecuteOnDocumentCreatedAsync(AutoScrollJs); }
            catch { }
            HookDownloads(t, c);
            // The pending address is read and cleared before navigating, so it cannot be loaded a
            // second time.
            string pending = t.Pending;
            t.Pending = null;
            Navigate(t, pending);
        }

        // Uzun süre gizli kalan sekmeler: önce askıya alınır, daha da uzun kalırsa atılır.
        async void Sweep()
        {
            // The loop runs over a copy of the list, because other code can change the tabs while
            // a suspend is being awaited.
            foreach (Tab t in tabs.ToArray())
            {
                if (t.Core == null || !t.HiddenAt.HasValue) continue;
                double idle = (DateTime.Now - t.HiddenAt.Value).TotalSeconds;
                // Discarding is checked before suspending. Internal pages and tabs playing audio
                // are never discarded, but they can still be suspended.
                if (idle >= deepSleepSec && t.Internal == null && !t.Core.IsDocumentPlayingAudio)
                {
                    Discard(t);
                    continue;
                }
                // Suspending needs 60 seconds hidden. For example, a tab hidden for 90 s is
                // suspended if deepSleepSec is larger than that, and discarded once it reaches
                // deepSleepSec.
                if (t.Core.IsSuspended || idle < 60d) continue;
                try
                {
                    // The memory target is lowered first, and a suspend that fails is ignored
                    // until the next sweep.
                    t.Core.MemoryUsageTargetLevel = CoreWebView2MemoryUsageTargetLevel.Low;
                    await t.Core.TrySuspendAsync();
                }
                catch { }
            }
        }

        async void CheckUpdate()
        {
            try
            {
                // The check waits three seconds so that it does not compete with startup.
                await Task.Delay(3000);
                Version cur = Norm(typeof(Program).Assembly.GetName().Version);
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                string day = DateTime.Now.ToString("yyyy-MM-dd");
                string month = DateTime.Now.ToString("yyyy-MM");
                // Each flag is set when the stored marker differs from today, from this month, or
                // is still empty, and each adds its parameter to the query.
                bool newDay = Store.Setting("son_gun", "") != day;
                bool newMonth = Store.Setting("son_ay", "") != month;
                bool first = Store.Setting("ilk_kontrol", "") == "";
                string url = "https://updates.example/torvavo/surum.json?v=" + VersionText(cur)
                    + (newDay ? "&g=1" : "") + (newMonth ? "&a=1" : "") + (first ? "&y=1" : "");
                string json;
                using (var wc = new WebClient())
                {
                    wc.Encoding = Encoding.UTF8;
                    wc.Headers[HttpRequestHeader.UserAgent] = "torvavo/" + VersionText(cur);
                    json = await wc.DownloadStringTaskAsync(url);
                }
                // The markers are written only after the download succeeds, so a failed request
                // sends the same flags again next time.
                if (newDay) Store.SetSetting("son_gun", day);
                if (newMonth) Store.SetSetting("son_ay", month);
                if (first) Store.SetSetting("ilk_kontrol", day);

                Match ver = Regex.Match(json, "\"surum\"\\s*:\\s*\"([0-9]+(\\.[0-9]+){1,3})\"");
                if (!ver.Success) return;
                // Both versions are normalized before the comparison, and only a strictly newer
                // version shows the bar.
                Version latest = Norm(new Version(ver.Groups[1].Value));
                if (latest <= cur) return;
                Match page = Regex.Match(json, "\"sayfa\"\\s*:\\s*\"([^\"]+)\"");
                // The page link is taken only when it starts with the expected update prefix;
                // otherwise updUrl stays as it was.
                if (page.Success && page.Groups[1].Value.StartsWith("https://updates.example/"))
                    updUrl = page.Groups[1].Value;
                // This pattern allows escaped quotes inside the notes, and a bad escape sequence
                // just leaves the note empty.
                Match notes = Regex.Match(json, "\"notlar\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
                string note = "";
                if (notes.Success)
                {
                    try { note = Regex.Unescape(notes.Groups[1].Value); }
                    catch { }
                }
                updText.Text = "torvavo " + ver.Groups[1].Value + " hazır" + (note.Length > 0 ? " · " + note : "")
                    + "  ·  Şu an " + VersionText(cur);
                updBar.Visible = true;
                updateReady = true;
                RefreshAlerts();
            }
            catch { }
        }

        async void ImportBrowserHistory(GecmisIceAktar.Kaynak k)
        {
            Status(k.Tarayici + " geçmişi okunuyor…");
            List<Entry> list = null;
            string err = null;
            // The history file is read on a worker thread, capped at HistoryCap entries. An
            // IOException is reported as the file being locked by the source browser.
            try { list = await Task.Run(() => GecmisIceAktar.Oku(k.Dosya, Store.HistoryCap)); }
            catch (IOException) { err = k.Tarayici + " geçmiş dosyasını kilitli tutuyor. " + k.Tarayici + "'yi kapatıp yeniden deneyin."; }
            catch (Exception e) { err = "Geçmiş okunamadı: " + e.Message; }
            UpdateChrome(true);
            // Once the form is closed, the results are thrown away.
            if (IsDisposed) return;
            if (err != null)
            {
                MessageBox.Show(this, err, "torvavo", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }
            int added = Store.ImportHistory(list);
            // Every imported address is offered as a suggestion, even those that were already in
            // history.
            foreach (Entry en in list) Suggest(en.Url);
            MessageBox.Show(this,
                added > 0
                    ? added + " adres geçmişe eklendi. Adres çubuğunda önerilir; ⚙ › Geçmiş altında tarihleriyle duruyor."
                    : "Yeni adres yok; bu profildeki adreslerin hepsi zaten torvavo'nin geçmişinde.",
                "torvavo", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        async void ClearAllHistory()
        {
            if (MessageBox.Show("Tüm geçmiş silinsin mi? Yer imleri kalır.", "torvavo", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            Store.ClearHistory();
            Tab t = Cur();
            // Only the store is cleared when no tab has an engine; otherwise the browsing history
            // of the current tab's WebView2 profile is cleared as well.
            if (t == null || t.Core == null) return;
            try { await t.Core.Profile.ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds.BrowsingHistory); }
            catch { }
        }

        async void RefreshIcon(Tab t)
        {
            CoreWebView2 c = t.Core;
            if (c == null) return;
            // A missing favicon address counts as empty and removes the tab's icon.
            string uri = c.FaviconUri ?? "";
            if (uri.Length == 0) { SetTabIcon(t, null); return; }
            Image img = null;
            try
            {
                // hareketli gif simgesi doğrudan indirilir; gerisi WebView2'nin kendi simgesi
                if (uri.EndsWith(".gif", StringComparison.OrdinalIgnoreCase) && uri.StartsWith("https://"))
                    img = await DownloadGif(uri);
                // The PNG favicon is fetched only when no animated GIF was obtained and the tab
                // still owns this engine.
                if (img == null && t.Core == c)
                {
                    using (Stream s = await c.GetFaviconAsync(CoreWebView2FaviconImageFormat.Png))
                        img = Favicons.Read(s);
                }
            }
            catch { }
            // The result is dropped if the tab changed engines during the awaits.
            if (img == null || t.Core != c) return;
            SetTabIcon(t, img);
            // Animated icons are only shown; still icons are also saved under the page's host.
            if (!ImageAnimator.CanAnimate(img)) Favicons.Save(Favicons.Host(c.Source), img);
        }

        static async Task<Image> DownloadGif(string uri)
        {
            using (var wc = new WebClient())
            {
                wc.Headers[HttpRequestHeader.UserAgent] = "Mozilla/5.0 (Windows NT 10.0; Win64; x64) torvavo";
                byte[] data = await wc.DownloadDataTaskAsync(uri);
                // A download over 524288 bytes gives null, which leads to the engine's own PNG
                // favicon.
                if (data.Length > 524288) return null;
                Image img = Image.FromStream(new MemoryStream(data));
                // Only animated images are kept here; a still GIF is released and null returned, so
                // the PNG path and the icon cache handle it instead.
                if (ImageAnimator.CanAnimate(img)) return img;
                img.Dispose();
                return null;
            }
        }
    }
}
