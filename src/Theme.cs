/*
 * Supplies the shared look of the UI: a palette, font and text helpers, three owner-drawn controls
 * and a scroll indicator. Init has to run before Pixel or Mono, since it loads an embedded pixel
 * font and picks the monospace family name they use. Tile, FlatButton, StepBar and Thumb paint
 * themselves fully with double buffering, take their colors from Theme and call Invalidate when
 * hover, press, focus, selection or value changes. Thumb scrolls nothing itself; Follow copies
 * another control's vertical scroll state into its drawing fields.
 */
using System;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

static class Theme
{
    /// <summary>
    /// Held statically so the loaded collection, and the family taken from it, last as long as the
    /// process.
    /// </summary>
    static PrivateFontCollection pfc;
    static FontFamily pixel;
    /// <summary>
    /// Family name used by Mono and by Pixel's fallback.
    /// </summary>
    static string mono;

    public static void Init()
    {
        try
        {
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("pixel.ttf"))
            {
                if (s != null)
                {
                    // The whole resource is read into a managed array and copied to unmanaged
                    // memory, because AddMemoryFont takes a pointer; the block stays allocated
                    // while the font is in use.
                    byte[] data = new byte[s.Length];
                    s.Read(data, 0, data.Length);
                    IntPtr p = Marshal.AllocCoTaskMem(data.Length);
                    Marshal.Copy(data, 0, p, data.Length);
                    pfc = new PrivateFontCollection();
                    pfc.AddMemoryFont(p, data.Length);
                    pixel = pfc.Families[0];
                }
            }
        }
        catch (Exception) { pixel = null; }
        mono = "Consolas";
        foreach (FontFamily f in new InstalledFontCollection().Families)
            if (f.Name == "Cascadia Mono") { mono = f.Name; break; }
    }

    /// <summary>
    /// Returns a new Font the caller must dispose. Without the pixel font it uses bold monospace at
    /// 1.4 times the size, so Pixel(10) gives a 14 pt bold face.
    /// </summary>
    public static Font Pixel(float pt)
    {
        return pixel != null
            ? new Font(pixel, pt, FontStyle.Regular, GraphicsUnit.Point)
            : new Font(mono, pt * 1.4f, FontStyle.Bold);
    }
    public static Font Mono(float pt, FontStyle st) { return new Font(mono, pt, st); }
    public static Font Mono(float pt) { return new Font(mono, pt); }

    /// <summary>
    /// GenericTypographic drops the default padding, so the drawn text matches the size
    /// MeasurePixel reports.
    /// </summary>
    public static void DrawPixel(Graphics g, string s, Font f, Color c, float x, float y)
    {
        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        using (SolidBrush b = new SolidBrush(c))
            g.DrawString(s, f, b, x, y, StringFormat.GenericTypographic);
    }

    /// <summary>
    /// Draws faint copies at alpha 28, offset from -r to r in steps of r/2, then the solid text on
    /// top. For r = 1.5 the offsets are -1.5, -0.75, 0, 0.75 and 1.5 on each axis, giving 25
    /// copies. r must be positive: with r = 0 the step is zero and the loops never end.
    /// </summary>
    public static void DrawGlow(Graphics g, string s, Font f, Color c, float x, float y, float r)
    {
        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        using (SolidBrush b = new SolidBrush(Color.FromArgb(28, c)))
            for (float dx = -r; dx <= r; dx += r / 2f)
                for (float dy = -r; dy <= r; dy += r / 2f)
                    g.DrawString(s, f, b, x + dx, y + dy, StringFormat.GenericTypographic);
        DrawPixel(g, s, f, c, x, y);
    }

    /// <summary>
    /// Uses the same typographic format as DrawPixel on a 10000-unit-wide layout, so centering
    /// worked out from this size lines up with the drawn text.
    /// </summary>
    public static SizeF MeasurePixel(Graphics g, string s, Font f)
    {
        return g.MeasureString(s, f, 10000, StringFormat.GenericTypographic);
    }

    public static readonly Color Bg = Color.FromArgb(7, 6, 13);
    public static readonly Color Bg2 = Color.FromArgb(13, 11, 24);
    public static readonly Color Card = Color.FromArgb(16, 14, 29);
    public static readonly Color CardSel = Color.FromArgb(20, 26, 22);
    public static readonly Color Seam = Color.FromArgb(42, 45, 58);
    public static readonly Color SeamHi = Color.FromArgb(91, 96, 110);
    public static readonly Color Text = Color.FromArgb(230, 234, 217);
    public static readonly Color Muted = Color.FromArgb(143, 147, 166);
    public static readonly Color Dim = Color.FromArgb(78, 80, 96);
    public static readonly Color Acid = Color.FromArgb(182, 242, 107);
    public static readonly Color AcidHi = Color.FromArgb(206, 255, 145);
    public static readonly Color AcidInk = Color.FromArgb(18, 32, 10);
    public static readonly Color Cyan = Color.FromArgb(37, 244, 238);
    public static readonly Color Magenta = Color.FromArgb(255, 46, 151);
    public static readonly Color Amber = Color.FromArgb(255, 176, 0);

    /// <summary>
    /// A 16 by 16 grid in which DrawLogo fills each '#' cell and leaves each '.' empty; every row
    /// needs at least 16 characters, since DrawLogo indexes them directly.
    /// </summary>
    public static readonly string[] Logo = {
        "................",
        "................",
        ".....######.....",
        "....########....",
        "....#......#....",
        "....#......#....",
        "....#......#....",
        "....#......#....",
        "....########....",
        "....########....",
        "....#.#..#.#....",
        "....########....",
        "....#.#..#.#....",
        "....########....",
        ".....######.....",
        "................" };

    /// <summary>
    /// Each grid square is cell pixels wide, so the logo covers 16*cell pixels square; cell = 4
    /// gives 64 by 64 at (x, y).
    /// </summary>
    public static void DrawLogo(Graphics g, int x, int y, int cell, Color c)
    {
        using (SolidBrush b = new SolidBrush(c))
            for (int row = 0; row < 16; row++)
                for (int col = 0; col < 16; col++)
                    if (Logo[row][col] == '#')
                        g.FillRectangle(b, x + col * cell, y + row * cell, cell, cell);
    }
}

