/*
 * Tests the installer window class Pencere by calling its private members through reflection and
 * checking the files and results they leave behind. Cagir and Al find members by name; Hedef and
 * Veri come from Pencere's own static members, and Cikti locates the browser's build output
 * relative to this test assembly. The tests cover moving old data once, version formatting,
 * writing the sleep setting from this machine's memory, and unpacking embedded files byte for
 * byte. The last test checks whether Install or Update is offered, using a generated exe with a
 * chosen file version.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using CalraLor;
using Xunit;

namespace WelnoTec.Tests.Installer {
    /// <summary>
    /// The installer's jobs, one test each. Pencere's members are private and are called by
    /// reflection. Its install and data folders sit under LocalApplicationData, which test.sh
    /// points at a fresh temp folder (XDG_DATA_HOME).
    /// </summary>
    public class InstallerTests {
        /// <summary>
        /// These flags find only non-public members, static or instance; public members of Pencere
        /// are not matched.
        /// </summary>
        const BindingFlags Her = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
        static object Cagir(object p, string ad, params object[] a) {
            // A null p invokes a static method; rethrowing InnerException lets a test see
            // Pencere's own exception rather than TargetInvocationException.
            try { return typeof(Pencere).GetMethod(ad, Her).Invoke(p, a); } catch (TargetInvocationException e) { throw e.InnerException; }
        }
        /// <summary>
        /// A field is tried first, then a property of the same name; a null p reads a static
        /// member.
        /// </summary>
        static T Al<T>(object p, string ad) { var f = typeof(Pencere).GetField(ad, Her); return (T)(f != null ? f.GetValue(p) : typeof(Pencere).GetProperty(ad, Her).GetValue(p)); }
        static string Hedef => Al<string>(null, "Hedef");
        // tests/bin/<Configuration>/net48/ → the repository root, and the browser's output of the same configuration.
        static readonly string Burasi = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\');
        /// <summary>
        /// Four levels up from the test output, e.g. /repo/tests/bin/Debug/net48 gives /repo.
        /// </summary>
        static readonly string Kok = Path.GetFullPath(Path.Combine(Burasi, "..", "..", "..", ".."));
        /// <summary>
        /// The configuration name is taken from the parent folder, so /repo/tests/bin/Debug/net48
        /// gives /repo/WelnoTec/bin/Debug/net48.
        /// </summary>
        static string Cikti => Path.Combine(Kok, "WelnoTec", "bin", Path.GetFileName(Path.GetDirectoryName(Burasi)), "net48");
        static string Gecici() { string d = Path.Combine(Path.GetTempPath(), "kurulum-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d); return d; }

        [Fact]
        public void Tasi_MovesOldDataOnce() {
            string kok = Gecici(), yeni = Path.Combine(kok, "torvavo browser"), eski = Path.Combine(kok, "welnotec");
            Directory.CreateDirectory(eski); File.WriteAllText(Path.Combine(eski, "yerimleri.tsv"), "a\thttps://a.example/");
            // Tasi takes the new path, then the old one; a move returns the new path, removes the
            // old folder, keeps file contents and writes the marker tasindi.txt.
            Assert.Equal(yeni, Cagir(null, "Tasi", yeni, eski));
            Assert.False(Directory.Exists(eski));
            Assert.Equal("a\thttps://a.example/", File.ReadAllText(Path.Combine(yeni, "yerimleri.tsv")));
            Assert.True(File.Exists(Path.Combine(yeni, "tasindi.txt")));
            // With the marker present, a reappearing old folder is left alone.
            Directory.CreateDirectory(eski); File.WriteAllText(Path.Combine(eski, "yerimleri.tsv"), "b");
            Assert.Equal(yeni, Cagir(null, "Tasi", yeni, eski));
            Assert.Equal("b", File.ReadAllText(Path.Combine(eski, "yerimleri.tsv")));
            Assert.Equal("a\thttps://a.example/", File.ReadAllText(Path.Combine(yeni, "yerimleri.tsv")));
            // No old data: the new path comes back and nothing is created.
            string bos = Path.Combine(kok, "bos", "torvavo browser");
            // With no old folder, the new path is returned unchanged and never created.
            Assert.Equal(bos, Cagir(null, "Tasi", bos, Path.Combine(kok, "bos", "welnotec")));
            Assert.False(Directory.Exists(bos));
            Directory.Delete(kok, true);
        }

        [Fact]
        public void Bicim_PadsBuildNumber() {
            // The build number is padded to two digits: 3 becomes 03.
            Assert.Equal("1.4.03", Cagir(null, "Bicim", new Version(1, 4, 3)));
        }

        [Fact]
        public void Ayarla_WritesSleepMinutesForThisMachine() {
            // This machine's memory from /proc/meminfo (kB), with Ayarla's thresholds: a failing
            // native stand-in (0 bytes) would give 5 on any machine with 8 GB or more.
            long kb = long.Parse(File.ReadLines("/proc/meminfo").First(s => s.StartsWith("MemTotal:")).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1]);
            // For example, 12,000,000 kB / 1,048,576 ≈ 11.4, which rounds to 11 GB and gives 10
            // minutes.
            int gb = (int)Math.Round(kb / (1024.0 * 1024)), uyku = gb < 8 ? 5 : gb < 16 ? 10 : 20;
            using (var p = new Pencere()) {
                string veri = Al<string>(null, "Veri"); Directory.CreateDirectory(veri);
                string yol = Path.Combine(veri, "ayarlar.txt");
                // Every existing derin_uyku_dk line is dropped, other keys keep their order, and
                // one new entry is appended at the end.
                File.WriteAllLines(yol, new[] { "tema=koyu", "derin_uyku_dk=99", "reklam_engeli=0", "derin_uyku_dk=1" });
                Cagir(p, "Ayarla");
                Assert.Equal(new[] { "tema=koyu", "reklam_engeli=0", "derin_uyku_dk=" + uyku }, File.ReadAllLines(yol));
                Assert.StartsWith(gb + " GB bellek", Al<string[]>(p, "sonuc")[2]);
            }
        }

        [Fact]
        public void DosyalariAc_WritesTheBrowsersFiles() {
            using (var p = new Pencere()) {
                Cagir(p, "DosyalariAc");
                var kaynaklar = typeof(Pencere).Assembly.GetManifestResourceNames().Where(k => k.StartsWith("dosya/")).ToArray();
                var dosyalar = Directory.GetFiles(Cikti).Where(f => !f.EndsWith(".pdb") && !f.EndsWith(".xml")).ToList();
                dosyalar.Add(Path.Combine(Kok, "CalraLor", "kaldir.ps1"));
                // Names must match in both directions, so an extra or missing resource fails the
                // test.
                Assert.Equal(dosyalar.Select(Path.GetFileName).OrderBy(s => s), kaynaklar.Select(k => k.Substring(6)).OrderBy(s => s));
                foreach (var ad in new[] { "torvavo.exe", "torvavo.exe.config", "kaldir.ps1", "Phosphor.ttf", "Phosphor-Fill.ttf", "libwin32stub.so" })
                    Assert.Contains(ad, kaynaklar.Select(k => k.Substring(6)));
                long bayt = 0;
                foreach (var f in dosyalar) {
                    // Each unpacked file under Hedef is compared byte for byte with its build
                    // output.
                    var yazilan = File.ReadAllBytes(Path.Combine(Hedef, Path.GetFileName(f)));
                    Assert.True(File.ReadAllBytes(f).SequenceEqual(yazilan), Path.GetFileName(f) + " differs");
                    bayt += yazilan.Length;
                }
                // The first division is integer: 5,767,168 bytes gives 5632, then 5632 / 1024.0
                // gives 5.5 MB.
                Assert.Equal(kaynaklar.Length + " dosya açıldı (" + (bayt / 1024 / 1024.0).ToString("0.0") + " MB)", Al<string[]>(p, "sonuc")[0]);
            }
        }

        [Fact]
        public void Pencere_OffersInstallOrUpdate() {
            string exe = Path.Combine(Hedef, "torvavo.exe");
            // Without an installed exe, the window offers Kur and Vazgeç.
            if (File.Exists(exe)) File.Delete(exe);
            using (var p = new Pencere()) {
                var metin = p.Controls.OfType<HapDugme>().Select(b => b.Text).ToArray();
                Assert.Contains("Kur", metin); Assert.Contains("Vazgeç", metin);
            }
            // An installed exe with an older file version makes the window offer Güncelle.
            EskiExe(exe, "0.9.0");
            try {
                using (var p = new Pencere()) Assert.Contains("Güncelle", p.Controls.OfType<HapDugme>().Select(b => b.Text));
            } finally { File.Delete(exe); }
        }
        /// <summary>An empty torvavo.exe whose file version is <paramref name="surum"/>.</summary>
        static void EskiExe(string yol, string surum) {
            Directory.CreateDirectory(Path.GetDirectoryName(yol));
            // The assembly is written to the same folder as the target exe.
            var ab = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("torvavo") { Version = new Version(surum) }, AssemblyBuilderAccess.Save, Path.GetDirectoryName(yol));
            ab.SetCustomAttribute(new CustomAttributeBuilder(typeof(AssemblyFileVersionAttribute).GetConstructor(new[] { typeof(string) }), new object[] { surum }));
            // DefineVersionInfoResource builds the Win32 version resource from the file version
            // attribute, so the saved exe reports surum as its file version.
            ab.DefineVersionInfoResource(); ab.DefineDynamicModule("torvavo.exe", "torvavo.exe"); ab.Save("torvavo.exe");
        }
    }
}
