/*
 * Draws and drives a single-profile account popup with a user badge, three theme tiles, two toggle
 * rows and a variable list of host commands. Painting, hover tracking and click handling all work
 * from the same rectangle helpers, so a layout change must be made in those helpers to keep
 * drawing and hit-testing in step. The hover field ties the three together: mouse moves set it to
 * a region index, and painting uses it to choose which region gets the hover fill. Clicks call
 * back into the host and then repaint, except command clicks, which close the popup first.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace WelnoTec;

/// <summary>
/// Tek profil hesap açılırı: kullanıcı, tema seçimi, reklam/izleyici engeli,
/// WhatsApp bildirimleri ve uygulama komutları.
/// </summary>
internal class SettingsPopup : Popup
{
    // Komut listesi: BrowserForm.MenuCommands() ile alınır, ayırıcının altına dizilir.
    private const int CmdTop = 332;
    private const int CmdH = 32;
    /// <summary>
    /// Static, so the display-name lookup runs at most once per process and later popups reuse it.
    /// </summary>
    private static string? userName;

    private readonly Font bold = new("Segoe UI Semibold", 10.5f);
    private readonly Font small = new("Segoe UI", 8.5f);
    private readonly string[] keys = { "acik", "koyu", "sistem" };
    private readonly string[] labels = { "Açık", "Koyu", "Sistem" };
    private readonly string[] glyphs = { "\uE472", "\uE330", "\uE560" };
    private int hover = -1;
    /// <summary>
    /// Taken once from the host in the constructor; items added to the host later do not appear
    /// until a new popup is created.
    /// </summary>
    private readonly System.Collections.Generic.List<BrowserForm.MenuCmd> cmds;

    public SettingsPopup(BrowserForm host) : base(host)
    {
        userName ??= UserDisplayName();
        cmds = host.MenuCommands();
        // The height follows CmdRect: rows start at 340 and take 32 each, with an 8 margin below.
        // With five commands and S(n) equal to n, the height is 340 + 160 + 8 = 508.
        Size = new Size(S(300), S(340 + cmds.Count * CmdH + 8));
    }

    private Rectangle CmdRect(int i) => new(S(8), S(340 + i * CmdH), Width - S(16), S(30));

    /// <summary>Windows oturumundan tam ad; alınamazsa kullanıcı adı.</summary>
    private static string UserDisplayName()
    {
        try
        {
            string n = System.DirectoryServices.AccountManagement.UserPrincipal.Current.DisplayName;
            // An empty display name is treated like a failed lookup and falls through to the
            // account name.
            if (!string.IsNullOrEmpty(n)) return n;
        }
        catch { /* etki alanına bağlı değil veya erişim yok */ }
        // Reached when the directory lookup throws or returns an empty name, so the badge always
        // has some text.
        return Environment.UserName;
    }

    /// <summary>Ad soyadın baş harfleri: uzun adların yuvarlağa sığması için.</summary>
    private static string Initials(string n)
    {
        var parts = n.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        // An empty or all-space name yields no parts, and "?" keeps the badge from being blank.
        if (parts.Length == 0) return "?";
        var s = parts[0].Substring(0, 1);
        // First and last word only, so "ab cd ef" gives "AE"; a single word gives one letter.
        if (parts.Length > 1) s += parts[parts.Length - 1].Substring(0, 1);
        // The Turkish culture maps a lowercase i to a dotted capital İ, not a plain I.
        return s.ToUpper(new System.Globalization.CultureInfo("tr-TR"));
    }

    private Rectangle OptRect(int i)
    {
        int pad = S(16), gap = S(8);
        // Two 8-wide gaps take 16, so three tiles fill the width between the pads. With a width of
        // 300 and S(n) equal to n, w is (300 - 32 - 16) / 3 = 84, and the tiles start at 16, 108
        // and 200, so the last one ends at 284.
        int w = (Width - pad * 2 - S(16)) / 3;
        return new Rectangle(pad + i * (w + gap), S(122), w, S(72));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        int pad = S(16);

        // Kullanıcı: profil fotoğrafı yok; baş harflerden bir kimlik rozeti.
        var avatar = new Rectangle(pad, pad, S(44), S(44));
        using (var ab = new SolidBrush(BrowserForm.CAccent)) g.FillEllipse(ab, avatar);
        DrawTextLine(g, Initials(userName!), bold, avatar, Color.White, TextFormatFlags.HorizontalCenter);
        DrawTextLine(g, userName!, bold, new Rectangle(avatar.Right + S(12), pad + S(2), Width - avatar.Right - S(28), S(22)),
              P.Text, TextFormatFlags.Default);
        DrawTextLine(g, "Yerel profil · bu bilgisayar", small, new Rectangle(avatar.Right + S(12), pad + S(22), Width - avatar.Right - S(28), S(20)),
              P.Muted, TextFormatFlags.Default);
        using (var sep = new Pen(P.Sep)) g.DrawLine(sep, pad, S(76), Width - pad, S(76));

        DrawTextLine(g, "TEMA", small, new Rectangle(pad, S(90), Width - pad * 2, S(22)), P.Muted, TextFormatFlags.Default);
        string current = Host.Theme;
        for (int i = 0; i < 3; i++)
        {
            var r = OptRect(i);
            // The tile whose key equals the host's theme string gets the accent border and icon,
            // and it keeps the hover fill even when the pointer is elsewhere.
            bool sel = keys[i] == current;
            using (var gp = BrowserForm.Rounded(r, S(10)))
            {
                if (sel || i == hover)
                    using (var b = new SolidBrush(P.Hover)) g.FillPath(b, gp);
                using (var p = new Pen(sel ? BrowserForm.CAccent : P.Sep, sel ? Math.Max(1.5f, 1.5f * s) : 1f))
                    g.DrawPath(p, gp);
            }
            BrowserForm.DrawIcon(g, glyphs[i], Host.IconBig,
                new Rectangle(r.X, r.Y + S(8), r.Width, S(30)), sel ? BrowserForm.CAccent : P.Text);
            DrawTextLine(g, labels[i], Font, new Rectangle(r.X, r.Y + S(40), r.Width, S(24)), P.Text, TextFormatFlags.HorizontalCenter);
        }

        using (var sep = new Pen(P.Sep)) g.DrawLine(sep, pad, S(208), Width - pad, S(208));

        // Reklam ve izleyici engeli anahtarı.
        var adR = AdRow();
        // Hover codes 0–2 are the theme tiles, 3 is this row, 4 is the WhatsApp row, and 10 upward
        // are commands.
        if (hover == 3)
            using (var gp = BrowserForm.Rounded(adR, S(8)))
            using (var b = new SolidBrush(P.Hover)) g.FillPath(b, gp);
        DrawTextLine(g, "Reklam ve izleyici engeli", Font, new Rectangle(adR.X + S(8), adR.Y + S(4), adR.Width - S(70), S(22)),
              P.Text, TextFormatFlags.Default);
        // When blocking is on, the subtitle shows the host's blocked-request count; it is only
        // redrawn when the popup is invalidated.
        DrawTextLine(g, AdBlock.Enabled ? "Bu oturumda " + AdBlock.Blocked + " istek engellendi" : "Kapalı", small,
              new Rectangle(adR.X + S(8), adR.Y + S(24), adR.Width - S(70), S(20)), P.Muted, TextFormatFlags.Default);
        {
            var tg = new Rectangle(adR.Right - S(48), adR.Y + (adR.Height - S(22)) / 2, S(40), S(22));
            using (var tb = BrowserForm.Rounded(tg, tg.Height / 2))
                using (var b = new SolidBrush(AdBlock.Enabled ? BrowserForm.CAccent : P.Press)) g.FillPath(b, tb);
            // The knob sits 3 in from the left edge when off and 3 in from the right edge when on.
            // With a 40-wide track and a 16 knob, that puts it at offset 3 or 21.
            int d = S(16), tx = AdBlock.Enabled ? tg.Right - d - S(3) : tg.X + S(3);
            using (var b = new SolidBrush(Color.White)) g.FillEllipse(b, tx, tg.Y + (tg.Height - d) / 2, d, d);
        }
        using (var sep = new Pen(P.Sep)) g.DrawLine(sep, pad, S(268), Width - pad, S(268));

        // WhatsApp bildirimleri: arka planda açık tutma anahtarı.
        var waR = WaRow();
        bool waOn = Host.WaKeepAliveOn;
        if (hover == 4)
            using (var gp = BrowserForm.Rounded(waR, S(8)))
            using (var b = new SolidBrush(P.Hover)) g.FillPath(b, gp);
        DrawTextLine(g, "WhatsApp bildirimleri", Font, new Rectangle(waR.X + S(8), waR.Y + S(4), waR.Width - S(70), S(22)),
              P.Text, TextFormatFlags.Default);
        // The subtitle switches between the background-kept-open text and the open-only-on-click
        // text, depending on the host's current flag.
        DrawTextLine(g, waOn ? "Arka planda açık kalır · ~200 MB bellek" : "Kapalı · yalnız tıklayınca açılır", small,
              new Rectangle(waR.X + S(8), waR.Y + S(24), waR.Width - S(70), S(20)), P.Muted, TextFormatFlags.Default);
        {
            var tg = new Rectangle(waR.Right - S(48), waR.Y + (waR.Height - S(22)) / 2, S(40), S(22));
            using (var tb = BrowserForm.Rounded(tg, tg.Height / 2))
                using (var b = new SolidBrush(waOn ? BrowserForm.CAccent : P.Press)) g.FillPath(b, tb);
            int d = S(16), tx = waOn ? tg.Right - d - S(3) : tg.X + S(3);
            using (var b = new SolidBrush(Color.White)) g.FillEllipse(b, tx, tg.Y + (tg.Height - d) / 2, d, d);
        }
        using (var sep = new Pen(P.Sep)) g.DrawLine(sep, pad, S(CmdTop), Width - pad, S(CmdTop));

        // Uygulama komutları.
        for (int i = 0; i < cmds.Count; i++)
        {
            var cm = cmds[i];
            var r = CmdRect(i);
            // Disabled commands never get the hover fill and are drawn with muted text and an icon
            // in the separator colour.
            if (hover == 10 + i && cm.Enabled)
                using (var gp = BrowserForm.Rounded(r, S(8)))
                using (var b = new SolidBrush(P.Hover)) g.FillPath(b, gp);
            var col = cm.Enabled ? P.Text : P.Muted;
            BrowserForm.DrawIcon(g, cm.Glyph, Host.IconSmall, new Rectangle(r.X + S(6), r.Y, S(24), r.Height),
                cm.Enabled ? P.Muted : P.Sep);
            DrawTextLine(g, cm.Label, Font, new Rectangle(r.X + S(36), r.Y, r.Width - S(120), r.Height), col, TextFormatFlags.Default);
            // A submenu arrow takes precedence over the shortcut text, so a command with both
            // shows only the arrow.
            if (cm.Sub)
                BrowserForm.DrawIcon(g, "\uE13A", Host.IconSmall,
                    new Rectangle(r.Right - S(28), r.Y, S(22), r.Height), P.Muted);
            else if (cm.Keys != null)
                DrawTextLine(g, cm.Keys, small, new Rectangle(r.Right - S(110), r.Y, S(102), r.Height), P.Muted, TextFormatFlags.Right);
        }
        base.OnPaint(e);
    }

    private Rectangle AdRow() => new(S(8), S(214), Width - S(16), S(50));

    private Rectangle WaRow() => new(S(8), S(274), Width - S(16), S(50));

    protected override void OnMouseMove(MouseEventArgs e)
    {
        int h = -1;
        // Later checks overwrite earlier ones, so the last region in this order that contains the
        // point decides the hover code.
        for (int i = 0; i < 3; i++) if (OptRect(i).Contains(e.Location)) h = i;
        if (AdRow().Contains(e.Location)) h = 3;
        if (WaRow().Contains(e.Location)) h = 4;
        for (int i = 0; i < cmds.Count; i++) if (CmdRect(i).Contains(e.Location) && cmds[i].Enabled) h = 10 + i;
        Cursor = h >= 0 ? Cursors.Hand : Cursors.Default;
        // The popup repaints only when the hovered region changes, not on every mouse move.
        if (h != hover) { hover = h; Invalidate(); }
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        if (AdRow().Contains(e.Location))
        {
            Host.SetAdBlock(!AdBlock.Enabled);
            Invalidate();
            return;
        }
        if (WaRow().Contains(e.Location))
        {
            Host.SetWaKeepAlive(!Host.WaKeepAliveOn);
            Invalidate();
            return;
        }
        for (int i = 0; i < cmds.Count; i++)
            if (CmdRect(i).Contains(e.Location) && cmds[i].Enabled)
            {
                // The delegate is copied to a local before the popup closes, so the timer lambda
                // does not read the list through the closed popup.
                var run = cmds[i].Run;
                Close();
                // Komut, açılır kapandıktan kısa bir süre sonra çalıştırılır.
                var tm = new Timer { Interval = 120 };
                // The timer stops and disposes itself before running the command, so each click
                // fires it exactly once.
                tm.Tick += (_, _) => { tm.Stop(); tm.Dispose(); run(); };
                tm.Start();
                return;
            }
        for (int i = 0; i < 3; i++)
            if (OptRect(i).Contains(e.Location))
            {
                // There is no return here: after the host switches theme, the popup updates its
                // own back colour and window frame to match, then repaints.
                Host.SetTheme(keys[i]);
                // Açılır da yeni temayla yeniden boyanır.
                BackColor = P.Bar;
                Dwm.Dark(Handle, P.Dark);
                Invalidate();
            }
    }
}
