/*
 * Tests the history importer GecmisIceAktar and the BrowserForm features for downloads, the Wa
 * view, mailboxes, the tray and update alerts, using real files and open windows. The History
 * helper writes a small SQLite urls table into a fresh folder, with visit times in the microsecond
 * form Chrome() produces. Tests then read it back through GecmisIceAktar.Oku and Kaynaklar, or
 * through the form's import command. Tests that change Store lists, settings or folders under the
 * local application data root put them back in finally blocks. Dispose saves an empty session
 * after each test so no tab carries over.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Data.Sqlite;
using Xunit;

namespace WelnoTec.Tests.Browser
{
    // History import, downloads, WhatsApp and mailbox views, tray and alerts.
    public class ImportTests : IDisposable
    {
        // No tab of this test comes back in a later test's start.
        public void Dispose() { Ui.Load(); Store.SaveSession(new List<Entry>()); }

        /// <summary>
        /// Root of the per-user application data folder. The profile tests build two 'User Data'
        /// roots beneath it, which is where GecmisIceAktar.Kaynaklar is expected to find profiles.
        /// </summary>
        static readonly string Local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        /// <summary>
        /// A fixed UTC instant used as the base visit time, so the tests can compare imported times
        /// against T1.ToLocalTime().
        /// </summary>
        static readonly DateTime T1 = new DateTime(2024, 3, 5, 12, 0, 0, DateTimeKind.Utc);

        // Chrome's time: µs since 1601-01-01 UTC, which is 11644473600 s before 1970.
        static long Chrome(DateTime utc) { return 11644473600000000L + (utc - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).Ticks / 10; }

        /// <summary>
        /// The GUID in "N" form gives each call its own folder, so History files from different
        /// tests or runs are not shared.
        /// </summary>
        static string Temp() { return Path.Combine(Path.GetTempPath(), "torvavo-test-" + Guid.NewGuid().ToString("N")); }

        // dir/History with an urls table of (url, title, last_visit_time) rows.
        static string History(string dir, params object[][] rows)
        {
            // The file must be named exactly "History": a profile folder without it is not listed
            // by Kaynaklar.
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, "History");
            // Pooling=False makes disposing the connection release the file. The locked-file test
            // opens it with FileShare.None, and other tests delete the folder, so no pooled handle
            // may keep it open.
            using (var c = new SqliteConnection("Data Source=" + file + ";Pooling=False"))
            {
                c.Open();
                var k = c.CreateCommand();
                // The table has an id plus the three columns each row supplies, which is all the
                // importer tests rely on.
                k.CommandText = "CREATE TABLE urls(id INTEGER PRIMARY KEY, url TEXT, title TEXT, last_visit_time INTEGER)";
                k.ExecuteNonQuery();
                k.CommandText = "INSERT INTO urls(url, title, last_visit_time) VALUES ($u, $t, $v)";
                foreach (object[] r in rows)
                {
                    // The command is reused for every row, so the previous row's parameters are
                    // removed first; otherwise AddWithValue would add the same names again.
                    k.Parameters.Clear();
                    k.Parameters.AddWithValue("$u", r[0]);
                    // A null title is stored as SQL NULL; the Oku test expects it to come back as
                    // an empty string.
                    k.Parameters.AddWithValue("$t", r[1] ?? DBNull.Value);
                    k.Parameters.AddWithValue("$v", r[2]);
                    k.ExecuteNonQuery();
                }
            }
            return file;
        }

        /// <summary>
        /// Packs one row in the order History reads it: r[0] url, r[1] title, r[2] the
        /// Chrome()-format visit time.
        /// </summary>
        static object[] Row(string url, string title, DateTime t) { return new object[] { url, title, Chrome(t) }; }

        // The message box an import ends with.
        static string Message(Action choose)
        {
            // msg stays null unless the callback passed with "MessageBoxForm" runs and stores that
            // box's text.
            string msg = null;
            Ui.Modal(choose, "MessageBoxForm", b => msg = Ui.MessageText(b));
            return msg;
        }

        /// <summary>
        /// Five rows go in: three http(s), one file: and one chrome: address. Only the web ones
        /// must come back, newest visit first: b (T1 + 1 day), then a (T1), then c (T1 − 1 day).
        /// </summary>
        [Fact]
        public void Oku_HttpAddressesNewestFirst_UpToMax_ChromeTimeAsLocal()
        {
            string file = History(Temp(), Row("https://a.example/", "A", T1), Row("http://b.example/", null, T1.AddDays(1)),
                Row("https://c.example/", "C", T1.AddDays(-1)), Row("file:///etc/hosts", "F", T1.AddDays(2)), Row("chrome://settings/", "S", T1.AddDays(3)));
            // A maximum of 10 is above the row count, so every qualifying row is returned.
            var all = GecmisIceAktar.Oku(file, 10);
            Assert.Equal(new[] { "http://b.example/", "https://a.example/", "https://c.example/" }, all.Select(e => e.Url));
            Assert.Equal("", all[0].Title);
            // all[1] is the row for a, stored as Chrome(T1), so it must read back as T1 converted
            // to local time.
            Assert.Equal(T1.ToLocalTime(), all[1].Time);
            // A maximum of 2 keeps the two newest web addresses, so the cut is applied after
            // sorting.
            Assert.Equal(new[] { "http://b.example/", "https://a.example/" }, GecmisIceAktar.Oku(file, 2).Select(e => e.Url));
        }

        /// <summary>
        /// Covers four profiles. Kaynak 1 has one web row and one file row, so its count is 1.
        /// Kaynak 2 has no History and is not listed. Kaynak 3 takes the display name 'İş' from
        /// Local State and has 2 rows. Kaynak 4's History is not a database, so it is listed with
        /// count 0.
        /// </summary>
        [Fact]
        public void Kaynaklar_ChromeAndEdgeProfilesWithAHistoryFile()
        {
            string chrome = Path.Combine(Local, "Google", "Chrome", "User Data"), edge = Path.Combine(Local, "Microsoft", "Edge", "User Data");
            // Remembers whether the second root already existed, so the finally block deletes it
            // only when this test created it.
            bool edgeWas = Directory.Exists(edge);
            var made = new[] { Path.Combine(chrome, "Kaynak 1"), Path.Combine(chrome, "Kaynak 2"), Path.Combine(edge, "Kaynak 3"), Path.Combine(edge, "Kaynak 4") };
            try
            {
                History(made[0], Row("https://a.example/", "A", T1), Row("file:///x", "X", T1));
                Directory.CreateDirectory(made[1]);                                     // no History
                History(made[2], Row("https://a.example/", "A", T1), Row("http://b.example/", "B", T1));
                Directory.CreateDirectory(made[3]);
                File.WriteAllText(Path.Combine(made[3], "History"), "bozuk");          // listed, no count
                // info_cache maps the folder name "Kaynak 3" to a display name, and the expected
                // Ad for that profile is taken from this file.
                File.WriteAllText(Path.Combine(edge, "Local State"), "{\"profile\":{\"info_cache\":{\"Kaynak 3\":{\"name\":\"İş\"}}}}");
                // Filtering on "Kaynak " in Dosya ignores any real profiles on the machine.
                // Sorting the joined strings makes the comparison independent of enumeration
                // order.
                var k = GecmisIceAktar.Kaynaklar().Where(x => x.Dosya.Contains("Kaynak ")).Select(x => x.Tarayici + "|" + x.Ad + "|" + x.Sayi).OrderBy(s => s);
                Assert.Equal(new[] { "Chrome|Kaynak 1|1", "Edge|İş|2", "Edge|Kaynak 4|0" }, k);
            }
            finally
            {
                foreach (string d in made) { if (Directory.Exists(d)) Directory.Delete(d, true); }
                if (!edgeWas) Directory.Delete(edge, true);
            }
        }

        /// <summary>
        /// Imports a two-row profile named 'Aktarım' through the gear menu. The menu item must show
        /// the source and its row count, the message must report 2 added, and the times and titles
        /// must land in Store.History. A second import of the same source must report nothing new,
        /// so already known addresses are not added twice.
        /// </summary>
        [Fact]
        public void Import_FromGearMenu_AddsAddressesWithTimes_ReportsCount_ThenNoneNew()
        {
            string dir = Path.Combine(Local, "Google", "Chrome", "User Data", "Aktarım");
            History(dir, Row("https://ice-aktar.example/bir", "Bir", T1), Row("https://ice-aktar.example/iki", "İki", T1.AddHours(1)));
            var f = Ui.Open();
            try
            {
                Ui.Click(Ui.Get<Button>(f, "btnGear"));
                var p = Ui.Shown<SettingsPopup>();
                // The command's index in the popup's cmds list is what CmdRect needs to locate its
                // row for the click.
                int i = Ui.Get<List<BrowserForm.MenuCmd>>(p, "cmds").FindIndex(c => c.Label == "Yer imlerini ve geçmişi al");
                Ui.ClickAt(p, Ui.Mid((System.Drawing.Rectangle)Ui.Call(p, "CmdRect", i)));
                Ui.Until(() => Ui.Menu() != null);
                var menu = Ui.Menu();
                var item = menu.Items.OfType<ToolStripMenuItem>().Single(m => m.Text.StartsWith("Chrome · Aktarım"));
                // The item text joins the browser and profile name, then two spaces and the row
                // count in parentheses.
                Assert.Equal("Chrome · Aktarım  (2)", item.Text);
                string msg = Message(() => item.PerformClick());
                menu.Close();
                Assert.StartsWith("2 adres geçmişe eklendi.", msg);
                Assert.Equal(T1.ToLocalTime(), Store.History.Single(e => e.Url == "https://ice-aktar.example/bir").Time);
                Assert.Equal("İki", Store.History.Single(e => e.Url == "https://ice-aktar.example/iki").Title);

                // The second import calls ImportBrowserHistory directly with the Kaynak for the
                // same profile, skipping the menu.
                var k = GecmisIceAktar.Kaynaklar().Single(x => x.Ad == "Aktarım");
                Assert.StartsWith("Yeni adres yok", Message(() => Ui.Call(f, "ImportBrowserHistory", k)));
            }
            finally
            {
                // Removes the imported addresses so later tests do not see them in Store.History.
                Store.History.RemoveAll(e => e.Url.StartsWith("https://ice-aktar.example/"));
                Directory.Delete(dir, true);
                Ui.Close(f);
            }
        }

        /// <summary>
        /// While a FileShare.None stream holds the History file, the import must fail with a
        /// message that names the Kaynak's Tarayici and add nothing.
        /// </summary>
        [Fact]
        public void Import_LockedHistoryFile_AsksToCloseTheBrowserAndRetry()
        {
            string file = History(Temp(), Row("https://kilit.example/", "K", T1));
            var f = Ui.Open();
            try
            {
                // The Kaynak is built by hand, so the Tarayici value "Edge" is what the expected
                // message repeats.
                var k = new GecmisIceAktar.Kaynak { Tarayici = "Edge", Ad = "Varsayılan", Dosya = file };
                using (new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                    Assert.Equal("Edge geçmiş dosyasını kilitli tutuyor. Edge'yi kapatıp yeniden deneyin.", Message(() => Ui.Call(f, "ImportBrowserHistory", k)));
                Assert.DoesNotContain(Store.History, e => e.Url == "https://kilit.example/");
            }
            finally { Ui.Close(f); }
        }

        /// <summary>
        /// Typing a local file path and pressing Return must produce a Download for its file URL.
        /// Once it is no longer Active, it must be stored with Title equal to the saved file path
        /// and be linked on the internal downloads page that Ctrl+J opens. The same path typed in
        /// the second window (opened with true) saves a " (1)" copy, yet the stored list must still
        /// hold one entry for the URL.
        /// </summary>
        [Fact]
        public void Download_RecordedWithItsFile_ShownOnDownloadsPage_NotRecordedInAPrivateWindow()
        {
            // Uri.AbsoluteUri yields the file: form that Download.Url is compared against.
            string src = Path.Combine(Temp(), "veri-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".bin"), url = new Uri(src).AbsoluteUri;
            Directory.CreateDirectory(Path.GetDirectoryName(src));
            File.WriteAllBytes(src, new byte[] { 1, 2, 3 });
            var f = Ui.Open();
            var list = Ui.Get<List<Download>>(f, "Downloads");
            Download d = null;
            try
            {
                Ui.Type(f, src, Keys.Return);
                Ui.Until(() => (d = list.Find(x => x.Url == url)) != null && !d.Active);
                Assert.Contains(Store.LoadDownloads(), e => e.Url == url && e.Title == d.File);
                Ui.Call(f, "Shortcut", Keys.Control | Keys.J);
                var t = Ui.Cur(f);
                Assert.Equal("torvavo://indirilenler", t.Internal);
                Ui.Until(() => t.Core.DocumentTitle == "İndirilenler");
                Assert.Contains(">" + WebUtility.HtmlEncode(Path.GetFileName(d.File)) + "</a>", Ui.Html(t));

                var g = Ui.Open(null, true);
                // The first download's file still exists in the same folder, so the second one is
                // expected to get the " (1)" name.
                string got = Path.Combine(Path.GetDirectoryName(d.File), Path.GetFileNameWithoutExtension(src) + " (1).bin");
                try { Ui.Type(g, src, Keys.Return); Ui.Until(() => File.Exists(got)); Ui.Pump(); }
                finally { File.Delete(got); Ui.Close(g); }
                Assert.Single(Store.LoadDownloads(), e => e.Url == url);
            }
            finally
            {
                // Drops the record and its file, then saves so the persisted downloads list no
                // longer has it.
                if (d != null) { list.Remove(d); File.Delete(d.File); Ui.Call(f, "SaveAndRefreshDownloads"); }
                Ui.Close(f);
            }
        }

        /// <summary>
        /// Adds one running and one finished download and opens the downloads page.
        /// ClearBrowsingData is called for the last hour with only its last flag set, and the task
        /// it returns must already be complete. Only the finished entry may be removed, and the
        /// open page must re-render without it.
        /// </summary>
        [Fact]
        public void ClearDownloads_RemovesFinishedInRange_KeepsActive_RefreshesOpenPage()
        {
            var f = Ui.Open();
            var list = Ui.Get<List<Download>>(f, "Downloads");
            // File is empty because these entries have no file on disk.
            var running = new Download { Url = "https://indir.example/suruyor.zip", File = "", Time = DateTime.Now, Active = true };
            var done = new Download { Url = "https://indir.example/bitti.zip", File = "", Time = DateTime.Now };
            list.AddRange(new[] { running, done });
            try
            {
                Ui.Call(f, "Shortcut", Keys.Control | Keys.J);
                var t = Ui.Cur(f);
                Ui.Until(() => t.Core.DocumentTitle == "İndirilenler" && Ui.Html(t).Contains("bitti.zip"));
                Assert.True(((Task)Ui.Call(f, "ClearBrowsingData", DateTime.Now.AddHours(-1), false, false, false, true)).IsCompleted);
                Assert.Contains(running, list);
                Assert.DoesNotContain(done, list);
                Ui.Until(() => !Ui.Html(t).Contains("bitti.zip"));
                Assert.Contains("suruyor.zip", Ui.Html(t));
            }
            finally { list.Remove(running); Ui.Call(f, "SaveAndRefreshDownloads"); Ui.Close(f); }
        }

        /// <summary>
        /// Clicking btnWa must switch to a tab with Wa set, show its view and hide the previous
        /// tab's view. A second click must return to the very same tab, and the apps list stays
        /// empty.
        /// </summary>
        [Fact]
        public void WhatsApp_Button_ShowsItsOwnViewAndBack()
        {
            var f = Ui.Open();
            try
            {
                var btn = Ui.Get<Button>(f, "btnWa");
                var tab = Ui.Cur(f);
                Ui.Click(btn);
                var wa = Ui.Cur(f);
                Assert.True(wa.Wa);
                Assert.True(wa.View.Visible);
                Assert.False(tab.View.Visible);
                Ui.Until(() => wa.Core != null && wa.Core.Source == "https://web.whatsapp.com/");
                Ui.Click(btn);
                Assert.Same(tab, Ui.Cur(f));
                Assert.True(tab.View.Visible);
                Assert.Empty(Ui.Get<List<Tab>>(f, "apps"));
            }
            finally { Ui.Close(f); }
        }

        /// <summary>
        /// All other windows are closed first so f is the last one. With wa_arka_plan "1" set
        /// before opening, the window must start one Wa tab in apps that is not the current tab.
        /// Closing that last window must hide it, not dispose it. Double-clicking Tray must show it
        /// with the Wa tab current and clear the Tray field. A second close brings Tray back, and
        /// its "Çık" item must dispose the form.
        /// </summary>
        [Fact]
        public void WhatsApp_KeepAlive_StartsAtLaunch_LastWindowStaysInTray()
        {
            foreach (var w in BrowserForm.windows.ToArray()) Ui.Close(w);     // the last window is this test's
            Ui.Load();
            Store.SetSetting("wa_arka_plan", "1");
            BrowserForm f = null;
            try
            {
                f = Ui.Open();
                var apps = Ui.Get<List<Tab>>(f, "apps");
                Ui.Until(() => apps.Count == 1 && apps[0].Wa && apps[0].Core != null);
                Assert.False(Ui.Cur(f).Wa);
                f.Close();
                Assert.False(f.IsDisposed || f.Visible);
                Ui.Call(Ui.Get<NotifyIcon>(f, "Tray"), "OnDoubleClick", EventArgs.Empty);
                Assert.True(f.Visible);
                Assert.True(Ui.Cur(f).Wa);
                Assert.Null(Ui.Get<NotifyIcon>(f, "Tray"));
                f.Close();
                Ui.Get<NotifyIcon>(f, "Tray").ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == "Çık").PerformClick();
                Assert.True(f.IsDisposed);
            }
            finally
            {
                Store.SetSetting("wa_arka_plan", "0");
                if (f != null) { Ui.Set(f, "quitting", false); Ui.Close(f); }
            }
        }

        /// <summary>
        /// n is the mailbox count before the test, so the finally block removes only the mailboxes
        /// added here.
        /// </summary>
        [Fact]
        public void Mail_AddsThisPage_OpensEachMailboxInItsOwnProfile()
        {
            string url = Ui.Serve("Posta sayfası");
            Ui.Load();
            int n = Store.Mailboxes.Count;
            var f = Ui.Open(url);
            try
            {
                Ui.Until(() => Ui.Cur(f).Core.Source == url && Ui.Cur(f).Title == "Posta sayfası");
                var tab = Ui.Cur(f);
                // Opens the btnMail menu, takes the first item whose text starts with the given
                // text, requires it to be enabled, clicks it and hides its menu.
                Func<string, ToolStripMenuItem> click = text =>
                {
                    Ui.Click(Ui.Get<Button>(f, "btnMail"));
                    var item = Ui.Menu().Items.OfType<ToolStripMenuItem>().First(i => i.Text.StartsWith(text));
                    Assert.True(item.Enabled);
                    item.PerformClick();
                    item.Owner.Hide();
                    return item;
                };
                click("Posta kutusu ekle");
                // "Posta kutusu ekle" must store the current page's url and title as a new last
                // mailbox.
                var box = Store.Mailboxes.Last();
                Assert.Equal(new[] { url, "Posta sayfası" }, new[] { box.Url, box.Title });

                click("Posta sayfası");
                var app = Ui.Cur(f);
                // The app tab's MailId is the mailbox Time in ticks, and its WebView2 profile name
                // is "posta_" plus that id, so each mailbox gets its own profile.
                Assert.Equal(box.Time.Ticks.ToString(), app.MailId);
                Ui.Until(() => app.Core != null && app.Core.Source == url);
                Assert.Equal("posta_" + app.MailId, app.Core.Profile.ProfileName);
                // The item is checked while its mailbox is shown, and clicking it then must return
                // to the tab that was current before.
                Assert.True(click("Posta sayfası").Checked);
                Assert.Same(tab, Ui.Cur(f));
            }
            finally { Store.Mailboxes.RemoveRange(n, Store.Mailboxes.Count - n); Store.SaveMailboxes(); Ui.Close(f); }
        }

        /// <summary>
        /// Flags an update on window a only. After RefreshAlerts, every open window must show
        /// updBar with a's updText; clearing the flag must hide b's bar as well.
        /// </summary>
        [Fact]
        public void Alerts_UpdateReady_ShowsAndHidesTheBarInEveryWindow()
        {
            var a = Ui.Open();
            var b = Ui.Open();
            try
            {
                Ui.Get<Label>(a, "updText").Text = "torvavo 9.9.00 hazır";
                Ui.Set(a, "updateReady", true);
                Ui.Call(a, "RefreshAlerts");
                foreach (var w in new[] { a, b })
                {
                    Assert.True(Ui.Get<Panel>(w, "updBar").Visible);
                    Assert.Equal("torvavo 9.9.00 hazır", Ui.Get<Label>(w, "updText").Text);
                }
                Ui.Set(a, "updateReady", false);
                Ui.Call(a, "RefreshAlerts");
                Assert.False(Ui.Get<Panel>(b, "updBar").Visible);
            }
            finally { Ui.Set(a, "updateReady", false); Ui.Close(a); Ui.Close(b); }
        }
    }
}
