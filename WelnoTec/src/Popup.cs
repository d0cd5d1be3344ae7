using System;
using System.Drawing;
using System.Windows.Forms;

namespace WelnoTec
{
    /// <summary>
    /// Açılır pencerelerin tabanı: kenarlıksız, köşeleri yuvarlak, host'un paletiyle; başka yere
    /// tıklanınca ya da Esc ile kapanır; başka yere tıklanıp kapandığı anı host'a yazar.
    /// </summary>
    internal class Popup : Form
    {
        internal readonly BrowserForm Host;
        protected readonly float s;

        public Popup(BrowserForm host)
        {
            Host = host;
            s = host.Sc;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            DoubleBuffered = true;
            KeyPreview = true;
            Font = host.uiFont;
            BackColor = P.Bar;
            ForeColor = P.Text;
        }

        // Tema değişince açık popup da yeni paletle boyanır.
        internal Pal P { get { return Host.P; } }

        protected int S(float v) { return (int)Math.Round(v * s); }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Dwm.Round(Handle);
            Dwm.Dark(Handle, P.Dark);
        }

        /// <summary>Tek satır, sığmazsa üç nokta, & işareti olduğu gibi, dikeyde ortalı.</summary>
        protected void DrawTextLine(Graphics g, string text, Font font, Rectangle r, Color c, TextFormatFlags flags = default)
        {
            TextRenderer.DrawText(g, text, font, r, c, flags | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis
                | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
        }

        /// <summary>Noktanın altında açılır; alignRight ise sağ kenarı noktaya dayanır. Ekrandan taşmaz.</summary>
        internal void ShowBelow(Point p, bool alignRight)
        {
            Rectangle wa = Screen.FromPoint(p).WorkingArea;
            int x = alignRight ? p.X - Width : p.X;
            Location = new Point(Math.Max(wa.Left, Math.Min(x, wa.Right - Width)), Math.Max(wa.Top, Math.Min(p.Y, wa.Bottom - Height)));
            Show(Host);
            Activate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (Pen pen = new Pen(P.Sep)) { e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1); }
        }

        bool closing;

        // Aynı tıklama (ör. "+") popup'ı yeniden açmasın diye an yazılır; kendi kapanışı yazmaz.
        protected override void OnDeactivate(EventArgs e)
        {
            base.OnDeactivate(e);
            if (!IsDisposed && !closing) { Host.PopupClosedAt = DateTime.Now; Close(); }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            closing = true;
            base.OnFormClosing(e);
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Escape) { Close(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }
}
