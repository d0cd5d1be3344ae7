/*
 * Keeps the browser's persistent lists (bookmarks, history, mailboxes, shortcut groups, settings,
 * downloads and the last session) in static fields and mirrors them into UTF-8 text files under
 * one data folder. The folder path is fixed once, when the class is first touched, after an
 * optional one-time move of an older folder. Load must run first: it creates the folder, fills the
 * lists, seeds default groups when none exist and trims history. Entry lists share one
 * tab-separated row format, built by Line and parsed by Read; groups add '#grup' header rows, and
 * settings use key=value lines. Most changes rewrite the whole file, but AddHistory appends a
 * single row.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace WelnoTec
{
    /// <summary>
    /// One row of any stored list; Line and Read map it to ticks, Url, Title and an optional Folder
    /// column, in that order.
    /// </summary>
    internal class Entry
    {
        public string Url;
        public string Title;
        public string Folder;
        /// <summary>
        /// Saved as DateTime.Ticks; an unparsable ticks column reads back as tick 0.
        /// </summary>
        public DateTime Time;
    }

    /// <summary>Bir kısayol grubu: "Spor", "Alışveriş" gibi.</summary>
    internal class Grup
    {
        public string Ad;
        public string Ikon;
        /// <summary>
        /// Filled in file order by ReadGroups, from the rows that follow this group's header line.
        /// </summary>
        public List<Entry> Siteler = new List<Entry>();
    }

    /// <summary>
    /// Yerimleri / geçmiş / kısayol grupları / ayarlar / posta kutuları / oturum.
    /// </summary>
    internal static class Store
    {
        /// <summary>
        /// Upper bound on history; Load and ImportHistory keep only the last entries beyond it,
        /// while AddHistory appends without checking it.
        /// </summary>
        internal const int HistoryCap = 5000;

        /// <summary>
        /// Evaluated once in the static initializer, so the folder move in Migrate runs at most
        /// once per process, before any path property is used.
        /// </summary>
        public static readonly string Dir = DataDir();

        private static string DataDir()
        {
            string baz = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // The first argument is the target and the second the source, so data found in the
            // second folder moves into the first, with a single attempt.
            return Migrate(Path.Combine(baz, "torvavo browser"), Path.Combine(baz, "welnotec"), 1);
        }

        /// <summary>
        /// Eski veri klasörünü yeni yere taşır; taşıma olmazsa eski klasör kullanılmaya devam eder.
        /// </summary>
        internal static string Migrate(string yeni, string eski, int deneme)
        {
            // The source counts as holding data only if it has a profil folder or a bookmarks
            // file; otherwise, or when the target already has the marker file, the target is used
            // and nothing moves.
            bool eskiVarMi = Directory.Exists(Path.Combine(eski, "profil"))
                             || File.Exists(Path.Combine(eski, "yerimleri.tsv"));
            if (!eskiVarMi || File.Exists(Path.Combine(yeni, "tasindi.txt")))
                return yeni;
            int i = 0;
            while (true)
            {
                try
                {
                    // An existing target folder is renamed aside with a timestamp suffix so
                    // Directory.Move can recreate it; nothing in it is deleted.
                    if (Directory.Exists(yeni))
                        Directory.Move(yeni, yeni + ".eski_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"));
                    Directory.Move(eski, yeni);
                    // The marker makes later starts take the early return above, even though the
                    // source folder is gone by then.
                    File.WriteAllText(Path.Combine(yeni, "tasindi.txt"),
                                    "welnotec klasöründen taşındı: " + DateTime.Now.ToString("s"));
                    return yeni;
                }
                catch
                {
                    // deneme is the total number of attempts: with 1, the first failure returns at
                    // once without sleeping; with 3, two one-second waits happen before giving up.
                    if (++i >= deneme)
                    {
                        // After the last failure, the old folder stays in use while it still
                        // exists; if it was already moved and only the marker write failed, the
                        // target is returned.
                        return Directory.Exists(eski) ? eski : yeni;
                    }
                    System.Threading.Thread.Sleep(1000);
                    continue;
                }
            }
        }

        /// <summary>
        /// These path properties recompute from Dir on each use, so they always point inside the
        /// chosen data folder.
        /// </summary>
        private static string BmFile => Path.Combine(Dir, "yerimleri.tsv");
        private static string HiFile => Path.Combine(Dir, "gecmis.tsv");
        public  static string WinFile => Path.Combine(Dir, "pencere.txt");
        private static string ScFile => Path.Combine(Dir, "kisayollar.tsv");
        private static string GrFile => Path.Combine(Dir, "kisayol_gruplari.tsv");
        private static string SetFile => Path.Combine(Dir, "ayarlar.txt");

        public static List<Entry> Bookmarks = new List<Entry>();
        public static List<Entry> History = new List<Entry>();
        public static List<Grup> Gruplar = new List<Grup>();
        private static readonly Dictionary<string, string> settings = new Dictionary<string, string>();

        // İlk açılışta verilen kısayol grupları: {ad, ikon, başlık, url, başlık, url, ...}.
        private static readonly string[][] VarsayilanGruplar = new string[][]
        {
            new string[] { "Sık kullanılanlar", "yildiz",
                "Google", "https://www.google.com/", "YouTube", "https://www.youtube.com/",
                "Gmail", "https://mail.google.com/", "Instagram", "https://www.instagram.com/",
                "Facebook", "https://www.facebook.com/", "WhatsApp", "https://web.whatsapp.com/",
                "X", "https://x.com/", "Haritalar", "https://maps.google.com/",
                "Vikipedi", "https://tr.wikipedia.org/" },
            new string[] { "Haber", "haber",
                "Hürriyet", "https://www.hurriyet.com.tr/", "Sözcü", "https://www.sozcu.com.tr/",
                "Milliyet", "https://www.milliyet.com.tr/", "Sabah", "https://www.sabah.com.tr/",
                "NTV", "https://www.ntv.com.tr/", "CNN Türk", "https://www.cnnturk.com/",
                "Habertürk", "https://www.haberturk.com/", "BBC Türkçe", "https://www.bbc.com/turkce",
                "AA", "https://www.aa.com.tr/tr", "T24", "https://t24.com.tr/",
                "Haberler.com", "https://www.haberler.com/" },
            new string[] { "Spor", "spor",
                "Fanatik", "https://www.fanatik.com.tr/", "Fotomaç", "https://www.fotomac.com.tr/",
                "A Spor", "https://www.aspor.com.tr/", "NTV Spor", "https://www.ntvspor.net/",
                "beIN SPORTS", "https://beinsports.com.tr/", "Sporx", "https://www.sporx.com/",
                "Mackolik", "https://www.mackolik.com/", "TFF", "https://www.tff.org/" },
            new string[] { "Sosyal medya", "sosyal",
                "Instagram", "https://www.instagram.com/", "Facebook", "https://www.facebook.com/",
                "X", "https://x.com/", "TikTok", "https://www.tiktok.com/",
                "LinkedIn", "https://www.linkedin.com/", "Reddit", "https://www.reddit.com/",
                "Pinterest", "https://tr.pinterest.com/", "Ekşi Sözlük", "https://eksisozluk.com/",
                "Telegram", "https://web.telegram.org/", "WhatsApp", "https://web.whatsapp.com/" },
            new string[] { "Video ve dizi", "video",
                "YouTube", "https://www.youtube.com/", "Netflix", "https://www.netflix.com/tr/",
                "Disney+", "https://www.disneyplus.com/tr-tr", "Prime Video", "https://www.primevideo.com/",
                "Exxen", "https://www.exxen.com/", "puhutv", "https://puhutv.com/",
                "Twitch", "https://www.twitch.tv/", "TOD", "https://www.tod.tv/" },
            new string[] { "Müzik", "muzik",
                "Spotify", "https://open.spotify.com/", "YouTube Music", "https://music.youtube.com/",
                "Apple Music", "https://music.apple.com/tr/", "Deezer", "https://www.deezer.com/tr/",
                "Fizy", "https://fizy.com/", "SoundCloud", "https://soundcloud.com/",
                "Muud", "https://www.muud.com.tr/", "PowerApp", "https://www.powerapp.com.tr/" },
            new string[] { "Alışveriş", "alisveris",
                "Trendyol", "https://www.trendyol.com/", "Hepsiburada", "https://www.hepsiburada.com/",
                "Amazon", "https://www.amazon.com.tr/", "n11", "https://www.n11.com/",
                "Çiçeksepeti", "https://www.ciceksepeti.com/", "Sahibinden", "https://www.sahibinden.com/",
                "Getir", "https://getir.com/", "Yemeksepeti", "https://www.yemeksepeti.com/",
                "Akakçe", "https://www.akakce.com/" },
            new string[] { "Finans", "finans",
                "Döviz.com", "https://www.doviz.com/", "Investing", "https://tr.investing.com/",
                "BloombergHT", "https://www.bloomberght.com/", "Ziraat", "https://www.ziraatbank.com.tr/",
                "İş Bankası", "https://www.isbank.com.tr/", "Garanti BBVA", "https://www.garantibbva.com.tr/",
                "Akbank", "https://www.akbank.com/", "Yapı Kredi", "https://www.yapikredi.com.tr/" },
            new string[] { "Kamu", "kamu",
                "e-Devlet", "https://www.turkiye.gov.tr/", "MHRS", "https://www.mhrs.gov.tr/",
                "e-Nabız", "https://enabiz.gov.tr/", "GİB", "https://dijital.gib.gov.tr/",
                "SGK", "https://www.sgk.gov.tr/", "ÖSYM", "https://www.osym.gov.tr/",
                "e-Okul", "https://e-okul.meb.gov.tr/", "UYAP", "https://vatandas.uyap.gov.tr/",
                "Resmî Gazete", "https://www.resmigazete.gov.tr/" },
            new string[] { "Yapay zekâ", "yz",
                "ChatGPT", "https://chatgpt.com/", "Claude", "https://claude.ai/",
                "Gemini", "https://gemini.google.com/", "Copilot", "https://copilot.microsoft.com/",
                "Perplexity", "https://www.perplexity.ai/", "DeepL", "https://www.deepl.com/tr/translator",
                "Google Çeviri", "https://translate.google.com/" },
        };

        /// <summary>
        /// Builds new Grup and Entry objects on every call, so a caller can change the result
        /// without touching the template.
        /// </summary>
        public static List<Grup> Varsayilanlar()
        {
            var list = new List<Grup>();
            foreach (string[] sablon in VarsayilanGruplar)
            {
                var g = new Grup { Ad = sablon[0], Ikon = sablon[1] };
                // Reads title/url pairs from index 2, and the i + 1 bound drops a trailing title
                // without a url. With 20 elements, i runs 2, 4, …, 18, giving nine sites.
                for (int i = 2; i + 1 < sablon.Length; i += 2)
                    g.Siteler.Add(new Entry { Time = DateTime.Now, Title = sablon[i], Url = sablon[i + 1] });
                list.Add(g);
            }
            return list;
        }

        /// <summary>
        /// Writes each group as a '#grup' header row followed by its sites in Line format;
        /// ReadGroups relies on this order to attach sites to the header before them.
        /// </summary>
        public static void SaveGroups()
        {
            var lines = new List<string>();
            foreach (var g in Gruplar)
            {
                lines.Add("#grup\t" + Clean(g.Ad) + "\t" + Clean(g.Ikon));
                foreach (var e in g.Siteler) lines.Add(Line(e));
            }
            File.WriteAllLines(GrFile, lines, new UTF8Encoding(false));
        }

        private static List<Grup> ReadGroups()
        {
            var list = new List<Grup>();
            Grup cur = null;
            // Site rows before the first header have no group and are skipped, as are rows with
            // fewer than three fields.
            foreach (var ln in File.ReadAllLines(GrFile, Encoding.UTF8))
            {
                var p = ln.Split('\t');
                if (p[0] == "#grup")
                {
                    // A missing name or icon field falls back to a fixed default, but a field that
                    // is present and empty stays empty.
                    cur = new Grup { Ad = p.Length > 1 ? p[1] : "Grup", Ikon = p.Length > 2 ? p[2] : "klasor" };
                    list.Add(cur);
                }
                else if (cur != null && p.Length >= 3)
                {
                    long tk; long.TryParse(p[0], out tk);
                    // Only ticks, url and title are read here; a fourth column is ignored.
                    cur.Siteler.Add(new Entry { Time = new DateTime(tk), Url = p[1], Title = p[2] });
                }
            }
            return list;
        }

        /// <summary>Küçük ayarlar, satır başına bir tane: anahtar=değer.</summary>
        public static string Setting(string key, string def)
        {
            string v;
            // Returns def when the key was neither loaded nor set; every value is kept as a
            // string.
            return settings.TryGetValue(key, out v) ? v : def;
        }
        public static void SetSetting(string key, string val)
        {
            // The dictionary changes first, then the whole settings file is rewritten from it, so
            // each call saves every key.
            settings[key] = val;
            var lines = new List<string>();
            foreach (var kv in settings) lines.Add(kv.Key + "=" + kv.Value);
            File.WriteAllLines(SetFile, lines, new UTF8Encoding(false));
        }

        // Posta kutuları, yerimleriyle aynı TSV biçiminde.
        private static string MailFile => Path.Combine(Dir, "posta_kutulari.tsv");
        /// <summary>
        /// Filled by Load and written back only through SaveMailboxes.
        /// </summary>
        public static List<Entry> Mailboxes = new List<Entry>();
        public static void SaveMailboxes() { Write(MailFile, Mailboxes); }

        // İndirilenler de aynı biçimde; başlık sütunu dosyanın yolu.
        private static string DlFile => Path.Combine(Dir, "indirilenler.tsv");
        /// <summary>
        /// Read from disk on every call; Load does not cache downloads.
        /// </summary>
        public static List<Entry> LoadDownloads() { return Read(DlFile); }
        public static void SaveDownloads(List<Entry> list) { Write(DlFile, list); }

        private static string SesFile => Path.Combine(Dir, "oturum.tsv");

        /// <summary>Son oturumda açık olan sekmeler.</summary>
        public static List<Entry> LoadSession() { return Read(SesFile); }

        /// <summary>Boş liste de yazılır; eski oturum böylece silinir.</summary>
        public static void SaveSession(List<Entry> list) { Write(SesFile, list); }

        /// <summary>
        /// Turns null into empty and turns tabs and line breaks into spaces, so a value can't split
        /// a row into extra columns or lines; for example, 'a\tb\n' becomes 'a b' after Trim.
        /// </summary>
        private static string Clean(string s) { return (s ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ').Trim(); }

        /// <summary>
        /// A missing file yields an empty list rather than an error.
        /// </summary>
        private static List<Entry> Read(string file)
        {
            var list = new List<Entry>();
            if (!File.Exists(file)) return list;
            foreach (var line in File.ReadAllLines(file, Encoding.UTF8))
            {
                var p = line.Split('\t');
                // Rows with fewer than three columns are skipped, so one bad row doesn't fail the
                // whole load.
                if (p.Length < 3) continue;
                long t; long.TryParse(p[0], out t);
                list.Add(new Entry { Time = new DateTime(t), Url = p[1], Title = p[2],
                                     Folder = p.Length > 3 ? p[3] : "" });
            }
            return list;
        }

        /// <summary>
        /// Raw ticks give Read back the same tick count. The folder column is left out when empty,
        /// and Read turns its absence back into an empty string.
        /// </summary>
        private static string Line(Entry e)
        {
            return e.Time.Ticks + "\t" + Clean(e.Url) + "\t" + Clean(e.Title)
                   + (string.IsNullOrEmpty(e.Folder) ? "" : "\t" + Clean(e.Folder));
        }

        private static void Write(string file, List<Entry> list)
        {
            var lines = new List<string>();
            foreach (var e in list) lines.Add(Line(e));
            File.WriteAllLines(file, lines, new UTF8Encoding(false)); // BOM'suz: satır okumak temiz kalır
        }

        public static void Load()
        {
            // Created before any read or write, so later saves have a folder to write into.
            Directory.CreateDirectory(Dir);
            Bookmarks = Read(BmFile);
            Mailboxes = Read(MailFile);
            History = Read(HiFile);
            // Gruplar keeps its earlier value when the groups file is missing.
            if (File.Exists(GrFile)) Gruplar = ReadGroups();
            if (Gruplar.Count == 0)
            {
                // Eski sürümün tek kısayol listesi varsa ilk gruba alınır.
                Gruplar = Varsayilanlar();
                // When the older single shortcut file exists, its rows replace the first default
                // group's sites. The seeded groups are saved at once, so the next start reads them
                // from the groups file.
                if (File.Exists(ScFile)) Gruplar[0].Siteler = Read(ScFile);
                SaveGroups();
            }
            if (File.Exists(SetFile))
                foreach (var ln in File.ReadAllLines(SetFile, Encoding.UTF8))
                {
                    int i = ln.IndexOf('=');
                    // Splits at the first '=', so a value may itself contain '='. Lines with no
                    // key before it are skipped, and a repeated key keeps its last value.
                    if (i > 0) settings[ln.Substring(0, i)] = ln.Substring(i + 1);
                }
            if (History.Count > HistoryCap)
            {
                // Keeps the last HistoryCap rows in file order and rewrites the file trimmed; for
                // example, 5200 rows become rows 200 to 5199.
                History = History.GetRange(History.Count - HistoryCap, HistoryCap);
                Write(HiFile, History);
            }
        }

        public static void ClearHistorySince(DateTime since)
        {
            // Removes entries at or after since, and rewrites the file only when something was
            // removed.
            int n = History.RemoveAll(e => e.Time >= since);
            if (n > 0) Write(HiFile, History);
        }

        public static bool AddHistory(string url, string title)
        {
            // Empty, about: and data: urls are never recorded; false tells the caller nothing was
            // added.
            if (string.IsNullOrEmpty(url) || url.StartsWith("about:") || url.StartsWith("data:")) return false;
            // Only an immediate repeat of the last url is skipped; revisiting an older url adds a
            // new row.
            if (History.Count > 0 && History[History.Count - 1].Url == url) return false;
            Entry e = new Entry { Time = DateTime.Now, Url = url, Title = title };
            History.Add(e);
            File.AppendAllText(HiFile, Line(e) + "\n", new UTF8Encoding(false)); // tek satır: liste yeniden yazılmaz
            return true;
        }

        public static void ClearHistory()
        {
            History.Clear();
            // The file is deleted rather than emptied, and Read treats a missing file as an empty
            // list.
            if (File.Exists(HiFile)) File.Delete(HiFile);
        }

        public static int BookmarkIndex(string url)
        {
            // Linear scan for an exact, case-sensitive url match; the first match wins.
            for (int i = 0; i < Bookmarks.Count; i++) if (Bookmarks[i].Url == url) return i;
            return -1;
        }

        public static void AddBookmark(string url, string title)
        {
            // An empty title falls back to the url. The bookmark is added even when its url
            // already exists, and the whole file is rewritten.
            Bookmarks.Add(new Entry { Time = DateTime.Now, Url = url, Title = string.IsNullOrEmpty(title) ? url : title });
            Write(BmFile, Bookmarks);
        }

        /// <summary>Dışarıdan gelen yerimlerini ekler; adresi zaten olanlar atlanır. Eklenen sayısını döndürür.</summary>
        public static int ImportBookmarks(List<Entry> list)
        {
            var mevcut = new HashSet<string>();
            foreach (var e in Bookmarks) mevcut.Add(e.Url);
            int say = 0;
            // HashSet.Add returns false for a url already seen, which also drops duplicates within
            // the incoming list itself.
            foreach (var e in list) if (mevcut.Add(e.Url)) { Bookmarks.Add(e); say++; }
            // The file is rewritten only when something was added.
            if (say > 0) Write(BmFile, Bookmarks);
            return say;
        }

        public static int ImportHistory(List<Entry> list)
        {
            var mevcut = new HashSet<string>();
            foreach (var e in History) mevcut.Add(e.Url);
            // Tracks the added Entry objects by reference, since Entry does not override equality,
            // so the final count can find which of them survive trimming.
            var eklenen = new HashSet<Entry>();
            foreach (var e in list) if (mevcut.Add(e.Url)) { History.Add(e); eklenen.Add(e); }
            // Returns 0 without touching the file when every incoming url was already present.
            if (eklenen.Count == 0) return 0;
            // Zaman sırasına diz.
            History.Sort(delegate(Entry a, Entry b) { return a.Time.CompareTo(b.Time); });
            // Because the list is sorted first, the cap drops the oldest rows, and that can
            // include imported entries older than everything kept.
            if (History.Count > HistoryCap)
                History = History.GetRange(History.Count - HistoryCap, HistoryCap);
            Write(HiFile, History);
            return History.FindAll(a => eklenen.Contains(a)).Count; // sınırdan sonra gerçekten kalanlar
        }

        public static void RemoveBookmark(int i)
        {
            // An index out of range throws before the file is written, so the file stays as it
            // was.
            Bookmarks.RemoveAt(i);
            Write(BmFile, Bookmarks);
        }
    }
}
