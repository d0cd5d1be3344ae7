/*
 * Defines a light and a dark flat color palette and applies one to WinForms menus. The palette
 * goes into a professional color table and into a renderer that also recolors item text and
 * submenu arrows. The renderer builds its own table from the palette it is given, so one Pal
 * drives both the backgrounds and the text. A separate helper sets window-frame attributes through
 * the desktop window manager.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace WelnoTec
{
    // ---------------------------------------------------------------
    //  TEMA — açık/koyu düz paletler; menüler için renk tablosu ve
    //  çizici, pencere çerçevesi için DWM ayarları.
    // ---------------------------------------------------------------
    class Pal
    {
        /// <summary>
        /// Light keeps Dark at its default false, and its drop-down background (Bar) is plain
        /// white.
        /// </summary>
        public static readonly Pal Light = new Pal
        {
            Strip = Color.FromArgb(236, 239, 243), Hover = Color.FromArgb(223, 227, 232),
            Press = Color.FromArgb(210, 215, 221), Bar = Color.White,
            Text = Color.FromArgb(31, 35, 40), Muted = Color.FromArgb(107, 114, 128),
            Sep = Color.FromArgb(201, 207, 214)
        };
        public static readonly Pal DarkPal = new Pal
        {
            Dark = true, Strip = Color.FromArgb(24, 25, 28), Hover = Color.FromArgb(42, 44, 49),
            Press = Color.FromArgb(54, 57, 63), Bar = Color.FromArgb(35, 37, 41),
            Text = Color.FromArgb(230, 231, 233), Muted = Color.FromArgb(154, 160, 166),
            Sep = Color.FromArgb(58, 61, 66)
        };
        public bool Dark;
        public Color Strip, Hover, Press, Bar, Text, Muted, Sep;
    }
    class ThemedTable : ProfessionalColorTable
    {
        readonly Pal p;
        /// <summary>
        /// UseSystemColors is switched off so the overridden properties below are used instead of
        /// system colors.
        /// </summary>
        public ThemedTable(Pal p) { this.p = p; UseSystemColors = false; }
        public override Color ToolStripDropDownBackground { get { return p.Bar; } }
        public override Color ImageMarginGradientBegin { get { return p.Bar; } }
        public override Color ImageMarginGradientMiddle { get { return p.Bar; } }
        public override Color ImageMarginGradientEnd { get { return p.Bar; } }
        public override Color MenuBorder { get { return p.Sep; } }
        /// <summary>
        /// The item border shares the Hover fill color, so a highlighted item shows as a flat block
        /// with no visible outline.
        /// </summary>
        public override Color MenuItemBorder { get { return p.Hover; } }
        public override Color MenuItemSelected { get { return p.Hover; } }
        public override Color MenuItemSelectedGradientBegin { get { return p.Hover; } }
        public override Color MenuItemSelectedGradientEnd { get { return p.Hover; } }
        public override Color SeparatorDark { get { return p.Sep; } }
        /// <summary>
        /// SeparatorLight matches the drop-down background, so only the SeparatorDark line shows.
        /// </summary>
        public override Color SeparatorLight { get { return p.Bar; } }
    }
    class ThemedRenderer : ToolStripProfessionalRenderer
    {
        readonly Pal p;
        /// <summary>
        /// RoundedEdges off gives menus square corners.
        /// </summary>
        public ThemedRenderer(Pal p) : base(new ThemedTable(p)) { this.p = p; RoundedEdges = false; }
        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            // Disabled items are drawn in Muted and enabled ones in Text; the color is set before
            // calling base so that the base drawing uses it.
            e.TextColor = e.Item.Enabled ? p.Text : p.Muted;
            base.OnRenderItemText(e);
        }
        protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
        {
            e.ArrowColor = p.Text;
            base.OnRenderArrow(e);
        }
    }
    static class Dwm
    {
        [DllImport("dwmapi.dll")]
        static extern int DwmSetWindowAttribute(IntPtr h, int attr, ref int val, int size);
        /// <summary>
        /// Passes 1 or 0 as a 4-byte int. The native return value is discarded and exceptions are
        /// swallowed, so callers get no signal whether the attribute took effect.
        /// </summary>
        public static void Dark(IntPtr h, bool on)
        {
            int v = on ? 1 : 0;
            try { DwmSetWindowAttribute(h, 20, ref v, 4); } catch { }
        }
        /// <summary>
        /// Has the same call shape as Dark, with a fixed value that asks for rounded window
        /// corners.
        /// </summary>
        public static void Round(IntPtr h)
        {
            int v = 2; // DWMWCP_ROUND
            try { DwmSetWindowAttribute(h, 33, ref v, 4); } catch { }
        }
    }
}
