/*
 * Exercises BrowserForm's popups and dialogs: the new-tab popup, command palette, settings and
 * zoom popups, the what's-new card, the auto-scroll hint, the reader toggle, and the permissions
 * and clear-data dialogs. The helpers send shortcuts with Key, run menu commands by exact label
 * with Run, and turn the rectangle a named method returns into a click point with At. OpenAt opens
 * a window and waits until its page has finished loading. Tests that change Store lists, settings,
 * theme or AdBlock state restore them in finally blocks, and Dispose saves an empty session after
 * each test.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Xunit;

namespace WelnoTec.Tests.Browser
{
    // Popups and dialogs.
    public class PopupTests : IDisposable
    {
        // No tab of this test comes back in a later test's start.
        public void Dispose() { Ui.Load(); Store.SaveSession(new List<Entry>()); }

        /// <summary>
        /// Calls the form's Shortcut handler with the key combination instead of sending real key
        /// input.
        /// </summary>
        static void Key(BrowserForm f, Keys k) { Ui.Call(f, "Shortcut", k); }
        /// <summary>
        /// List.Find returns null when no command has this exact label, so a renamed label throws
        /// NullReferenceException here.
        /// </summary>
        static void Run(BrowserForm f, string label) { ((List<BrowserForm.MenuCmd>)Ui.Call(f, "MenuCommands")).Find(c => c.Label == label).Run(); }
        /// <summary>
        /// args are passed to the named method, such as an index for CmdRect or GroupRect.
        /// </summary>
        static Point At(object o, string rect, params object[] args) { return Ui.Mid((Rectangle)Ui.Call(o, rect, args)); }

        static BrowserForm OpenAt(string url)
        {
            var f = Ui.Open(url);
            // Waiting until Loading is false as well as for the source keeps later steps from
            // acting on a half-loaded page.
            Ui.Until(() => Ui.Cur(f).Core.Source == url && !Ui.Cur(f).Loading);
            return f;
        }

        static SettingsPopup Settings(BrowserForm f)
        {
            Ui.Click(Ui.Get<Button>(f, "btnGear"));
            return Ui.Shown<SettingsPopup>();
        }

        /// <summary>
        /// A group with one site is inserted at index 1 of Store.Gruplar before the window opens.
        /// Hovering GroupRect(1) selects that group, so SiteRect(0) is its site. Clicking the site
        /// must close the popup, add one tab and navigate it to the site.
        /// </summary>
        [Fact]
        public void NewTab_CtrlT_ShowsGroups_SiteOpensInNewTab()
        {
            string url = Ui.Page("Grup sitesi");
            var g = new Grup { Ad = "Deneme", Ikon = "spor" };
            g.Siteler.Add(new Entry { Url = url, Title = "Grup sitesi" });
            Ui.Load();
            Store.Gruplar.Insert(1, g);
            var f = Ui.Open();
            try
            {
                int n = Ui.Get<List<Tab>>(f, "tabs").Count;
                Key(f, Keys.Control | Keys.T);
                var p = Ui.Shown<NewTabPopup>();
                Ui.Pump();
                p.Refresh();    // groups, sites and their icons
                Point gr = At(p, "GroupRect", 1);
                // The hover is sent through OnMouseMove with no button pressed, which is how the
                // group becomes the selected one.
                Ui.Call(p, "OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, gr.X, gr.Y, 0));
                Ui.ClickAt(p, At(p, "SiteRect", 0));
                Assert.True(p.IsDisposed);
                Assert.Equal(n + 1, Ui.Get<List<Tab>>(f, "tabs").Count);
                Ui.Until(() => Ui.Cur(f).Core != null && Ui.Cur(f).Core.Source == url);
            }
            finally { Store.Gruplar.Remove(g); Ui.Close(f); }
        }

        /// <summary>
        /// Sets the search box text directly; the assertions that follow expect the shown rows to
        /// be filtered from it at once.
        /// </summary>
        static void Type(CommandPalette p, string s) { Ui.Get<TextBox>(p, "box").Text = s; }
        static void Press(CommandPalette p, Keys k) { Ui.Call(Ui.Get<TextBox>(p, "box"), "OnKeyDown", new KeyEventArgs(k)); }
        /// <summary>
        /// Reads the palette's shown list, which holds the rows currently offered.
        /// </summary>
        static IEnumerable<string> Rows(CommandPalette p, Func<PaletteItem, string> what) { return Ui.Get<List<PaletteItem>>(p, "shown").Select(what); }

        /// <summary>
        /// With no text, the palette must list only "Komut" rows. Words that match a command's
        /// title and its shortcut text select it, and Enter runs it, closing the palette and
        /// opening the internal history page. Text that matches nothing leaves a single "ara ya da
        /// adrese git" row, and Enter on it must navigate to the page.
        /// </summary>
        [Fact]
        public void Palette_CtrlShiftA_ListsCommands_EnterRunsRow_TypedTextGoes()
        {
            // path is only the url's LocalPath, so the palette must still resolve it to url when
            // the row runs.
            string url = Ui.Page("Palet hedefi"), path = new Uri(url).LocalPath;
            var f = Ui.Open();
            try
            {
                Key(f, Keys.Control | Keys.Shift | Keys.A);
                var p = Ui.Shown<CommandPalette>();
                Assert.Equal(new[] { "Komut" }, Rows(p, r => r.Kind).Distinct());
                Assert.Contains("Tüm geçmişi sil", Rows(p, r => r.Title));
                Type(p, "geçmiş ctrl+h");
                Press(p, Keys.Return);
                Assert.True(p.IsDisposed);
                Ui.Until(() => Ui.Cur(f).Internal == "torvavo://gecmis");

                Key(f, Keys.Control | Keys.Shift | Keys.A);
                p = Ui.Shown<CommandPalette>();
                Type(p, path);
                Assert.Equal(new[] { "\"" + path + "\" ara ya da adrese git" }, Rows(p, r => r.Title));
                Press(p, Keys.Return);
                Ui.Until(() => Ui.Cur(f).Core.Source == url && Ui.Cur(f).Internal == null);
            }
            finally { Ui.Close(f); }
        }

        /// <summary>
        /// Commands that open popups from the settings popup or the palette must still open them. A
        /// deactivation must also only close the new-tab popup: after OnDeactivate, a ShowNewTab
        /// call like the "+" click that caused it must leave no popup open.
        /// </summary>
        [Fact]
        public void CommandsThatClosePopups_OpenNewTabAndZoom_AClickOutsideStillJustCloses()
        {
            var f = Ui.Open();
            try
            {
                var p = Settings(f);
                Ui.ClickAt(p, At(p, "CmdRect", Ui.Get<List<BrowserForm.MenuCmd>>(p, "cmds").FindIndex(c => c.Label == "Yeni sekme")));
                Ui.Until(() => Ui.Shown<NewTabPopup>() != null);
                Ui.Call(Ui.Shown<NewTabPopup>(), "OnDeactivate", EventArgs.Empty);     // the click on "+" first closes it
                Ui.Call(f, "ShowNewTab");
                Assert.Null(Ui.Shown<NewTabPopup>());
                Ui.Pump();
                p = Settings(f);
                Ui.ClickAt(p, At(p, "CmdRect", Ui.Get<List<BrowserForm.MenuCmd>>(p, "cmds").FindIndex(c => c.Label == "Yakınlaştırma")));
                Ui.Until(() => Ui.Shown<ZoomPopup>() != null);
                Ui.Shown<ZoomPopup>().Close();
                Key(f, Keys.Control | Keys.Shift | Keys.A);
                var pal = Ui.Shown<CommandPalette>();
                Type(pal, "yakınlaştırma");
                Press(pal, Keys.Return);
                Ui.Until(() => Ui.Shown<ZoomPopup>() != null);
            }
            finally { Ui.Close(f); }
        }

        /// <summary>
        /// A bookmark, a history entry whose url has "zqx" and a tab titled "zqx sekmesi" are all
        /// matched by "ZQX". Each row kind is listed in a fixed order with the "Git" row last.
        /// Every typed word must match, and Turkish case rules apply, so "ILIK" matches "ılık" and
        /// "PALETİ" matches "paleti".
        /// </summary>
        [Fact]
        public void Palette_FiltersByEveryWord_TurkishCase_AllKinds_KeysStayInList()
        {
            var bm = new Entry { Url = "https://corba.example/", Title = "zqx ılık çorba" };
            var old = new Entry { Url = "https://eski.example/zqx", Title = "eski", Time = DateTime.Now };
            Ui.Load();
            Store.Bookmarks.Add(bm);
            Store.History.Add(old);
            var f = OpenAt(Ui.Page("zqx sekmesi"));
            try
            {
                Key(f, Keys.Control | Keys.Shift | Keys.A);
                var p = Ui.Shown<CommandPalette>();
                Type(p, "ZQX");
                Assert.Equal(new[] { "Sekme", "Yer imi", "Geçmiş", "Geçmiş", "Git" }, Rows(p, r => r.Kind));
                Type(p, "geçmiş zqx");
                Assert.Equal(new[] { "zqx sekmesi", "eski", "Git" }, Rows(p, r => r.Kind == "Git" ? "Git" : r.Title));
                Type(p, "ÇORBA ILIK");
                Assert.Equal(new[] { bm.Title, "Git" }, Rows(p, r => r.Kind == "Git" ? "Git" : r.Title));
                Type(p, "KOMUT PALETİ");
                Assert.Equal("Komut paleti", Rows(p, r => r.Title).First());

                Type(p, "");
                var list = Ui.Get<ListBox>(p, "list");
                int last = list.Items.Count - 1;
                // Next and Prior move a page of 9 rows, clamped to the list ends, and Down at the
                // last row stays put. For example, if last were 15: 9, then 15, 15, 14, 5, 0, 0.
                var keys = new[] { Keys.Next, Keys.Next, Keys.Down, Keys.Up, Keys.Prior, Keys.Prior, Keys.Up };
                var want = new[] { 9, last, last, last - 1, Math.Max(0, last - 10), 0, 0 };
                Assert.Equal(want, keys.Select(k => { Press(p, k); return list.SelectedIndex; }));
                // Navigation keys must not close the palette.
                Assert.True(p.Visible);
            }
            finally { Store.Bookmarks.Remove(bm); Store.History.Remove(old); Ui.Close(f); }
        }

        /// <summary>
        /// Buttons are taken in control order. + must show 110% on both the label and btnZoom and
        /// set a 1.1 zoom factor. Two presses of − step down by 10 each to 90%. Reset returns to
        /// 100% and hides btnZoom while the popup stays open.
        /// </summary>
        [Fact]
        public void Zoom_MenuPopup_StepsShowsAndResets()
        {
            var f = Ui.Open();
            try
            {
                Run(f, "Yakınlaştırma");
                var z = Ui.Shown<ZoomPopup>();
                var b = z.Controls.OfType<Button>().ToList();     // −, +, Sıfırla
                var value = Ui.Get<Label>(z, "value");
                var btnZoom = Ui.Get<Button>(f, "btnZoom");
                Ui.Click(b[1]);
                Assert.Equal(new[] { "%110", "%110" }, new[] { value.Text, btnZoom.Text });
                Assert.True(btnZoom.Visible);
                Assert.Equal(1.1, Ui.Cur(f).View.ZoomFactor, 3);
                Ui.Click(b[0]);
                Ui.Click(b[0]);
                Assert.Equal("%90", value.Text);
                Ui.Click(b[2]);
                Assert.Equal("%100", value.Text);
                Assert.False(btnZoom.Visible);
                Assert.True(z.Visible);
            }
            finally { Ui.Close(f); }
        }

        /// <summary>
        /// The handler is attached before F5 so the reload's NavigationCompleted cannot be missed,
        /// and detached afterwards so it does not fire on later navigations.
        /// </summary>
        static void Reload(BrowserForm f)
        {
            CoreWebView2 c = Ui.Cur(f).Core;
            bool done = false;
            EventHandler<CoreWebView2NavigationCompletedEventArgs> h = (o, e) => done = true;
            c.NavigationCompleted += h;
            Key(f, Keys.F5);
            Ui.Until(() => done);
            c.NavigationCompleted -= h;
        }

        /// <summary>
        /// Loads the block list from the output folder and starts with blocking off. Turning it on
        /// through AdRow must store "1" under reklam_engeli and block exactly the one listed image
        /// on reload. Turning it off must block nothing more on the next reload.
        /// </summary>
        [Fact]
        public void Settings_AdBlockToggle_FiltersLiveTabs_CountsBlocked()
        {
            AdBlock.Load(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "reklam_listesi.txt"));
            bool was = AdBlock.Enabled;
            AdBlock.Enabled = false;
            var f = OpenAt(Ui.Page("Reklamlı", "<img src=\"https://doubleclick.net/r.gif\"><img src=\"https://ornek.example/foto.png\">"));
            try
            {
                var p = Settings(f);
                // Blocked is a running total, so the test compares against the value before its
                // own reload.
                int n = AdBlock.Blocked;
                Ui.ClickAt(p, At(p, "AdRow"));
                Assert.True(AdBlock.Enabled);
                Assert.Equal("1", Store.Setting("reklam_engeli", ""));
                Reload(f);
                Assert.Equal(n + 1, AdBlock.Blocked);
                Ui.ClickAt(p, At(p, "AdRow"));
                Assert.False(AdBlock.Enabled);
                Reload(f);
                Assert.Equal(n + 1, AdBlock.Blocked);
                Assert.True(p.Visible);
            }
            finally { AdBlock.Enabled = was; Ui.Close(f); }
        }

        /// <summary>
        /// Initials must uppercase with Turkish rules and skip a double space, and it returns "?"
        /// for a blank name. OptRect(1) must switch the form to Pal.DarkPal, store "koyu" and
        /// recolour the popup. WaRow toggles keep-alive: on adds one Wa app tab that is not
        /// current, and off empties apps. Both toggles leave the popup open, while a command row
        /// closes it and runs.
        /// </summary>
        [Fact]
        public void Settings_Initials_Theme_WhatsAppKeepAlive_RunsCommands()
        {
            var f = Ui.Open();
            // The current theme is kept so the finally block can restore it.
            string theme = f.Theme;
            try
            {
                Assert.Equal("İÖ", Ui.Call(typeof(SettingsPopup), "Initials", "ilker  öztürk"));
                Assert.Equal("?", Ui.Call(typeof(SettingsPopup), "Initials", " "));
                var p = Settings(f);
                Ui.ClickAt(p, At(p, "OptRect", 1));
                Assert.Same(Pal.DarkPal, f.P);
                Assert.Equal("koyu", Store.Setting("tema", ""));
                Assert.Equal(Pal.DarkPal.Bar, p.BackColor);

                var apps = Ui.Get<List<Tab>>(f, "apps");
                Ui.ClickAt(p, At(p, "WaRow"));
                Assert.True(f.WaKeepAliveOn);
                Assert.True(apps.Single().Wa);
                Assert.False(Ui.Cur(f).Wa);
                Ui.ClickAt(p, At(p, "WaRow"));
                Assert.False(f.WaKeepAliveOn);
                Assert.Empty(apps);
                Assert.True(p.Visible);

                int i = Ui.Get<List<BrowserForm.MenuCmd>>(p, "cmds").FindIndex(c => c.Label == "İndirilenler");
                Ui.ClickAt(p, At(p, "CmdRect", i));
                Assert.True(p.IsDisposed);
                Ui.Until(() => Ui.Cur(f).Internal == "torvavo://indirilenler");
            }
            finally { f.SetTheme(theme); Store.SetSetting("wa_arka_plan", "0"); Ui.Close(f); }
        }

        /// <summary>
        /// An older son_surum makes opening a window count as a version change. The card must
        /// appear, the setting must be updated to the current version, and the card must list this
        /// version's notes. The card's button closes it and opens the notes address, and the "Sürüm
        /// notları" command opens the internal page marking this version as latest.
        /// </summary>
        [Fact]
        public void WhatsNew_AfterVersionChange_ShowsThisVersionsNotes_NotesPages()
        {
            string v = BrowserForm.VersionText();
            Ui.Load();
            Store.SetSetting("son_surum", "0.9.00");
            var f = Ui.Open();
            try
            {
                Ui.Until(() => Ui.Shown<WhatsNewCard>() != null);
                var card = Ui.Shown<WhatsNewCard>();
                Assert.Equal(v, Store.Setting("son_surum", ""));
                // The section is the block after "## " that starts with the version and a space.
                // For a text like "## X a\n- one\n- two", that block gives the notes ["one",
                // "two"].
                string section = BrowserForm.ReleaseText().Split(new[] { "## " }, StringSplitOptions.None).First(s => s.StartsWith(v + " "));
                var notes = section.Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith("- ")).Select(l => l.Substring(2)).ToList();
                Assert.NotEmpty(notes);
                Assert.Equal(notes, Ui.Get<List<string>>(card, "notes"));

                Ui.Click(card.Controls.OfType<Button>().Single(b => b.Text == "Tüm sürüm notları"));
                Assert.True(card.IsDisposed);
                Ui.Until(() => Ui.Cur(f).Core != null && Ui.Cur(f).Core.Source == "https://releases.example/torvavo");

                Run(f, "Sürüm notları");
                var t = Ui.Cur(f);
                Assert.Equal("torvavo://surum", t.Internal);
                Ui.Until(() => t.Core.DocumentTitle == "Sürüm notları");
                Assert.Contains("<h2>" + v + "<span class=yeni>Son sürüm</span>", Ui.Html(t));
            }
            finally { Ui.Close(f); }
        }

        /// <summary>
        /// An empty son_surum counts as a first run: the version is stored without a card. A second
        /// call with the same version shows no card either.
        /// </summary>
        [Fact]
        public void WhatsNew_NotOnFirstRunNorOnTheSameVersion()
        {
            var f = Ui.Open();
            try
            {
                Store.SetSetting("son_surum", "");
                Ui.Call(f, "MaybeShowWhatsNew");
                Assert.Equal(BrowserForm.VersionText(), Store.Setting("son_surum", ""));
                Ui.Call(f, "MaybeShowWhatsNew");
                Ui.Pump();
                Assert.Null(Ui.Shown<WhatsNewCard>());
            }
            finally { Ui.Close(f); }
        }

        /// <summary>
        /// The auto-scroll button must show only on short-video addresses. Before any choice,
        /// exactly one AutoHint must be open by the third call. BtnNever closes it and stores
        /// oto_sorma "1", after which no hint appears even with autoAsked reset. After oto_sorma is
        /// reset, BtnOn stores oto_kaydirma "1" and colours the button with CAccent.
        /// </summary>
        [Fact]
        public void AutoScroll_ShortVideoPage_ShowsButton_AsksOnce_ChoiceKept()
        {
            const string shorts = "https://www.youtube.com/shorts/abc";
            var f = Ui.Open();
            var btn = Ui.Get<Button>(f, "btnAuto");
            // The form's autoAsked value is saved so the finally block can put it back.
            bool asked = Ui.Get<bool>(f, "autoAsked");
            // Presses a hint button by sending a left mouse-down at the point from the AutoHint
            // rectangle field named b.
            Action<string> choose = b => { var h = Ui.Shown<AutoHint>(); Point c = Ui.Mid(Ui.Get<Rectangle>(h, b)); Ui.Call(h, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, c.X, c.Y, 0)); };
            try
            {
                Store.SetSetting("oto_sorma", "0");
                Store.SetSetting("oto_kaydirma", "0");
                Ui.Set(f, "autoAsked", false);
                Ui.Call(f, "UpdateAutoButton", "https://example.com/");
                Assert.False(btn.Visible);
                Ui.Call(f, "UpdateAutoButton", shorts);
                Assert.True(btn.Visible);
                Ui.Call(f, "UpdateAutoButton", "https://www.tiktok.com/@biri/video/1");
                Assert.Single(Application.OpenForms.OfType<AutoHint>());
                choose("BtnNever");
                Assert.Empty(Application.OpenForms.OfType<AutoHint>());
                Assert.Equal("1", Store.Setting("oto_sorma", ""));
                Ui.Set(f, "autoAsked", false);      // a later start
                Ui.Call(f, "UpdateAutoButton", shorts);
                Assert.Null(Ui.Shown<AutoHint>());

                Store.SetSetting("oto_sorma", "0");
                Ui.Call(f, "UpdateAutoButton", shorts);
                choose("BtnOn");
                Assert.Equal("1", Store.Setting("oto_kaydirma", ""));
                Assert.Equal(BrowserForm.CAccent, btn.ForeColor);
            }
            finally
            {
                foreach (var h in Application.OpenForms.OfType<AutoHint>().ToList()) h.Close();
                Store.SetSetting("oto_sorma", "0");
                Store.SetSetting("oto_kaydirma", "0");
                Ui.Set(f, "autoAsked", asked);
                Ui.Close(f);
            }
        }

        [Fact]
        public void Reader_F9_WithoutArticleSaysSo_F9LeavesReaderPage()
        {
            string url = Ui.Page("Yazısız sayfa");
            var f = OpenAt(url);
            try
            {
                var t = Ui.Cur(f);
                Key(f, Keys.F9);
                Assert.StartsWith("Bu sayfada okunacak bir yazı bulunamadı", f.Text);
                Assert.Null(t.Internal);
                // The reader page as ToggleReader leaves it (the stand-in runs no ReaderJs).
                t.Core.NavigateToString("<title>Okuma</title>");
                t.Internal = "torvavo://okuma";
                Ui.Until(() => t.Core.DocumentTitle == "Okuma");
                Key(f, Keys.F9);
                Ui.Until(() => t.Core.Source == url && t.Internal == null);
            }
            finally { Ui.Close(f); }
        }

        [Fact]
        public void Permissions_Dialog_BlocksForThisSite_ListsAllowsResets()
        {
            // Rows are keyed by the origin without a trailing slash, which is the text the list
            // shows.
            string url = Ui.Serve("İzin isteyen site"), origin = url.TrimEnd('/');
            var f = OpenAt(url);
            try
            {
                Ui.Modal(() => Run(f, "Site izinleri…"), "PermissionsDialog", d =>
                {
                    var list = Ui.Get<ListView>(d, "list");
                    Func<List<string>> row = () => list.Items.Cast<ListViewItem>().Where(i => i.Text == origin)
                        .SelectMany(i => i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text)).ToList();
                    // Selects the origin's row before pressing, since the buttons act on the
                    // selection and must be enabled.
                    Action<string> press = name =>
                    {
                        list.Items.Cast<ListViewItem>().First(i => i.Text == origin).Selected = true;
                        Assert.True(Ui.Get<Button>(d, name).Enabled);
                        Ui.Click(Ui.Get<Button>(d, name));
                    };
                    // Picks the "Engelle" button that is not bDeny. The row it creates must read
                    // origin, "Bildirimler", "Engellendi". bAllow must change the state to "İzin
                    // verildi", and bReset must remove the row.
                    Ui.Click(d.Controls.OfType<Button>().First(b => b.Text == "Engelle" && b != Ui.Get<Button>(d, "bDeny")));
                    Ui.Until(() => row().Count > 0);
                    Assert.Equal(new[] { origin, "Bildirimler", "Engellendi" }, row());
                    press("bAllow");
                    Ui.Until(() => row().Count == 3 && row()[2] == "İzin verildi");
                    press("bReset");
                    Ui.Until(() => row().Count == 0);
                });
            }
            finally { Ui.Close(f); }
        }

        /// <summary>
        /// One entry two hours old and one from now are added. With the first range chosen, OK must
        /// remove only the recent one. The finally block removes just hOld, since hNew is already
        /// gone.
        /// </summary>
        [Fact]
        public void ClearData_Dialog_ClearsHistoryOfTheChosenRange()
        {
            var f = Ui.Open();
            var hOld = new Entry { Url = "https://eski.example/", Time = DateTime.Now.AddHours(-2) };
            var hNew = new Entry { Url = "https://yeni.example/", Time = DateTime.Now };
            Store.History.Insert(0, hOld);
            Store.History.Add(hNew);
            try
            {
                Ui.Modal(() => Key(f, Keys.Control | Keys.Shift | Keys.Delete), "ClearDataDialog", d =>
                {
                    Ui.Get<ComboBox>(d, "range").SelectedIndex = 0;     // Son 1 saat
                    Ui.Click(Ui.Get<Button>(d, "ok"));
                    Assert.Equal(DialogResult.OK, d.DialogResult);
                });
                Assert.Contains(hOld, Store.History);
                Assert.DoesNotContain(hNew, Store.History);
            }
            finally { Store.History.Remove(hOld); Ui.Close(f); }
        }
    }
}
