/*
 * A single Windows Forms window installs the browser for the current user. The constructor
 * compares the assembly version with any installed exe to choose install or update wording. Kur
 * then runs five steps in order through Adim, which sets the current step index that the animation
 * timer and OnPaint read. The steps close running copies and unpack embedded files, check a
 * registry version value, write a memory-based setting, create shortcuts and register an uninstall
 * entry. Each step writes its status line into sonuc, and uyari marks a step as a warning.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace CalraLor {
    internal class Pencere : Form {
        static readonly Color Accent = Color.FromArgb(0x00, 0xBF, 0xFE), Zemin = Color.FromArgb(0x11, 0x13, 0x15),
            Panel = Color.FromArgb(0x1A, 0x1D, 0x20), Cizgi = Color.FromArgb(0x2A, 0x2E, 0x33),
            Metin = Color.FromArgb(0xF2, 0xF4, 0xF5), Soluk = Color.FromArgb(0xA3, 0xA9, 0xB0),
            Ray = Color.FromArgb(0x2A, 0x2E, 0x33), Basari = Accent,
            Hata = Color.FromArgb(0xF2, 0x8B, 0x82), KoyuMetin = Color.FromArgb(0x11, 0x13, 0x15);
        /// <summary>
        /// Everything goes under the per-user local application data folder, so no machine-wide
        /// location is written.
        /// </summary>
        static readonly string Yerel = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        static readonly string Hedef = Path.Combine(Yerel, @"Programs\torvavo browser"), EskiHedef = Path.Combine(Yerel, @"Programs\welnotec");
        static string veri;
        /// <summary>
        /// Resolved lazily on first read: Tasi runs then and may block for up to nine seconds of
        /// retries. It is first read by Ayarla on a worker thread.
        /// </summary>
        static string Veri => veri ?? (veri = Tasi(Path.Combine(Yerel, "torvavo browser"), Path.Combine(Yerel, "welnotec")));

        [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(IntPtr h, int attr, ref int val, int size);
        protected override void OnHandleCreated(EventArgs e) {
            base.OnHandleCreated(e);
            int koyu = 1;
            // Sets window attribute 20 to 1 on the new handle; any failure is swallowed so the
            // window still opens.
            try { DwmSetWindowAttribute(Handle, 20, ref koyu, 4); } catch { }
        }
        /// <summary>
        /// gosterilen is the eased bar fill (0 to 1), aci the spinner start angle in degrees, and
        /// parilti the shimmer phase, which runs 0 to 894.
        /// </summary>
        float gosterilen, aci;
        int parilti;

        readonly string[] adimlar = { "Dosyalar açılıyor…", "Motor kontrol ediliyor…", "Maksimum sörf için bilgisayarına göre ayarlanıyor…", "Kısayollar oluşturuluyor…", "Son dokunuşlar yapılıyor…" };
        readonly Label baslik, aciklama;
        readonly CheckBox secenek;
        readonly Button ana, ikinci;
        readonly Font kalin, kucuk;
        /// <summary>
        /// Per-step result text and warning flags, indexed like adimlar; a null entry makes OnPaint
        /// fall back to the step's own label.
        /// </summary>
        readonly string[] sonuc = new string[5];
        readonly bool[] uyari = new bool[5];
        readonly string surum, onceki;
        /// <summary>
        /// -1 means not started, 0 to 4 is the running step, and adimlar.Length means all steps are
        /// done.
        /// </summary>
        int adim = -1;
        readonly Timer anim = new Timer { Interval = 16 };
        /// <summary>
        /// kuruldu switches the main button from installing to finishing. masaustu keeps the
        /// desktop-shortcut choice, because the checkbox is later reused for the "open now" option.
        /// </summary>
        bool kuruldu, masaustu;

        public Pencere() {
            Text = "torvavo browser kurulumu"; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen; BackColor = Zemin; ForeColor = Metin;
            surum = Bicim(Assembly.GetExecutingAssembly().GetName().Version); onceki = KuruluSurum();
            Font = new Font("Segoe UI", 10F); kalin = new Font("Segoe UI Semibold", 10F); kucuk = new Font("Segoe UI", 8.5F);
            DoubleBuffered = true; ClientSize = new Size(520, 320);
            try { using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("welnotec.ico")) { Icon = new Icon(s); } } catch { }
            var kutu = new PictureBox { Location = new Point(28, 28), Size = new Size(48, 48), SizeMode = PictureBoxSizeMode.Zoom };
            try { kutu.Image = new Icon(Icon, 48, 48).ToBitmap(); } catch { }
            baslik = new Label { Text = "torvavo", Location = new Point(92, 24), AutoSize = true, ForeColor = Metin, BackColor = Zemin, Font = new Font("Segoe UI Semibold", 16F) };
            // An installed copy with the same version counts as a fresh install, so it gets the
            // install wording and button.
            var guncelleme = onceki != null && onceki != surum;
            aciklama = new Label {
                Text = guncelleme ? "torvavo " + onceki + " sürümünden " + surum + " sürümüne güncellenecek.\nYer imleriniz, geçmişiniz ve ayarlarınız yerinde kalır."
                    : "Windows 11 için hafif tarayıcı bu bilgisayara kurulacak.\nYönetici izni gerekmez; Ayarlar › Uygulamalar'dan kaldırılabilir.",
                Location = new Point(94, 66), Size = new Size(400, 52), ForeColor = Soluk, BackColor = Zemin };
            secenek = new CheckBox {
                Text = "Masaüstüne kısayol koy", Checked = onceki == null || File.Exists(Masaustu("torvavo.lnk")) || File.Exists(Masaustu("welnotec.lnk")),
                Location = new Point(94, 132), AutoSize = true, ForeColor = Metin, BackColor = Zemin
            };
            ana = new HapDugme(Accent, KoyuMetin, Accent) { Text = guncelleme ? "Güncelle" : "Kur", Location = new Point(396, 262), Size = new Size(104, 36), Font = kalin };
            ikinci = new HapDugme(Zemin, Metin, Cizgi) { Text = "Vazgeç", Location = new Point(282, 262), Size = new Size(104, 36) };
            // The same button starts the install and later finishes it, depending on kuruldu.
            ana.Click += (s, e) => { if (kuruldu) Bitir(); else Kur(); };
            ikinci.Click += (s, e) => Close();
            AcceptButton = ana; CancelButton = ikinci;
            Controls.AddRange(new Control[] { kutu, baslik, aciklama, secenek, ana, ikinci });
            anim.Tick += (s, e) => {
                // A running step counts as 60% done. For example, adim=2 targets (2+0.6)/5 = 0.52,
                // and adim=5 targets min(1, 5/5) = 1.
                float hedef = adim < 0 ? 0 : Math.Min(1, (adim + (adim < adimlar.Length ? 0.6f : 0)) / adimlar.Length);
                // Every 16 ms the fill closes 8% of the gap to its target, the spinner turns 9
                // degrees, and the shimmer advances 6 of its 900 phase units.
                gosterilen += (hedef - gosterilen) * 0.08f; aci = (aci + 9) % 360; parilti = (parilti + 6) % 900;
                // Only the band from y 60 to 244 is repainted. It covers the step rows (from y 66)
                // and the bar with its percentage text (ending near y 242).
                Invalidate(new Rectangle(0, 60, ClientSize.Width, 184));
            };
        }

        /// <summary>
        /// Step rows are 28 px apart from y 66, so they overlap the description label that Kur
        /// hides.
        /// </summary>
        Rectangle Satir(int i) { return new Rectangle(94, 66 + i * 28, 400, 26); }
        Rectangle Cubuk() { return new Rectangle(94, 214, 400, 6); }

        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
            // The badge shows "old → new" only for an update, otherwise just the current version.
            string surumBilgi = onceki != null && onceki != surum ? (onceki + "  →  " + surum) : ("sürüm " + surum);
            var olcu = TextRenderer.MeasureText(surumBilgi, kucuk);
            var rozet = new Rectangle(baslik.Right + 10, 34, olcu.Width + 14, 22);
            using (var p = HapDugme.Yol(rozet)) using (var c = new Pen(Accent, 1.5F)) g.DrawPath(c, p);
            TextRenderer.DrawText(g, surumBilgi, kucuk, rozet, Accent, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
            using (var c = new Pen(Cizgi)) g.DrawLine(c, 0, 246, ClientSize.Width, 246);
            // The step list and bar appear only once Kur has set adim to 0.
            if (adim < 0) return;
            for (int i = 0; i < adimlar.Length; i++) {
                var r = Satir(i); var dugum = new Rectangle(r.X, r.Y + 5, 16, 16);
                // Finished steps get a filled dot with a tick, or a warning-colored dot with an
                // exclamation mark. The running step gets a grey ring with a 100-degree accent arc
                // at the spinning angle. Pending steps get a small grey dot.
                if (i < adim) {
                    using (var b = new SolidBrush(uyari[i] ? Hata : Basari)) g.FillEllipse(b, dugum);
                    using (var p = new Pen(KoyuMetin, 2) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                    { if (uyari[i]) { g.DrawLine(p, dugum.X + 8, dugum.Y + 4, dugum.X + 8, dugum.Y + 9); g.DrawLine(p, dugum.X + 8, dugum.Y + 12, dugum.X + 8, dugum.Y + 12.5f); } else g.DrawLines(p, new[] { new PointF(dugum.X + 4.5f, dugum.Y + 8.5f), new PointF(dugum.X + 7, dugum.Y + 11), new PointF(dugum.X + 11.5f, dugum.Y + 5.5f) }); }
                } else if (i == adim) {
                    using (var p = new Pen(Ray, 2.5F)) g.DrawEllipse(p, dugum);
                    using (var p = new Pen(Accent, 2.5F) { StartCap = LineCap.Round, EndCap = LineCap.Round }) g.DrawArc(p, dugum, aci, 100);
                } else using (var b = new SolidBrush(Ray)) g.FillEllipse(b, new Rectangle(dugum.X + 4, dugum.Y + 4, 8, 8));
                // A finished step shows its result text when one was recorded, colored as a
                // warning if flagged.
                string bilgi = i < adim && sonuc[i] != null ? sonuc[i] : adimlar[i];
                var renk = i <= adim ? Metin : Soluk;
                if (i < adim && sonuc[i] != null) renk = uyari[i] ? Hata : Metin;
                TextRenderer.DrawText(g, bilgi, i == adim ? kalin : Font, new Rectangle(r.X + 26, r.Y, r.Width - 26, r.Height), renk, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
            }
            var cubuk = Cubuk();
            using (var p = HapDugme.Yol(cubuk)) using (var b = new SolidBrush(Ray)) g.FillPath(b, p);
            int dolu = (int)(cubuk.Width * gosterilen);
            // The accent fill is skipped until it is wider than the bar is tall (6 px).
            if (dolu > cubuk.Height) {
                var tam = new Rectangle(cubuk.X, cubuk.Y, dolu, cubuk.Height);
                using (var p = HapDugme.Yol(tam)) {
                    using (var b = new SolidBrush(Accent)) g.FillPath(b, p);
                    // The shimmer runs only while steps remain. It is clipped to the filled part,
                    // and the previous clip is restored and disposed afterwards.
                    if (adim < adimlar.Length) {
                        var kirp = g.Clip; g.SetClip(p);
                        // The 120 px highlight sweeps from 120 px left of the bar to 120 px past
                        // its right end. For example, with width 400 and parilti 450: 94 - 120 +
                        // 450*640/900 = 294.
                        int x = cubuk.X - 120 + parilti * (cubuk.Width + 240) / 900;
                        var dalga = new Rectangle(x, cubuk.Y, 120, cubuk.Height);
                        using (var b = new System.Drawing.Drawing2D.LinearGradientBrush(dalga, Color.FromArgb(0, 255, 255, 255), Color.FromArgb(0, 255, 255, 255), 0F))
                        { b.InterpolationColors = new System.Drawing.Drawing2D.ColorBlend { Colors = new[] { Color.FromArgb(0, 255, 255, 255), Color.FromArgb(120, 255, 255, 255), Color.FromArgb(0, 255, 255, 255) }, Positions = new[] { 0, .5F, 1 } }; g.FillRectangle(b, dalga); }
                        g.Clip = kirp;
                        kirp.Dispose();
                    }
                }
            }
            // Shows a rounded percentage while running, and a done message (with the new version
            // on an update) once adim reaches the step count.
            string yüzde = adim >= adimlar.Length ? (onceki != null && onceki != surum ? "Güncellendi: " + surum + ". İyi sörfler!" : "Hazır. İyi sörfler!") : "%" + (int)Math.Round(gosterilen * 100);
            TextRenderer.DrawText(g, yüzde, kucuk, new Rectangle(cubuk.X, cubuk.Bottom + 4, cubuk.Width, 18), adim >= adimlar.Length ? Basari : Soluk, TextFormatFlags.Right | TextFormatFlags.SingleLine);
        }

        /// <summary>
        /// Marks step i as current, then runs the work on the thread pool, or on the calling thread
        /// when arkaPlan is false. It then pads the step to at least 750 ms. For example, work
        /// taking 200 ms is followed by a 550 ms delay.
        /// </summary>
        async Task Adim(int i, Action is_, bool arkaPlan = true) {
            // en az 750 ms: kurulum gözle takip edilebilsin
            adim = i;
            var t = Stopwatch.StartNew();
            if (arkaPlan) {
                await Task.Run(is_);
            } else {
                is_();
            }
            int bekle = 750 - (int)t.ElapsedMilliseconds;
            if (bekle > 0) await Task.Delay(bekle);
        }

        async void Kur() {
            // Read before the checkbox is relabelled for the final screen.
            masaustu = secenek.Checked;
            aciklama.Visible = secenek.Visible = ikinci.Visible = false;
            ana.Enabled = false; ana.Text = "Kuruluyor…"; adim = 0; anim.Start();
            try {
                // Steps run strictly one after another. An exception in any step skips the rest
                // and ends in the error box below.
                await Adim(0, DosyalariAc); await Adim(1, MotorKontrol);
                await Adim(2, Ayarla); await Adim(3, Kisayollar, false); await Adim(4, Kayit);
                // Setting adim past the last step marks every row finished and lets the bar ease
                // to full before the finish controls appear.
                adim = adimlar.Length; await Task.Delay(600);
                kuruldu = true;
                secenek.Text = "torvavo'yi şimdi aç"; secenek.Checked = true; secenek.Location = new Point(94, 268); secenek.Visible = true;
                ana.Text = "Bitti"; ana.Enabled = true;
            } catch (Exception ex) {
                // After a failure the window closes; no step is rolled back.
                anim.Stop(); MessageBox.Show(this, "Kurulum tamamlanamadı:\n\n" + ex.Message, "torvavo kurulumu", MessageBoxButtons.OK, MessageBoxIcon.Error); Close();
            }
        }

        /// <summary>
        /// Moves the old "welnotec" data folder to the new name once. It tries 10 times with 1 s
        /// pauses, since a browser that is still closing may hold files open. If every attempt
        /// fails, it returns the old folder while that still exists, so settings go where the data
        /// really is.
        /// </summary>
        static string Tasi(string yeni, string eski) {
            // Old data counts as present only when a profile folder or a bookmarks file exists
            // there.
            bool eskiVarMi = Directory.Exists(Path.Combine(eski, "profil")) || File.Exists(Path.Combine(eski, "yerimleri.tsv"));
            // The marker file written after a successful move stops later runs from moving again.
            if (!eskiVarMi || File.Exists(Path.Combine(yeni, "tasindi.txt"))) return yeni;
            for (int s = 0; ; s++) {
                try {
                    // An existing new-name folder is kept, renamed with a timestamp suffix, so the
                    // move does not collide with it.
                    if (Directory.Exists(yeni)) Directory.Move(yeni, yeni + ".eski_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"));
                    Directory.Move(eski, yeni);
                    File.WriteAllText(Path.Combine(yeni, "tasindi.txt"), "welnotec klasöründen taşındı: " + DateTime.Now.ToString("s"));
                    return yeni;
                } catch { if (s >= 9) return Directory.Exists(eski) ? eski : yeni; System.Threading.Thread.Sleep(1000); }
            }
        }
        /// <summary>
        /// The trailing backslash keeps a sibling folder with the same prefix, such as "torvavo
        /// browser2", from counting as ours.
        /// </summary>
        static bool Bizim(string dosya) { return dosya.StartsWith(Hedef + "\\", StringComparison.OrdinalIgnoreCase) || dosya.StartsWith(EskiHedef + "\\", StringComparison.OrdinalIgnoreCase); }
        /// <summary>
        /// The build number is padded to two digits, e.g. version 1.4.3 becomes "1.4.03". Kayit
        /// writes DisplayVersion in the same format.
        /// </summary>
        static string Bicim(Version v) { return v.Major + "." + v.Minor + "." + v.Build.ToString("00"); }
        /// <summary>
        /// Returns the installed exe's version in Bicim's format. It checks the new-name exe first,
        /// then the old one, and returns null when neither exists or the version cannot be read.
        /// Null means a fresh install.
        /// </summary>
        static string KuruluSurum() {
            try {
                string exe = Path.Combine(Hedef, "torvavo.exe"); if (!File.Exists(exe)) exe = Path.Combine(EskiHedef, "welnotec.exe");
                Version v;
                if (File.Exists(exe) && Version.TryParse(FileVersionInfo.GetVersionInfo(exe).FileVersion ?? "", out v)) return Bicim(v);
            } catch { }
            return null;
        }
        delegate bool EnumProc(IntPtr h, IntPtr l);
        [DllImport("user32.dll")] static extern bool EnumWindows(EnumProc f, IntPtr l);
        [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowText(IntPtr h, StringBuilder sb, int max);
        [DllImport("user32.dll")] static extern bool PostMessage(IntPtr h, int msg, IntPtr w, IntPtr l);
        /// <summary>
        /// Enumerates top-level windows and posts a close message to the first one that belongs to
        /// pid and whose title ends with either product name. Returning false stops the
        /// enumeration. It reports whether such a window was found.
        /// </summary>
        static bool AnaPencereyiKapat(int pid) {
            bool bulundu = false;
            EnumWindows((h, l) => {
                uint p; GetWindowThreadProcessId(h, out p);
                if (p != pid) return true;
                var sb = new StringBuilder(512); GetWindowText(h, sb, sb.Capacity);
                if (!sb.ToString().EndsWith("torvavo") && !sb.ToString().EndsWith("welnotec")) return true;
                PostMessage(h, 0x0010, IntPtr.Zero, IntPtr.Zero); // WM_CLOSE
                bulundu = true; return false;
            }, IntPtr.Zero);
            return bulundu;
        }

        void DosyalariAc() {
            // Only processes whose exe lies inside one of the two install folders are closed. The
            // main-window close is used when no titled window matches, then the code waits up to 5
            // s. Errors such as an unreadable MainModule are ignored per process.
            foreach (string ad in new[] { "torvavo", "welnotec" })
                foreach (Process p in Process.GetProcessesByName(ad))
                    try { if (!Bizim(p.MainModule.FileName)) continue; if (!AnaPencereyiKapat(p.Id)) p.CloseMainWindow(); p.WaitForExit(5000); } catch { }
            Directory.CreateDirectory(Hedef);
            var asm = Assembly.GetExecutingAssembly(); int n = 0; long bayt = 0;
            foreach (string kaynak in asm.GetManifestResourceNames()) {
                // Only resources named with the six-character "dosya/" prefix are unpacked. The
                // prefix is cut off to get the file name, and an existing file is overwritten.
                if (!kaynak.StartsWith("dosya/")) continue;
                using (var akis = asm.GetManifestResourceStream(kaynak))
                using (var gzip = new GZipStream(akis, CompressionMode.Decompress))
                using (var cik = File.Create(Path.Combine(Hedef, kaynak.Substring(6)))) {
                    gzip.CopyTo(cik); bayt += cik.Length;
                }
                n++;
            }
            // The size uses whole kilobytes divided by 1024.0. For example, 5,767,168 bytes gives
            // 5632 KB, shown as "5.5 MB".
            sonuc[0] = n + " dosya açıldı (" + (bayt / 1024 / 1024.0).ToString("0.0") + " MB)";
            // The old-name install folder is removed only after the new files are written; failure
            // to delete is ignored.
            try { if (Directory.Exists(EskiHedef)) Directory.Delete(EskiHedef, true); } catch { }
        }

        void MotorKontrol() {
            string pv = null;
            // Reads the "pv" value under this EdgeUpdate client key. It checks the 32-bit machine
            // view first, then the same path without WOW6432Node in the current user's hive.
            using (var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}"))
                if (k != null) pv = k.GetValue("pv") as string;
            if (pv == null) using (var k = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}".Replace(@"WOW6432Node\", "")))
                    if (k != null) pv = k.GetValue("pv") as string;
            // A missing, empty or all-zero value only flags a warning; the install continues.
            // Otherwise the text shows the part before the first dot.
            if (string.IsNullOrEmpty(pv) || pv == "0.0.0.0") { sonuc[1] = "Motor bulunamadı: torvavo açılmayabilir"; uyari[1] = true; }
            else sonuc[1] = "Motor hazır (sürüm " + pv.Split('.')[0] + ")";
        }

        void Ayarla() {
            var ms = new MEMORYSTATUSEX();
            GlobalMemoryStatusEx(ms);
            // Total physical memory is rounded to whole GB. Under 8 gives 5 minutes, under 16
            // gives 10, and anything else gives 20. For example, 15.6 GB rounds to 16 and gets 20.
            int gb = (int)Math.Round(ms.ullTotalPhys / (1024.0 * 1024 * 1024));
            int uyku = gb < 8 ? 5 : gb < 16 ? 10 : 20;
            Directory.CreateDirectory(Veri);
            string yol = Path.Combine(Veri, "ayarlar.txt");
            var ayarlar = new List<string>();
            // Other settings lines are kept, and any earlier derin_uyku_dk line is dropped, so the
            // key appears exactly once, at the end.
            if (File.Exists(yol))
                foreach (string satir in File.ReadAllLines(yol, Encoding.UTF8))
                    if (!satir.StartsWith("derin_uyku_dk=")) ayarlar.Add(satir);
            ayarlar.Add("derin_uyku_dk=" + uyku);
            // Written as UTF-8 without a byte order mark.
            File.WriteAllLines(yol, ayarlar, new UTF8Encoding(false));
            sonuc[2] = gb + " GB bellek, " + Environment.ProcessorCount + " çekirdek: sekme uykusu " + uyku + " dk";
        }

        void Kisayollar() {
            string exe = Path.Combine(Hedef, "torvavo.exe");
            string bas = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
            // Old-name Start menu and desktop shortcuts are removed. If the first delete throws,
            // the second is skipped.
            try { File.Delete(Path.Combine(bas, "welnotec.lnk")); File.Delete(Masaustu("welnotec.lnk")); } catch { }
            string gorev = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                @"Microsoft\Internet Explorer\Quick Launch\User Pinned\TaskBar\welnotec.lnk");
            try { if (File.Exists(gorev)) Kisayol(gorev, exe); } catch { } // sabitlemeyi bozmaz, yalnız yolunu düzelt
            // The Start menu shortcut is always created; the desktop one only when chosen before
            // the install began.
            Kisayol(Path.Combine(bas, "torvavo.lnk"), exe);
            if (masaustu) Kisayol(Masaustu("torvavo.lnk"), exe);
            sonuc[3] = masaustu ? "Başlat menüsü ve masaüstü kısayolu hazır" : "Başlat menüsü kısayolu hazır";
        }
        static string Masaustu(string ad) { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), ad); }

        void Bitir() {
            // Starts the browser from its install folder when the reused checkbox is ticked; a
            // failed launch is ignored and the window closes either way.
            if (secenek.Checked) { try { Process.Start(new ProcessStartInfo(Path.Combine(Hedef, "torvavo.exe")) { WorkingDirectory = Hedef }); } catch { } }
            Close();
        }

        /// <summary>
        /// Builds a .lnk through the late-bound WScript.Shell COM object. CreateShortcut opens or
        /// creates the link, the properties point it at exe with that exe's first icon, and nothing
        /// is written until Save.
        /// </summary>
        static void Kisayol(string lnk, string exe) {
            Type sh = Type.GetTypeFromProgID("WScript.Shell"); object kab = Activator.CreateInstance(sh);
            object kisayol = sh.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, kab, new object[] { lnk });
            Type k = kisayol.GetType();
            k.InvokeMember("TargetPath", BindingFlags.SetProperty, null, kisayol, new object[] { exe });
            k.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, kisayol, new object[] { Path.GetDirectoryName(exe) });
            k.InvokeMember("IconLocation", BindingFlags.SetProperty, null, kisayol, new object[] { exe + ",0" });
            k.InvokeMember("Description", BindingFlags.SetProperty, null, kisayol, new object[] { "torvavo browser" });
            k.InvokeMember("Save", BindingFlags.InvokeMethod, null, kisayol, null);
        }

        void Kayit() {
            string exe = Path.Combine(Hedef, "torvavo.exe");
            long bayt = 0;
            // The old-name uninstall entry is removed first, so only one entry remains.
            try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\welnotec", false); } catch { }
            // Only files directly in the install folder are counted; subfolders are not included.
            foreach (FileInfo f in new DirectoryInfo(Hedef).GetFiles()) bayt += f.Length;
            using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\torvavo browser")) {
                Version v;
                k.SetValue("DisplayName", "torvavo browser");
                // Falls back to "1.0.00" when the exe has no parseable version.
                k.SetValue("DisplayVersion", Version.TryParse(FileVersionInfo.GetVersionInfo(exe).FileVersion ?? "", out v) ? Bicim(v) : "1.0.00");
                k.SetValue("Publisher", "Kuzey Yazılım"); k.SetValue("DisplayIcon", exe + ",0");
                k.SetValue("InstallLocation", Hedef);
                // Uninstalling runs a PowerShell script from the install folder, bypassing the
                // execution policy for that run.
                k.SetValue("UninstallString", "powershell.exe -NoProfile -ExecutionPolicy Bypass -File \"" + Path.Combine(Hedef, "kaldir.ps1") + "\"");
                // EstimatedSize is stored in kilobytes as a DWORD.
                k.SetValue("EstimatedSize", (int)(bayt / 1024), RegistryValueKind.DWord);
                k.SetValue("NoModify", 1, RegistryValueKind.DWord); k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }
            sonuc[4] = "Ayarlar > Uygulamalar kaydı eklendi";
        }
        [DllImport("kernel32.dll")] static extern bool GlobalMemoryStatusEx([In, Out] MEMORYSTATUSEX lpBuffer);
        /// <summary>
        /// Declared as a class, so it is passed by reference and filled in place. dwLength must
        /// equal the layout size: two uints (8 bytes) plus seven ulongs (56 bytes) make 64.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] class MEMORYSTATUSEX { public uint dwLength = 64; public uint dwMemoryLoad; public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile, ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual; }
    }
}
