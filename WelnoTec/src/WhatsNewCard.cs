/*
 * Shows a fixed-width card listing the changes in a new version, followed by a button row for
 * closing or opening the full release notes. The constructor keeps up to eight notes and measures
 * their wrapped heights into row rectangles. It then places the buttons below the rows and sets
 * the card's height from that position. OnPaint reuses the same rectangles to draw a bullet and
 * the text for each note, plus a muted line counting the notes left out. ShowOver positions the
 * card over the host window and shows it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace WelnoTec
{
    // Başarılı bir otomatik güncellemeden sonra, yeni sürümdeki değişiklikleri tanıtan popup.
    internal class WhatsNewCard : Popup
    {
        private const int W = 460;
        private const int Pad = 24;
        /// <summary>
        /// Only this many notes are shown on the card; the rest appear only in the full release
        /// notes.
        /// </summary>
        private const int Max = 8;           // popup'ta bu kadar satır gösterilir; gerisi özet metninde
        private readonly string version;
        private readonly string date;
        private readonly List<string> notes;
        private readonly Font title;
        private readonly Font body;
        private readonly Font small;
        /// <summary>
        /// Count of notes that did not fit; with 11 notes, 8 are shown and this becomes 3.
        /// </summary>
        private int extra;

        /// <summary>
        /// Rectangles built once in the constructor; rows[i] is the text area for notes[i], so
        /// OnPaint does not re-wrap.
        /// </summary>
        private readonly List<Rectangle> rows = new List<Rectangle>();

        public WhatsNewCard(BrowserForm host, string v, string d, List<string> all) : base(host)
        {
            version = v;
            date = d;
            // With eight or fewer notes, the caller's list itself is kept rather than a copy.
            notes = all.Count > Max ? all.GetRange(0, Max) : all;
            extra = all.Count - notes.Count;
            title = new Font("Segoe UI Semibold", 14);
            body = new Font("Segoe UI", 9.75f);
            small = new Font("Segoe UI", 8.75f);

            // The first row starts below the header area: top padding, the 44-unit badge and an
            // 18-unit gap.
            int y = S(Pad) + S(44) + S(18);
            // Text width excludes both side paddings and the 18-unit bullet column to the left of
            // each note.
            int w = S(W) - 2 * S(Pad) - S(18);
            using (Graphics g = CreateGraphics())
                foreach (string n in notes)
                {
                    // A zero height with WordBreak makes the measurement return the wrapped height
                    // at width w.
                    int h = TextRenderer.MeasureText(g, n, body, new Size(w, 0),
                        TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix).Height;
                    rows.Add(new Rectangle(S(Pad) + S(18), y, w, h));
                    y += h + S(8);
                }
            // Reserves room for the line about omitted notes that OnPaint draws under the last
            // row.
            if (extra > 0) y += S(22);

            y += S(10);
            var ok = new IconBtn
            {
                Text = "Tamam", Size = new Size(S(96), S(34)),
                Location = new Point(S(W) - S(Pad) - S(96), y),
                FlatStyle = FlatStyle.Flat, BackColor = BrowserForm.CAccent,
                ForeColor = Color.FromArgb(17, 19, 21), Font = Font
            };
            ok.FlatAppearance.BorderSize = 0;
            ok.Click += (s, e) => Close();

            var allNotes = new IconBtn
            {
                Text = "Tüm sürüm notları", Size = new Size(S(180), S(34)),
                Location = new Point(ok.Left - S(8) - S(180), y),
                FlatStyle = FlatStyle.Flat, BackColor = P.Strip, ForeColor = P.Text, Font = Font
            };
            allNotes.FlatAppearance.BorderSize = 0;
            allNotes.FlatAppearance.MouseOverBackColor = P.Hover;
            // The card closes before the notes page opens.
            allNotes.Click += (s, e) => { Close(); Host.OpenNotesPage(); };
            new ToolTip().SetToolTip(allNotes, "releases.example/torvavo sayfasında açılır");

            // Kapat butonu
            var x = new IconBtn
            {
                Text = "\uE4F6", Font = Host.IconSmall,
                Size = new Size(S(32), S(32)), Location = new Point(S(W) - S(12) - S(32), S(12)),
                FlatStyle = FlatStyle.Flat, BackColor = P.Bar,
                ForeColor = P.Muted, UseCompatibleTextRendering = true
            };
            x.FlatAppearance.BorderSize = 0;
            x.FlatAppearance.MouseOverBackColor = P.Hover;
            x.Click += (s, e) => Close();
            new ToolTip().SetToolTip(x, "Kapat (Esc)");

            Controls.Add(ok);
            Controls.Add(allNotes);
            Controls.Add(x);
            // Height is the button top plus the 34-unit button height and 24 units of bottom
            // padding.
            Size = new Size(S(W), y + S(34) + S(24));
            // Pressing Enter triggers the OK button and closes the card.
            AcceptButton = ok;
        }

        public void ShowOver()
        {
            Rectangle r = Host.RectangleToScreen(Host.ClientRectangle);
            // Centered horizontally over the host's client area and placed a third of the free
            // height down, but never nearer the top than the 90-unit minimum.
            Location = new Point(r.Left + (r.Width - Width) / 2,
                r.Top + Math.Max(S(90), (r.Height - Height) / 3));
            // Showing with the host as owner keeps the card tied to that window.
            Show(Host);
            Activate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using (SolidBrush br = new SolidBrush(BrowserForm.CAccent))
                g.FillRectangle(br, 0, 0, Width, S(4));
            Rectangle badge = new Rectangle(S(Pad), S(Pad), S(44), S(44));
            using (SolidBrush bg = new SolidBrush(Color.FromArgb(P.Dark ? 60 : 40, BrowserForm.CAccent)))
                g.FillEllipse(bg, badge);
            TextRenderer.DrawText(g, "\uE6A2", Host.IconBig, badge, BrowserForm.CAccent,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

            int left = badge.Right + S(14);
            DrawTextLine(g, "torvavo " + version + " ile gelenler", title,
                new Rectangle(left, S(Pad) - S(2), Width - left - S(52), S(28)), P.Text);
            // An empty date drops the separator and the formatted date.
            DrawTextLine(g, "Güncelleme tamam" + (date.Length > 0 ? " · " + Tarih(date) : ""), small,
                new Rectangle(left, S(Pad) + S(26), Width - left - S(52), S(20)), P.Muted);

            using (SolidBrush dot = new SolidBrush(BrowserForm.CAccent))
                for (int i = 0; i < notes.Count; i++)
                {
                    Rectangle r = rows[i];
                    // Nokta, notun ilk satırının ortasına hizalanır.
                    int rowH = TextRenderer.MeasureText(g, "Ag", body).Height;
                    g.FillEllipse(dot, r.X - S(14), r.Y + rowH / 2 - S(3), S(6), S(6));
                    TextRenderer.DrawText(g, notes[i], body, r, P.Text,
                        TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
                }

            // Placed 6 units below the last row, at the same left edge and width as the rows.
            if (extra > 0 && rows.Count > 0)
                DrawTextLine(g, "ve " + extra + " yenilik daha, tümü sürüm notlarında.", small,
                    new Rectangle(rows[0].X, rows[rows.Count - 1].Bottom + S(6), rows[0].Width, S(20)), P.Muted);
        }

        /// <summary>
        /// Formats a parseable date as the day, the full Turkish month name and a four-digit year.
        /// Text that fails to parse comes back unchanged.
        /// </summary>
        private static string Tarih(string iso)
        {
            DateTime d;
            return DateTime.TryParse(iso, out d) ? d.ToString("d MMMM yyyy", new System.Globalization.CultureInfo("tr-TR")) : iso;
        }
    }
}
