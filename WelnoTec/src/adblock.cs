/*
 * Blocks requests by host name against a list loaded from a text file, keeping only a sorted array
 * of 64-bit FNV-1a hashes of the list lines. Load hashes each non-comment line with whitespace
 * removed and ASCII letters lowercased. IsBlocked hashes the url's host and each parent domain the
 * same way, then binary-searches the array.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;

namespace WelnoTec
{
    /// <summary>
    /// Reklam/izleme alan adı engelleyici. Liste, alan adlarının FNV-1a 64-bit
    /// özetlerinden oluşan sıralı bir dizi olarak tutulur.
    /// </summary>
    internal static class AdBlock
    {
        public static bool Enabled;
        public static int Blocked;

        private static ulong[] set = new ulong[0];

        private static ulong Hash(string s, int start)
        {
            ulong h = 14695981039346656037;
            for (int i = start; i < s.Length; i++)
            {
                int c = s[i];
                if (c >= 'A' && c <= 'Z') c += 32;
                h = unchecked((h ^ (ulong)c) * 1099511628211);
            }
            return h;
        }

        public static void Load(string file)
        {
            if (!File.Exists(file)) return;
            byte[] data = File.ReadAllBytes(file);
            var arr = new List<ulong>(data.Length / 16);
            ulong h = 14695981039346656037;
            int len = 0;
            bool skip = false;
            // Runs one step past the end with a virtual newline, so a last line without a trailing
            // newline is still added.
            for (int k = 0; k <= data.Length; k++)
            {
                byte b = k < data.Length ? data[k] : (byte)10;
                if (b == 10)
                {
                    if (len > 0 && !skip) arr.Add(h);
                    h = 14695981039346656037; len = 0; skip = false;
                    continue;
                }
                // Carriage returns, spaces and tabs are dropped anywhere in a line, so 'a .b' and
                // 'a.b' hash alike.
                if (b == 13 || b == 32 || b == 9) continue;
                if (len == 0 && b == 35) skip = true; // '#' ile başlayan satır yorumdur
                if (b >= 'A' && b <= 'Z') b = (byte)(b + 32);
                h = unchecked((h ^ b) * 1099511628211);
                len++;
            }
            // Sorting is required by the binary search in IsBlocked.
            arr.Sort();
            set = arr.ToArray();
            arr = null; data = null;
            GC.Collect();
        }

        /// <summary>Adresin alan adı ya da üst alan adlarından biri listedeyse true.</summary>
        public static bool IsBlocked(string url)
        {
            int e = url.IndexOf("://", StringComparison.Ordinal);
            if (e < 0) return false;
            int s = e + 3;
            int p = s;
            while (p < url.Length && url[p] != '/' && url[p] != ':' && url[p] != '?' && url[p] != '#') p++;
            string host = url.Substring(s, p - s);
            int start = 0;
            while (true)
            {
                // Before any Load the set is empty and the search is always negative, so nothing
                // is blocked.
                if (Array.BinarySearch(set, Hash(host, start)) >= 0) return true;
                int dot = host.IndexOf('.', start);
                // Stops before a single label: for host a.b.c it tests a.b.c and b.c, but never c.
                if (dot < 0 || host.IndexOf('.', dot + 1) < 0) return false;
                start = dot + 1;
            }
        }
    }
}