/// <summary>
/// A selectable card with a pixel-font title and a word-wrapped monospace subtitle. s is the UI
/// scale for padding, border and the corner marker. Selected and SetSub repaint at once, while
/// assigning Title or Sub directly does not.
/// </summary>
class Tile : Control
{
    bool sel, hover;
    public string Title = "", Sub = "";
    readonly float s;
    public Tile(float scale)
    {
        s = scale;
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Cursor = Cursors.Hand;
        TabStop = true;
    }
    public bool Selected
    {
        get { return sel; }
        set { sel = value; Invalidate(); }
    }
    public void SetSub(string t) { Sub = t; Invalidate(); }
    protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnEnabledChanged(EventArgs e) { Cursor = Enabled ? Cursors.Hand : Cursors.Default; Invalidate(); base.OnEnabledChanged(e); }
    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Space or Enter raises Click, so a focused tile works from the keyboard.
        if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return) OnClick(EventArgs.Empty);
        base.OnKeyDown(e);
    }
    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(Theme.Bg);
        // Edges sit one pixel in, because a pen-drawn rectangle reaches one pixel past its width
        // and height.
        int x = Width - 1, y = Height - 1;
        // A disabled tile never draws as selected, even when Selected is true.
        bool act = sel && Enabled;
        using (SolidBrush b = new SolidBrush(act ? Theme.CardSel : Theme.Card))
            g.FillRectangle(b, 0, 0, x, y);
        Color pc = !Enabled ? Theme.Seam : act ? Theme.Acid : (hover || Focused ? Theme.SeamHi : Theme.Seam);
        using (Pen p = new Pen(pc, act ? 2f * s : 1f))
            g.DrawRectangle(p, act ? s : 0, act ? s : 0, x - (act ? 2f * s - 1 : 0), y - (act ? 2f * s - 1 : 0));
        int d = (int)(12f * s);
        // Places the marker square of side d so its centre is 22*s from the right edge. At s = 1
        // on a 200-wide tile, d = 12, bx = 200-22-6 = 172 and by = 18.
        int bx = (int)(Width - 22f * s - d / 2f), by = (int)(18f * s);
        if (act)
        {
            using (SolidBrush b = new SolidBrush(Theme.Acid)) g.FillRectangle(b, bx, by, d, d);
        }
        else
        {
            using (Pen p = new Pen(Enabled ? Theme.SeamHi : Theme.Seam)) g.DrawRectangle(p, bx, by, d - 1, d - 1);
        }
        using (Font f = Theme.Pixel(10))
        {
            if (act) Theme.DrawGlow(g, Title, f, Theme.Acid, 18f * s, 20f * s, 1.5f * s);
            else Theme.DrawPixel(g, Title, f, Enabled ? Theme.Text : Theme.Dim, 18f * s, 20f * s);
        }
        // The subtitle box starts 46*s from the top, keeps 18*s margins on both sides and wraps at
        // words.
        using (Font f = Theme.Mono(9))
            TextRenderer.DrawText(g, Sub, f, new Rectangle((int)(18f * s), (int)(46f * s), Width - (int)(36f * s), Height - (int)(48f * s)), Enabled ? Theme.Muted : Theme.Dim, TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
    }
}

