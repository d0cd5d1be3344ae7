/*
 * Part of the browser's main form. It turns address-bar text into a URL and drives the current
 * tab's WebView2 core: navigate, reload or stop, bookmark toggling and dev tools. UpdateChrome
 * keeps the toolbar, star, title and address box in step with that tab, and the theme code
 * recolours everything and calls it again. Cur() supplies the tab each action works on, and a
 * tab's Core stays null until WebView2 is ready. Internal pages (history, release notes) are built
 * as HTML strings, tagged through Tab.Internal and then loaded with NavigateToString.
 * PopupClosedAt, which ShowUnderGear sets, stops a popup from reopening on the same click that
 * closed it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace WelnoTec
{
    internal partial class BrowserForm : Form
    {
        // ---------- sekmeler ----------

        // Adres çubuğu bir URL ve/veya arama terimi alır:
        // boş → hiçbir şey, URL şeması → olduğu gibi, bilgisayarda var olan bir
        // dosya → file: adresi, noktalı tek kelime → alan adı, aksi halde arama.
        internal static string ToUrl(string input)
        {
            // Null and blank input both give null, and callers treat null as nothing to do.
            if (input == null) { return null; }
            string s = input.Trim();
            if (s.Length == 0) { return null; }
            if (File.Exists(s)) { return new Uri(Path.GetFullPath(s)).AbsoluteUri; }
            // Any text containing "://" passes unchanged, as do the about:, edge: and data:
            // prefixes.
            if (s.Contains("://") || s.StartsWith("about:") || s.StartsWith("edge:") || s.StartsWith("data:"))
                return s;
            if (!s.Contains(" "))
            {
                if (s.StartsWith("localhost") || Ipv4.IsMatch(s))
                {
                    return "http://" + s;
                }
                if (s.Contains(".") && !s.EndsWith(".")) { return "https://" + s; }
            }
            // Everything else is searched. EscapeDataString percent-encodes the text, so "a b" is
            // appended as "a%20b".
            return Search + Uri.EscapeDataString(s);
        }

        void Navigate(Tab t, string url)
        {
            if (t == null || url == null) { return; }
            // The URL is parked in Pending rather than dropped. UpdateChrome shows Pending in the
            // address box while Core is still null.
            if (t.Core == null) { t.Pending = url; return; }    // WebView2 henüz gelmedi
            // When Navigate rejects the URL with ArgumentException, the same text is sent to the
            // search engine instead.
            try { t.Core.Navigate(url); }
            catch (ArgumentException) { t.Core.Navigate(Search + Uri.EscapeDataString(url)); }
        }

        void AddressKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                // Suppressing the key press stops Enter from reaching the text box as a character
                // or beep.
                e.SuppressKeyPress = true;
                string url = UrlFromKeys(address.Text, e);
                Tab t = Cur();
                // Alt+Enter, or Enter while an app view (shownApp) is showing, opens a new tab.
                // UpdateChrome(true) first puts the current tab's own address back into the box.
                if (url != null && (e.Alt || shownApp != null)) { UpdateChrome(true); NewTab(url); }
                else if (url != null && t != null) { Navigate(t, url); t.View.Focus(); }
            }
            else if (e.KeyCode == Keys.Escape)
            {
                e.SuppressKeyPress = true;
                // Escape throws away the edit by forcing the box back to the tab's address.
                UpdateChrome(true);
                Tab t = Cur();
                if (t != null) { t.View.Focus(); }
            }
        }

        void ReloadOrStop()
        {
            Tab t = Cur();
            if (t == null || t.Core == null) { return; }
            // While loading, the one button acts as Stop; UpdateChrome swaps its glyph on
            // t.Loading.
            if (t.Loading) { t.Core.Stop(); return; }
            t.Core.Reload();
        }

        void FocusAddress() { address.Focus(); address.SelectAll(); }

        void ReopenClosed()
        {
            // closed is a stack, so the most recently closed tab comes back first.
            if (closed.Count > 0) { NewTab(closed.Pop()); }
        }

        void Suggest(string url)
        {
            // suggestSet.Add returns false for a URL already seen, so each URL enters the
            // autocomplete list only once.
            if (suggestSet.Add(url)) { address.AutoCompleteCustomSource.Add(url); }
        }

        /// <summary>
        /// Messages are shown in the window title, not in a status bar.
        /// </summary>
        void Status(string msg) { Text = msg + " — torvavo"; }

        void UpdateChrome(bool forceAddress = false)
        {
            Tab t = Cur();
            if (t == null) { return; }
            CoreWebView2 w = t.Core;
            // "about:blank" adres çubuğunda boş gösterilir.
            string src = t.Internal ?? (w != null ? w.Source : t.Pending) ?? "";
            if (src == "about:blank") { src = ""; }
            UpdateAutoButton(src);
            // The box is left alone only while the user is editing it (focused and modified),
            // unless forceAddress overrides that.
            if (forceAddress || (!address.Focused || !address.Modified)) { address.Text = src; }
            btnBack.Enabled = w != null && w.CanGoBack;
            btnFwd.Enabled = w != null && w.CanGoForward;
            btnReload.Text = t.Loading ? "\uE4F6" : "\uE036";
            // The star is filled only on real pages whose exact source is already bookmarked.
            bool starred = t.Internal == null && w != null && Store.BookmarkIndex(w.Source) >= 0;
            btnStar.Font = starred ? iconFill : iconFont;           // dolu
            btnStar.ForeColor = starred ? CAccent : P.Text;
            btnStar.Enabled = t.Internal == null;
            Text = (string.IsNullOrEmpty(t.Title) ? "" : t.Title + " — ") + (priv ? "Gizli · torvavo" : "torvavo");
            // Only the pill rectangle of the strip is repainted.
            strip.Invalidate(pill);
            UpdateZoom();
        }

        internal void OpenTab(string url) { NewTab(url); }

        void ShowNewTab()
        {
            // env null means the WebView2 environment is not ready, so no tab could be created.
            if (env == null) { return; }
            // The 250 ms guard stops the click that closed a popup from reopening one straight
            // away.
            if ((DateTime.Now - PopupClosedAt).TotalMilliseconds < 250)
                return;
            Rectangle plus = PlusRect();
            new NewTabPopup(this).ShowBelow(strip.PointToScreen(new Point(plus.X, strip.Height + S(2f))), false);
        }

        // --- ayarlar ---

        void ShowSettings()
        {
            if ((DateTime.Now - PopupClosedAt).TotalMilliseconds < 250)
                return;         // aynı tıklamayla hem kapatılıp hem açılmasın
            // The anchor is the gear's bottom-right corner plus a small gap.
            new SettingsPopup(this)
                .ShowBelow(btnGear.PointToScreen(new Point(btnGear.Width, btnGear.Height + S(4f))), true);
        }

        internal void SetTheme(string key)
        {
            // The key is saved under "tema" and applied at once. ApplyTheme knows "koyu" and
            // "sistem", and any other key gives the light palette.
            Theme = key;
            Store.SetSetting("tema", key);
            ApplyTheme();
        }

        // HKCU'da tutulan Personalize anahtarındaki AppsUseLightTheme; 1 açık, 0 koyu. Anahtar
        // yoksa koyu kabul edilmiyor, açık temaya düşülüyor.
        static bool SystemDark()
        {
            try
            {
                const string Key = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
                // The default of 1 means a missing value reads as light. A missing key makes
                // GetValue return null, which fails the int test too.
                object v = Microsoft.Win32.Registry.GetValue(Key, "AppsUseLightTheme", 1);
                return v is int && (int)v == 0;
            }
            catch { return false; }
        }

        void OnSystemPrefs(object sender, Microsoft.Win32.UserPreferenceChangedEventArgs e)
        {
            // The preference event is marshalled onto the UI thread with BeginInvoke. That needs a
            // created handle, hence the IsHandleCreated check, and it only matters when following
            // the system.
            if (Theme == "sistem" && IsHandleCreated) { BeginInvoke((Action)ApplyTheme); }
        }

        CoreWebView2PreferredColorScheme SchemeFor()
        {
            // Auto leaves pages to follow the OS setting; otherwise pages get the scheme of the
            // chosen palette.
            if (Theme == "sistem") { return CoreWebView2PreferredColorScheme.Auto; }
            return P.Dark ? CoreWebView2PreferredColorScheme.Dark : CoreWebView2PreferredColorScheme.Light;
        }

        void ApplyTheme()
        {
            // && binds before ||, so the dark palette is chosen for "koyu", or for "sistem" when
            // SystemDark() is true.
            P = Theme == "koyu" || (Theme == "sistem" && SystemDark()) ? Pal.DarkPal : Pal.Light;
            BackColor = content.BackColor = P.Bar;
            strip.BackColor = P.Strip;
            // Only Buttons directly inside the strip are recoloured here; the others are handled
            // one by one below.
            foreach (Control c in strip.Controls)
            {
                Button b = c as Button;
                if (b != null)
                {
                    b.BackColor = P.Strip;
                    b.ForeColor = P.Text;
                    b.FlatAppearance.MouseOverBackColor = P.Hover;
                    b.FlatAppearance.MouseDownBackColor = P.Press;
                }
            }
            btnStar.BackColor = P.Bar;
            btnZoom.BackColor = P.Bar;
            btnZoom.FlatAppearance.MouseOverBackColor = P.Strip;
            UpdateAppIcons();
            // The button of the app currently shown takes the bar colour, so it looks joined to
            // the content area.
            if (shownApp != null) { (shownApp.Wa ? btnWa : btnMail).BackColor = P.Bar; }
            btnStar.FlatAppearance.MouseOverBackColor = P.Strip;
            btnX.FlatAppearance.MouseOverBackColor = CCloseHover;
            btnX.FlatAppearance.MouseDownBackColor = Color.FromArgb(148, 31, 20);
            address.BackColor = P.Bar;
            address.ForeColor = P.Text;
            foreach (Tab t in tabs) { t.View.DefaultBackgroundColor = P.Bar; }
            // PreferredColorScheme is a profile setting, so setting it through one initialised
            // core is enough. Tabs without a core are skipped.
            Tab any = tabs.Find(delegate(Tab t) { return t.Core != null; });
            if (any != null) { any.Core.Profile.PreferredColorScheme = SchemeFor(); }
            ToolStripManager.Renderer = new ThemedRenderer(P);
            // The window-frame call needs a real handle and is skipped before one exists.
            if (IsHandleCreated) { Dwm.Dark(Handle, P.Dark); }
            UpdateChrome();
            // The update bar keeps its own tinted colours, and its text and close button follow
            // the palette.
            updBar.BackColor = P.Dark ? Color.FromArgb(14, 42, 54) : Color.FromArgb(230, 248, 255);
            updText.ForeColor = updX.ForeColor = P.Text;
            updX.BackColor = updBar.BackColor;
            updX.FlatAppearance.MouseOverBackColor = P.Hover;
            strip.Invalidate();
        }

        static Version Norm(Version v)
        {
            return new Version(v.Major, Math.Max(0, v.Minor), Math.Max(0, v.Build), Math.Max(0, v.Revision));
        }

        void ToggleBookmark()
        {
            Tab t = Cur();
            // Bookmarks are not offered on internal pages or before the core exists, matching the
            // star being disabled there.
            if (t == null || t.Core == null || t.Internal != null) { return; }
            string url = t.Core.Source;
            if (string.IsNullOrEmpty(url) || url == "about:blank") { return; }
            int i = Store.BookmarkIndex(url);
            // This is a toggle: an existing entry is removed by index, otherwise the page is added
            // with its current document title.
            if (i >= 0) { Store.RemoveBookmark(i); }
            else { Store.AddBookmark(url, t.Core.DocumentTitle); Suggest(url); }
            UpdateChrome();
        }

        // " › " ile bölünmüş bir klasör yolunun menüsü, yoksa kurulur.
        static ToolStripMenuItem FolderMenu(ToolStripMenuItem root, string path, Dictionary<string, ToolStripMenuItem> made)
        {
            // An empty path means the top level, so items go straight into root.
            if (string.IsNullOrEmpty(path)) { return root; }
            ToolStripMenuItem m;
            if (made.TryGetValue(path, out m)) { return m; }
            // The split is at the last separator. For "A › B › C", the parent "A › B" is built
            // recursively (creating "A" under root), and this item is labelled "C".
            int cut = path.LastIndexOf(" › ");
            ToolStripMenuItem parent = FolderMenu(root, cut < 0 ? "" : path.Substring(0, cut), made);
            // The ampersand is doubled so WinForms shows it literally instead of treating it as a
            // mnemonic.
            m = new ToolStripMenuItem((cut < 0 ? path : path.Substring(cut + " › ".Length)).Replace("&", "&&"));
            ((ToolStripDropDownMenu)m.DropDown).ShowImageMargin = false;
            parent.DropDownItems.Add(m);
            // made is keyed by full path, so folders that share a prefix reuse the same menus.
            made[path] = m;
            return m;
        }

        internal List<MenuCmd> MenuCommands()
        {
            // The list is rebuilt on every call, so the zoom text and the Enabled flag of "reopen
            // closed" reflect the current state.
            List<MenuCmd> c = new List<MenuCmd>();
            c.Add(new MenuCmd { Label = "Yeni sekme", Keys = "Ctrl+T", Glyph = "\uE3D4", Run = ShowNewTab });
            c.Add(new MenuCmd { Label = "Yeni gizli pencere", Keys = "Ctrl+Shift+N", Glyph = "\uE224", Run = OpenPrivateWindow });
            c.Add(new MenuCmd { Label = "Komut paleti", Keys = "Ctrl+Shift+A", Glyph = "\uE1C4", Run = ShowPalette });
            c.Add(new MenuCmd { Label = "Sayfada bul", Keys = "Ctrl+F", Glyph = "\uE30C", Run = FindInPage });
            c.Add(new MenuCmd { Label = "Yakınlaştırma", Keys = ZoomText(Zoom()), Glyph = "\uE310", Run = delegate { ShowZoom(btnGear); } });
            c.Add(new MenuCmd { Label = "Okuma modu", Keys = "F9", Glyph = "\uE8F2", Run = ToggleReader });
            c.Add(new MenuCmd { Label = "Yazdır ya da PDF olarak kaydet", Keys = "Ctrl+P", Glyph = "\uE3DC", Run = PrintPage });
            c.Add(new MenuCmd { Label = "Sayfayı farklı kaydet", Keys = "Ctrl+S", Glyph = "\uE248", Run = SavePageAs });
            c.Add(new MenuCmd { Label = "Kapatılan sekmeyi aç", Keys = "Ctrl+Shift+T", Glyph = "\uE038", Enabled = closed.Count > 0, Run = ReopenClosed });
            // Sub entries open their own context menu under the gear rather than running an action
            // straight away.
            c.Add(new MenuCmd { Label = "Yer imleri", Glyph = "\uE46A", Sub = true, Run = ShowBookmarksMenu });
            c.Add(new MenuCmd { Label = "Yer imlerini ve geçmişi al", Glyph = "\uE20C", Sub = true, Run = ShowChromeMenu });
            c.Add(new MenuCmd { Label = "İndirilenler", Keys = "Ctrl+J", Glyph = "\uE20C", Run = ShowDownloads });
            c.Add(new MenuCmd { Label = "Geçmiş", Keys = "Ctrl+H", Glyph = "\uE1A0", Run = ShowHistory });
            c.Add(new MenuCmd { Label = "Tarama verilerini temizle…", Keys = "Ctrl+Shift+Del", Glyph = "\uE4A6", Run = ShowClearData });
            c.Add(new MenuCmd { Label = "Site izinleri…", Glyph = "\uE40C", Run = ShowPermissions });
            c.Add(new MenuCmd { Label = "Sürüm notları", Keys = "torvavo " + VersionText(), Glyph = "\uE2CE", Run = ShowReleaseNotes });
            // Dev tools open only when the current tab has a core.
            c.Add(new MenuCmd { Label = "Geliştirici araçları", Keys = "F12", Glyph = "\uE1BC", Run = delegate { Tab t = Cur(); if (t != null && t.Core != null) { t.Core.OpenDevToolsWindow(); } } });
            return c;
        }

        // Menü dişlinin altından açılır.
        void ShowUnderGear(ContextMenuStrip m)
        {
            // Closing records the time for the reopen guard. Dispose is queued with BeginInvoke so
            // it runs after the Closed handlers finish.
            m.Closed += delegate { PopupClosedAt = DateTime.Now; m.BeginInvoke((Action)m.Dispose); };
            // The X offset lines up the menu's right edge with the gear's right edge.
            m.Show(btnGear, new Point(btnGear.Width - m.PreferredSize.Width, btnGear.Height));
        }

        void ShowBookmarksMenu()
        {
            // mn is only a temporary root for building the folder tree; its items are moved into m
            // below.
            ToolStripMenuItem mn = new ToolStripMenuItem();
            if (Store.Bookmarks.Count == 0)
                mn.DropDownItems.Add(new ToolStripMenuItem("(henüz yok — Ctrl+D)") { Enabled = false });
            Dictionary<string, ToolStripMenuItem> made = new Dictionary<string, ToolStripMenuItem>();
            foreach (Entry b in Store.Bookmarks)
            {
                string url = b.Url;
                // Titles over 60 characters are cut to 57 plus an ellipsis.
                string t = b.Title.Length > 60 ? b.Title.Substring(0, 57) + "…" : b.Title;
                ToolStripMenuItem item = new ToolStripMenuItem(t.Replace("&", "&&"),
                    null, delegate { Navigate(Cur(), url); }) { ToolTipText = url };
                FolderMenu(mn, b.Folder, made).DropDownItems.Add(item);
            }
            ContextMenuStrip m = new ContextMenuStrip { Font = uiFont, ShowImageMargin = false };
            // The items are copied out first: Mono does not take an item added to another strip
            // out of mn's collection.
            ToolStripItem[] items = new ToolStripItem[mn.DropDownItems.Count];
            mn.DropDownItems.CopyTo(items, 0);
            mn.DropDownItems.Clear();
            m.Items.AddRange(items);
            ShowUnderGear(m);
        }

        // Chrome yer imleri ve Chrome/Edge geçmişi; parola ve çerez alınmaz.
        void ShowChromeMenu()
        {
            ContextMenuStrip m = new ContextMenuStrip { Font = uiFont, ShowImageMargin = false };
            // Each profile found gets one menu item showing its name and count.
            List<ChromeIceAktar.Profil> profiller = ChromeIceAktar.Profiller();
            m.Items.Add(new ToolStripMenuItem("Chrome yer imleri") { Enabled = false });
            if (profiller.Count == 0)
                m.Items.Add(new ToolStripMenuItem("(Chrome yer imi bulunamadı)") { Enabled = false });
            foreach (ChromeIceAktar.Profil pr in profiller)
            {
                m.Items.Add(new ToolStripMenuItem((pr.Ad + "  (" + pr.Sayi + ")").Replace("&", "&&"), null,
                    delegate
                    {
                        // n is the number of bookmarks actually added. Zero means everything in
                        // the profile was already present, and a different message is shown.
                        int n = Store.ImportBookmarks(ChromeIceAktar.Oku(pr.Klasor));
                        // Every bookmark is offered to autocomplete again; Suggest drops the ones
                        // it already has.
                        foreach (Entry b in Store.Bookmarks) { Suggest(b.Url); }
                        MessageBox.Show(this, n > 0
                            ? n + " yer imi alındı. ⚙ › Yer imleri altında, Chrome'daki klasörleriyle duruyor."
                            : "Yeni yer imi yok; bu profildekilerin hepsi zaten torvavo'de.",
                            "torvavo", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }));
            }
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add(new ToolStripMenuItem("Geçmiş (parola ve çerez alınmaz)") { Enabled = false });
            List<GecmisIceAktar.Kaynak> kaynaklar = GecmisIceAktar.Kaynaklar();
            if (kaynaklar.Count == 0)
                m.Items.Add(new ToolStripMenuItem("(Chrome ya da Edge geçmişi bulunamadı)") { Enabled = false });
            foreach (GecmisIceAktar.Kaynak k in kaynaklar)
            {
                // The count is appended only when it is above zero.
                m.Items.Add(new ToolStripMenuItem((k.Tarayici + " · " + k.Ad + (k.Sayi > 0 ? "  (" + k.Sayi + ")" : "")).Replace("&", "&&"), null,
                    delegate { ImportBrowserHistory(k); }));
            }
            ShowUnderGear(m);
        }

        void ShowHistory()
        {
            Tab t = Cur();
            // Without a ready core the page cannot be loaded, so a new tab opens at Home instead.
            if (t == null || t.Core == null) { NewTab(Home); return; }
            StringBuilder sb = new StringBuilder();
            sb.Append("<!doctype html><html lang=tr><meta charset=utf-8><title>Geçmiş</title><style>")
              .Append("body{font:15px 'Segoe UI',sans-serif;color:#1f2328;background:#fff;margin:0}")
              .Append("main{max-width:760px;margin:0 auto;padding:32px 24px}")
              .Append("h1{font-size:26px;font-weight:600;margin:0 0 18px}")
              .Append("input{width:100%;box-sizing:border-box;font:inherit;padding:10px 16px;border:0;border-radius:999px;")
              .Append("background:#f1f3f5;outline:none}input:focus{box-shadow:0 0 0 2px #00bffe}")
              .Append("h2{font-size:13px;font-weight:600;color:#6b7280;text-transform:uppercase;letter-spacing:.06em;margin:26px 0 6px}")
              .Append("a{display:flex;gap:14px;padding:7px 10px;margin:0 -10px;border-radius:8px;color:inherit;text-decoration:none}")
              .Append("a:hover{background:#f1f3f5}a time{color:#6b7280;font-variant-numeric:tabular-nums;flex:none}")
              .Append("a span{overflow:hidden;text-overflow:ellipsis;white-space:nowrap}a small{color:#6b7280;margin-left:6px}")
              .Append("p{color:#6b7280}")
              .Append("@media (prefers-color-scheme:dark){body{background:#232529;color:#e6e7e9}input,a:hover{background:#2a2c31;color:inherit}")
              .Append("a time,a small,h2,p{color:#9aa0a6}}")
              .Append("</style><main><h1>Geçmiş</h1>")
              .Append("<input id=q placeholder='Geçmişte ara' autofocus>");
            // An empty history still gets the search box and a short note.
            if (Store.History.Count == 0) { sb.Append("<p>Geçmiş boş.</p>"); }
            string day = null;
            // History is walked from the end, newest first, and stops after 1500 entries.
            for (int n = 0, i = Store.History.Count - 1; i >= 0 && n < 1500; i--, n++)
            {
                Entry e = Store.History[i];
                // Today and yesterday get short labels; other days get a long tr-TR date.
                string d = e.Time.Date == DateTime.Today ? "Bugün" : e.Time.Date == DateTime.Today.AddDays(-1) ? "Dün"
                    : e.Time.ToString("d MMMM yyyy, dddd", new CultureInfo("tr-TR"));
                // A heading is written only when the day label changes, so each run of entries
                // sits under a single heading.
                if (d != day)
                {
                    sb.Append("<h2>").Append(d).Append("</h2>");
                    day = d;
                }
                string host = e.Url;
                // If the URL cannot be parsed as an absolute Uri, the whole URL is shown in place
                // of the host.
                try { host = new Uri(e.Url).Host; } catch { }
                // URL, title and host are HTML-encoded so stored text cannot add markup to the
                // page.
                sb.Append("<a href=\"").Append(WebUtility.HtmlEncode(e.Url)).Append("\"><time>")
                  .Append(e.Time.ToString("HH:mm")).Append("</time><span>")
                  .Append(WebUtility.HtmlEncode(string.IsNullOrEmpty(e.Title) ? e.Url : e.Title))
                  .Append("<small>").Append(WebUtility.HtmlEncode(host)).Append("</small></span></a>");
            }
            // A client-side filter lowercases with Turkish rules and hides every link whose text
            // and href do not contain the query.
            sb.Append("</main><script>q.oninput=function(){var v=q.value.toLocaleLowerCase('tr');")
              .Append("document.querySelectorAll('a').forEach(function(a){a.style.display=")
              .Append("(a.textContent+a.href).toLocaleLowerCase('tr').indexOf(v)<0?'none':''})}</script>");
            // Internal is set before loading, so UpdateChrome shows this address rather than the
            // raw HTML document.
            t.Internal = "torvavo://gecmis";
            t.Title = "Geçmiş";
            t.Core.NavigateToString(sb.ToString());
            UpdateChrome(true);
            strip.Invalidate();
        }

        // Sürüm notları: her "## sürüm | tarih" başlığı ve altındaki "- " maddeleri;
        // ilk başlık "Son sürüm" etiketini alır.
        internal void ShowReleaseNotes()
        {
            Tab t = Cur();
            if (t == null || t.Core == null) { NewTab(Home); return; }
            string txt = ReleaseText();
            StringBuilder sb = new StringBuilder();
            sb.Append("<!doctype html><html lang=tr><meta charset=utf-8><title>Sürüm notları</title><style>")
              .Append("body{font:15px 'Segoe UI',sans-serif;color:#1f2328;background:#fff;margin:0}")
              .Append("main{max-width:760px;margin:0 auto;padding:32px 24px}h1{font-size:26px;font-weight:600;margin:0 0 4px}")
              .Append(".simdi{color:#6b7280;margin:0 0 22px}h2{font-size:16px;font-weight:600;margin:24px 0 6px}")
              .Append("h2 time{font-weight:400;color:#6b7280;font-size:13px;margin-left:8px}ul{margin:0;padding-left:20px}li{margin:4px 0;line-height:1.5}")
              .Append(".yeni{display:inline-block;font-size:11px;font-weight:600;background:#00bffe;color:#111315;border-radius:999px;padding:1px 8px;margin-left:8px;vertical-align:2px}")
              .Append("@media (prefers-color-scheme:dark){body{background:#232529;color:#e6e7e9}.simdi,h2 time{color:#9aa0a6}}")
              .Append("</style><main><h1>Sürüm notları</h1><p class=simdi>Kurulu sürüm: ").Append(VersionText()).Append("</p>");
            // ul tracks whether a list is open; ilki is true until the first heading has been
            // written.
            bool ul = false, ilki = true;
            foreach (string ln in txt.Split('\n'))
            {
                string L = ln.Trim();
                if (L.StartsWith("## "))
                {
                    // Each new heading closes the previous version's list.
                    if (ul) { sb.Append("</ul>"); }
                    // The part before the first "|" is the heading, and a second part becomes the
                    // time label. For example, "## 2.0 | A" gives heading "2.0" with time "A".
                    string[] parca = L.Substring(3).Split('|');
                    sb.Append("<h2>").Append(WebUtility.HtmlEncode(parca[0].Trim()));
                    if (ilki) { sb.Append("<span class=yeni>Son sürüm</span>"); }
                    if (parca.Length > 1) { sb.Append("<time>").Append(WebUtility.HtmlEncode(parca[1].Trim())).Append("</time>"); }
                    sb.Append("</h2><ul>");
                    ul = true; ilki = false;
                }
                else if (L.StartsWith("- "))
                {
                    // İlk başlıktan önceki maddeler atlanır.
                    if (ul) { sb.Append("<li>").Append(WebUtility.HtmlEncode(L.Substring(2))).Append("</li>"); }
                }
            }
            // The last open list is closed; lines that are neither headings nor items are ignored.
            if (ul) { sb.Append("</ul>"); }
            sb.Append("</main>");
            t.Internal = "torvavo://surum";
            t.Title = "Sürüm notları";
            t.Core.NavigateToString(sb.ToString());
            UpdateChrome(true);
            strip.Invalidate();
        }

        void SetFullScreen(bool on)
        {
            // Repeated calls with the same state do nothing, so the saved state is not
            // overwritten.
            if (on == fullScreen) { return; }
            fullScreen = on;
            if (on)
            {
                // Border, state and bounds are saved so leaving full screen can restore them.
                preFullState = WindowState;
                preFullBorder = FormBorderStyle;
                preFullBounds = Bounds;
                strip.Visible = false;
                FormBorderStyle = FormBorderStyle.None;
                // The window is made Normal first so the new Bounds take effect instead of the
                // maximized size.
                WindowState = FormWindowState.Normal;
                Bounds = Screen.FromControl(this).Bounds;     // gerçek tam ekran: görev çubuğu kapalı
            }
            else
            {
                strip.Visible = true;
                // Border and bounds are restored while the window is still normal, then the saved
                // state is set last. A window that was maximized is maximized again with its old
                // normal bounds kept.
                FormBorderStyle = preFullBorder;
                Bounds = preFullBounds;
                WindowState = preFullState;
            }
        }

        // Son pencere konumu; ekran artık yoksa (bir izleyici takılıp çıkarılmış
        // olabilir) varsayılan boyutla ortalanmış açılıyor.
        void RestoreWindow()
        {
            // The centred default is set first, so any early return or exception still leaves a
            // usable window.
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(S(1200), S(800));
            try
            {
                if (!File.Exists(Store.WinFile)) { return; }
                // The file holds "x,y,width,height" and an optional fifth field of "1" for
                // maximized. Bad numbers throw and are caught below.
                string[] parca = File.ReadAllText(Store.WinFile).Split(',');
                Rectangle b = new Rectangle(int.Parse(parca[0]), int.Parse(parca[1]), int.Parse(parca[2]), int.Parse(parca[3]));
                bool ekran = false;
                // The saved rectangle is used only when it overlaps the working area of some
                // connected screen.
                foreach (Screen s in Screen.AllScreens) { if (s.WorkingArea.IntersectsWith(b)) { ekran = true; } }
                if (!ekran) { return; }
                StartPosition = FormStartPosition.Manual;
                Bounds = b;
                if (parca.Length > 4 && parca[4] == "1") { WindowState = FormWindowState.Maximized; }
            }
            catch { }
        }

        void SaveWindow()
        {
            try
            {
                // In full screen the saved pre-full-screen bounds are stored. When maximized,
                // RestoreBounds keeps the normal size rather than the screen size.
                Rectangle b = fullScreen ? preFullBounds : (WindowState == FormWindowState.Normal ? Bounds : RestoreBounds);
                bool maximized = fullScreen ? preFullState == FormWindowState.Maximized : WindowState == FormWindowState.Maximized;
                // The directory is created first so the write does not fail on first run; other
                // errors are ignored.
                Directory.CreateDirectory(Store.Dir);
                File.WriteAllText(Store.WinFile, b.X + "," + b.Y + "," + b.Width + "," + b.Height + "," + (maximized ? "1" : "0"));
            }
            catch { }
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // A key that Shortcut handles is consumed here, before the focused control or the page
            // sees it.
            if (Shortcut(keyData)) { return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }
}
