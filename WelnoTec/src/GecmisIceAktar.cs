using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Data.Sqlite;

namespace WelnoTec
{
    /// <summary>
    /// Chrome ve Edge geçmişi: her profilin "History" SQLite dosyasındaki http/https adresleri.
    /// Parola ve çerez alınmaz.
    /// </summary>
    internal static class GecmisIceAktar
    {
        public class Kaynak
        {
            public string Tarayici;
            public string Ad;
            public int Sayi;
            public string Dosya;
        }

        private static readonly string[][] Kokler =
        {
            new[] { "Chrome", @"Google\Chrome\User Data" },
            new[] { "Edge", @"Microsoft\Edge\User Data" },
        };

        private const string Http = "(url LIKE 'http://%' OR url LIKE 'https://%')";

        public static List<Kaynak> Kaynaklar()
        {
            var list = new List<Kaynak>();
            foreach (string[] kk in Kokler)
            {
                string kok = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), kk[1]);
                if (!Directory.Exists(kok)) continue;
                Dictionary<string, object> info = null;
                try
                {
                    var ls = ChromeIceAktar.Json(Path.Combine(kok, "Local State")) as Dictionary<string, object>;
                    info = ((Dictionary<string, object>)ls["profile"])["info_cache"] as Dictionary<string, object>;
                }
                catch { }
                foreach (string dir in Directory.GetDirectories(kok))
                {
                    string dosya = Path.Combine(dir, "History");
                    if (!File.Exists(dosya)) continue;
                    // The count is only a hint in the menu: a locked or damaged file shows none.
                    int n = 0;
                    try { n = Ac(dosya, c => Convert.ToInt32(Komut(c, "SELECT COUNT(*) FROM urls WHERE " + Http).ExecuteScalar())); }
                    catch { }
                    // Local State'teki profil adı; yoksa klasörün adı.
                    string k = Path.GetFileName(dir), ad = "";
                    object p;
                    if (info != null && info.TryGetValue(k, out p)) ad = ChromeIceAktar.Str(p as Dictionary<string, object>, "name");
                    list.Add(new Kaynak { Tarayici = kk[0], Ad = ad.Length > 0 ? ad : k, Sayi = n, Dosya = dosya });
                }
            }
            return list;
        }

        /// <summary>
        /// The newest max http/https addresses, newest first. Chrome keeps times as microseconds
        /// since 1601-01-01 UTC; they come back as local time. A file the browser holds open
        /// cannot be copied and throws IOException.
        /// </summary>
        public static List<Entry> Oku(string dosya, int max)
        {
            return Ac(dosya, c =>
            {
                var list = new List<Entry>();
                SqliteCommand k = Komut(c, "SELECT url, title, last_visit_time FROM urls WHERE " + Http + " ORDER BY last_visit_time DESC LIMIT $max");
                k.Parameters.AddWithValue("$max", max);
                using (SqliteDataReader r = k.ExecuteReader())
                    while (r.Read())
                        list.Add(new Entry { Url = r.GetString(0), Title = r.IsDBNull(1) ? "" : r.GetString(1), Time = ChromeZamani(r.GetInt64(2)) });
                return list;
            });
        }

        internal static DateTime ChromeZamani(long us)
        {
            return us <= 0 ? DateTime.MinValue : new DateTime(1601, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddTicks(us * 10).ToLocalTime();
        }

        private static SqliteCommand Komut(SqliteConnection c, string sql)
        {
            SqliteCommand k = c.CreateCommand();
            k.CommandText = sql;
            return k;
        }

        /// <summary>
        /// Works on a temporary copy, opened read-only, so the browser's own file is never
        /// touched; the copy is deleted afterwards.
        /// </summary>
        private static T Ac<T>(string dosya, Func<SqliteConnection, T> is_)
        {
            string kopya = Path.Combine(Path.GetTempPath(), "torvavo_gecmis_" + Guid.NewGuid().ToString("N"));
            File.Copy(dosya, kopya);
            try
            {
                var b = new SqliteConnectionStringBuilder { DataSource = kopya, Mode = SqliteOpenMode.ReadOnly, Pooling = false };
                using (var c = new SqliteConnection(b.ToString()))
                {
                    c.Open();
                    return is_(c);
                }
            }
            finally { File.Delete(kopya); }
        }
    }
}