/// <summary>
/// Draws in one of two styles. A Primary button is filled with Accent, AcidHi on hover or Acid when
/// pressed, with centred pixel-font text in AcidInk. Otherwise it is an Accent outline with a
/// translucent fill on hover (alpha 30) or press (alpha 60). When disabled, Primary is filled with
/// Seam and shows Muted text.
/// </summary>
class FlatButton : Control
{
    public bool Primary;
    public Color Accent = Theme.Acid;
    bool hover, down;
    public FlatButton()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Cursor = Cursors.Hand;
        TabStop = true;
    }
    protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
    /// <summary>
    /// Leaving also clears down, so dragging out of the button drops the pressed look.
    /// </summary>
    protected override void OnMouseLeave(EventArgs e) { hover = down = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e) { down = true; Invalidate(); base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e) { down = false; Invalidate(); base.OnMouseUp(e); }
    protected override void OnEnabledChanged(EventArgs e) { Cursor = Enabled ? Cursors.Hand : Cursors.Default; Invalidate(); base.OnEnabledChanged(e); }
    protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }
    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return) OnClick(EventArgs.Empty);
        base.OnKeyDown(e);
    }
    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(Theme.Bg);
        Rectangle r = new Rectangle(0, 0, Width - 1, Height - 1);
        if (Primary)
        {
            Color c = !Enabled ? Theme.Seam : (down ? Theme.Acid : (hover ? Theme.AcidHi : Accent));
            using (SolidBrush b = new SolidBrush(c))
                g.FillRectangle(b, 0, 0, Width, Height);
            if (Focused && Enabled)
                using (Pen p = new Pen(Theme.AcidInk))
                {
                    p.DashStyle = System.Drawing.Drawing2D.DashStyle.Dot;
                    // A dotted focus ring inset 4 pixels; the -9 covers 8 pixels of inset plus the
                    // pen's extra pixel.
                    g.DrawRectangle(p, 4, 4, Width - 9, Height - 9);
                }
            using (Font f = Theme.Pixel(12))
            {
                SizeF sz = Theme.MeasurePixel(g, Text, f);
                // Centred from the measured size and nudged 1 pixel down.
                Theme.DrawPixel(g, Text, f, Enabled ? Theme.AcidInk : Theme.Muted, (Width - sz.Width) / 2f, (Height - sz.Height) / 2f + 1);
            }
        }
        else
        {
            Color c = Enabled ? Accent : Theme.Dim;
            if (Enabled && (hover || down))
                using (SolidBrush b = new SolidBrush(Color.FromArgb(down ? 60 : 30, c)))
                    g.FillRectangle(b, r);
            using (Pen p = new Pen(c)) g.DrawRectangle(p, r);
            if (Focused && Enabled)
                using (Pen p = new Pen(Color.FromArgb(120, c)))
                {
                    p.DashStyle = System.Drawing.Drawing2D.DashStyle.Dot;
                    g.DrawRectangle(p, 4, 4, Width - 9, Height - 9);
                }
            using (Font f = Theme.Mono(10, FontStyle.Bold))
                TextRenderer.DrawText(g, Text, f, r, c, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
        }
    }
}

