/*
 * Drives BrowserForm windows through their public members, keyboard shortcuts and private fields
 * and methods, and checks tabs, the address bar, navigation, zoom, bookmarks, history, theme and
 * the saved session against small pages made for each test. Open empties the saved session before
 * a window is made, and Dispose empties it again when the store folder exists, so no test's tabs
 * come back in the next window. The helpers reach private members by their names (tabs, address,
 * strip, btnReload and others), so renaming these in BrowserForm breaks the tests. Where a
 * navigation must not really happen, a test cancels NavigationStarting and records the requested
 * address instead.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace WelnoTec.Tests.Browser
{
    // BrowserForm's window, tabs, address bar, navigation, session and history.
    public class CoreTests : IDisposable
    {
        // No test leaves a session for the next window to restore.
        public void Dispose() { if (Directory.Exists(Store.Dir)) { Store.SaveSession(new List<Entry>()); } }

        // A window with no session left by another test.
        static BrowserForm Open(string start = null, bool priv = false)
        {
            Ui.Load();
            // Saving an empty list first means the new window has nothing to restore, so it starts
            // from the start address alone, or from one blank tab when there is none.
            Store.SaveSession(new List<Entry>());
            return Ui.Open(start, priv);
        }

        static List<Tab> Tabs(BrowserForm f) { return Ui.Get<List<Tab>>(f, "tabs"); }
        /// <summary>
        /// A tab with no Core yet, such as one dropped after deep sleep, reports its Pending
        /// address instead of a loaded source.
        /// </summary>
        static string UrlOf(Tab t) { return t.Core != null ? t.Core.Source : t.Pending; }
        /// <summary>
        /// Windows are opened with this local path and their tabs are compared with the page URL,
        /// so a bare path must turn into the same file URI.
        /// </summary>
        static string Path_(string url) { return new Uri(url).LocalPath; }
        /// <summary>
        /// The shortcut goes to the form's ProcessCmdKey with an empty Message, and the result is
        /// its handled flag.
        /// </summary>
        static bool Key(BrowserForm f, Keys k) { return (bool)Ui.Call(f, "ProcessCmdKey", new Message(), k); }
        static T G<T>(BrowserForm f, string name) { return Ui.Get<T>(f, name); }
        static void Click(BrowserForm f, string button) { Ui.Click(G<Button>(f, button)); }
        /// <summary>
        /// The condition checked after typing is the expected title with loading finished, so the
        /// next step sees the completed page.
        /// </summary>
        static void Go(BrowserForm f, string url, string title) { Ui.Type(f, url, Keys.Enter); Ui.Until(() => Ui.Cur(f).Title == title && !Ui.Cur(f).Loading); }
        static IEnumerable<string> Suggested(BrowserForm f) { return G<TextBox>(f, "address").AutoCompleteCustomSource.Cast<string>(); }

        // A mouse button on tab i of the strip (on its × when cross), or the pointer moving onto it.
        static void Mouse(BrowserForm f, int i, MouseButtons b, bool cross = false, bool move = false)
        {
            var r = (Rectangle)Ui.Call(f, "TabRect", i);
            // With cross set, the point comes from CloseRect of the tab's rectangle, so the press
            // lands on the close mark rather than the tab body.
            if (cross) { r = (Rectangle)Ui.Call(f, "CloseRect", r); }
            Point p = Ui.Mid(r);
            Ui.Call(G<Control>(f, "strip"), move ? "OnMouseMove" : "OnMouseDown", new MouseEventArgs(b, 1, p.X, p.Y, 0));
        }

        [Fact]
        public void Start_RestoresSessionThenStartUrl_ElseOneBlankTab()
        {
            string a = Ui.Page("A"), b = Ui.Page("B"), s = Ui.Page("S");
            Ui.Load();
            // Two saved entries plus a start address: the expected tab order is the restored
            // entries first, then the start page, giving a, b, s.
            Store.SaveSession(new List<Entry> { new Entry { Url = a, Title = "A" }, new Entry { Url = b, Title = "B" } });
            var f = Ui.Open(Path_(s));
            try
            {
                Ui.Until(() => Ui.Cur(f).Title == "S");
                Assert.Equal(new[] { a, b, s }, Tabs(f).Select(UrlOf));
                Assert.Equal("B", Tabs(f)[1].Title);
                // The address bar shows s, the start page, not one of the restored tabs.
                Assert.True(G<Control>(f, "strip").Visible && G<TextBox>(f, "address").Text == s);
            }
            finally { f.Close(); }
            // The second window is opened with the session emptied and no start address; Single
            // fails unless there is exactly one tab, and it must be about:blank.
            f = Open();
            try { Assert.Equal("about:blank", UrlOf(Tabs(f).Single())); }
            finally { f.Close(); }
        }

        [Fact]
        public void Window_ReopensAtLastPosition_NotAfterPrivateOrOffScreen()
        {
            var want = new Rectangle(60, 50, 900, 640);
            var f = Open();
            try { f.Bounds = want; } finally { f.Close(); }
            var p = Open(null, true);
            // A private window's bounds are changed here and must not be what the next normal
            // window uses.
            try { p.Bounds = new Rectangle(10, 10, 700, 500); } finally { p.Close(); }
            f = Open();
            try { Assert.Equal(want, f.Bounds); } finally { f.Close(); }
            // A saved position far off every screen is not restored; the window's size is instead
            // compared with what the form's S gives for 1200 and 800.
            File.WriteAllText(Store.WinFile, "-9000,-9000,800,600,0");
            f = Open();
            try { Assert.Equal(new Size((int)Ui.Call(f, "S", 1200f), (int)Ui.Call(f, "S", 800f)), f.Size); } finally { f.Close(); }
        }

        [Fact]
        public void ToUrl_AddressOrSearch()
        {
            // The private static Search field is read so the expected search addresses follow the
            // form's own prefix.
            string q = (string)typeof(BrowserForm).GetField("Search", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            string file = Path_(Ui.Page("dosya"));
            var cases = new Dictionary<string, string>
            {
                { " " + file + " ", new Uri(file).AbsoluteUri }, { "  ", null }, { "ftp://a.example/x", "ftp://a.example/x" },
                { "about:blank", "about:blank" }, { "localhost:3000/a", "http://localhost:3000/a" },
                { "10.0.0.2:8080/panel", "http://10.0.0.2:8080/panel" }, { "ornek.com.tr/a", "https://ornek.com.tr/a" },
                { "ornek.", q + "ornek." }, { "c# list", q + "c%23%20list" },
            };
            foreach (var c in cases) { Assert.Equal(c.Value, BrowserForm.ToUrl(c.Key)); }
            // Null input gives null as well, with no exception.
            Assert.Null(BrowserForm.ToUrl(null));
        }

        [Fact]
        public void AddressBar_Enter_AltEnter_Esc_CtrlEnter_Suggestions()
        {
            // The bookmark URL carries a fresh GUID so it cannot clash with a bookmark already
            // stored.
            string a = Ui.Page("Adres A"), b = Ui.Page("Adres B"), mark = "https://yer-imi.example/" + Guid.NewGuid().ToString("N");
            Ui.Load();
            // Added before the window opens, so the first assertion shows stored bookmarks are in
            // the address bar's suggestions from the start.
            Store.AddBookmark(mark, "işaret");
            var f = Open();
            try
            {
                Assert.Contains(mark, Suggested(f));
                Go(f, Path_(a), "Adres A");
                Assert.Contains(a, Suggested(f));
                // Alt+Enter opens the typed address in a second tab and leaves the first tab on a.
                Ui.Type(f, b, Keys.Enter | Keys.Alt);
                Ui.Until(() => Tabs(f).Count == 2 && Ui.Cur(f).Title == "Adres B");
                Assert.Equal(a, UrlOf(Tabs(f)[0]));
                // Escape drops the half-typed text and puts back the current page's address, b.
                Ui.Type(f, "yarım yazı", Keys.Escape);
                Assert.Equal(b, G<TextBox>(f, "address").Text);
                string asked = null;
                // Cancelling records the requested address without leaving the page.
                Ui.Cur(f).Core.NavigationStarting += (o, e) => { asked = e.Uri; e.Cancel = true; };
                Ui.Type(f, "ornek", Keys.Enter | Keys.Control);
                Ui.Until(() => asked == "https://www.ornek.com/");
            }
            finally { f.Close(); Store.RemoveBookmark(Store.BookmarkIndex(mark)); }
        }

        [Fact]
        public void Tabs_NewSelectClose_ReopenClosed_LastClosesWindow()
        {
            string a = Ui.Page("T1"), b = Ui.Page("T2"), c = Ui.Page("T3");
            var f = Open(Path_(a));
            try
            {
                // Ctrl+T must be handled and show a NewTabPopup; it is closed at once and the
                // later tabs come from OpenTab.
                Assert.True(Key(f, Keys.Control | Keys.T));
                Ui.Until(() => Ui.Shown<NewTabPopup>() != null);
                Ui.Shown<NewTabPopup>().Close();
                f.OpenTab(b);
                f.OpenTab(c);
                Ui.Until(() => Ui.Cur(f).Title == "T3");
                // A left press on tab 0 selects it; the tab it leaves (T3) gets a HiddenAt time
                // and a thumbnail, while the selected tab has no HiddenAt.
                Mouse(f, 0, MouseButtons.Left);
                Assert.Same(Tabs(f)[0], Ui.Cur(f));
                Assert.True(Tabs(f)[2].HiddenAt.HasValue && Tabs(f)[2].Thumb != null && !Tabs(f)[0].HiddenAt.HasValue);
                // Ctrl+W closes the selected T1, then a middle press on the new first tab closes
                // T2, leaving only T3.
                Key(f, Keys.Control | Keys.W);
                Mouse(f, 0, MouseButtons.Middle);
                Assert.Equal(new[] { c }, Tabs(f).Select(UrlOf));
                // Ctrl+Shift+T reopens the last closed tab, T2, placed after T3.
                Key(f, Keys.Control | Keys.Shift | Keys.T);
                Ui.Until(() => Ui.Cur(f).Title == "T2");
                Assert.Equal(new[] { c, b }, Tabs(f).Select(UrlOf));
                // Both tabs are closed through their close marks, the right one first; closing the
                // last tab disposes the window and takes it out of BrowserForm.windows.
                Mouse(f, 1, MouseButtons.Left, true);
                Mouse(f, 0, MouseButtons.Left, true);
                Assert.True(f.IsDisposed && !BrowserForm.windows.Contains(f));
            }
            finally { f.Close(); }
        }

        [Fact]
        public void Tab_PreviewOnHover_IconFromPage_MoveToNewWindow_ItsCloseLeavesTheSession()
        {
            string a = Ui.Page("Simgeli", "<link rel=\"icon\" href=\"i.png\">");
            // A blank 16×16 bitmap is written as i.png beside the page file, so the icon the page
            // links to exists.
            using (var bmp = new Bitmap(16, 16)) { bmp.Save(Path.Combine(Path.GetDirectoryName(Path_(a)), "i.png")); }
            var f = Open(Path_(a));
            BrowserForm g = null;
            try
            {
                Tab t = Ui.Cur(f);
                Ui.Until(() => t.Icon != null);
                f.OpenTab(Ui.Page("Diğer"));
                // The pointer moves onto tab 0 while tab 1 is selected, so the preview must show
                // t.
                Mouse(f, 0, MouseButtons.None, move: true);
                var preview = G<TabPreview>(f, "preview");
                Ui.Until(() => preview.Visible && preview.ShownTab == t);
                Mouse(f, 0, MouseButtons.Right);
                // The tab menu item Yeni pencereye taşı moves t to a new window, which is expected
                // last in BrowserForm.windows.
                Ui.Menu().Items.Cast<ToolStripItem>().Single(i => i.Text == "Yeni pencereye taşı").PerformClick();
                g = BrowserForm.windows.Last();
                // The moved tab keeps its page in the new window, and its Owner becomes g.
                Ui.Until(() => Ui.Cur(g) == t && t.Core != null && t.Core.Source == a && !t.Loading);
                Assert.Same(g, t.Owner);
                Assert.DoesNotContain(t, Tabs(f));
                // While g is open its tab is in the saved session; once g closes, the entry is
                // gone.
                Assert.Contains(Store.LoadSession(), e => e.Url == a);
                g.Close();
                // Cleared so the finally block does not close g a second time.
                g = null;
                Assert.DoesNotContain(Store.LoadSession(), e => e.Url == a);
            }
            finally { if (g != null) { g.Close(); } f.Close(); }
        }

        [Fact]
        public void BackForward_ReloadButtonStopsWhileLoading()
        {
            string a = Ui.Page("Geri A"), b = Ui.Page("Geri B");
            var hang = new TcpListener(IPAddress.Loopback, 0);      // takes the request, never answers
            hang.Start();
            var f = Open(Path_(a));
            try
            {
                Tab t = Ui.Cur(f);
                Ui.Until(() => t.Title == "Geri A");
                Go(f, b, "Geri B");
                Click(f, "btnBack");
                // Back returns to a, after which the forward button must be enabled.
                Ui.Until(() => t.Core.Source == a && !t.Loading);
                Assert.True(G<Button>(f, "btnFwd").Enabled);
                // Alt+Right goes forward to b again.
                Key(f, Keys.Alt | Keys.Right);
                Ui.Until(() => t.Core.Source == b && !t.Loading);
                int starts = 0;
                t.Core.NavigationStarting += (o, e) => starts++;
                // Reload on an idle page starts exactly one navigation.
                Click(f, "btnReload");
                Ui.Until(() => starts == 1 && !t.Loading);
                // The listener's port is typed as the address; with no reply the tab stays
                // loading.
                Ui.Type(f, "127.0.0.1:" + ((IPEndPoint)hang.LocalEndpoint).Port + "/", Keys.Enter);
                Ui.Until(() => t.Loading);
                // While loading, the reload button shows a different text, and pressing it then
                // stops the load.
                Assert.Equal("\uE4F6", G<Button>(f, "btnReload").Text);
                Click(f, "btnReload");
                Ui.Until(() => !t.Loading);
                Assert.Equal("\uE036", G<Button>(f, "btnReload").Text);
                // After stopping, the source is still b, the last page that finished loading.
                Assert.Equal(b, t.Core.Source);
            }
            finally { f.Close(); hang.Stop(); }
        }

        [Fact]
        public void ZoomKeysShowPercent_StepsStopAtEnds_F11FullScreen()
        {
            var f = Open();
            try
            {
                var zoom = G<Button>(f, "btnZoom");
                Key(f, Keys.Control | Keys.Oemplus);
                // One Ctrl+plus step from 100% gives a factor of 1.1, and the zoom button appears
                // showing %110.
                Assert.Equal(1.1, Ui.Cur(f).View.ZoomFactor, 3);
                Assert.True(zoom.Visible && zoom.Text == "%110");
                // Two steps down, one with OemMinus and one with the keypad Subtract, go from 110
                // to 90.
                Key(f, Keys.Control | Keys.OemMinus);
                Key(f, Keys.Control | Keys.Subtract);
                Assert.Equal("%90", zoom.Text);
                Key(f, Keys.Control | Keys.D0);
                // Ctrl+0 resets the zoom, and at 100% the zoom button is hidden.
                Assert.False(zoom.Visible);
                // Each case is start factor, direction and expected percent: 500 and 25 do not
                // move past themselves, so they are the ends; from 1.15, between steps, up gives
                // 125 and down gives 110.
                foreach (var c in new[] { Tuple.Create(5.0, 1, 500), Tuple.Create(0.25, -1, 25), Tuple.Create(1.15, 1, 125), Tuple.Create(1.15, -1, 110) })
                {
                    f.SetZoom(c.Item1);
                    f.ZoomStep(c.Item2);
                    Assert.Equal(c.Item3, Ui.Cur(f).Zoom);
                }
                Rectangle before = f.Bounds;
                // F11 hides the strip and fills the screen; a second F11 brings the strip and the
                // earlier bounds back.
                Key(f, Keys.F11);
                Assert.False(G<Control>(f, "strip").Visible);
                Assert.Equal(Screen.FromControl(f).Bounds, f.Bounds);
                Key(f, Keys.F11);
                Assert.True(G<Control>(f, "strip").Visible);
                Assert.Equal(before, f.Bounds);
            }
            finally { f.Close(); }
        }

        [Fact]
        public void History_VisitsRecorded_CtrlHPageListsThem_NotItselfOrFailures()
        {
            Ui.Load();
            Store.ClearHistory();
            // A file URI with a random name in the temp folder, so its load fails.
            string a = Ui.Page("Ziyaret A"), missing = new Uri(Path.Combine(Path.GetTempPath(), "yok-" + Guid.NewGuid().ToString("N") + ".html")).AbsoluteUri;
            var f = Open(Path_(a));
            try
            {
                Tab t = Ui.Cur(f);
                Ui.Until(() => Store.History.Count == 1);
                // The failed load must not enter the history.
                Ui.Type(f, missing, Keys.Enter);
                Ui.Until(() => t.Core.Source == missing && !t.Loading);
                // Ctrl+H opens the history page titled Geçmiş, whose address is the internal one
                // and for which the star button is disabled.
                Key(f, Keys.Control | Keys.H);
                Ui.Until(() => t.Core.DocumentTitle == "Geçmiş" && !t.Loading);
                Assert.Equal("torvavo://gecmis", G<TextBox>(f, "address").Text);
                Assert.False(G<Button>(f, "btnStar").Enabled);
                // The page's HTML lists a in HTML-encoded form.
                Assert.Contains(WebUtility.HtmlEncode(a), Ui.Html(t));
                // History still holds only a; neither the missing file nor the history page itself
                // was added.
                Assert.Equal(new[] { a }, Store.History.Select(e => e.Url));
                Go(f, Path_(Ui.Page("Ziyaret B")), "Ziyaret B");
                // Going to a normal page from the history page clears t.Internal and records a
                // second visit.
                Assert.Null(t.Internal);
                Assert.Equal(2, Store.History.Count);
            }
            finally { f.Close(); }
        }

        [Fact]
        public void AddHistory_SkipsBlankDataAndRepeats_Persists()
        {
            Ui.Load();
            string u = "https://gecmis.example/" + Guid.NewGuid().ToString("N");
            // about:blank is refused.
            Assert.False(Store.AddHistory("about:blank", "x"));
            Assert.True(Store.AddHistory(u, "bir"));
            // A repeat of the same URL returns false and keeps the first title, bir.
            Assert.False(Store.AddHistory(u, "iki"));
            // Reloading from disk shows the entry persisted.
            Store.Load();
            Assert.True(Store.History.Last().Url == u && Store.History.Last().Title == "bir");
        }

        [Fact]
        public void Bookmarks_CtrlDAndStarToggle_MenuListsFolders()
        {
            string a = Ui.Page("İmli A"), b = "https://klasor.example/" + Guid.NewGuid().ToString("N");
            var f = Open(Path_(a));
            // The stored list is kept and put back in finally, because the test replaces it.
            var saved = Store.Bookmarks;
            Action menu = () => f.MenuCommands().Single(c => c.Label == "Yer imleri").Run();
            try
            {
                Ui.Until(() => Ui.Cur(f).Title == "İmli A");
                // Ctrl+D bookmarks the page under its title and gives the star button the iconFill
                // font; clicking the star removes the bookmark (index -1) and brings back
                // iconFont.
                Key(f, Keys.Control | Keys.D);
                Assert.Equal("İmli A", Store.Bookmarks[Store.BookmarkIndex(a)].Title);
                Assert.Same(G<Font>(f, "iconFill"), G<Button>(f, "btnStar").Font);
                Click(f, "btnStar");
                Assert.Equal(-1, Store.BookmarkIndex(a));
                Assert.Same(G<Font>(f, "iconFont"), G<Button>(f, "btnStar").Font);

                // With no bookmarks at all, the menu's first item is disabled.
                Store.Bookmarks = new List<Entry>();
                menu();
                var empty = Ui.Menu();
                Assert.False(empty.Items[0].Enabled);
                empty.Close();
                Ui.Until(() => empty.IsDisposed);
                // Folder paths split on ›: the root entry sits directly in the menu, while İş ›
                // Proje becomes an İş submenu holding a Proje submenu that holds Derin, with its
                // URL as tooltip.
                Store.Bookmarks = new List<Entry> { new Entry { Url = a, Title = "Kök", Folder = "" }, new Entry { Url = b, Title = "Derin", Folder = "İş › Proje" } };
                menu();
                var m = Ui.Menu();
                Assert.Equal(new[] { "Kök", "İş" }, m.Items.Cast<ToolStripItem>().Select(i => i.Text));
                var proje = (ToolStripMenuItem)((ToolStripMenuItem)m.Items[1]).DropDownItems[0];
                var derin = proje.DropDownItems[0];
                Assert.True(proje.Text == "Proje" && derin.ToolTipText == b);
                m.Close();
                string asked = null;
                Ui.Cur(f).Core.NavigationStarting += (o, e) => { asked = e.Uri; e.Cancel = true; };
                // Clicking the nested item asks to navigate the current tab to b.
                derin.PerformClick();
                Ui.Until(() => asked == b);
            }
            finally { Store.Bookmarks = saved; f.Close(); }
        }

        [Fact]
        public void ChromeMenu_ListsProfile_ImportsItsBookmarksWithFolders()
        {
            string prof = "Profil " + Guid.NewGuid().ToString("N").Substring(0, 8), id = Guid.NewGuid().ToString("N");
            // A throwaway profile folder under LocalApplicationData with a Google/Chrome/User Data
            // layout, holding a Bookmarks file.
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Google", "Chrome", "User Data", prof);
            Directory.CreateDirectory(dir);
            // Single quotes become double quotes to form the JSON; of the three entries under
            // bookmark_bar the javascript: one is not counted, so the menu item reads the profile
            // name followed by (2).
            File.WriteAllText(Path.Combine(dir, "Bookmarks"), ("{'roots':{'bookmark_bar':{'children':[{'type':'url','name':'Bir','url':'https://bir.example/" + id + "'},"
                + "{'type':'url','name':'JS','url':'javascript:void(0)'},{'type':'folder','name':'Klasör','children':["
                + "{'type':'url','name':'İki','url':'https://iki.example/" + id + "'}]}]}}}").Replace('\'', '"'));
            var f = Open();
            try
            {
                f.MenuCommands().Single(c => c.Label == "Yer imlerini ve geçmişi al").Run();
                var item = Ui.Menu().Items.Cast<ToolStripItem>().Single(i => i.Text == prof + "  (2)");
                Ui.Menu().Close();
                Ui.Modal(item.PerformClick, "MessageBoxForm", box => { });
                // The nested bookmark keeps its folder name Klasör and its title, and it also
                // joins the address bar suggestions.
                Entry e = Store.Bookmarks.Single(x => x.Url == "https://iki.example/" + id);
                Assert.True(e.Folder == "Klasör" && e.Title == "İki");
                Assert.Contains(e.Url, Suggested(f));
                int n = Store.Bookmarks.Count;
                // Importing the same profile a second time leaves the bookmark count unchanged.
                Ui.Modal(item.PerformClick, "MessageBoxForm", box => { });
                Assert.Equal(n, Store.Bookmarks.Count);
            }
            finally
            {
                Ui.Close(f);
                Directory.Delete(dir, true);
                // Removes each bookmark whose URL ends with this test's id, looking up the index
                // again after every removal because removing shifts the list.
                for (int i; (i = Store.Bookmarks.FindIndex(x => x.Url.EndsWith(id))) >= 0;) { Store.RemoveBookmark(i); }
            }
        }

        [Fact]
        public void Theme_AppliesToWindowAndMenus_KeptForNextWindow()
        {
            var f = Open();
            BrowserForm g = null;
            try
            {
                // Setting koyu must set f.P.Dark and give the strip and address bar the Strip and
                // Bar colors of that same f.P, which is also the object in the ToolStripManager
                // renderer's field p.
                f.SetTheme("koyu");
                Assert.True(f.P.Dark);
                Assert.True(G<Control>(f, "strip").BackColor == f.P.Strip && G<TextBox>(f, "address").BackColor == f.P.Bar);
                Assert.Same(f.P, Ui.Get<object>(ToolStripManager.Renderer, "p"));
                // A window opened after the change starts with koyu too.
                g = Ui.Open();
                Assert.True(g.Theme == "koyu" && g.P.Dark);
                f.SetTheme("acik");
                Assert.False(f.P.Dark);
                // The last choice is stored under the tema setting.
                Assert.Equal("acik", Store.Setting("tema", ""));
            }
            finally { f.SetTheme("sistem"); if (g != null) { g.Close(); } f.Close(); }
        }

        [Fact]
        public void PrivateWindow_CtrlShiftN_KeepsNoHistoryOrSession()
        {
            string a = Ui.Page("Açık"), b = Ui.Page("Gizli sayfa");
            var f = Open(Path_(a));
            BrowserForm p = null;
            try
            {
                Ui.Until(() => Ui.Cur(f).Title == "Açık");
                // Ctrl+Shift+N opens a private window, expected last in BrowserForm.windows.
                Key(f, Keys.Control | Keys.Shift | Keys.N);
                p = BrowserForm.windows.Last();
                Ui.Until(() => Ui.Cur(p) != null && Ui.Cur(p).Core != null);
                Go(p, Path_(b), "Gizli sayfa");
                Assert.EndsWith("Gizli · torvavo", p.Text);
                // Visiting b in the private window adds no history, and the saved session still
                // lists only a.
                Assert.DoesNotContain(Store.History, e => e.Url == b);
                Assert.Equal(new[] { a }, Store.LoadSession().Select(e => e.Url));
            }
            finally { if (p != null) { p.Close(); } f.Close(); }
        }

        [Fact]
        public void HiddenTab_SuspendedAfterMinute_DroppedAfterDeepSleep_BackWhenSelected()
        {
            Ui.Load();
            // Deep sleep is set to 2 minutes here; finally puts 10 back.
            Store.SetSetting("derin_uyku_dk", "2");
            string a = Ui.Page("Uyur");
            var f = Open(Path_(a));
            try
            {
                Tab t = Ui.Cur(f);
                Ui.Until(() => t.Title == "Uyur");
                f.OpenTab(Ui.Page("Ön"));
                // Moves HiddenAt s seconds into the past, runs the private Sweep and reports
                // whether the tab's core exists and is suspended.
                Func<int, bool> sweep = s => { t.HiddenAt = DateTime.Now.AddSeconds(-s); Ui.Call(f, "Sweep"); return t.Core != null && t.Core.IsSuspended; };
                Assert.False(sweep(30));
                // 30 seconds hidden leaves the tab awake; 100 seconds, over a minute, suspends it.
                Assert.True(sweep(100));
                t.Internal = "torvavo://gecmis";        // internal pages are never dropped
                // 130 seconds is past the 2-minute deep sleep, yet with Internal set the core is
                // only suspended.
                Assert.True(sweep(130));
                t.Internal = null;
                // Without Internal, 130 seconds drops the core, and the tab keeps its address as
                // Pending.
                sweep(130);
                Assert.True(t.Core == null && t.Pending == a);
                // Selecting the tab again recreates its core at a and clears HiddenAt.
                Mouse(f, 0, MouseButtons.Left);
                Ui.Until(() => t.Core != null && t.Core.Source == a && !t.Loading);
                Assert.Null(t.HiddenAt);
            }
            finally { f.Close(); Store.SetSetting("derin_uyku_dk", "10"); }
        }

        [Fact]
        public void Session_SavedOnLoad_WithoutBlankInternalOrClosed_RestoredNextStart()
        {
            string a = Ui.Page("Oturum A"), b = Ui.Page("Oturum B"), c = Ui.Page("Oturum C");
            var f = Open(Path_(a));
            try
            {
                f.OpenTab(b);
                f.OpenTab(c);
                // The session is saved as the pages load, reaching three entries.
                Ui.Until(() => Store.LoadSession().Count == 3);
                // Ctrl+W on C removes its entry right away.
                Key(f, Keys.Control | Keys.W);
                Assert.Equal(new[] { a, b }, Store.LoadSession().Select(e => e.Url));
                Key(f, Keys.Control | Keys.H);
                Ui.Until(() => Ui.Cur(f).Core.DocumentTitle == "Geçmiş" && !Ui.Cur(f).Loading);
                f.OpenTab("about:blank");
                Ui.Until(() => Ui.Cur(f).Title == "about:blank");
                // After the history page opens in the current tab (B) and a blank tab is added,
                // only a remains, so internal and blank tabs are not saved.
                Assert.Equal(new[] { a }, Store.LoadSession().Select(e => e.Url));
            }
            finally { f.Close(); }
            // Ui.Open is used here rather than Open, so the saved session is not emptied and the
            // window must restore its single tab a.
            f = Ui.Open();
            try { Ui.Until(() => Ui.Cur(f).Title == "Oturum A" && Ui.Cur(f).Core.Source == a); Assert.Single(Tabs(f)); }
            finally { f.Close(); }
        }
    }
}
