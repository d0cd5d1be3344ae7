/*
 * Supports the tab strip interface. Tab holds one tab's state and web view. Strip lets its owner
 * mark points as window caption. IconBtn is a button that can't take focus. TabPreview shows a
 * tab's title, host and optional thumbnail in a borderless window that doesn't take activation.
 * ZoomPopup wires zoom buttons to the host form. Sizes pass through the host's scale factor, so
 * the layouts grow with display scaling.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace WelnoTec
{
    /// <summary>Bir sekme.</summary>
    internal class Tab
    {
        public string Profile;
        public string MailId;
        public WebView2 View;
        public CoreWebView2 Core;
        public string Title = "Yeni sekme";
        public string Pending;
        public string Internal;
        public bool Wa;
        public bool Loading;
        public bool CertError;
        public bool Initializing;
        public DateTime ReadyAt;
        public DateTime? HiddenAt;
        public Image Icon;
        public EventHandler OnFrame;
        public Bitmap Thumb;
        public TabGroup Group;
        public BrowserForm Owner;
        public bool Pinned, Muted, Audio;
        public string Url;
        public int Zoom = 100;
        public Action<CoreWebView2NewWindowRequestedEventArgs> OnNewWindow;
    }

    internal class Strip : Panel
    {
        /// <summary>
        /// Decides, in client coordinates, whether a point on the strip should count as caption;
        /// null keeps normal handling.
        /// </summary>
        public Func<Point, bool> IsCaption;
        public Strip() { DoubleBuffered = true; SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint, true); }
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == 0x0084 && IsCaption != null)
            {
                long l = m.LParam.ToInt64();
                // LParam packs screen x and y in its low and high 16 bits. Casting each half
                // through short keeps negative positions negative (0xFFF6 becomes -10) before
                // PointToClient converts them.
                Point p = PointToClient(new Point((short)(l & 0xFFFF), (short)((l >> 16) & 0xFFFF)));
                // For caption points the result is set to -1 and base handling is skipped; all
                // other points go to base as usual.
                if (IsCaption(p)) { m.Result = (IntPtr)(-1); return; }
            }
            base.WndProc(ref m);
        }
    }

    internal class IconBtn : Button
    {
        /// <summary>
        /// Not selectable, so clicking it leaves focus where it was, and ShowFocusCues false also
        /// hides the focus rectangle.
        /// </summary>
        public IconBtn() { SetStyle(ControlStyles.Selectable, false); }
        protected override bool ShowFocusCues { get { return false; } }
    }

    /// <summary>Sekmenin önizleme penceresi: başlık, alan adı ve varsa ekran görüntüsü.</summary>
    internal class TabPreview : Form
    {
        /// <summary>
        /// Shown without activation, so the browser window keeps focus while the preview appears.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }

        protected override CreateParams CreateParams
        {
            get { var cp = base.CreateParams; cp.ExStyle |= 0x00000080 | 0x08000000 | 0x00000008; return cp; }
        }

        protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); Dwm.Round(Handle); }

        private readonly BrowserForm host;
        private readonly Font bold, small;
        internal Tab ShownTab;
        private Image thumb;
        private string title = "", url = "";

        public TabPreview(BrowserForm h)
        {
            host = h;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            DoubleBuffered = true;
            bold = new Font("Segoe UI Semibold", 9.5f);
            small = new Font("Segoe UI", 8.5f);
        }


        /// <summary>
        /// Scales a layout size by the host's factor and rounds it; at 1.5, S(10) gives 15.
        /// </summary>
        private int S(float v) { return (int)Math.Round(v * host.Sc); }

        public void Set(Tab t)
        {
            ShownTab = t;
            title = t.Title ?? "";
            // The url is taken in this order: the internal address, then the live web view's
            // source, then the pending url, then an empty string.
            url = t.Internal ?? (t.Core != null ? t.Core.Source : t.Pending) ?? "";
            thumb = t.Thumb;
            int w = S(256) + S(20);
            // The height fits two text rows, plus the thumbnail and its gap when one exists. At
            // scale 1 the window is 276x58, or 276x212 with a thumbnail.
            Size = new Size(w, S(2 + 16 + 6 + 18 + 16) + (thumb != null ? S(144) + S(10) : 0));
            Invalidate();
        }

        public void ShowAt(Point p)
        {
            var wa = Screen.FromPoint(p).WorkingArea;
            // Keeps the window at least 4 scaled pixels inside the working area horizontally, and
            // uses Y as given. With an area of 0–1920, width 276 and p.X 1800, X becomes 1640.
            // When the window is wider than the area, Max wins and pins it to the left edge.
            Location = new Point(Math.Max(wa.Left + S(4), Math.Min(p.X, wa.Right - Width - S(4))), p.Y);
            // The palette colour is read on every show, so a palette change applies the next time
            // the preview appears.
            BackColor = host.P.Bar;
            if (!Visible) Show();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            Pal p = host.P;

            int m = S(10);
            TextRenderer.DrawText(g, title, bold, new Rectangle(m, S(8), Width - m * 2, S(22)), p.Text,
                TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
            string domain = Favicons.Host(url);
            // Falls back to the full url when no host name can be taken from it.
            TextRenderer.DrawText(g, domain.Length > 0 ? domain : url, small, new Rectangle(m, S(30), Width - m * 2, S(20)), p.Muted,
                TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);

            if (thumb != null)
            {
                Rectangle r = new Rectangle(m, S(56), S(256), S(144));
                g.DrawImage(thumb, r);
                using (Pen pen = new Pen(p.Sep)) g.DrawRectangle(pen, r);
            }
            using (Pen pen = new Pen(p.Sep)) g.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        }

    }

    /// <summary>Yakınlaştırma açılır penceresi: uzaklaştır, oran, yakınlaştır, sıfırla.</summary>
    internal class ZoomPopup : Popup
    {
        private readonly Label value;

        public ZoomPopup(BrowserForm host) : base(host)
        {
            Size = new Size(S(270), S(56));

            Button minus = Btn("\uE32A", S(12), "Uzaklaştır (Ctrl+eksi)");
            minus.Click += delegate { Host.ZoomStep(-1); };
            value = new Label { Location = new Point(S(52), S(12)), Size = new Size(S(64), S(32)), TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI Semibold", 11), ForeColor = P.Text, BackColor = P.Bar };
            Controls.Add(value);
            Button plus = Btn("\uE3D4", S(120), "Yakınlaştır (Ctrl+artı)");
            plus.Click += delegate { Host.ZoomStep(1); };
            var reset = new IconBtn { Text = "Sıfırla", Location = new Point(S(170), S(12)), Size = new Size(S(88), S(32)),
                FlatStyle = FlatStyle.Flat, BackColor = BrowserForm.CAccent, ForeColor = Color.FromArgb(17, 19, 21), Font = Font };
            reset.FlatAppearance.BorderSize = 0;
            reset.Click += delegate { Host.SetZoom(1.0); };
            new ToolTip().SetToolTip(reset, "%100'e döndür (Ctrl+0)");
            Controls.Add(reset);
            // Must come after value is created above, since it writes into it; the popup shows the
            // current zoom as soon as it is built.
            UpdateValue();
        }

        /// <summary>
        /// Builds a flat glyph button at column x in the single top row and adds it to the popup;
        /// the caller attaches the Click handler.
        /// </summary>
        private Button Btn(string glyph, int x, string tip)
        {
            var b = new IconBtn { Text = glyph, Font = Host.IconSmall, Location = new Point(x, S(12)), Size = new Size(S(36), S(32)), FlatStyle = FlatStyle.Flat, BackColor = P.Strip, ForeColor = P.Text, UseCompatibleTextRendering = true };
            b.FlatAppearance.BorderSize = 0;
            b.FlatAppearance.MouseOverBackColor = P.Hover;
            new ToolTip().SetToolTip(b, tip);
            Controls.Add(b);
            return b;
        }

        internal void UpdateValue() { value.Text = BrowserForm.ZoomText(Host.Zoom()); }
    }
}
