using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace WelnoTec
{
    /// <summary>Bir indirme: adres, dosya, başlama zamanı; bitene kadar Active.</summary>
    internal class Download
    {
        public string Url, File;
        public DateTime Time;
        public bool Active;
    }

    /// <summary>Sekme grupları için ayrılmış; henüz bir şey tutmuyor.</summary>
    internal class TabGroup
    {
    }

    internal partial class BrowserForm : Form
    {
        const string WaUrl = "https://web.whatsapp.com/";
        static List<Download> downloads;
        static bool updateReady, quitting;
        static NotifyIcon Tray;
        readonly List<Tab> apps = new List<Tab>();
        readonly HashSet<Tab> audioTabs = new HashSet<Tab>();
        Tab shownApp;

        static List<Download> Downloads
        {
            get { return downloads ?? (downloads = Store.LoadDownloads().ConvertAll(e => new Download { Time = e.Time, Url = e.Url, File = e.Title })); }
        }

        // Gizli pencere diske bir şey bırakmaz: indirmeleri listeye girmez.
        void HookDownloads(Tab t, CoreWebView2 c)
        {
            if (priv) { return; }
            c.DownloadStarting += (o, e) =>
            {
                CoreWebView2DownloadOperation op = e.DownloadOperation;
                Download d = new Download { Url = op.Uri, File = e.ResultFilePath, Time = DateTime.Now, Active = true };
                Downloads.Add(d);
                SaveAndRefreshDownloads();
                op.StateChanged += delegate
                {
                    if (op.State == CoreWebView2DownloadState.InProgress) { return; }
                    d.Active = false;
                    d.File = op.ResultFilePath;
                    SaveAndRefreshDownloads();
                };
            };
        }

        void SaveAndRefreshDownloads()
        {
            Store.SaveDownloads(Downloads.ConvertAll(d => new Entry { Time = d.Time, Url = d.Url, Title = d.File }));
            foreach (BrowserForm w in windows)
                foreach (Tab t in w.tabs)
                    if (t.Internal == "torvavo://indirilenler" && t.Core != null) { w.DownloadsPage(t); }
        }

        void ShowDownloads()
        {
            Tab t = Cur();
            if (t == null || t.Core == null) { NewTab(Home); return; }
            DownloadsPage(t);
        }

        void DownloadsPage(Tab t)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("<!doctype html><html lang=tr><meta charset=utf-8><title>İndirilenler</title><style>")
              .Append("body{font:15px 'Segoe UI',sans-serif;color:#1f2328;background:#fff;margin:0}main{max-width:760px;margin:0 auto;padding:32px 24px}")
              .Append("h1{font-size:26px;font-weight:600;margin:0 0 18px}div{padding:10px 0;border-bottom:1px solid #e5e7eb}a{color:inherit;font-weight:600}")
              .Append("small{display:block;color:#6b7280;overflow:hidden;text-overflow:ellipsis;white-space:nowrap}p{color:#6b7280}")
              .Append("@media (prefers-color-scheme:dark){body{background:#232529;color:#e6e7e9}div{border-color:#3a3d42}small,p{color:#9aa0a6}}")
              .Append("</style><main><h1>İndirilenler</h1>");
            if (Downloads.Count == 0) { sb.Append("<p>Henüz indirme yok.</p>"); }
            for (int i = Downloads.Count - 1; i >= 0; i--)
            {
                Download d = Downloads[i];
                string file = d.File ?? "";
                sb.Append("<div><a href=\"").Append(WebUtility.HtmlEncode(file.Length > 0 ? new Uri(Path.GetFullPath(file)).AbsoluteUri : d.Url)).Append("\">")
                  .Append(WebUtility.HtmlEncode(file.Length > 0 ? Path.GetFileName(file) : d.Url)).Append("</a><small>")
                  .Append(d.Time.ToString("d MMMM yyyy HH:mm", new CultureInfo("tr-TR"))).Append(d.Active ? " · indiriliyor…" : "")
                  .Append(" · ").Append(WebUtility.HtmlEncode(d.Url)).Append("</small></div>");
            }
            sb.Append("</main>");
            t.Internal = "torvavo://indirilenler";
            t.Title = "İndirilenler";
            t.Core.NavigateToString(sb.ToString());
            if (Cur() == t) { UpdateChrome(true); }
            strip.Invalidate();
        }

        // Reklam engeli her canlı motorda açılıp kapanır; WhatsApp'a dokunulmaz.
        internal void SetAdBlock(bool on)
        {
            AdBlock.Enabled = on;
            Store.SetSetting("reklam_engeli", on ? "1" : "0");
            foreach (BrowserForm w in windows)
                foreach (Tab t in w.tabs.Concat(w.apps))
                {
                    if (t.Core == null || t.Wa) { continue; }
                    if (on) { t.Core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All); }
                    else { t.Core.RemoveWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All); }
                }
        }

        internal bool WaKeepAliveOn { get { return Store.Setting("wa_arka_plan", "0") == "1"; } }

        internal void SetWaKeepAlive(bool on)
        {
            Store.SetSetting("wa_arka_plan", on ? "1" : "0");
            if (on) { StartWhatsAppIfNeeded(); return; }
            Tab wa = apps.Find(a => a.Wa);
            if (wa != null && wa != shownApp) { CloseApp(wa); }
        }

        // Arka planda açık tutma seçiliyse WhatsApp pencerelerden birinde görünmeden başlar.
        void StartWhatsAppIfNeeded()
        {
            if (!WaKeepAliveOn || priv) { return; }
            foreach (BrowserForm w in windows) { if (w.apps.Exists(a => a.Wa)) { return; } }
            MakeView(NewApp(WaUrl, null, null));
        }

        Tab NewApp(string url, string mailId, string profile)
        {
            Tab t = new Tab { Owner = this, Pending = url, Wa = mailId == null, MailId = mailId, Profile = profile };
            t.View = NewView(t);
            apps.Add(t);
            UpdateAppIcons();
            return t;
        }

        void ShowApp(Tab t)
        {
            if (selected != null) { selected.HiddenAt = DateTime.Now; }
            if (shownApp != null && shownApp != t) { HideApp(); }
            shownApp = t;
            ShowTab(t);
            UpdateAppIcons();
            UpdateChrome(true);
            strip.Invalidate();
        }

        // Uygulama görünümünü bırakır; yerine ne gösterileceğini çağıran seçer.
        void HideApp()
        {
            Tab t = shownApp;
            shownApp = null;
            if (t.Wa && !WaKeepAliveOn) { CloseApp(t); }
            UpdateAppIcons();
        }

        void CloseApp(Tab t)
        {
            apps.Remove(t);
            t.Core = null;
            t.View.Dispose();
            UpdateAppIcons();
        }

        void ToggleWhatsApp()
        {
            Tab wa = apps.Find(a => a.Wa);
            if (wa != null && wa == shownApp) { HideApp(); Select(selected); return; }
            ShowApp(wa ?? NewApp(WaUrl, null, null));
        }

        // Her posta kutusu kendi profilinde açılır; böylece hesaplar birbirine karışmaz.
        void ShowMailMenu()
        {
            ContextMenuStrip m = new ContextMenuStrip { Font = uiFont, ShowImageMargin = false };
            foreach (Entry box in Store.Mailboxes)
            {
                string id = box.Time.Ticks.ToString();
                m.Items.Add(new ToolStripMenuItem(box.Title.Replace("&", "&&"), null, delegate
                {
                    Tab t = apps.Find(a => a.MailId == id);
                    if (t != null && t == shownApp) { HideApp(); Select(selected); return; }
                    ShowApp(t ?? NewApp(box.Url, id, "posta_" + id));
                }) { ToolTipText = box.Url, Checked = shownApp != null && shownApp.MailId == id });
            }
            if (Store.Mailboxes.Count > 0) { m.Items.Add(new ToolStripSeparator()); }
            Tab cur = selected;
            bool page = cur != null && cur.Core != null && cur.Internal == null && cur.Core.Source.StartsWith("http");
            m.Items.Add(new ToolStripMenuItem("Posta kutusu ekle (bu sayfa)", null, delegate
            {
                Store.Mailboxes.Add(new Entry { Time = DateTime.Now, Url = cur.Core.Source, Title = cur.Title });
                Store.SaveMailboxes();
                UpdateAppIcons();
            }) { Enabled = page });
            m.Closed += delegate { PopupClosedAt = DateTime.Now; };
            m.Show(btnMail, new Point(btnMail.Width - m.PreferredSize.Width, btnMail.Height));
        }

        void UpdateAppIcons()
        {
            btnWa.BackColor = btnMail.BackColor = P.Strip;
            btnWa.ForeColor = apps.Exists(a => a.Wa) ? CAccent : P.Text;
            btnMail.ForeColor = apps.Exists(a => a.MailId != null) ? CAccent : P.Text;
            if (shownApp != null) { (shownApp.Wa ? btnWa : btnMail).BackColor = P.Bar; }
        }

        void AnnounceAudio(Tab t)
        {
            bool on = t.Core != null && t.Core.IsDocumentPlayingAudio;
            if (on ? audioTabs.Add(t) : audioTabs.Remove(t)) { strip.Invalidate(); }
        }

        // Son pencere kapanırken WhatsApp arka planda tutuluyorsa pencere gizlenir, simge tepside kalır.
        bool KeepInTray(FormClosingEventArgs e)
        {
            if (quitting || windows.Count > 1 || !WaKeepAliveOn || !apps.Exists(a => a.Wa) || e.CloseReason != CloseReason.UserClosing) { return false; }
            e.Cancel = true;
            Hide();
            ContextMenuStrip m = new ContextMenuStrip { Font = uiFont, ShowImageMargin = false };
            m.Items.Add("torvavo'yu göster", null, delegate { FromTray(); });
            m.Items.Add("Çık", null, delegate { quitting = true; FromTray(); Close(); });
            Tray = new NotifyIcon { Icon = Icon, Text = TrayClip("WhatsApp · torvavo"), ContextMenuStrip = m, Visible = true };
            Tray.DoubleClick += delegate { FromTray(); };
            return true;
        }

        void FromTray()
        {
            Tray.Visible = false;
            Tray.Dispose();
            Tray = null;
            if (quitting) { return; }
            Show();
            Activate();
            ShowApp(apps.Find(a => a.Wa));
        }

        // Güncelleme hazırsa her pencere çubuğu ve görev çubuğu işaretini gösterir.
        void RefreshAlerts()
        {
            foreach (BrowserForm w in windows)
            {
                w.updUrl = updUrl;
                w.updText.Text = updText.Text;
                w.updBar.Visible = updateReady;
                w.SetOverlay();
            }
        }

        // Görev çubuğu simgesindeki küçük işaret (ITaskbarList3); COM yoksa hiçbir şey yapmaz.
        void SetOverlay()
        {
            try
            {
                ITaskbarList3 tb = (ITaskbarList3)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("56FDF344-FD6D-11d0-958A-006097C9A090")));
                tb.HrInit();
                if (!updateReady) { tb.SetOverlayIcon(Handle, IntPtr.Zero, null); return; }
                using (Bitmap b = new Bitmap(16, 16))
                {
                    using (Graphics g = Graphics.FromImage(b))
                    using (SolidBrush br = new SolidBrush(CAccent)) { g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias; g.FillEllipse(br, 2, 2, 12, 12); }
                    tb.SetOverlayIcon(Handle, b.GetHicon(), "Güncelleme hazır");
                }
            }
            catch { }
        }

        // Sayfanın asıl yazısı: JSON.stringify({ok, title, host, url, html}).
        const string ReaderJs = @"(function(){try{
