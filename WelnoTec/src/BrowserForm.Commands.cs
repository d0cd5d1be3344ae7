using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace WelnoTec
{
    internal partial class BrowserForm : Form
    {
        internal const string Home = "about:blank";
        const string Search = "https://www.google.com/search?q=";
        // Noktalı dörtlü, isteğe bağlı port ve yol: "192.168.1.1", "10.0.0.2:8080/panel".
        static readonly Regex Ipv4 = new Regex(@"^\d{1,3}(\.\d{1,3}){3}(:\d+)?([/?#].*)?$");
        static readonly int[] ZoomSteps = { 25, 33, 50, 67, 75, 80, 90, 100, 110, 125, 150, 175, 200, 250, 300, 400, 500 };
        static readonly Regex ShortVideo = new Regex(@"^https?://([^/]*\.)?(youtube\.com/shorts/|instagram\.com/reels?/|tiktok\.com/)", RegexOptions.IgnoreCase);
        static bool autoAsked;
        ZoomPopup zoomPopup;

        internal class MenuCmd
        {
            public string Label, Keys, Glyph;
            public bool Sub;
            public bool Enabled = true;
            public Action Run;
        }

        // Ctrl+Enter yalın bir kelimeyi .com adresine tamamlar: "ornek" → https://www.ornek.com/
        internal static string UrlFromKeys(string text, KeyEventArgs e)
        {
            string s = (text ?? "").Trim();
            if (e.Control && Regex.IsMatch(s, @"^[\p{L}\p{N}-]+$")) { return "https://www." + s + ".com/"; }
            return ToUrl(text);
        }

        internal static string ZoomText(double zoom) { return "%" + (int)Math.Round(zoom * 100); }

        internal double Zoom()
        {
            Tab t = Cur();
            return t == null ? 1.0 : t.Zoom / 100.0;
        }

        // Bir sonraki (ya da önceki) sabit yakınlaştırma adımı; uçlarda durur.
        internal void ZoomStep(int d)
        {
            int p = (int)Math.Round(Zoom() * 100), i = 0;
            while (i < ZoomSteps.Length - 1 && ZoomSteps[i] < p) { i++; }
            if (d < 0 || ZoomSteps[i] == p) { i += d; }
            SetZoom(ZoomSteps[Math.Max(0, Math.Min(ZoomSteps.Length - 1, i))] / 100.0);
        }

        internal void SetZoom(double zoom)
        {
            Tab t = Cur();
            if (t == null) { return; }
            t.Zoom = (int)Math.Round(zoom * 100);
            t.View.ZoomFactor = zoom;
            UpdateZoom();
        }

        void UpdateZoom()
        {
            bool normal = Zoom() == 1.0;
            btnZoom.Visible = !normal;
            btnZoom.Text = normal ? "" : ZoomText(Zoom());
            if (zoomPopup != null && !zoomPopup.IsDisposed) { zoomPopup.UpdateValue(); }
        }

        void ShowZoom(Control anchor)
        {
            if ((DateTime.Now - PopupClosedAt).TotalMilliseconds < 250) { return; }
            zoomPopup = new ZoomPopup(this);
            zoomPopup.ShowBelow(anchor.PointToScreen(new Point(anchor.Width, anchor.Height + S(4f))), true);
        }

        // Biçim Pencere.Bicim ile aynı: 1.4.3 → "1.4.03".
        internal static string VersionText(Version v = null)
        {
            v = v ?? typeof(Program).Assembly.GetName().Version;
            return v.Major + "." + v.Minor + "." + Math.Max(0, v.Build).ToString("00");
        }

        string TitleSuffix() { return priv ? " — Gizli · torvavo" : " — torvavo"; }

        // NotifyIcon.Text en çok 63 karakter alır.
        internal static string TrayClip(string s) { return s.Length > 63 ? s.Substring(0, 62) + "…" : s; }

        internal static string ReleaseText()
        {
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("surum_notlari.md"))
            using (StreamReader r = new StreamReader(s)) { return r.ReadToEnd(); }
        }

        // Sürüm değiştiyse (ve önceden bir sürüm kayıtlıysa) bu sürümün notları bir kartla gösterilir.
        void MaybeShowWhatsNew()
        {
            string v = VersionText(), old = Store.Setting("son_surum", "");
            if (old == v) { return; }
            Store.SetSetting("son_surum", v);
            if (old.Length == 0) { return; }
            string date = null;
            List<string> notes = new List<string>();
            foreach (string ln in ReleaseText().Split('\n'))
            {
                string L = ln.Trim();
                if (L.StartsWith("## "))
                {
                    if (date != null) { break; }
                    string[] parca = L.Substring(3).Split('|');
                    if (parca[0].Trim() == v) { date = parca.Length > 1 ? parca[1].Trim() : ""; }
                }
                else if (L.StartsWith("- ") && date != null) { notes.Add(L.Substring(2)); }
            }
            if (notes.Count > 0) { BeginInvoke((Action)delegate { new WhatsNewCard(this, v, date, notes).ShowOver(); }); }
        }

        internal void OpenNotesPage() { NewTab("https://releases.example/torvavo"); }

        void OpenPrivateWindow() { new BrowserForm(null, true).Show(); }

        void PrintPage()
        {
            Tab t = Cur();
            try { if (t != null && t.Core != null) { t.Core.ShowPrintUI(); } }
            catch { }
        }

        void ShowClearData()
        {
            using (ClearDataDialog d = new ClearDataDialog(this)) { d.ShowDialog(this); }
        }

        void ShowPermissions()
        {
            Tab t = Cur();
            if (t == null || t.Core == null) { return; }
            string origin = null;
            Uri u;
            if (Uri.TryCreate(t.Core.Source, UriKind.Absolute, out u) && (u.Scheme == "http" || u.Scheme == "https"))
                origin = u.GetLeftPart(UriPartial.Authority);
            using (PermissionsDialog d = new PermissionsDialog(this, t.Core.Profile, origin)) { d.ShowDialog(this); }
        }

        void ShowPalette()
        {
            List<PaletteItem> items = new List<PaletteItem>();
            foreach (Tab t in tabs)
            {
                items.Add(new PaletteItem { Glyph = "\uE288", Title = t.Title, Sub = Favicons.Host(t.Core != null ? t.Core.Source : t.Pending), Kind = "Sekme", Run = delegate { Select(t); } });
            }
            foreach (MenuCmd c in MenuCommands())
                if (!c.Sub && c.Enabled) { items.Add(new PaletteItem { Glyph = c.Glyph, Title = c.Label, Sub = c.Keys, Kind = "Komut", Always = true, Run = c.Run }); }
            items.Add(new PaletteItem { Glyph = "\uE4A6", Title = "Tüm geçmişi sil", Kind = "Komut", Always = true, Run = ClearAllHistory });
            foreach (Entry b in Store.Bookmarks) { items.Add(Place(b, "\uE46A", "Yer imi")); }
            for (int i = Store.History.Count - 1; i >= 0; i--) { items.Add(Place(Store.History[i], "\uE1A0", "Geçmiş")); }
            CommandPalette p = new CommandPalette(this, items);
            Point at = PointToScreen(new Point((ClientSize.Width - p.Width) / 2, S(48)));
            p.ShowBelow(at, false);
        }

        PaletteItem Place(Entry e, string glyph, string kind)
        {
            string url = e.Url;
            return new PaletteItem { Glyph = glyph, Title = string.IsNullOrEmpty(e.Title) ? url : e.Title, Sub = url, Kind = kind, Run = delegate { Navigate(Cur(), url); } };
        }

        internal void PaletteGo(string raw)
        {
            string url = ToUrl(raw);
            Tab t = Cur();
            if (url == null) { return; }
            if (t == null) { NewTab(url); } else { Navigate(t, url); }
        }

        // Oturum: açık sekmelerin adresleri; gizli pencerede hiç yazılmaz.
        void RestoreOrStart()
        {
            foreach (Entry e in Store.LoadSession()) { NewTab(e.Url, selected == null).Title = e.Title; }
            string url = ToUrl(startUrl);
            if (url != null) { NewTab(url); }
            if (tabs.Count == 0) { NewTab(Home); }
        }

        // Sekmenin oturumda ve kapatılanlarda tutulan adresi; iç sayfa ve boş sekme için null.
        static string KeptUrl(Tab t)
        {
            string url = t.Core != null ? t.Core.Source : t.Pending;
            return t.Internal == null && !string.IsNullOrEmpty(url) && url != Home ? url : null;
        }

        void SaveOpen()
        {
            if (priv) { return; }
            List<Entry> list = new List<Entry>();
            foreach (BrowserForm w in windows)
            {
                if (w.priv) { continue; }
                foreach (Tab t in w.tabs)
                {
                    string url = KeptUrl(t);
                    if (url != null) { list.Add(new Entry { Time = DateTime.Now, Url = url, Title = t.Title }); }
                }
            }
            Store.SaveSession(list);
        }

        bool Shortcut(Keys k)
        {
            Tab t = Cur();
            switch (k)
            {
                case Keys.Control | Keys.T: ShowNewTab(); break;
                case Keys.Control | Keys.Shift | Keys.N: OpenPrivateWindow(); break;
                case Keys.Control | Keys.Shift | Keys.A: ShowPalette(); break;
                case Keys.Control | Keys.F: FindInPage(); break;
                case Keys.F9: ToggleReader(); break;
                case Keys.Control | Keys.P: PrintPage(); break;
                case Keys.Control | Keys.S: SavePageAs(); break;
                case Keys.Control | Keys.Shift | Keys.T: ReopenClosed(); break;
                case Keys.Control | Keys.J: ShowDownloads(); break;
                case Keys.Control | Keys.H: ShowHistory(); break;
                case Keys.Control | Keys.Shift | Keys.Delete: ShowClearData(); break;
                case Keys.F12: if (t != null && t.Core != null) { t.Core.OpenDevToolsWindow(); } break;
                case Keys.Control | Keys.D: ToggleBookmark(); break;
                case Keys.Control | Keys.L: FocusAddress(); break;
                case Keys.F5: if (t != null && t.Core != null) { t.Core.Reload(); } break;
                case Keys.Control | Keys.W: if (selected != null && shownApp == null) { CloseTab(selected); } break;
                case Keys.Control | Keys.Tab: if (tabs.Count > 0) { Select(tabs[(tabs.IndexOf(selected) + 1) % tabs.Count]); } break;
                case Keys.Control | Keys.Oemplus: case Keys.Control | Keys.Add: ZoomStep(1); break;
                case Keys.Control | Keys.OemMinus: case Keys.Control | Keys.Subtract: ZoomStep(-1); break;
                case Keys.Control | Keys.D0: case Keys.Control | Keys.NumPad0: SetZoom(1.0); break;
                case Keys.F11: SetFullScreen(!fullScreen); break;
                case Keys.Alt | Keys.Left: if (t != null && t.Core != null && t.Core.CanGoBack) { t.Core.GoBack(); } break;
                case Keys.Alt | Keys.Right: if (t != null && t.Core != null && t.Core.CanGoForward) { t.Core.GoForward(); } break;
                default: return false;
            }
            return true;
        }

        // Kısa video sayfalarında otomatik kaydırma düğmesi; ilk seferde bir kez sorulur.
        void UpdateAutoButton(string src)
        {
            bool shorts = ShortVideo.IsMatch(src);
            bool on = Store.Setting("oto_kaydirma", "0") == "1";
            btnAuto.Visible = shorts;
            btnAuto.ForeColor = on ? CAccent : P.Text;
            Tab t = Cur();
            if (!shorts || t == null || t.Core == null) { return; }
            t.Core.ExecuteScriptAsync("window.__torvavoOto=" + (on ? "true" : "false"));
            if (on || autoAsked || Store.Setting("oto_sorma", "0") == "1" || !Visible) { return; }
            autoAsked = true;
            AutoHint hint = new AutoHint(this);
            hint.Chosen += choice =>
            {
                hint.Close();
                if (choice == 0) { ToggleAutoScroll(); }
                else if (choice == 2) { Store.SetSetting("oto_sorma", "1"); }
            };
            hint.ShowAt(btnAuto.PointToScreen(new Point(btnAuto.Width / 2, btnAuto.Height)));
        }

        void ToggleAutoScroll()
        {
            Store.SetSetting("oto_kaydirma", Store.Setting("oto_kaydirma", "0") == "1" ? "0" : "1");
            UpdateChrome();
        }
    }
}
