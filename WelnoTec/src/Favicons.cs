/*
 * Keeps one small image per host name in memory and as PNG files under Store.Dir, and downloads
 * the host's root /favicon.ico over HTTPS when neither cache has it. Get never waits on the
 * network: a miss starts Fetch and returns null. When the download decodes, Save fills both caches
 * and raises Changed, so listeners repaint and call Get again. Read builds an image from an
 * already open stream without touching either cache.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;

namespace WelnoTec
{
    // ---------------------------------------------------------------
    //  SİTE İKONLARI — /favicon.ico'yu indirir, disk + bellek önbelleği.
    //  İlk istekte null döner; ikon gelince Changed olayı çağrılır.
    //  Ağ hatası/404 sessiz: ikon hiç gelmezse düğme eski haliyle kalır.
    // ---------------------------------------------------------------
    static class Favicons
    {
        /// <summary>
        /// Keyed by lower-cased host, so every URL on one host shares a single entry.
        /// </summary>
        static readonly Dictionary<string, Image> mem = new Dictionary<string, Image>();
        /// <summary>
        /// Hosts whose download has started. Nothing removes them here, so each host is fetched at
        /// most once per process, even after a failed download.
        /// </summary>
        static readonly HashSet<string> pending = new HashSet<string>();
        public static event Action Changed; // yeni ikon geldi — UI yazsın

        static string Dir { get { return Path.Combine(Store.Dir, "ikonlar"); } }

        public static string Host(string url)
        {
            try { return new Uri(url).Host.ToLowerInvariant(); }
            catch { return ""; }
        }
        static string FileOf(string host) { return Path.Combine(Dir, host + ".png"); }

        // bellek → disk → yok (indir, hemen dönme: sonraki boyamada gelir)
        public static Image Get(string url)
        {
            string host = Host(url);
            if (host.Length == 0) return null;
            Image img;
            if (mem.TryGetValue(host, out img)) return img;
            string f = FileOf(host);
            if (File.Exists(f))
                try
                {
                    // Reads the whole file into memory and copies it into a new Bitmap, so the
                    // returned image no longer depends on the stream once the usings close it.
                    using (var ms = new MemoryStream(File.ReadAllBytes(f)))
                    using (var src = Image.FromStream(ms))
                        img = new Bitmap(src);
                    mem[host] = img;
                    return img;
                }
                catch { /* bozuk ikon — indir yeniden */ }
            // Reached on a cache miss and also when the disk file exists but cannot be decoded.
            Fetch(host);
            return null;
        }

        static async void Fetch(string host)
        {
            // HashSet.Add returns false for a host that is already pending, so repeated paints
            // start only one download.
            if (!pending.Add(host)) return;
            try
            {
                // ORs TLS 1.2 into the process-wide setting instead of replacing it, so protocols
                // that are already enabled stay on.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                using (var wc = new WebClient())
                {
                    wc.Headers[HttpRequestHeader.UserAgent]
                        = "Mozilla/5.0 (Windows NT 10.0; Win64; x64) torvavo";
                    // Only the HTTPS root path is tried. An HTTP error such as 404 makes WebClient
                    // throw, and that exception lands in the silent catch below.
                    byte[] b = await wc.DownloadDataTaskAsync("https://" + host + "/favicon.ico");
                    Image img = Decode(b);
                    if (img != null) Save(host, img);
                }
            }
            catch { /* sitede ikon yok — sessiz düşme */ }
        }

        static Image Decode(byte[] d)
        {
            // Fewer than 8 bytes is treated as no image.
            if (d == null || d.Length < 8) return null;
            try
            {
                using (var ms = new MemoryStream(d))
                {
                    // ICO: 00 00 01 00 — 64 piksele en yakın boyut seçilir
                    if (d[0] == 0 && d[1] == 0 && d[2] == 1)
                        using (var ico = new Icon(ms, 64, 64)) return ico.ToBitmap();
                    // Non-ICO bytes are decoded by Image.FromStream. The stream is still at
                    // position 0 because the Icon branch was not taken.
                    using (var src = Image.FromStream(ms)) return new Bitmap(src);
                }
            }
            catch { return null; }
        }

        public static void Save(string host, Image img)
        {
            // Images narrower than 8 pixels are rejected. Changed is raised even when the disk
            // write below fails.
            if (string.IsNullOrEmpty(host) || img == null || img.Width < 8) return;
            mem[host] = img;
            try
            {
                Directory.CreateDirectory(Dir);
                img.Save(FileOf(host), ImageFormat.Png);
            }
            catch { /* önbellek yazılamadı — bu oturumda bellekten gelir */ }
            if (Changed != null) Changed();
        }

        // bir akıştaki ikon baytlarından resim
        public static Image Read(Stream st)
        {
            if (st == null) return null;
            using (var ms = new MemoryStream())
            {
                st.CopyTo(ms);
                // An empty stream returns null without trying to decode. Position is reset because
                // CopyTo left the stream at its end.
                if (ms.Length == 0) return null;
                ms.Position = 0;
                try { using (var src = Image.FromStream(ms)) return new Bitmap(src); }
                catch { return null; }
            }
        }
    }
}
