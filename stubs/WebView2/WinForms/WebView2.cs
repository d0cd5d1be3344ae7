// A plain stand-in for Microsoft's WebView2: the Edge WebView2 runtime is a renderer no Linux
// machine has, so this assembly gives the browser's own code the few types it uses and lets it run
// under Mono. This file: the control. It renders no page; it paints the current page's title and
// address on its background, so a screenshot shows which page is open.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        double zoom = 1.0;
        Color background = Color.White;

        public WebView2()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                | ControlStyles.ResizeRedraw | ControlStyles.UserPaint | ControlStyles.Selectable, true);
        }

        // Like the real control, a click on the page takes the keyboard focus.
        protected override void OnMouseDown(MouseEventArgs e)
        {
            Focus();
            base.OnMouseDown(e);
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public event EventHandler<EventArgs> ZoomFactorChanged;

        public double ZoomFactor
        {
            get { return zoom; }
            set
            {
                if (value == zoom) return;
                zoom = value;
                Invalidate();
                ZoomFactorChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public Color DefaultBackgroundColor
        {
            get { return background; }
            set { background = value; Invalidate(); }
        }

        // The core's events are posted to the WinForms context of the thread that makes it.
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment, CoreWebView2ControllerOptions controllerOptions = null)
        {
            if (CoreWebView2 != null) return Task.CompletedTask;
            SynchronizationContext ui = SynchronizationContext.Current as WindowsFormsSynchronizationContext
                ?? new WindowsFormsSynchronizationContext();
            CoreWebView2 = new CoreWebView2(this, environment.Profile(controllerOptions), ui);
            Invalidate();
            return Task.CompletedTask;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Color back = Color.FromArgb(255, background);
            e.Graphics.Clear(back);
            Color fore = back.GetBrightness() < 0.5f ? Color.White : Color.Black;
            string title = CoreWebView2 == null ? "" : CoreWebView2.DocumentTitle;
            string address = CoreWebView2 == null ? "" : CoreWebView2.Source;
            float size = Math.Max(1f, (float)(Font.Size * zoom));
            using (var big = new Font(Font.FontFamily, size * 1.6f, FontStyle.Bold))
            using (var small = new Font(Font.FontFamily, size))
            using (var text = new SolidBrush(fore))
            using (var dim = new SolidBrush(Color.FromArgb(160, fore)))
            using (var line = new StringFormat(StringFormatFlags.NoWrap) { Trimming = StringTrimming.EllipsisCharacter })
            {
                float x = 16f, y = 16f, w = Math.Max(1, Width - 32);
                if (title.Length > 0)
                {
                    float h = big.GetHeight(e.Graphics) * 1.2f;
                    e.Graphics.DrawString(title, big, text, new RectangleF(x, y, w, h), line);
                    y += h + 4f;
                }
                e.Graphics.DrawString(address, small, dim, new RectangleF(x, y, w, small.GetHeight(e.Graphics) * 1.2f), line);
            }
        }

        // CapturePreviewAsync: the control's own picture.
        internal void SavePicture(Stream s, ImageFormat format)
        {
            using (var b = new Bitmap(Math.Max(1, Width), Math.Max(1, Height)))
            {
                DrawToBitmap(b, new Rectangle(0, 0, b.Width, b.Height));
                b.Save(s, format);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && CoreWebView2 != null) CoreWebView2.Close();
            base.Dispose(disposing);
        }
    }
}
