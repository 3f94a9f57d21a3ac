/*
 * Single-window installer: the user picks a phone model tile and a demo or full edition, and the
 * chosen job then runs on a background thread. The demo path works over adb. It waits for an
 * authorized device and checks the Android SDK level against the chosen tile. It then installs the
 * bundled APK, or pushes it for installation on the phone itself when USB installs are blocked,
 * and finally grants device owner rights, permissions and roles. The full path posts the 16-digit
 * code to a server, downloads a zip and starts the PowerShell script inside it in its own window.
 * Worker threads touch the UI only through Say, Status, Step, Info and SetBusy, which re-post
 * themselves to the UI thread. The busy flag blocks a second job and any tile change while one job
 * runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.IO.Compression;

/// <summary>
/// Окно установщика. Один экран:
///   1. телефон;
///   2. версия «Полная» (по коду) или «Демо» (бесплатно на 7 дней);
///   3. код активации — только для полной.
/// Демо ставится по кабелю сразу с правами владельца устройства,
/// разрешениями, главным экраном и звонилкой. Полная по коду скачивает
/// установщик и запускает его в отдельном окне.
/// </summary>
class MainForm : Form {
    /// <summary>
    /// Design size in unscaled units. The constructor multiplies it by s through P, then clamps it
    /// to the screen's working area.
    /// </summary>
    const float DesignW = 1160, DesignH = 820;   // размер макета в CSS-пикселях

    /// <summary>
    /// The Admin receiver class name is joined to either package as pkg/Admin in TryOwner, so the
    /// same receiver class name is used for both editions.
    /// </summary>
    const string DemoPkg = "com.kirpich.launcher.demo";
    const string FullPkg = "com.kirpich.launcher";
    const string Admin = "com.kirpich.launcher.core.AdminReceiver";
    /// <summary>
    /// Read once when the type is initialised and can be replaced through the SETUP_API environment
    /// variable. InstallFull appends "setup" directly, so a replacement value needs a trailing
    /// slash.
    /// </summary>
    static readonly string Api = Environment.GetEnvironmentVariable("SETUP_API") ?? "https://setup-server.example/license-api/";

    /// <summary>
    /// Created on first use by EnsureAdb and reused by every later job in the same session.
    /// </summary>
    Adb adb;
    /// <summary>
    /// Set once in the constructor to DpiX / 96, so 96 DPI gives 1.0 and 144 DPI gives 1.5.
    /// </summary>
    readonly float s;                // коэффициент по DPI
    readonly string version;

    /// <summary>
    /// The first four tiles form one exclusive group and tDemo/tFull form another. Pick keeps each
    /// group exclusive; the tiles do not do it themselves.
    /// </summary>
    Tile tF25, tF22, tR77, tRoot, tDemo, tFull;
    TextBox code;
    TextBox log;
    RichTextBox guide;
    FlatButton bInstall, bOwner;
    Label codeHint, ownerHint;
    Label status;
    StepBar bar;
    Panel guideHost, logHost;
    Thumb guideThumb, logThumb;

    /// <summary>
    /// Converts a design value to device pixels with rounding. For example, P(80) at s = 1.25 is
    /// 100 and P(36) at s = 1.5 is 54.
    /// </summary>
    int P(float v) { return (int)Math.Round(v * s); }

    /// <summary>
    /// Volatile because worker-thread code such as Work's finally block and the UI thread both
    /// reach it. SetBusy writes it on the UI thread, and Pick, Work and StartInstall read it as a
    /// guard.
    /// </summary>
    volatile bool busy;
    /// <summary>
    /// Y positions of the three section headings, computed by DoLayout and drawn by OnPaint.
    /// </summary>
    int sec1, sec2, sec3;
    int lx, leftW;
    /// <summary>
    /// These rectangles are painted directly by OnPaint; no control backs them. DoLayout must set
    /// them before the first paint.
    /// </summary>
    Rectangle codeRect, guideCard, logCard;

    // ---- Windows API (тёмные системные элементы) ----
    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);
    /// <summary>
    /// Overload with a string lParam, used once in DarkChrome to give the code box its grey
    /// placeholder text.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern IntPtr SendMessage(IntPtr hwnd, int msg, IntPtr w, string l);
    [DllImport("user32.dll")]
    static extern bool FlashWindow(IntPtr hwnd, bool invert);

    /// <summary>
    /// The order of setup matters. Theme.Init must run before any Pixel font is made, s must be set
    /// before the first P call, and DoLayout must run before ApplyChoice paints the guide with
    /// indents from P.
    /// </summary>
    public MainForm(string[] args) {
        Theme.Init();
        // The scale factor comes from the form's own Graphics, so it follows the DPI of the
        // display the form is created on.
        using (Graphics g = CreateGraphics()) s = g.DpiX / 96f;
        version = ReadVersion();
        Text = "QinLauncher — установка";
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        // Automatic scaling is off because every size already goes through P; letting Windows
        // Forms scale as well would apply the DPI factor twice.
        AutoScaleMode = AutoScaleMode.None;
        BackColor = Theme.Bg; ForeColor = Theme.Text;
        Font = Theme.Mono(10);
        DoubleBuffered = true;
        StartPosition = FormStartPosition.CenterScreen;

        Rectangle wa = Screen.PrimaryScreen.WorkingArea;
        // Uses the design size, but never more than the working area minus 40 px across and 60 px
        // down. At s = 1.5 on a 1920×1040 area, 1740×1230 becomes 1740×980.
        ClientSize = new Size(Math.Min(P(DesignW), wa.Width - 40), Math.Min(P(DesignH), wa.Height - 60));
        MinimumSize = new Size(Math.Min(P(1000), wa.Width - 40), Math.Min(P(760), wa.Height - 60));

        tF25 = new Tile(s); tF25.Title = "QIN F25"; tF25.Sub = "Android 12+ · демо или полная";
        tF22 = new Tile(s); tF22.Title = "QIN F22"; tF22.Sub = "F21 · J36 · Android 11";
        tR77 = new Tile(s); tR77.Title = "R77";     tR77.Sub = "DOOV · Android 14";
        tRoot = new Tile(s); tRoot.Title = "ROOT";   tRoot.Sub = "F25 с Magisk";
        tDemo = new Tile(s); tDemo.Title = "ДЕМО · 7 ДНЕЙ";
        tFull = new Tile(s); tFull.Title = "ПОЛНАЯ";
        tFull.Sub = "по коду активации с карточки · все функции";

        // Default choice is the first model tile with the demo edition.
        tF25.Selected = true;
        tDemo.Selected = true;

        // Each model tile selects itself and clears the other three. While a job runs, Pick
        // ignores the click.
        tF25.Click += (a, b) => Pick(tF25, tF22, tR77, tRoot);
        tF22.Click += (a, b) => Pick(tF22, tF25, tR77, tRoot);
        tR77.Click += (a, b) => Pick(tR77, tF25, tF22, tRoot);
        tRoot.Click += (a, b) => Pick(tRoot, tF25, tF22, tR77);
        // The demo tile is disabled for the ROOT model. The Enabled check stops a click from
        // selecting it anyway.
        tDemo.Click += (a, b) => { if (tDemo.Enabled) Pick(tDemo, tFull); };
        tFull.Click += (a, b) => Pick(tFull, tDemo);

        code = new TextBox();
        code.BorderStyle = BorderStyle.None;
        code.BackColor = Theme.Card;
        code.ForeColor = Theme.Text;
        code.Font = Theme.Mono(16);
        // 19 characters holds 16 digits plus the three dashes FormatCode inserts.
        code.MaxLength = 19;
        // Setting code.Text inside FormatCode raises TextChanged again. The second pass finds the
        // text already formatted and changes nothing, which ends the recursion.
        code.TextChanged += (a, b) => FormatCode();
        // Enter starts the same install as the button. Suppressing the key press stops it from
        // reaching the text box.
        code.KeyDown += (o, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; StartInstall(); } };
        // The frame around the code box is painted by the form, and its colour depends on focus,
        // so both focus changes repaint that rectangle.
        code.GotFocus += (a, b) => Invalidate(codeRect);
        code.LostFocus += (a, b) => Invalidate(codeRect);

        codeHint = Hint();
        ownerHint = Hint();
        ownerHint.Text = "Поставили APK с сайта или права не выдались при установке? Удалите аккаунты на телефоне и нажмите: программа выдаст права владельца, все разрешения и исправит ошибку Google Play. Переустанавливать не нужно.";

        bInstall = new FlatButton();
        bInstall.Primary = true; bInstall.Text = "УСТАНОВИТЬ";
        bInstall.Click += (a, b) => StartInstall();
        bOwner = new FlatButton();
        bOwner.Accent = Theme.Cyan;
        bOwner.Text = "Выдать права владельца устройства";
        bOwner.Click += (a, b) => StartOwner();

        guide = new RichTextBox();
        guide.BorderStyle = BorderStyle.None;
        guide.BackColor = Theme.Card;
        guide.ForeColor = Theme.Text;
        guide.ReadOnly = true;
        guide.TabStop = false;
        guide.ScrollBars = RichTextBoxScrollBars.Vertical;
        guide.Cursor = Cursors.Default;
        guide.DetectUrls = false;

        status = new Label();
        status.Font = Theme.Mono(10, FontStyle.Bold);
        status.TextAlign = ContentAlignment.MiddleLeft;
        status.Padding = new Padding(P(12), 0, P(12), 0);
        bar = new StepBar();

        log = new TextBox();
        log.Multiline = true; log.ReadOnly = true;
        log.ScrollBars = ScrollBars.Vertical;
        log.BorderStyle = BorderStyle.None;
        log.BackColor = Theme.Bg2;
        log.ForeColor = Theme.Acid;
        log.Font = Theme.Mono(9.5f);
        log.TabStop = false;

        // Поля шире своих панелей на ширину системной полосы прокрутки —
        // она обрезана, вместо неё рисуется свой ползунок.
        guideHost = new Panel(); guideHost.BackColor = Theme.Card;
        // DoLayout makes the guide wider than this host panel by one scrollbar width, so the host
        // clips off its native scrollbar.
        guideHost.Controls.Add(guide);
        logHost = new Panel(); logHost.BackColor = Theme.Bg2;
        logHost.Controls.Add(log);
        guideThumb = new Thumb();
        logThumb = new Thumb();
        // The custom thumb has to be moved by hand. The guide is tracked through its scroll and
        // resize events; the log is tracked through text changes, the mouse wheel and key
        // releases.
        guide.VScroll += (a, e) => guideThumb.Follow(guide);
        guide.Resize += (a, e) => guideThumb.Follow(guide);
        log.TextChanged += (a, e) => logThumb.Follow(log);
        log.Resize += (a, e) => logThumb.Follow(log);
        // Posted with BeginInvoke so the thumb reads the scroll position after the text box has
        // finished handling the wheel.
        log.MouseWheel += (a, e) => BeginInvoke(new Action(() => logThumb.Follow(log)));
        log.KeyUp += (a, e) => logThumb.Follow(log);

        // The code text box sits inside codeRect, which OnPaint fills and frames around it.
        Controls.AddRange(new Control[] {
            tF25, tF22, tR77, tRoot, tDemo, tFull,
            code, codeHint, bInstall, bOwner, ownerHint,
            guideHost, guideThumb, status, bar, logHost, logThumb
        });

        // DarkChrome needs a window handle, so it runs once the handle exists and not in the
        // constructor.
        HandleCreated += (a, b) => DarkChrome();
        // Every painted rectangle and section position depends on the client size, so a resize
        // re-lays out and then repaints the whole form.
        Resize += (a, b) => { DoLayout(); Invalidate(); };
        DoLayout();
        ApplyChoice();
        Status("Готово к установке. Подключите телефон кабелем.", Theme.Muted);

        // Command-line words are handled in order after the window is visible. "f22 --auto-demo"
        // selects the F22 tile first and then starts a demo install for it; the reverse order
        // installs for the default tile.
        Shown += (a, b) => {
            for (int i = 0; i < args.Length; i++) {
                if (args[i] == "--auto-demo") StartInstall();           // для проверки
                if (args[i] == "--auto-owner") StartOwner();
                if (args[i] == "f22") Pick(tF22, tF25, tR77, tRoot);
                if (args[i] == "r77") Pick(tR77, tF25, tF22, tRoot);
                if (args[i] == "root") Pick(tRoot, tF25, tF22, tR77);
                if (args[i] == "full") Pick(tFull, tDemo);
                // The word after --shot is taken as the PNG path. Shot then closes the window
                // after capturing it.
                if (args[i] == "--shot" && i + 1 < args.Length) Shot(args[i + 1]);
            }
        };
        // Through Say, this also tries to append to setup.log in the temp folder. That write only
        // succeeds once the QinLauncherSetup folder exists, which InstallFull creates; otherwise
        // the exception is swallowed.
        Say("Подключите телефон кабелем и включите «Отладку по USB» — инструкция справа.");
    }

    /// <summary>
    /// Reads the embedded version.txt resource and trims it. A missing resource or any exception
    /// gives an empty string, and the header chip then shows only "SETUP".
    /// </summary>
    static string ReadVersion() {
        try {
            using (Stream st = Assembly.GetExecutingAssembly().GetManifestResourceStream("version.txt"))
            if (st != null) return new StreamReader(st).ReadToEnd().Trim();
        } catch { }
        return "";
    }

    /// <summary>
    /// Muted small label used under the code box and under the owner button.
    /// </summary>
    Label Hint() {
        return new Label { ForeColor = Theme.Muted, BackColor = Theme.Bg, Font = Theme.Mono(9) };
    }

    /// <summary>
    /// Every native call is wrapped in try/catch, so a system that rejects these window attributes
    /// keeps the default title bar and nothing fails.
    /// </summary>
    void DarkChrome() {
        try {
            int on = 1;
            // тёмный заголовок окна; если атрибут не принят — пробуем прежний номер
            if (DwmSetWindowAttribute(Handle, 20, ref on, 4) != 0)
                DwmSetWindowAttribute(Handle, 19, ref on, 4);
            // Packs the background colour with red in the low byte, green in the next and blue in
            // the third, which is the Win32 COLORREF order the caption attribute expects.
            int caption = Theme.Bg.R | (Theme.Bg.G << 8) | (Theme.Bg.B << 16);
            DwmSetWindowAttribute(Handle, 35, ref caption, 4);
        } catch { }
        // Плейсхолдер кода: как в макете
        try { SendMessage(code.Handle, 0x1501, (IntPtr)1, "0000-0000-0000-0000"); } catch { }
    }

    // -- раскладка --
    void DoLayout() {
        // The left column is stacked top to bottom with a running y. The right column splits the
        // remaining height into a guide card and a log card. Everything is set as fields or
        // control bounds for OnPaint.
        Size cs = ClientSize;
        int W = cs.Width, H = cs.Height;
        int pad = P(36);
        int hdrH = P(80);
        int gap = P(16);

        lx = pad;
        // At most 500 design units, or 45% of the width inside the margins. At W = 1160 and s = 1,
        // (1160 − 72) × 45 / 100 = 489.
        leftW = Math.Min(P(500), (W - pad * 2) * 45 / 100);

        // На маленьких экранах (ноутбук 768px и ниже) всё не помещается без
        // прокрутки — ужимаем вертикальный ритм коэффициентом scV.
        float scV = Math.Max(0.6f, Math.Min(1.0f, (H - pad) / (760f * s)));
        // The vertical rhythm is scaled by s and by scV, which lies between 0.6 and 1. At H = 700
        // and s = 1, scV = 664 / 760 ≈ 0.87, so SZ(30) gives 26.
        Func<float, int> SZ = x => (int)Math.Round(x * s * scV);

        int y = hdrH + SZ(30);
        sec1 = y; y += P(26);
        // Four tiles share the width with three gaps. At leftW = 489 and gap = 16, tw = (489 − 48)
        // / 4 = 110.
        int tw = (leftW - gap * 3) / 4;
        // Tile height never drops below P(86), however much scV shrinks the spacing.
        int th = Math.Max(P(86), SZ(100));
        tF25.SetBounds(lx, y, tw, th);
        tF22.SetBounds(lx + tw + gap, y, tw, th);
        tR77.SetBounds(lx + (tw + gap) * 2, y, tw, th);
        // The last tile takes whatever integer division left over, so the row ends exactly at
        // leftW. With the numbers above it is 489 − 378 = 111 wide.
        tRoot.SetBounds(lx + (tw + gap) * 3, y, leftW - (tw + gap) * 3, th);
        y += th + SZ(30);

        sec2 = y; y += P(26);
        int hw = (leftW - gap) / 2;
        tDemo.SetBounds(lx, y, hw, th);
        // As with the model row, the second tile absorbs the odd pixel so both edges line up with
        // the column.
        tFull.SetBounds(lx + hw + gap, y, leftW - hw - gap, th);
        y += th + SZ(30);

        sec3 = y; y += P(26);
        codeRect = new Rectangle(lx, y, leftW, P(50));
        // Centres the borderless text box vertically inside the painted frame, inset 18 design
        // units on each side.
        code.SetBounds(lx + P(18), y + (codeRect.Height - code.PreferredHeight) / 2,
            leftW - P(36), code.PreferredHeight);
        y += codeRect.Height + P(6);
        codeHint.SetBounds(lx, y, leftW, P(36));
        y += SZ(44);
        // Button height is at least P(48). The next line repeats the same expression to move y
        // past it.
        bInstall.SetBounds(lx, y, leftW, Math.Max(P(48), SZ(62)));
        y += Math.Max(P(48), SZ(62)) + SZ(14);
        bOwner.SetBounds(lx, y, leftW, P(44));
        y += P(44) + P(6);
        // The hint takes the remaining height but never less than P(40), even when that reaches
        // below the client area.
        ownerHint.SetBounds(lx, y, leftW, Math.Max(P(40), H - y - P(12)));

        // --- правая колонка ---
        int rx = lx + leftW + P(44);
        // The right column starts 44 design units after the left one and runs to the right margin.
        int rw = W - rx - pad;
        int ry = hdrH + P(30);
        // The log card gets 34% of the column height, at least P(200), and the guide card gets the
        // rest minus a 20-unit gap. At H = 820 and s = 1, logH = 674 × 34 / 100 = 229 and the
        // guide is 425 high.
        int logH = Math.Max(P(200), (H - ry - pad) * 34 / 100);
        guideCard = new Rectangle(rx, ry, rw, H - ry - pad - logH - P(20));
        logCard = new Rectangle(rx, guideCard.Bottom + P(20), rw, logH);

        // The guide and log are made this much wider than their hosts, so the host clips off the
        // native scrollbar and the Thumb drawn beside them stands in for it.
        int barW = SystemInformation.VerticalScrollBarWidth;
        // The 62-unit top inset leaves room for the card heading at +24 and the divider line at
        // +48 that OnPaint draws.
        guideHost.SetBounds(rx + P(24), ry + P(62), rw - P(24) - P(34),
            guideCard.Height - P(62) - P(16));
        guide.SetBounds(0, 0, guideHost.Width + barW, guideHost.Height);
        guideThumb.SetBounds(guideCard.Right - P(24), guideHost.Top,
            P(10), guideHost.Height);

        // The step bar sits at the top right of the log card. Status goes below the heading, and
        // the log starts 100 units down.
        bar.SetBounds(logCard.Right - P(24) - P(180), logCard.Y + P(24), P(180), P(8));
        status.SetBounds(logCard.X + P(24), logCard.Y + P(48),
            rw - P(48), P(40));
        logHost.SetBounds(logCard.X + P(24), logCard.Y + P(100),
            rw - P(48) - P(14), logCard.Height - P(100) - P(16));
        log.SetBounds(0, 0, logHost.Width + barW, logHost.Height);
        logThumb.SetBounds(logCard.Right - P(24) - P(10), logHost.Top,
            P(10), logHost.Height);
    }

    // -- рисование --
    protected override void OnPaint(PaintEventArgs e) {
        // Draws everything that is not a control: header band, logo, title, version chip, section
        // headings, the code box frame and both cards. All positions come from fields that
        // DoLayout set.
        Graphics g = e.Graphics;
        g.Clear(Theme.Bg);
        int W = ClientSize.Width;
        int hdrH = P(80);

        using (var b = new SolidBrush(Theme.Bg2)) g.FillRectangle(b, 0, 0, W, hdrH);
        using (var p = new Pen(Color.FromArgb(40, Theme.Acid))) g.DrawLine(p, 0, hdrH, W, hdrH);

        // Logo cell size is P(2), but never below 2 px.
        Theme.DrawLogo(g, lx, P(24), Math.Max(2, P(2)), Theme.Acid);

        float tx = lx + P(48);
        using (Font f = Theme.Pixel(16)) {
            Theme.DrawGlow(g, "КИРПИЧ", f, Theme.Acid, tx, P(29), 2 * s);
            // The title's measured width moves x along, so the version chip always starts 18 units
            // after the title.
            tx += Theme.MeasurePixel(g, "КИРПИЧ", f).Width + P(18);
        }
        using (Font f2 = Theme.Pixel(7)) {
            string ver = "SETUP" + (version.Length > 0 ? " v" + version : "");
            SizeF sz = Theme.MeasurePixel(g, ver, f2);
            Rectangle chip = new Rectangle((int)tx, P(30), (int)sz.Width + P(16), P(22));
            using (var pen = new Pen(Theme.Magenta)) g.DrawRectangle(pen, chip);
            Theme.DrawPixel(g, ver, f2, Theme.Magenta, chip.X + P(8), chip.Y + (chip.Height - sz.Height) / 2 + 1);
        }
        using (Font f3 = Theme.Mono(9.5f)) {
            // Right-aligned 36 design units from the window edge and measured with TextRenderer,
            // the same API that draws it.
            string link = "setup-server.example";
            Size ts = TextRenderer.MeasureText(link, f3);
            TextRenderer.DrawText(g, link, f3,
                new Point(W - P(36) - ts.Width, P(30)), Theme.Muted);
        }

        Section(g, sec1, "01", "ТЕЛЕФОН");
        Section(g, sec2, "02", "ВЕРСИЯ");
        Section(g, sec3, "03", "КОД АКТИВАЦИИ");

        // поле кода
        bool en = tFull.Selected;
        using (var b = new SolidBrush(Theme.Card)) g.FillRectangle(b, codeRect);
        // When the full edition is chosen, the frame is Acid while focused and SeamHi otherwise.
        // For the demo it is the plain seam colour, matching the read-only box.
        using (var p = new Pen(en ? (code.Focused ? Theme.Acid : Theme.SeamHi) : Theme.Seam))
            g.DrawRectangle(p, codeRect.X, codeRect.Y, codeRect.Width - 1, codeRect.Height - 1);

        Card(g, guideCard);
        using (Font f1 = Theme.Pixel(8)) {
            Theme.DrawPixel(g, "// ИНСТРУКЦИЯ", f1, Theme.Cyan,
                guideCard.X + P(24), guideCard.Y + P(24));
            // Checked in the order F22, ROOT, R77; otherwise the label shows the F25 name.
            string device = tF22.Selected ? "QIN F22 · F21 · J36" : tRoot.Selected ? "QIN F25 · ROOT" : tR77.Selected ? "DOOV R77" : "QIN F25";
            SizeF ds = Theme.MeasurePixel(g, device, f1);
            Theme.DrawPixel(g, device, f1, Theme.Text,
                guideCard.Right - P(24) - ds.Width, guideCard.Y + P(24));
        }
        using (var p = new Pen(Theme.Seam))
            g.DrawLine(p, guideCard.X + P(24), guideCard.Y + P(48), guideCard.Right - P(24), guideCard.Y + P(48));

        Card(g, logCard);
        using (Font f1 = Theme.Pixel(8))
            Theme.DrawPixel(g, "// ХОД УСТАНОВКИ", f1, Theme.Cyan,
                logCard.X + P(24), logCard.Y + P(24));
    }

    /// <summary>
    /// Draws "//", the number and the title on one line. Each piece is measured first, so the
    /// spacing follows the real glyph widths of the pixel font.
    /// </summary>
    void Section(Graphics g, int y, string num, string title) {
        using (Font f = Theme.Pixel(8)) {
            Theme.DrawPixel(g, "//", f, Theme.Acid, lx, y);
            float x = lx + Theme.MeasurePixel(g, "//", f).Width + P(10);
            Theme.DrawPixel(g, num, f, Theme.Muted, x, y);
            x += Theme.MeasurePixel(g, num, f).Width + P(14);
            Theme.DrawPixel(g, title, f, Theme.Text, x, y);
        }
    }

    /// <summary>
    /// The border is drawn one pixel short on the right and bottom so it stays inside r. Two accent
    /// corners, top left and bottom right, are drawn with arms of length P(10).
    /// </summary>
    void Card(Graphics g, Rectangle r) {
        using (var b = new SolidBrush(Theme.Card)) g.FillRectangle(b, r);
        using (var p = new Pen(Theme.Seam)) g.DrawRectangle(p, r.X, r.Y, r.Width - 1, r.Height - 1);
        int m = P(10);
        using (var p = new Pen(Theme.Acid, Math.Max(1, P(2)))) {
            g.DrawLines(p, new[] { new Point(r.X, r.Y + m), new Point(r.X, r.Y), new Point(r.X + m, r.Y) });
            g.DrawLines(p, new[] { new Point(r.Right - 1 - m, r.Bottom - 1), new Point(r.Right - 1, r.Bottom - 1), new Point(r.Right - 1, r.Bottom - 1 - m) });
        }
    }

    // -- логика --
    void Pick(Tile on, params Tile[] off) {
        // Ignored while a job runs, so the tiles and the guide cannot change under a job that has
        // already read them.
        if (busy) return;
        on.Selected = true;
        foreach (Tile t in off) t.Selected = false;
        ApplyChoice();
    }

    /// <summary>
    /// Rebuilds everything that depends on the tile flags. Example: with the demo chosen, clicking
    /// ROOT clears the demo, selects the full edition and disables the demo tile; going back to F25
    /// re-enables the demo but keeps the full edition selected.
    /// </summary>
    void ApplyChoice() {
        bool f22 = tF22.Selected;
        bool root = tRoot.Selected;
        if (root && tDemo.Selected) {
            tDemo.Selected = false;
            tFull.Selected = true; // для root нет демо-версии — берём полную
        }
        tDemo.Enabled = !root;
        tDemo.SetSub(root ? "для root нет — только полная" : "бесплатно, без кода · регистрация сама");
        bool full = tFull.Selected;
        // For the demo the box only becomes read-only and dimmed; its text stays, and StartInstall
        // does not look at it for the demo.
        code.ReadOnly = !full;
        code.TabStop = full;
        code.ForeColor = full ? Theme.Text : Theme.Dim;
        codeHint.Text = full
            ? "16 цифр с карточки (дефисы можно не ставить). Один код — один телефон. Нужен интернет на компьютере и на телефоне."
            : "Для демо код не нужен: телефон зарегистрируется сам, когда у него появится интернет.";
        bOwner.Text = "Выдать права владельца устройства";
        ShowGuide(f22, full, root, tR77.Selected);
        Invalidate();
    }

    /// <summary>
    /// Keeps digits only, caps them at 16 and puts a dash before every fourth digit after the
    /// first. "1234 5678-90" becomes "1234-5678-90". After any rewrite the caret moves to the end,
    /// even when the edit was in the middle.
    /// </summary>
    void FormatCode() {
        string d = Regex.Replace(code.Text, @"\D", "");
        if (d.Length > 16) d = d.Substring(0, 16);
        StringBuilder sb = new StringBuilder();
        for (int i = 0; i < d.Length; i++) { if (i > 0 && i % 4 == 0) sb.Append('-'); sb.Append(d[i]); }
        string formatted = sb.ToString();
        if (formatted != code.Text) { code.Text = formatted; code.SelectionStart = formatted.Length; }
    }

    /// <summary>
    /// Picks one of three step lists: ROOT first, then F22, then the shared F25/R77 list, in which
    /// R77 only changes the closing note. The full flag swaps individual steps. The rich text is
    /// rebuilt from scratch each call.
    /// </summary>
    void ShowGuide(bool f22, bool full, bool root, bool r77) {
        guide.SuspendLayout();
        guide.Clear();
        string[][] steps;
        string note;
        // ROOT is tested before the F22 flag; only one model tile is ever selected, so at most one
        // of them can be true.
        if (root) {
            steps = new string[][] {
                new[] { "Нужен Qin F25 с Magisk", "Root-версия — для телефона, на котором уже установлен Magisk (root). Без него установщик остановится и подскажет взять обычный «QIN F25»." },
                new[] { "Включите отладку по USB", "На телефоне: Настройки → О телефоне → 7 раз нажмите «Номер сборки». Затем Настройки → Для разработчиков → включите «Отладка по USB»." },
                new[] { "Подключите телефон и разрешите отладку", "Кабель с передачей данных, напрямую в компьютер. На экране «Разрешить отладку по USB?» отметьте «Всегда разрешать» и нажмите «Разрешить»." },
                new[] { "Удалите аккаунты", "Права владельца устройства Android выдаёт только телефону без аккаунтов: Настройки → Аккаунты. После установки аккаунты можно вернуть." },
                new[] { "Введите код и нажмите «Установить»", "Код — 16 цифр с карточки, один код — один телефон. Откроется отдельное окно с шагами — следуйте ему до надписи «Готово»." },
                new[] { "Разрешите root «Кирпичу»", "Magisk на этой прошивке сам не спрашивает: откройте Magisk → «Суперпользователь» → «+» → отметьте «Кирпич». Дальше лаунчер сам держит права владельца и разрешения, обновления приходят по root-каналу." }
            };
            note = "Root-версия обновляется только root-сборками — не ставьте поверх неё обычную полную версию.";
        } else if (!f22) {
            steps = new string[][] {
                new[] { "Включите отладку по USB", "На телефоне: Настройки → О телефоне → 7 раз нажмите «Номер сборки», пока не появится «Вы стали разработчиком». Вернитесь в Настройки → Для разработчиков (бывает внутри «Система») → включите «Отладка по USB»." },
                new[] { "Подключите телефон к компьютеру", "Нужен кабель с передачей данных — не только зарядный. Лучше подключать напрямую в компьютер, без разветвителей." },
                new[] { "Разрешите отладку на телефоне", "На экране появится «Разрешить отладку по USB?». Отметьте «Всегда разрешать с этого компьютера» и нажмите «Разрешить». Если вопроса нет — выньте и вставьте кабель." },
                new[] { "Уберите аккаунты для режима «кирпича»",
                      "Права владельца устройства Android выдаёт только телефону без аккаунтов. Удалите их: Настройки → Аккаунты (Google, Telegram, WhatsApp, MAX и другие). После установки аккаунты можно добавить снова." + (full ? "" : " Без этого шага демо тоже встанет, но в упрощённом режиме.") },
                full
                ? new[] { "Введите код и нажмите «Установить»", "Код — 16 цифр с карточки. Программа проверит код и откроет окно установки: следуйте его подсказкам. На телефоне должен быть интернет — для активации." }
                : new[] { "Нажмите «Установить»", "Демо работает 7 суток, код не нужен. Регистрация пройдёт сама, когда у телефона будет интернет (Wi-Fi или мобильный)." },
                new[] { "Дождитесь «Готово»", "Установка занимает 1–3 минуты — не отключайте кабель. После неё на телефоне откроется «Кирпич». Если что-то не включилось, откройте в лаунчере «Настройки» → «Сервис» → «Мастер настройки»." }
            };
            note = r77
                ? "На DOOV R77 клавиатура не блокируется: громкость — клавишами * и #, защитить телефон можно PIN-кодом. Красная кнопка гасит экран и в любом приложении возвращает на рабочий стол."
                : "Красная кнопка на F25: короткое нажатие гасит экран и блокирует клавиатуру, в любом приложении возвращает на рабочий стол. Долгое — меню «Питание» лаунчера.";
        } else {
            steps = new string[][] {
                new[] { "Включите отладку по USB", "На телефоне: Настройки → О телефоне → 7 раз нажмите «Номер сборки», пока не появится «Вы стали разработчиком». Вернитесь в Настройки → Для разработчиков (бывает внутри «Система») → включите «Отладка по USB»." },
                new[] { "Подключите телефон к компьютеру", "Нужен кабель с передачей данных — не только зарядный. Лучше подключать напрямую в компьютер, без разветвителей." },
                new[] { "Разрешите отладку на телефоне", "На экране появится «Разрешить отладку по USB?». Отметьте «Всегда разрешать с этого компьютера» и нажмите «Разрешить»." },
                full
                ? new[] { "Удалите все аккаунты — обязательно", "Полная версия на F22 работает только с правами владельца устройства, а Android выдаёт их лишь телефону без аккаунтов. Настройки → Аккаунты → удалите каждый (Google, Telegram, WhatsApp, MAX…). Окно установки само покажет, какие ещё остались. После установки аккаунты можно вернуть." }
                : new[] { "Уберите аккаунты для режима «кирпича»",
                          "Права владельца устройства Android выдаёт только телефону без аккаунтов: Настройки → Аккаунты (Google, Telegram, WhatsApp, MAX и другие). После установки аккаунты можно добавить снова. Без этого шага демо тоже встанет, но в упрощённом режиме." },
                full
                ? new[] { "Введите код и нажмите «Установить»", "Код — 16 цифр с карточки, один код — один телефон. Нужен интернет на компьютере и на телефоне. Откроется отдельное окно с шагами — следуйте ему до надписи «Готово»." }
                : new[] { "Нажмите «Установить»", "Демо работает 7 суток, код не нужен. Регистрация пройдёт сама, когда у телефона будет интернет (Wi-Fi или мобильный)." },
                new[] { "Если прошивка закрыла установку с компьютера", "Программа сама положит файл на телефон и попросит: «Файлы» → «Загрузки» → QinLauncher.apk → «Установить» (если файла там нет — Android → obb). После этого установка продолжится сама. Не отключайте кабель до надписи «Готово»." }
            };
            note = "Красная кнопка на F22 работает штатно: короткое нажатие гасит экран, долгое — системное меню выключения.";
        }
        // RichTextBox keeps the fonts it is given and measures with them later: they are not disposed.
        Font bold = Theme.Mono(11, FontStyle.Bold);
        // The number and the title are separate Font objects, because the guide keeps each font it
        // is handed.
        Font head = Theme.Mono(11, FontStyle.Bold);
        Font body = Theme.Mono(9.5f);
        Font small = Theme.Mono(9);
        // Each step becomes a two-digit number such as "01", a bold title line, and a body
        // indented by P(44) followed by a blank line.
        for (int i = 0; i < steps.Length; i++) {
            Add((i + 1).ToString("00") + "   ", bold, Theme.Acid, 0);
            Add(steps[i][0] + "\n", head, Theme.Text, 0);
            Add(steps[i][1] + "\n\n", body, Theme.Muted, P(44));
        }
        Add("▸ ", bold, Theme.Amber, 0);
        Add(note + "\n\n", small, Theme.Amber, 0);
        Add("Не получается? Журнал установки сохраняется в %TEMP%\\QinLauncherSetup\\setup.log — пришлите его в поддержку.", small, Theme.Dim, 0);
        // Moves the caret to the start and scrolls to it, so a rebuilt guide always opens at the
        // top, not at the last appended text.
        guide.SelectionStart = 0;
        guide.ScrollToCaret();
        guide.ResumeLayout();
        if (guideThumb != null) guideThumb.Follow(guide);
    }
    /// <summary>
    /// Appends at the end with its own formatting. The selection is collapsed to the end and its
    /// indent, font and colour are set before SelectedText inserts the text, so earlier pieces keep
    /// their formatting.
    /// </summary>
    void Add(string text, Font f, Color c, int indent) {
        guide.SelectionStart = guide.TextLength;
        guide.SelectionLength = 0;
        guide.SelectionIndent = indent;
        guide.SelectionFont = f;
        guide.SelectionColor = c;
        guide.SelectedText = text;
    }

    /// <summary>
    /// Re-posts itself when called off the UI thread. A line starting with "[n/m]" sets the bar to
    /// m + 1 steps at value n. For example, "[4/4]" leaves the bar at 4 of 5, and only a successful
    /// Info fills it completely.
    /// </summary>
    void Say(string text) {
        if (InvokeRequired) { BeginInvoke(new Action<string>(Say), text); return; }
        log.AppendText(text + "\r\n");
        Match m = Regex.Match(text, @"^\[(\d)/(\d)\]");
        // The pattern takes single digits only, so counts of ten or more would not move the bar.
        if (m.Success) { bar.Steps = int.Parse(m.Groups[2].Value) + 1; bar.Value = int.Parse(m.Groups[1].Value); }
        try {
            File.AppendAllText(Path.Combine(Path.GetTempPath(), "QinLauncherSetup", "setup.log"),
                DateTime.Now.ToString("HH:mm:ss") + " " + text + "\r\n", Encoding.UTF8);
        } catch { }
    }

    /// <summary>
    /// Sets the bar directly. The full and owner paths use this instead of "[n/m]" prefixes in
    /// their log lines.
    /// </summary>
    void Step(int n, int of) {
        if (InvokeRequired) { BeginInvoke(new Action<int, int>(Step), n, of); return; }
        bar.Steps = of;
        bar.Value = n;
    }

    void Status(string text, Color c) {
        if (InvokeRequired) { BeginInvoke(new Action<string, Color>(Status), text, c); return; }
        status.Text = text;
        status.ForeColor = c;
        // The Muted colour marks the idle state and gets the plain background; every other colour
        // gets a tinted band. The bar turns magenta only for Magenta, the error colour.
        status.BackColor = c == Theme.Muted ? Theme.Bg2 : Color.FromArgb(28, 26, 40);
        bar.Fill = c == Theme.Magenta ? Theme.Magenta : Theme.Acid;
        bar.Invalidate();
    }

    /// <summary>
    /// Not marshalled; both callers run on the UI thread before a job starts.
    /// </summary>
    void ClearLog() { log.Clear(); bar.Value = 0; }

    /// <summary>
    /// Disables both buttons and shows the wait cursor while a job runs. Clearing the flag leaves
    /// the status as it is; Work's finally step decides whether to reset it.
    /// </summary>
    void SetBusy(bool b) {
        if (InvokeRequired) { BeginInvoke(new Action<bool>(SetBusy), b); return; }
        busy = b;
        bInstall.Enabled = bOwner.Enabled = !b;
        bInstall.Text = b ? "ИДЁТ УСТАНОВКА…" : "УСТАНОВИТЬ";
        UseWaitCursor = b;
        if (b) Status("Идёт работа с телефоном — не отключайте кабель.", Theme.Amber);
    }

    // Финальный итог — крупно, цветом; если окно свёрнуто или не в фокусе,
    // заголовок мигает, чтобы конец установки не утонул в строках журнала.
    void Info(string text, bool error) {
        if (InvokeRequired) { BeginInvoke(new Action<string, bool>(Info), text, error); return; }
        Status((error ? "✕  " : "✓  ") + text, error ? Theme.Magenta : Theme.Acid);
        // Success fills the bar to its last step; an error leaves the bar where the job stopped.
        if (!error) bar.Value = bar.Steps;
        if (WindowState == FormWindowState.Minimized || !ContainsFocus) FlashWindowOnce();
    }

    void FlashWindowOnce() {
        // One invert call flashes the title bar once.
        try { FlashWindow(Handle, true); } catch { }
    }

    /// <summary>
    /// Marks the form busy on the calling thread before the worker starts, so a second click that
    /// arrives early is already rejected. Any exception becomes a log line and an error result.
    /// </summary>
    void Work(string name, Action a) {
        if (busy) return;
        SetBusy(true);
        new Thread(() => {
            // Both calls in finally are posted in this order, so busy is cleared first. The status
            // then goes back to idle only if it is still Amber, meaning the job ended without
            // calling Info.
            try { a(); } catch (Exception ex) { Say("Ошибка: " + ex.Message); Info("Что-то пошло не так: " + ex.Message, true); }
            finally { SetBusy(false); BeginInvoke((Action)(() => { if (status.ForeColor == Theme.Amber) Status("Готово к установке.", Theme.Muted); })); }
        }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// A Windows Forms timer fires on the UI thread 1.5 s later, giving layout and painting time to
    /// finish. It copies the client area from the screen, falls back to DrawToBitmap if that fails,
    /// and closes the form either way.
    /// </summary>
    void Shot(string path) {
        System.Windows.Forms.Timer tm = new System.Windows.Forms.Timer();
        tm.Interval = 1500;
        tm.Tick += (a, b) => {
            tm.Stop();
            try {
                Rectangle r = RectangleToScreen(ClientRectangle);
                using (Bitmap bmp = new Bitmap(r.Width, r.Height)) {
                    using (Graphics g = Graphics.FromImage(bmp)) g.CopyFromScreen(r.Location, Point.Empty, r.Size);
                    bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
                }
            } catch { try { using (Bitmap bmp = new Bitmap(ClientSize.Width, ClientSize.Height)) { DrawToBitmap(bmp, ClientRectangle); bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png); } } catch { } }
            Close();
        };
        tm.Start();
    }

    /// <summary>
    /// For the full edition the code needs exactly 16 digits after all other characters are
    /// stripped; anything else stops with an error before the log is cleared.
    /// </summary>
    void StartInstall() {
        if (busy) return;
        bool demo = tDemo.Selected;
        // ROOT is checked first, and F22 is the fallback when none of the other tiles is selected.
        string device = tRoot.Selected ? "root" : tF25.Selected ? "f25" : tR77.Selected ? "r77" : "f22";
        string digits = Regex.Replace(code.Text, @"\D", "");
        if (!demo && digits.Length != 16) {
            Info("Введите код активации: 16 цифр с карточки.", true);
            code.Focus();
            return;
        }
        ClearLog();
        if (demo) Work("demo", () => InstallDemo(device == "f22", device == "r77"));
        else Work("full", () => InstallFull(device, digits));
    }

    // ---- adb: ждём телефон, объясняя, что делать ----
    bool EnsureAdb() {
        if (adb == null) adb = new Adb();
        return true;
    }

    /// <summary>
    /// Starts the adb server and then polls the device list up to 90 times, 2 s apart, which is
    /// about three minutes. Each warning is shown at most once; if the device turns up unauthorized
    /// after a not-found warning, the authorization hint still appears once.
    /// </summary>
    bool WaitDevice() {
        EnsureAdb();
        adb.Run("start-server");
        bool warnedAuth = false, warnedNone = false;
        for (int i = 0; i < 90; i++) {
            string list = adb.Run("devices");
            // Matches a tab followed by the state word "device". The header line of the list has
            // no tab, and an "unauthorized" entry has a different word, so neither counts as
            // ready.
            if (Regex.IsMatch(list, @"\tdevice\b")) return true;
            if (list.Contains("unauthorized")) {
                if (!warnedAuth) {
                    Say("На экране телефона появился вопрос «Разрешить отладку по USB?» — отметьте «Всегда разрешать» и нажмите «Разрешить».");
                    Status("Нажмите «Разрешить» на экране телефона.", Theme.Amber);
                }
                warnedAuth = true;
            } else if (!warnedNone) {
                Say("Телефон не найден. Подключите его кабелем и включите «Отладку по USB».");
                Status("Жду телефон: подключите кабель и включите «Отладку по USB».", Theme.Amber);
                warnedNone = true;
            }
            Thread.Sleep(2000);
        }
        Say("Телефон так и не появился. Проверьте кабель и отладку по USB.");
        Info("Телефон не найден. Проверьте кабель и «Отладку по USB», затем нажмите ещё раз.", true);
        return false;
    }

    /// <summary>
    /// Sorts the dpm output in order: "Success" is ok, any mention of accounts is accounts,
    /// "already" is other. Anything else comes back as "fail:" with the output flattened to one
    /// line for the log.
    /// </summary>
    string TryOwner(string pkg) {
        string result = adb.Shell("dpm set-device-owner " + pkg + "/" + Admin);
        if (result.Contains("Success")) return "ok";
        if (result.IndexOf("accounts", StringComparison.OrdinalIgnoreCase) >= 0) return "accounts";
        if (result.IndexOf("already", StringComparison.OrdinalIgnoreCase) >= 0) return "other";
        return "fail:" + result.Replace("\r", " ").Replace("\n", " ");
    }

    string OwnerHint(string res) {
        if (res == "ok") return "Права владельца устройства выданы: доступен полный режим «кирпича».";
        if (res == "accounts") return "Права владельца не выданы: на телефоне есть аккаунты (Google и др.). Удалите их в Настройки → Аккаунты и нажмите «Выдать права владельца устройства». Пока работает упрощённый режим.";
        if (res == "other") return "Права владельца не выданы: на телефоне уже есть другое управляющее приложение.";
        // Strips the "fail:" prefix so only the device's own output is shown in brackets.
        return "Права владельца не выданы (" + res.Replace("fail:", "") + ").";
    }

    void SayOwner(string res) { Say("   " + OwnerHint(res)); }

    // ---- устанавливаем приложение обычным способом, с диагностикой ----
    void InstallDemo(bool f22, bool r77) {
        Say("[1/4] Ищу телефон…");
        if (!WaitDevice()) return;
        Status("Телефон найден. Идёт установка — не отключайте кабель.", Theme.Amber);

        int sdk;
        // If the SDK value is unreadable, sdk stays 0 and both model checks are skipped. Below 31
        // the phone counts as the F22 family, so SDK 30 with the F25 tile stops and asks for F22.
        int.TryParse(adb.Shell("getprop ro.build.version.sdk").Trim(), out sdk);
        if (!f22 && sdk > 0 && sdk < 31) {
            Say("На телефоне Android 11 — это F22 / F21 / J36.");
            Info("На телефоне Android 11. Выберите вверху «QIN F22» и нажмите «Установить» ещё раз.", true);
            return;
        }
        if (f22 && sdk >= 31) {
            Say("На телефоне Android 12 и новее — это F25.");
            Info("На телефоне Android 12 или новее. Выберите вверху «QIN F25» и нажмите «Установить» ещё раз.", true);
            return;
        }

        Say("[2/4] Устанавливаю приложение…");
        string apk = Path.Combine(adb.Dir, "QinLauncher_demo.apk");
        // The F22 check comes before R77, which picks which embedded APK is written next to the
        // adb tool.
        Adb.Extract(f22 ? "demo22.apk" : r77 ? "demo77.apk" : "demo.apk", apk);

        // На некоторых прошивках установка по USB запрещена — проверяем
        // заранее, чтобы сразу идти по обходу.
        bool locked = adb.Shell("pm path android").Contains("Failure");
        // A blocked phone skips install -r entirely; otherwise the install runs with a longer
        // timeout argument.
        string result = locked ? "locked" : adb.Run("install -r \"" + apk + "\"", 180000);
        // Falls back to installing on the phone when installs are blocked, or on F22 for any
        // failure. Other models report one of the failure reasons below.
        if (!result.Contains("Success") && (locked || f22)) {
            // установка с компьютера не прошла — кладём APK на телефон
            // и ставим оттуда.
            if (!InstallOnPhone(apk)) return;
        } else if (!result.Contains("Success")) {
            // Maps known package-manager failure strings to advice; output containing none of them
            // is reported as an unknown reason, and the raw output is also logged.
            string why = result.Contains("UPDATE_INCOMPATIBLE") || result.Contains("signatures do not match")
                ? "На телефоне уже стоит другая сборка. Удалите её (Настройки → Приложения → QinLauncher) и повторите."
                : result.Contains("VERSION_DOWNGRADE")
                ? "На телефоне уже стоит более новая версия (например, Pro). Она уже работает — устанавливать демо не нужно."
                : result.Contains("INSUFFICIENT_STORAGE")
                ? "Не хватает места на телефоне."
                : "Причина не определена.";
            Say("Не получилось: " + why);
            Say(result);
            Info("Приложение не установилось. " + why, true);
            return;
        }

        Say("[3/4] Выдаю права владельца и разрешения…");
        // Skips dpm when the device policy dump already lists this package as admin.
        SayOwner(AlreadyOwner(DemoPkg) ? "ok" : TryOwner(DemoPkg));
        GrantDemo(f22);

        Say("[4/4] Назначаю лаунчер главным экраном, звонилкой и приложением SMS…");
        // Success means the HOME role query lists the package after AssignRoles has run.
        if (AssignRoles(DemoPkg, f22)) {
            Say("Готово! Лаунчер установлен и назначен главным экраном. Демо работает 7 суток, регистрация прошла сама.");
            Info("Готово! Демо установлено. Можно отключить кабель.", false);
        } else {
            Say("Лаунчер установлен, но главным экраном остался прежний. Откройте в лаунчере «Настройки» → «Сервис» → «Мастер настройки».");
            Info("Лаунчер установлен. Сделайте его главным экраном: «Настройки» → «Сервис» → «Мастер настройки».", false);
        }
    }

    // Прошивка не даёт ставить приложения с компьютера, поэтому ставим с самого
    // телефона: кладём APK в «Загрузки» (и в obb) и ждём, пока пользователь
    // установит его через «Файлы».
    bool InstallOnPhone(string apk) {
        // 37 is the versionCode threshold the installed demo is compared against, both here and in
        // the polling loop. The APK is pushed to two folders, and the loop polls up to 300 times
        // at 2 s, about ten minutes. Both pushed files are deleted whether the install happened or
        // not.
        if (DemoVersionCode() >= 37) {
            Say("   Эта версия демо (или новее) уже стоит на телефоне.");
            return true;
        }
        Say("   Прошивка телефона не даёт ставить приложения с компьютера — установим прямо на телефоне, это один раз.");
        adb.Run("push \"" + apk + "\" /sdcard/Download/QinLauncher.apk", 180000);
        adb.Run("push \"" + apk + "\" /sdcard/Android/obb/QinLauncher.apk", 180000);
        Say("   Файл уже на телефоне. На самом телефоне: «Файлы» → «Загрузки» (Download) → QinLauncher.apk → «Установить». Если файла там нет — «Файлы» → Android → obb. Спросит Play Защита — «Установить без проверки».");
        Status("На телефоне: «Файлы» → «Загрузки» → QinLauncher.apk → «Установить».", Theme.Amber);
        bool done = false;
        for (int i = 0; i < 300 && !done; i++) {
            done = DemoVersionCode() >= 37;
            if (!done) Thread.Sleep(2000);
        }
        adb.Shell("rm /sdcard/Android/obb/QinLauncher.apk /sdcard/Download/QinLauncher.apk");   // наружу не торчит
        if (!done) {
            Say("Приложение на телефоне так и не появилось.");
            Info("Приложение не установилось. Запустите установку снова и откройте на телефоне «Файлы» → «Загрузки» → QinLauncher.apk → «Установить».", true);
            return false;
        }
        Say("   Приложение установлено.");
        return true;
    }

    /// <summary>
    /// Returns 0 when the package is missing or no versionCode line matches, so a missing app
    /// always counts as below the threshold.
    /// </summary>
    int DemoVersionCode() {
        Match m = Regex.Match(adb.Shell("dumpsys package " + DemoPkg + " | grep -m1 versionCode"), @"versionCode=(\d+)");
        return m.Success ? int.Parse(m.Groups[1].Value) : 0;
    }

    // ---- полная версия: проверка кода + скачивание и запуск установщика ----
    void InstallFull(string device, string digits) {
        Step(1, 4);
        Say("Проверяю код на сервере…");
        Status("Проверяю код на сервере…", Theme.Amber);

        // One file per device in the temp folder. File.Create overwrites it on each attempt.
        string zip = Path.Combine(Path.GetTempPath(), "QinLauncherSetup", "Kirpich-Setup-" + device.ToUpper() + ".zip");
        Directory.CreateDirectory(Path.GetDirectoryName(zip));
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Api + "setup");
        req.Method = "POST";
        req.ContentType = "application/json";
        req.UserAgent = "QinLauncherSetup/1.0";
        req.Timeout = 60000;
        req.ReadWriteTimeout = 120000;
        // Built by string concatenation with no escaping: digits holds only digits, and device is
        // one of the four fixed words from StartInstall.
        byte[] body = Encoding.UTF8.GetBytes("{\"code\":\"" + digits + "\",\"device\":\"" + device + "\"}");
        try {
            using (Stream r = req.GetRequestStream()) r.Write(body, 0, body.Length);
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse()) {
                if (!resp.ContentType.StartsWith("application/zip") &&
                    !resp.ContentType.StartsWith("application/octet-stream")) {
                    string json = new StreamReader(resp.GetResponseStream(), Encoding.UTF8).ReadToEnd();
                    Fail(json);
                    return;
                }
                Step(2, 4);
                Say("Код принят. Скачиваю установщик…");
                Status("Код принят. Скачиваю установщик…", Theme.Amber);
                using (Stream input = resp.GetResponseStream())
                using (FileStream output = File.Create(zip)) input.CopyTo(output);
            }
        } catch (WebException ex) {
            string txt = "";
            if (ex.Response != null) {
                try { txt = new StreamReader(ex.Response.GetResponseStream(), Encoding.UTF8).ReadToEnd(); }
                catch { }
            }
            if (txt.Length > 0) Fail(txt);
            else { Say("Нет связи с сервером: " + ex.Message); Info("Нет связи с сервером. Проверьте интернет на компьютере.", true); }
            return;
        }

        string setupDir = Path.Combine(Path.GetTempPath(), "QinLauncherSetup", "full-" + device);
        // The previous extraction is deleted first, because ExtractToDirectory throws when a
        // target file already exists.
        if (Directory.Exists(setupDir)) Directory.Delete(setupDir, true);
        ZipFile.ExtractToDirectory(zip, setupDir);
        string ps1 = Path.Combine(setupDir, "setup.ps1");
        if (!File.Exists(ps1)) {
            Say("В архиве нет установщика.");
            Info("Скачанный архив повреждён. Повторите.", true);
            return;
        }

        Step(3, 4);
        Say("Запускаю установщик в отдельном окне. Следуйте подсказкам в нём.");
        // With UseShellExecute the script runs in its own console window. The method does not wait
        // for it, so the job ends as soon as it starts.
        Process.Start(new ProcessStartInfo("powershell.exe",
            "-NoProfile -ExecutionPolicy Bypass -File \"" + ps1 + "\" -Code " + digits) {
            WorkingDirectory = setupDir, UseShellExecute = true });
        Info("Установка продолжается в отдельном окне — следуйте его подсказкам до надписи «Готово».", false);
    }

    /// <summary>
    /// Pulls the "reason" string out with a regex (escaped quotes are not handled) and maps the
    /// known values to advice. An unknown or missing reason shows the reason, or else the whole
    /// body.
    /// </summary>
    void Fail(string json) {
        string reason = "";
        Match m = Regex.Match(json, "\"reason\"\\s*:\\s*\"([^\"]*)\"");
        if (m.Success) reason = m.Groups[1].Value;
        string msg;
        switch (reason) {
            case "bad_code": msg = "Такого кода нет. Проверьте цифры."; break;
            case "blocked": msg = "Код заблокирован. Обратитесь в поддержку."; break;
            case "rate": msg = "Слишком много неверных попыток. Подождите час."; break;
            case "none": msg = "Для этого телефона установщик ещё не выложен. Обратитесь в поддержку."; break;
            case "limit": msg = "По этому коду установщик уже скачивали много раз. Обратитесь в поддержку."; break;
            case "term_end": msg = "Срок действия кода закончился. Обратитесь в поддержку."; break;
            default: msg = "Код не принят (" + (reason.Length > 0 ? reason : json) + ")."; break;
        }
        Say(msg);
        Info(msg, true);
    }

    // ---- разрешения и системные настройки для демо-версии ----
    void GrantDemo(bool f22) {
        string[] perms = { "READ_CONTACTS", "WRITE_CONTACTS", "CALL_PHONE", "READ_CALL_LOG", "WRITE_CALL_LOG",
            "READ_PHONE_STATE", "READ_PHONE_NUMBERS", "SEND_SMS", "RECEIVE_SMS", "READ_SMS", "RECEIVE_MMS",
            "RECEIVE_WAP_PUSH", "RECORD_AUDIO", "BLUETOOTH_CONNECT", "POST_NOTIFICATIONS", "READ_EXTERNAL_STORAGE" };
        foreach (string p in perms) adb.Shell("pm grant " + DemoPkg + " android.permission." + p);
        adb.Shell("appops set " + DemoPkg + " REQUEST_INSTALL_PACKAGES allow");
        adb.Shell("appops set " + DemoPkg + " SYSTEM_ALERT_WINDOW allow");
        adb.Shell("appops set " + DemoPkg + " WRITE_SETTINGS allow");
        adb.Shell("pm grant " + DemoPkg + " android.permission.WRITE_SECURE_SETTINGS");
        adb.Shell("cmd notification allow_listener " + DemoPkg + "/com.kirpich.launcher.tel.MessengerListener");
        adb.Shell("cmd notification allow_dnd " + DemoPkg);
        FixPlayStore();
        // Grants microphone access to three messenger packages and exempts four from idle
        // restrictions; for packages that are not installed the commands have no effect on the
        // flow.
        string[] pkgs = { "ru.oneme.app", "org.telegram.messenger", "com.whatsapp" };
        foreach (string p in pkgs) adb.Shell("pm grant " + p + " android.permission.RECORD_AUDIO");
        string[] wl = { "ru.oneme.app", "org.telegram.messenger", "org.telegram.messenger.web", "com.whatsapp" };
        foreach (string p in wl) adb.Shell("dumpsys deviceidle whitelist +" + p);
        adb.Shell("settings put global cached_apps_freezer disabled");
        // The long-press setting is 1 on F22 and 5 on the other models.
        adb.Shell("settings put global power_button_long_press " + (f22 ? "1" : "5"));
        adb.Shell("settings put system end_button_behavior 1");
        adb.Shell("settings put secure incall_power_button_behavior 2");
    }

    // ---- исправление Google Play ----
    void FixPlayStore() { adb.Shell("appops set com.android.vending ACTIVATE_VPN allow"); }

    // ---- назначение: звонилка, SMS и главный экран всегда; помощник — кроме F22 ----
    bool AssignRoles(string pkg, bool f22) {
        List<string> roles = new List<string>{ "DIALER", "SMS", "HOME" };
        if (!f22) roles.Add("ASSISTANT");
        foreach (string r in roles) adb.Shell("cmd role add-role-holder android.app.role." + r + " " + pkg);
        adb.Shell("cmd package set-home-activity " + pkg + "/com.kirpich.launcher.MainActivity");
        adb.Shell("cmd package compile -m speed -f " + pkg, 120000);
        adb.Shell("am start -n " + pkg + "/com.kirpich.launcher.MainActivity");
        Thread.Sleep(3000);
        return adb.Shell("cmd role get-role-holders android.app.role.HOME").Contains(pkg);
    }

    // ---- кнопка для уже установленного лаунчера: права владельца + разрешения ----

    bool Installed(string pkg) {
        // Relies on pm path printing a "package:" line for an installed package.
        return adb.Shell("pm path " + pkg).Contains("package:");
    }

    bool AlreadyOwner(string pkg) {
        // The trailing slash after the package name makes this exact. "com.kirpich.launcher/"
        // cannot match the admin entry for "com.kirpich.launcher.demo/".
        return adb.Shell("dumpsys device_policy").Contains("admin=ComponentInfo{" + pkg + "/");
    }

    // Выбирает установленную версию (если стоят обе — по выбранной плитке
    // «Демо»/«Полная»), выдаёт права владельца и разрешения; для демо ещё
    // назначает роли.
    void StartOwner() {
        // The tile choice is read on the UI thread before the worker starts. It matters only when
        // both editions are installed.
        bool preferDemo = tDemo.Selected;
        ClearLog();
        Work("owner", () => {
            Step(1, 4);
            Say("Ищу телефон…");
            if (!WaitDevice()) return;
            Status("Телефон найден. Не отключайте кабель.", Theme.Amber);

            int sdk;
            int.TryParse(adb.Shell("getprop ro.build.version.sdk").Trim(), out sdk);
            // The model here comes from the SDK level alone, not from the tile, so F22 handling
            // follows the phone that is actually connected.
            bool f22 = sdk > 0 && sdk < 31;

            bool demoInstalled = Installed(DemoPkg);
            bool fullInstalled = Installed(FullPkg);
            if (!demoInstalled && !fullInstalled) {
                Say("Лаунчер на телефоне не найден. Сначала установите его: APK с сайта или кнопка «Установить».");
                Info("Лаунчер ещё не установлен на телефоне. Установите его, затем нажмите эту кнопку снова.", true);
                return;
            }
            // Only demo installed gives DemoPkg. Only full installed gives FullPkg. With both
            // installed, the demo tile gives DemoPkg and the full tile gives FullPkg.
            string pkg = demoInstalled && (!fullInstalled || preferDemo) ? DemoPkg : FullPkg;
            Say("Найден лаунчер: " + (pkg == DemoPkg ? "QinLauncher (демо / Pro)" : "«Кирпич» (полная версия)")
                + (f22 ? ", телефон на Android 11 (F22)." : "."));

            Step(2, 4);
            Say("Выдаю права владельца устройства…");
            string res = AlreadyOwner(pkg) ? "ok" : TryOwner(pkg);
            SayOwner(res);

            Step(3, 4);
            Say("Выдаю разрешения и исправляю Google Play…");
            // The full edition only gets the store fix here; the full permission list and the role
            // assignment are applied to the demo package only.
            if (pkg == DemoPkg) GrantDemo(f22);
            else FixPlayStore();
            Step(4, 4);
            if (pkg == DemoPkg) {
                Say("Назначаю лаунчер главным экраном, звонилкой и приложением SMS…");
                AssignRoles(pkg, f22);
            }
            bool ok = res == "ok";
            Info(ok
                ? "Готово: права владельца и разрешения выданы. В лаунчере: «Сервис» → включить «кирпич»."
                : res == "accounts" ? "Разрешения выданы, но права владельца — нет: на телефоне есть аккаунты. Удалите их (Настройки → Аккаунты) и нажмите кнопку ещё раз."
                : res == "other" ? "Разрешения выданы, но права владельца — нет: на телефоне уже есть другое управляющее приложение."
                : "Разрешения выданы, права владельца — нет. Подробности — в журнале ниже.",
                !ok);
        });
    }
}