/// <summary>
/// A segmented progress bar: Value colors that many leading segments with Fill and the rest with
/// Seam.
/// </summary>
class StepBar : Control
{
    int val;
    public int Steps = 4;
    public Color Fill = Theme.Acid;
    public StepBar() { SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); }
    public int Value
    {
        get { return val; }
        // Clamps to 0..Steps using the Steps value at the time of setting; changing Steps later
        // does not re-clamp val or repaint.
        set { val = Math.Max(0, Math.Min(Steps, value)); Invalidate(); }
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(Theme.Card);
        // The gap is half the height but at least 3 pixels; Width 200, Height 8 and Steps 4 give a
        // gap of 4 and segments of (200-12)/4 = 47.
        int gap = Math.Max(3, Height / 2);
        float w = (float)(Width - gap * (Steps - 1)) / Steps;
        for (int i = 0; i < Steps; i++)
        {
            using (SolidBrush b = new SolidBrush(i < val ? Fill : Theme.Seam))
                g.FillRectangle(b, i * (w + gap), 0, w, Height);
        }
    }
}

/// <summary>
/// A thin indicator that mirrors another control's native vertical scroll state; it shows only its
/// background when the whole content fits.
/// </summary>
class Thumb : Control
{
    [DllImport("user32.dll")]
    static extern bool GetScrollInfo(IntPtr hwnd, int bar, ref SCROLLINFO si);
    struct SCROLLINFO
    {
        public int cbSize, fMask, nMin, nMax, nPage, nPos, nTrackPos;
    }
    /// <summary>
    /// Both are fractions of the control height: top is where the thumb starts and len is the share
    /// of the range one page covers; len of 1 hides the thumb.
    /// </summary>
    float top, len = 1f;
    public Color Back = Theme.Card;
    public Thumb() { SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); }
    /// <summary>
    /// Reads the state only when called, so it must be called again whenever the followed control's
    /// scroll state changes; it does nothing while that control has no handle and hides the thumb
    /// when the read fails.
    /// </summary>
    public void Follow(Control c)
    {
        if (!c.IsHandleCreated) return;
        SCROLLINFO i = new SCROLLINFO();
        // cbSize must hold the struct size for the Win32 call to accept the struct.
        i.cbSize = Marshal.SizeOf(typeof(SCROLLINFO));
        i.fMask = 0x17;
        bool read;
        try { read = GetScrollInfo(c.Handle, 1, ref i); } catch (Exception) { read = false; }
        if (!read) { len = 1f; Invalidate(); return; }
        // With nMin 0, nMax 99, nPage 25 and nPos 50, range is 100, len is 0.25 and top is 0.5, so
        // the thumb starts halfway down and spans a quarter of the height.
        float range = i.nMax - i.nMin + 1;
        len = (i.nPage <= 0 || range <= 0) ? 1f : Math.Min(1f, i.nPage / range);
        top = range <= 0 ? 0 : (i.nPos - i.nMin) / range;
        Invalidate();
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(Back);
        if (len >= 0.999f) return;
        int cx = Width / 2 - 1;
        using (SolidBrush b = new SolidBrush(Theme.Seam)) g.FillRectangle(b, cx, 0, 2, Height);
        // The thumb is at least 12 pixels tall and 4 wide, drawn over a 2-pixel track centred in
        // the control.
        using (SolidBrush b = new SolidBrush(Theme.Acid)) g.FillRectangle(b, cx - 1, top * Height, 4, Math.Max(12, len * Height));
    }
}
