/*
 * Reads the local Chrome user data folder and turns its bookmarks into Entry objects. Profiller
 * scans profile folders, takes display names from the Local State file when it parses, counts each
 * profile's usable bookmarks through Oku, and sorts by that count. Oku parses one profile's
 * Bookmarks JSON and walks three roots recursively, building a Folder path joined by Sep. Parse
 * errors are swallowed, so callers get empty or partial lists rather than exceptions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace WelnoTec
{
    internal static class ChromeIceAktar
    {
        /// <summary>
        /// Klasor is the profile's folder name under Kok and the argument Oku expects, Ad is the
        /// label to show, and Sayi is the bookmark count.
        /// </summary>
        public class Profil
        {
            public string Klasor;
            public string Ad;
            public int Sayi;
        }

        /// <summary>
        /// Joins folder names into an Entry's Folder path; Walk turns this sequence inside names
        /// into " - " so a path splits back into its exact levels.
        /// </summary>
        public const string Sep = " › ";

        private static string Kok
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Google\Chrome\User Data"); }
        }

        /// <summary>
        /// JSON objects arrive as Dictionary&lt;string, object&gt; and arrays as object[];
        /// MaxJsonLength is raised so large bookmark files do not trip the serializer's default
        /// size limit.
        /// </summary>
        internal static object Json(string file)
        {
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }
                .DeserializeObject(File.ReadAllText(file, Encoding.UTF8));
        }

        /// <summary>
        /// Returns "" for a null dictionary, a missing key or a null value, so callers can test
        /// Length without null checks.
        /// </summary>
        internal static string Str(Dictionary<string, object> d, string key)
        {
            object v;
            return d != null && d.TryGetValue(key, out v) && v != null ? v.ToString() : "";
        }

        public static List<Profil> Profiller()
        {
            var list = new List<Profil>();
            if (!Directory.Exists(Kok)) return list;
            Dictionary<string, object> info = null;
            // A missing or malformed Local State leaves info null; profiles are then labelled by
            // folder name alone.
            try
            {
                var ls = Json(Path.Combine(Kok, "Local State")) as Dictionary<string, object>;
                info = (((Dictionary<string, object>)ls["profile"])["info_cache"]) as Dictionary<string, object>;
            }
            catch { }
            foreach (string dir in Directory.GetDirectories(Kok))
            {
                // Only subfolders holding a Bookmarks file are treated as profiles.
                if (!File.Exists(Path.Combine(dir, "Bookmarks"))) continue;
                string k = Path.GetFileName(dir), ad = "";
                if (info != null)
                {
                    object c;
                    if (info.TryGetValue(k, out c))
                    {
                        var m = c as Dictionary<string, object>;
                        ad = Str(m, "name");
                        string u = Str(m, "user_name");
                        // For example, name "Work" with user_name "user" gives "Work — user"; the
                        // user is not appended when the name already contains it.
                        if (u.Length > 0 && !ad.Contains(u)) ad += " — " + u;
                    }
                }
                // The Bookmarks file is parsed again here only to count entries, and profiles with
                // no importable bookmarks are left out.
                int n = Oku(k).Count;
                if (n > 0) list.Add(new Profil { Klasor = k, Ad = ad.Length > 0 ? ad : k, Sayi = n });
            }
            // The operands are swapped so the list sorts by descending count.
            list.Sort(delegate (Profil a, Profil b) { return b.Sayi.CompareTo(a.Sayi); });
            return list;
        }

        /// <summary>
        /// A failure partway through returns whatever was collected before the exception.
        /// </summary>
        public static List<Entry> Oku(string klasor)
        {
            var list = new List<Entry>();
            try
            {
                var doc = Json(Path.Combine(Kok, klasor, "Bookmarks")) as Dictionary<string, object>;
                var roots = doc["roots"] as Dictionary<string, object>;
                // Bar entries get an empty root path, while the other two roots are prefixed with
                // their Turkish labels.
                Walk(roots, "bookmark_bar", "", list);
                Walk(roots, "other", "Diğer yer imleri", list);
                Walk(roots, "synced", "Mobil yer imleri", list);
            }
            catch { }
            return list;
        }

        private static void Walk(Dictionary<string, object> roots, string key, string yol, List<Entry> list)
        {
            object o;
            if (roots != null && roots.TryGetValue(key, out o)) Walk(o as Dictionary<string, object>, yol, list);
        }

        private static void Walk(Dictionary<string, object> n, string yol, List<Entry> list)
        {
            if (n == null) return;
            object kids;
            // URL nodes and nodes without a children collection end the recursion here.
            if (!n.TryGetValue("children", out kids) || !(kids is IEnumerable)) return;
            foreach (object oc in (IEnumerable)kids)
            {
                // A non-object child becomes null, Str yields "", and the node matches neither
                // type and is skipped.
                var c = oc as Dictionary<string, object>;
                string ad = Str(c, "name").Replace(Sep, " - ");
                string type = Str(c, "type");
                if (type == "url")
                {
                    string u = Str(c, "url");
                    // Only http and https links are kept; Time records the import moment, not
                    // Chrome's own date.
                    if (u.StartsWith("https://") || u.StartsWith("http://"))
                        list.Add(new Entry { Time = DateTime.Now, Url = u, Title = ad.Length > 0 ? ad : u, Folder = yol });
                }
                else if (type == "folder")
                {
                    // A folder "B" inside "A" on the bar yields "A › B"; under the other root it
                    // yields "Diğer yer imleri › A › B".
                    Walk(c, yol.Length == 0 ? ad : yol + Sep + ad, list);
                }
            }
        }
    }
}
