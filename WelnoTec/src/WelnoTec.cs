/*
 * Defines two popups that size every pixel value through the host's Sc factor and paint with the
 * host palette P. AutoHint is a borderless, non-activating, top-most balloon whose region is a
 * rounded rectangle with a pointer on its top edge. ShowAt places it under a screen point, clamped
 * to the working area. It reports one of three choices through Chosen and picks choice 1 by itself
 * after 20 s without a button hover. CommandPalette, built on Popup, lowercases each item's search
 * text once, filters the items on every keystroke, adds a go-to row and runs the selected action
 * after closing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace WelnoTec
{
    // ---------------------------------------------------------------
    //  OTOMATİK KAYDIRMA SORUSU — özel balon:
    //  üst kenarda ShowAt'a verilen noktaya bakan küçük çıkıntı (ok),
    //  kenarlığı vurgu renginde. Üç buton:
    //  Aç · Şimdi değil (20 sn'de kendiliğinden seçilir) · Bir daha sorma.
    // ---------------------------------------------------------------
    class AutoHint : Form
    {
        const string Title = "Otomatik kaydırma";
        const string Body =
            "İsterseniz otomatik kaydırmayı açın: her video bitince bir sonrakine " +
            "kendiliğinden geçilir. Anahtar burada; istediğiniz zaman kapatabilirsiniz.";

        readonly BrowserForm host;
        readonly Font bold;
        readonly Font body;
        readonly Font small;
        /// <summary>
        /// Fires 20 s after the last ShowAt or button hover. Tick reports choice 1, as if "Şimdi
        /// değil" had been pressed.
        /// </summary>
        readonly Timer life = new Timer { Interval = 20000 };
        int arrowX;                       // balonun lokal x'i (çıkıntı burada)
        int hover = -1;                   // 0 Aç · 1 Şimdi değil · 2 Sorma

        public event Action<int> Chosen;  // 0 = Aç · 1 = Şimdi değil · 2 = Bir daha sorma

        public AutoHint(BrowserForm h)
        {
            host = h;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            DoubleBuffered = true;
            bold = new Font("Segoe UI Semibold", 10.5f);
            body = new Font("Segoe UI", 9f);
            small = new Font("Segoe UI", 8.5f);
            Size = new Size(S(330), S(158));
            // Chosen is raised here, but the balloon does not hide itself; what happens next is up
            // to the subscriber.
            life.Tick += delegate { life.Stop(); if (Chosen != null) Chosen(1); };
        }

        /// <summary>
        /// Showing the balloon does not take focus from the active window.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }
        protected override CreateParams CreateParams
        {
            get
            {
                var p = base.CreateParams;
                p.ExStyle |= 0x08000088; // noactivate | toolwindow | topmost
                return p;
            }
        }

        /// <summary>
        /// Multiplies a design-pixel value by host.Sc and rounds. At Sc 1.5, S(9) = 13.5, which
        /// rounds to 14, and S(330) = 495.
        /// </summary>
        int S(float v) { return (int)Math.Round(v * host.Sc); }
        int Arrow { get { return S(9f); } }      // çıkıntının yüksekliği
        /// <summary>
        /// Anchored 16 from the right and 14 from the bottom. At Sc 1 with a 330×158 balloon, X =
        /// 244 and Y = 112. BtnLater then sits at X = 138, and BtnNever spans 10 to 118, so the
        /// three buttons never overlap.
        /// </summary>
        Rectangle BtnOn { get { return new Rectangle(Width - S(16) - S(70), Height - S(14) - S(32), S(70), S(32)); } }
        Rectangle BtnLater { get { var b = BtnOn; return new Rectangle(b.X - S(6) - S(100), b.Y, S(100), b.Height); } }
        Rectangle BtnNever { get { var b = BtnOn; return new Rectangle(S(10), b.Y, S(108), b.Height); } }

        /// <summary>
        /// Traces the outline from the top-left corner arc, which starts at height a, up to the tip
        /// at (arrowX, 0), back down, and then around the other three corners. The body therefore
        /// occupies y ≥ a, and the top a pixels hold only the pointer. Width-1 and Height-1 keep
        /// the outline inside the region.
        /// </summary>
        GraphicsPath Shape()
        {
            int r = S(12), a = Arrow, w = Width - 1, h = Height - 1;
            var path = new GraphicsPath();
            path.AddArc(0, a, r * 2, r * 2, 180, 90);
            path.AddLine(arrowX - a, a, arrowX, 0);
            path.AddLine(arrowX, 0, arrowX + a, a);
            path.AddArc(w - r * 2, a, r * 2, r * 2, 270, 90);
            path.AddArc(w - r * 2, h - r * 2, r * 2, r * 2, 0, 90);
            path.AddArc(0, h - r * 2, r * 2, r * 2, 90, 90);
            path.CloseFigure();
            return path;
        }

        public void ShowAt(Point tip)
        {
            var wa = Screen.FromPoint(tip).WorkingArea;
            // Places the left edge so the tip falls S(44) in from the right edge, clamped to the
            // working area with a 6-pixel margin. At Sc 1 with Width 330, tip.X 1000 and a work
            // area of 0 to 1920, x = max(6, min(714, 1584)) = 714.
            int x = Math.Max(wa.Left + S(6), Math.Min(tip.X - Width + S(44), wa.Right - Width - S(6)));
            // Keeps the pointer between 24 and Width-24 so it clears the 12-radius corner arcs
            // even when clamping moved the balloon away from the tip. With the numbers above,
            // arrowX = max(24, min(286, 306)) = 286.
            arrowX = Math.Max(S(24), Math.Min(tip.X - x, Width - S(24)));
            // The top edge sits at tip.Y, so the pointer's apex lands on the given point.
            Location = new Point(x, tip.Y);
            BackColor = host.P.Bar;
            // The region is rebuilt on every call because arrowX changes the shape.
            using (var p = Shape()) Region = new Region(p);
            hover = -1;
            if (!Visible) Show();
            Invalidate();
            // Stop then Start restarts the 20 s countdown on each show.
            life.Stop();
            life.Start();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            Pal p = host.P;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var path = Shape())
            using (var pen = new Pen(BrowserForm.CAccent, Math.Max(1.5f, 1.5f * host.Sc)))
                g.DrawPath(pen, path);

            int pad = S(16), top = Arrow + S(14);
            int ico = S(34);
            var icon = new Rectangle(pad, top, ico, ico);
            // The icon circle uses the accent color at alpha 40, so the palette background shows
            // through it.
            using (var bg = new SolidBrush(Color.FromArgb(40, BrowserForm.CAccent)))
                g.FillEllipse(bg, icon);
            BrowserForm.DrawIcon(g, "\uE126", host.IconBig, icon, BrowserForm.CAccent);
            int tx = icon.Right + S(12), tw = Width - tx - pad;
            TextRenderer.DrawText(g, Title, bold, new Rectangle(tx, top - S(2), tw, S(22)),
                p.Text, TextFormatFlags.NoPrefix);
            TextRenderer.DrawText(g, Body, body, new Rectangle(tx, top + S(21), tw, S(58)),
                p.Muted, TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);

            // birincil: koyu yazı · ikincil: düz · üçüncül: soluk metin
            var on = BtnOn;
            using (var path = BrowserForm.Rounded(on, on.Height / 2))
            using (var br = new SolidBrush(hover == 0 ? Color.FromArgb(99, 216, 255) : BrowserForm.CAccent))
                g.FillPath(br, path);
            TextRenderer.DrawText(g, "Aç", bold, on, Color.FromArgb(17, 19, 21),
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            var later = BtnLater;
            if (hover == 1)
                using (var path = BrowserForm.Rounded(later, later.Height / 2))
                using (var br = new SolidBrush(p.Hover))
                    g.FillPath(br, path);
            TextRenderer.DrawText(g, "Şimdi değil", body, later, p.Text,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            TextRenderer.DrawText(g, "Bir daha sorma", small, BtnNever,
                hover == 2 ? p.Text : p.Muted,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        /// <summary>
        /// Buttons are tested in order; -1 means the point is on no button.
        /// </summary>
        int Hit(Point p)
        {
            if (BtnOn.Contains(p)) return 0;
            if (BtnLater.Contains(p)) return 1;
            if (BtnNever.Contains(p)) return 2;
            return -1;
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            int h = Hit(e.Location);
            Cursor = h >= 0 ? Cursors.Hand : Cursors.Default;
            if (h != hover) { hover = h; Invalidate(); }
            // Only hovering a button restarts the countdown; moving across the text or the empty
            // area does not.
            if (h >= 0) { life.Stop(); life.Start(); }
        }
        protected override void OnMouseLeave(EventArgs e) { hover = -1; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left) return;
            int h = Hit(e.Location);
            // The timer is stopped before Chosen fires, so the automatic choice cannot follow a
            // click.
            if (h >= 0 && Chosen != null) { life.Stop(); Chosen(h); }
        }
    }

    // ---------------------------------------------------------------
    //  KOMUT PALETİ
    //  Yazdıkça süzülen liste: sekmeler, komutlar, yer imleri, geçmiş;
    //  bir şey yazılmışsa sona bir de "ara ya da adrese git" satırı.
    //  Klavye: ↑/↓, PgUp/PgDn, Enter. Renkler: host'un paleti (P).
    // ---------------------------------------------------------------
    class PaletteItem
    {
        public string Glyph, Title, Sub, Kind; // kind: sekme/komut/yer imi/geçmiş/..
        public bool Always;          // boş giriş de gösterilir (komutlar)
        public Action Run;
        public string Hay;           // arama metni — palet kurulurken doldurulur
    }
    class CommandPalette : Popup
    {
        /// <summary>
        /// Rows is both the page size for PgUp/PgDn and the visible row count; RowH is the row
        /// height before scaling.
        /// </summary>
        const int Rows = 9, RowH = 38;
        readonly List<PaletteItem> all;
        readonly TextBox box;
        readonly ListBox list;
        readonly Font small;
        readonly List<PaletteItem> shown = new List<PaletteItem>();
        /// <summary>
        /// Turkish casing folds "I" to "ı" and "İ" to "i", so typed Turkish text matches the
        /// haystack.
        /// </summary>
        static readonly CultureInfo Tr = new CultureInfo("tr-TR");

        public CommandPalette(BrowserForm host, List<PaletteItem> items) : base(host)
        {
            all = items;
            foreach (var it in all)
                it.Hay = ((it.Title ?? "") + " " + (it.Sub ?? "") + " " + it.Kind).ToLower(Tr);
            small = new Font("Segoe UI", 8.5f);
            Size = new Size(S(600), S(408)); // 9 satır
            box = new TextBox
            {
                Location = new Point(S(16), S(14)), Width = Width - S(32),
                BorderStyle = BorderStyle.None, BackColor = P.Bar, ForeColor = P.Text,
                Font = new Font("Segoe UI", 12f),
            };
            string hint = "Sekme, komut, yer imi ya da geçmiş ara";
            // The cue text needs a window handle, so it is sent when the handle is created, and
            // again if the handle is ever recreated.
            box.HandleCreated += delegate { SendCue(box, hint); };
            list = new ListBox
            {
                Location = new Point(S(8), S(56)), Size = new Size(Width - S(16), S(342)),
                BorderStyle = BorderStyle.None, DrawMode = DrawMode.OwnerDrawFixed,
                ItemHeight = S(RowH), BackColor = P.Bar, ForeColor = P.Text,
                IntegralHeight = false, TabStop = false,
            };
            list.DrawItem += DrawRow;
            list.MouseClick += delegate { Run(); };
            box.TextChanged += delegate { Filter(); };
            box.KeyDown += delegate(object o, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Down) { MoveSel(1); e.Handled = true; }
                else if (e.KeyCode == Keys.Up) { MoveSel(-1); e.Handled = true; }
                else if (e.KeyCode == Keys.Next) { MoveSel(Rows); e.Handled = true; }
                else if (e.KeyCode == Keys.Prior) { MoveSel(-Rows); e.Handled = true; }
                else if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Run(); }
            };
            Controls.Add(box);
            Controls.Add(list);
            Filter();
            // Focus moves to the box once the popup is shown, so typing starts filtering at once.
            Shown += delegate { box.Focus(); };
        }

        // winforms TextBox'ın "arama kutusu ipucu"
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, string l);
        static void SendCue(TextBox b, string text)
        {
            SendMessage(b.Handle, 0x1501, (IntPtr)1, text);
        }

        void Filter()
        {
            // Every word must occur somewhere in Hay, in any order. For example, "  Yer  İM "
            // becomes "yer im", with the words "yer" and "im", which matches the item above.
            string q = box.Text.Trim().ToLower(Tr);
            string[] words = q.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            shown.Clear();
            foreach (var it in all)
            {
                // With nothing typed, only Always items are listed.
                if (words.Length == 0 && !it.Always) continue;
                bool ok = true;
                foreach (string w in words)
                    if (it.Hay.IndexOf(w, StringComparison.Ordinal) < 0) { ok = false; break; }
                if (!ok) continue;
                shown.Add(it);
                // Keeps at most 60 matches, in list order. The go-to row is added after this cap,
                // so there can be 61 rows.
                if (shown.Count >= 60) break;
            }
            if (q.Length > 0)
            {
                // Keeps the typed case and only trims, so PaletteGo gets the text as entered.
                string raw = box.Text.Trim();
                shown.Add(new PaletteItem
                {
                    Glyph = "\uE30C", Title = "\"" + raw + "\" ara ya da adrese git", Kind = "Git",
                    Run = delegate { Host.PaletteGo(raw); },
                });
            }
            list.BeginUpdate();
            list.Items.Clear();
            foreach (var it in shown) list.Items.Add(it);
            list.EndUpdate();
            // Selecting the first row lets Enter act immediately; with no rows, nothing is
            // selected and Run does nothing.
            if (shown.Count > 0) list.SelectedIndex = 0;
        }
        void MoveSel(int d)
        {
            if (shown.Count == 0) return;
            // Clamps to the list bounds. With 5 rows and row 3 selected, PgDn (+9) lands on row 4.
            list.SelectedIndex = Math.Max(0, Math.Min(shown.Count - 1, list.SelectedIndex + d));
        }
        void Run()
        {
            int i = list.SelectedIndex;
            if (i < 0 || i >= shown.Count) return;
            var run = shown[i].Run;
            Close(); // önce palet kapanır, eylem sonra kuyruktan çalışır
            // The action is queued on the host window and runs after the palette has closed.
            if (run != null) Host.BeginInvoke(run);
        }
        void DrawRow(object sender, DrawItemEventArgs e)
        {
            // Ignores draw calls for indexes that no longer exist in shown.
            if (e.Index < 0 || e.Index >= shown.Count) return;
            var it = shown[e.Index];
            var g = e.Graphics;
            var r = e.Bounds;
            bool sel = (e.State & DrawItemState.Selected) != 0;
            using (var bg = new SolidBrush(sel ? P.Hover : P.Bar)) g.FillRectangle(bg, r);
            // The selected row also gets a thin accent bar on its left, inset 8 from the top and
            // bottom.
            if (sel) using (var acc = new SolidBrush(BrowserForm.CAccent))
                g.FillRectangle(acc, r.X, r.Y + S(8), S(3), r.Height - S(16));
            // ikon → başlık → alt yazı → tür (sağa dayalı)
            var iconR = new Rectangle(r.X + S(12), r.Y, S(24), r.Height);
            TextRenderer.DrawText(g, it.Glyph ?? "", Host.IconSmall, iconR, P.Text,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            int kindW = S(70);
            var kindR = new Rectangle(r.Right - kindW - S(8), r.Y, kindW, r.Height);
            DrawTextLine(g, it.Kind, small, kindR, P.Muted, TextFormatFlags.Right);
            // The subtitle gets its measured width plus 4, capped at 200, and the title takes what
            // is left between the icon and the kind column.
            int subW = string.IsNullOrEmpty(it.Sub) ? 0
                : Math.Min(S(200), TextRenderer.MeasureText(it.Sub, small).Width + S(4));
            var titleR = new Rectangle(iconR.Right + S(10), r.Y,
                kindR.X - iconR.Right - S(20) - subW, r.Height);
            // The title uses the popup's own Font; the subtitle and kind use the smaller font.
            DrawTextLine(g, it.Title ?? "", Font, titleR, P.Text, TextFormatFlags.Default);
            if (subW > 0)
                DrawTextLine(g, it.Sub, small, new Rectangle(titleR.Right + S(6), r.Y, subW, r.Height),
                    P.Muted, TextFormatFlags.Default);
        }
    }
}