var c=document.querySelector('article')||document.querySelector('main'),n=0;
if(!c){document.querySelectorAll('p').forEach(function(p){var e=p.parentElement,l=0;
for(var k=e.firstElementChild;k;k=k.nextElementSibling)if(k.tagName=='P')l+=k.textContent.length;if(l>n){n=l;c=e}})}
if(!c||c.textContent.trim().length<400)return JSON.stringify({ok:false});
c=c.cloneNode(true);
c.querySelectorAll('script,style,noscript,iframe,form,nav,aside,header,footer,button,input,select,svg').forEach(function(e){e.remove()});
c.querySelectorAll('img').forEach(function(i){if(i.getAttribute('src'))i.setAttribute('src',i.src)});
c.querySelectorAll('a').forEach(function(a){if(a.getAttribute('href'))a.setAttribute('href',a.href)});
c.querySelectorAll('*').forEach(function(e){for(var i=e.attributes.length-1;i>=0;i--){var a=e.attributes[i].name;if(a!='href'&&a!='src'&&a!='alt')e.removeAttribute(a)}});
var h=document.querySelector('h1'),t=(h&&h.textContent.trim())||document.title;
return JSON.stringify({ok:true,title:t,host:location.host,url:location.href,html:c.innerHTML});
}catch(e){return JSON.stringify({ok:false})}})()";

        // Açıkken (window.__torvavoOto) biten kısa videodan sonrakine geçer.
        const string AutoScrollJs = @"(function(){
document.addEventListener('play',function(e){if(window.__torvavoOto&&e.target.tagName=='VIDEO')e.target.loop=false},true);
document.addEventListener('ended',function(e){if(!window.__torvavoOto||e.target.tagName!='VIDEO')return;
var b=document.querySelector('#navigation-button-down button,[data-e2e=arrow-right],button[aria-label*=Next]');
if(b){b.click();return}
document.dispatchEvent(new KeyboardEvent('keydown',{key:'ArrowDown',keyCode:40,bubbles:true}));
window.scrollBy(0,window.innerHeight)},true)})();";
    }
}
