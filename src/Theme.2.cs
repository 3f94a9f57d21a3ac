/*
 * Shared colour palette plus font and text-drawing helpers for the installer window. Init loads an
 * embedded pixel font into a private collection and falls back to Consolas if that fails. Pixel
 * builds fonts from the loaded family, while Mono always uses Consolas, both in pixel units. Pixel
 * text is drawn as a filled glyph path, and MeasurePixel measures the same path, so measured and
 * drawn widths agree. Init must run before the first Pixel call.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;

internal static class Theme {
    /// <summary>
    /// Static colours read at paint time; MainForm compares some of them by value to pick status
    /// styles.
    /// </summary>
    public static Color Bg = Color.FromArgb(14, 13, 20);
    public static Color Bg2 = Color.FromArgb(21, 19, 31);
    public static Color Card = Color.FromArgb(26, 24, 38);
    public static Color Seam = Color.FromArgb(59, 52, 84);
    public static Color SeamHi = Color.FromArgb(155, 255, 46);
    public static Color Text = Color.FromArgb(230, 226, 240);
    public static Color Muted = Color.FromArgb(142, 130, 172);
    public static Color Dim = Color.FromArgb(85, 78, 110);
    public static Color Acid = Color.FromArgb(155, 255, 46);
    public static Color Magenta = Color.FromArgb(255, 42, 133);
    public static Color Amber = Color.FromArgb(255, 181, 71);
    public static Color Cyan = Color.FromArgb(86, 231, 255);
    public static Color Red = Color.FromArgb(255, 42, 95);
    public static Color Green = Color.FromArgb(42, 201, 90);

    public static void Init() {
        try {
            // AddMemoryFont takes a pointer and a length, so the resource bytes are first copied
            // into a block from AllocCoTaskMem. A missing resource makes s null, which throws into
            // the Consolas fallback.
            PrivateFontCollection pfc = new PrivateFontCollection();
            using (var s = System.Reflection.Assembly.GetExecutingAssembly()
                        .GetManifestResourceStream("PressStart2P.ttf")) {
                var buf = new byte[s.Length];
                s.Read(buf, 0, buf.Length);
                IntPtr mem = System.Runtime.InteropServices.Marshal.AllocCoTaskMem(buf.Length);
                System.Runtime.InteropServices.Marshal.Copy(buf, 0, mem, buf.Length);
                pfc.AddMemoryFont(mem, buf.Length);
            }
            _pixel = pfc.Families[0];
        } catch {
            _pixel = new FontFamily("Consolas");
        }
    }

    static FontFamily _pixel;

    public static Font Pixel(float size, FontStyle style = FontStyle.Regular) {
        try {
            // Pixel units mean callers pass raw sizes such as 8 or 16 that DPI does not rescale.
            return new Font(_pixel, size, style, GraphicsUnit.Pixel);
        } catch {
            return new Font("Consolas", size, style, GraphicsUnit.Pixel);
        }
    }

    public static Font Mono(float size, FontStyle style = FontStyle.Regular) {
        return new Font("Consolas", size, style, GraphicsUnit.Pixel);
    }

    /// <summary>
    /// Returns the right and bottom of the path bounds measured from the origin, so any left offset
    /// of the first glyph is included. Callers use the width to place the next piece of text.
    /// </summary>
    public static SizeF MeasurePixel(Graphics g, string s, Font font) {
        using (var brush = new SolidBrush(Color.White))
        using (var path = new GraphicsPath()) {
            path.AddString(s, font.FontFamily, (int)font.Style, font.Size, new PointF(0, 0), StringFormat.GenericDefault);
            RectangleF b = path.GetBounds();
            return new SizeF(b.Right, b.Bottom);
        }
    }

    public static void DrawPixel(Graphics g, string s, Font font, Color c, float x, float y) {
        using (var brush = new SolidBrush(c))
        using (var path = new GraphicsPath()) {
            path.AddString(s, font.FontFamily, (int)font.Style, font.Size, new PointF(x, y),
                StringFormat.GenericDefault);
            g.FillPath(brush, path);
        }
    }

    /// <summary>
    /// Draws nine translucent copies at alpha 51 on a 3×3 grid of offsets, then the solid text on
    /// top. With glow = 2 the offsets are −2, 0 and +2 on each axis.
    /// </summary>
    public static void DrawGlow(Graphics g, string s, Font font, Color c, float x, float y, float glow) {
        if (glow > 0)
            using (var glowBrush = new SolidBrush(Color.FromArgb(51, c))) {
                for (float dx = -glow; dx <= glow; dx += glow) {
                    for (float dy = -glow; dy <= glow; dy += glow) {
                        DrawPixel(g, s, font, Color.FromArgb(51, c), x + dx, y + dy);
                    }
                }
            }
        DrawPixel(g, s, font, c, x, y);
    }

    /// <summary>
    /// Four bricks on a grid of unit-sized cells, 8 cells wide and 7 tall in total, so a unit of 2
    /// draws a 16×14 px logo.
    /// </summary>
    public static void DrawLogo(Graphics g, float x, float y, int unit, Color c) {
        using (var brush = new SolidBrush(c)) {
            int[][] bricks = new[] {
                new[]{0,0,4,3},
                new[]{5,0,3,3},
                new[]{0,4,2,3},
                new[]{3,4,5,3}
            };
            foreach (int[] b in bricks)
                g.FillRectangle(brush, x + b[0] * unit, y + b[1] * unit, b[2] * unit, b[3] * unit);
        }
    }
}
