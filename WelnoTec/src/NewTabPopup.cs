/*
 * Shows a popup with a blank-tab row on top, the shortcut groups from Store.Gruplar down the left,
 * and the sites of the selected group in two columns on the right. BlankRect, GroupRect and
 * SiteRect compute the layout, and both painting and hit-testing use them. Moving the pointer over
 * a group selects it, and the group stays selected after the pointer leaves. A click runs the same
 * hit test, closes the popup and opens the chosen address in a new tab. While the popup is open it
 * repaints whenever Favicons.Changed fires.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace WelnoTec
{
    /// <summary>
    /// "+" ve Ctrl+T: en üstte boş sekme; solda kısayol grupları (Store.Gruplar), sağda üzerine
    /// gelinen grubun siteleri ikonlarıyla. Tıklanan site yeni sekmede açılır.
    /// </summary>
    internal class NewTabPopup : Popup
    {
        /// <summary>
        /// Layout sizes in unscaled pixels. Every use goes through S, so they grow with the host's
        /// scale.
        /// </summary>
        const int RowH = 34, GroupW = 170, SiteW = 165;
        /// <summary>
        /// Maps a group's Ikon key to a glyph. A null key or one not listed here gets the fallback
        /// glyph in OnPaint.
        /// </summary>
        static readonly Dictionary<string, string> Icons = new Dictionary<string, string>
        {
            { "yildiz", "\uE46A" }, { "haber", "\uE344" }, { "spor", "\uE716" }, { "sosyal", "\uE4D6" },
            { "video", "\uE740" }, { "muzik", "\uE340" }, { "alisveris", "\uE41E" }, { "finans", "\uE0B4" },
            { "kamu", "\uE102" }, { "yz", "\uE762" },
        };
        /// <summary>
        /// Kept in a field so that OnFormClosed can unsubscribe the same delegate instance; a fresh
        /// lambda there would remove nothing.
        /// </summary>
        readonly Action repaint;
        int group, hover = -1;    // hover: -1 yok · 0 boş sekme · 1+i site i

        public NewTabPopup(BrowserForm host) : base(host)
        {
            // The height must fit whichever is taller, the group list or the site grid at two per
            // row. With 4 groups and a largest group of 9 sites, (9+1)/2 = 5 rows, so the height
            // is S(60+5*34+12) = S(242) and the width is S(170+2*165+36) = S(536).
            int rows = Store.Gruplar.Count;
            foreach (Grup g in Store.Gruplar) { rows = Math.Max(rows, (g.Siteler.Count + 1) / 2); }
            Size = new Size(S(GroupW + 2 * SiteW + 36), S(60 + rows * RowH + 12));
            // Once the form is disposed, a late notification does nothing instead of invalidating
            // it.
            repaint = delegate { if (!IsDisposed) { Invalidate(); } };
            Favicons.Changed += repaint;
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            Favicons.Changed -= repaint;
            base.OnFormClosed(e);
        }

        Rectangle BlankRect() { return new Rectangle(S(12), S(12), Width - S(24), S(RowH + 2)); }
        Rectangle GroupRect(int i) { return new Rectangle(S(12), S(60 + i * RowH), S(GroupW), S(RowH - 2)); }
        /// <summary>
        /// Even indexes go in the left column and odd ones in the right. For example, i=3 lands in
        /// column 1 at x S(170+24+165) = S(359), in row 1 at y S(94).
        /// </summary>
        Rectangle SiteRect(int i) { return new Rectangle(S(GroupW + 24 + (i % 2) * SiteW), S(60 + (i / 2) * RowH), S(SiteW - 6), S(RowH - 2)); }
        /// <summary>
        /// Gives an empty list when there are no groups, or when the selected index is past the end
        /// of Store.Gruplar.
        /// </summary>
        List<Entry> Sites() { return group < Store.Gruplar.Count ? Store.Gruplar[group].Siteler : new List<Entry>(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            Row(g, BlankRect(), hover == 0);
            BrowserForm.DrawIcon(g, "\uE3D4", Host.IconSmall, new Rectangle(S(20), S(12), S(24), S(RowH + 2)), BrowserForm.CAccent);
            DrawTextLine(g, "Boş sekme", Font, new Rectangle(S(52), S(12), Width - S(64), S(RowH + 2)), P.Text);
            for (int i = 0; i < Store.Gruplar.Count; i++)
            {
                Grup gr = Store.Gruplar[i];
                Rectangle r = GroupRect(i);
                Row(g, r, i == group);
                string glyph;
                BrowserForm.DrawIcon(g, Icons.TryGetValue(gr.Ikon ?? "", out glyph) ? glyph : "\uE24A", Host.IconSmall,
                    new Rectangle(r.X + S(6), r.Y, S(24), r.Height), i == group ? BrowserForm.CAccent : P.Muted);
                DrawTextLine(g, gr.Ad, Font, new Rectangle(r.X + S(36), r.Y, r.Width - S(40), r.Height), P.Text);
            }
            List<Entry> sites = Sites();
            for (int i = 0; i < sites.Count; i++)
            {
                Rectangle r = SiteRect(i);
                Row(g, r, hover == 1 + i);
                Image icon = Favicons.Get(sites[i].Url);
                Rectangle ic = new Rectangle(r.X + S(9), r.Y + (r.Height - S(16)) / 2, S(16), S(16));
                if (icon != null) { g.DrawImage(icon, ic); }
                else { BrowserForm.DrawIcon(g, "\uE288", Host.IconSmall, ic, P.Muted); }
                DrawTextLine(g, sites[i].Title, Font, new Rectangle(r.X + S(34), r.Y, r.Width - S(38), r.Height), P.Text);
            }
            base.OnPaint(e);
        }

        // Seçili ya da üzerinde durulan satırın zemini.
        void Row(Graphics g, Rectangle r, bool lit)
        {
            // Unlit rows keep the popup's own background.
            if (!lit) { return; }
            using (var gp = BrowserForm.Rounded(r, S(8)))
            using (var b = new SolidBrush(P.Hover)) { g.FillPath(b, gp); }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            // gr starts as the current group, so leaving the group column keeps the last
            // selection. hover uses the encoding described on the field.
            int h = BlankRect().Contains(e.Location) ? 0 : -1, gr = group;
            for (int i = 0; i < Store.Gruplar.Count; i++) { if (GroupRect(i).Contains(e.Location)) { gr = i; } }
            for (int i = 0; i < Sites().Count; i++) { if (SiteRect(i).Contains(e.Location)) { h = 1 + i; } }
            Cursor = h >= 0 ? Cursors.Hand : Cursors.Default;
            // Repaints only when the hovered item or the selected group actually changed.
            if (h != hover || gr != group) { hover = h; group = gr; Invalidate(); }
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            // Re-runs the hit test at the click point, so a click that comes with no earlier move
            // still resolves.
            OnMouseMove(e);
            if (hover < 0) { return; }
            // Index 0 is the blank-tab row and opens BrowserForm.Home. Any other index is a site
            // offset by one.
            string url = hover == 0 ? BrowserForm.Home : Sites()[hover - 1].Url;
            // Close runs before OpenTab, and Popup marks itself closing in OnFormClosing. A
            // deactivation from this point on is therefore not recorded in Host.PopupClosedAt the
            // way an outside click would be.
            Close();
            Host.OpenTab(url);
        }
    }
}
