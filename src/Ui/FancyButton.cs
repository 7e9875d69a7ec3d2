/*
 * Paints a rounded button and, beneath it, a caption, a status row (dot, label, separator, detail,
 * count) or a pulsing skeleton standing in for that row. Painting has two layers: StaticLayer
 * caches the background crop and the caption or status text in one opaque bitmap, and OnPaint
 * copies it in and then draws the shadow, fill, button text, shine, dot and skeleton over it. Tick
 * advances the hover blend by a time step and returns the rectangle that is still animating.
 * PollHover sets the hover flag that Tick eases toward. DrawStatusText records the dot centre
 * while the static layer is built, and DrawDot and Tick's halo rectangle read that centre.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows.Forms;
using static PriveRex.Ui.Native;

namespace PriveRex.Ui;

/// <summary>Procedurally painted primary / secondary button (caption or <see cref="StatusRow"/>).</summary>
internal class FancyButton : Control
{
    /// <summary>
    /// Window message id for background erase, handled in WndProc in place of the default erase.
    /// </summary>
    private const int WmEraseBkgnd = 0x0014;

    /// <summary>Layout offsets in 96-dpi px: inset on left/right/top, extra height on the bottom.</summary>
    public float InsetCss;

    public float BottomCss;
    /// <summary>
    /// True gives the filled accent style with shadow and shine; false gives the outlined style.
    /// </summary>
    public bool Primary = true;
    /// <summary>
    /// Radius and FontPx are in 96-dpi units and are multiplied by Dpi before use; Letter is extra
    /// letter spacing as a fraction of the font size in px.
    /// </summary>
    public float Radius = 12f;
    public float FontPx = 16f;
    public float Letter = 0.08f;
    public float CaptionGap = 14f;
    /// <summary>
    /// Returns the parent's background bitmap, from which the region under Bounds is copied; when
    /// it returns null, Theme.Bg is used instead.
    /// </summary>
    public Func<Bitmap?>? BackgroundSource;
    /// <summary>
    /// Included in the static-layer cache key, so a change in this number rebuilds the layer even
    /// when BackgroundSource returns the same bitmap object.
    /// </summary>
    public Func<int>? BackgroundVersion;

    public FancyButton()
    {
        // All drawing goes through OnPaint with double buffering, and ResizeRedraw repaints on
        // resize because every layout value depends on Width and Height.
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        // The control never takes keyboard focus; only mouse clicks reach OnClick.
        SetStyle(ControlStyles.Selectable, false);
        TabStop = false;
    }

    protected override void WndProc(ref Message m)
    {
        if (m.Msg != WmEraseBkgnd) { base.WndProc(ref m); return; }
        // Before the first OnPaint, the erase fills with the background crop so no blank frame
        // shows; after that, OnPaint covers every pixel with SourceCopy, so erasing is skipped.
        if (!_painted)
        {
            using var g = Graphics.FromHdc(m.WParam);
            var src = BackgroundSource?.Invoke();
            if (src != null) Theme.BlitRegion(g, src, ClientRectangle, Bounds);
            else using (var b = new SolidBrush(Theme.Bg)) g.FillRectangle(b, ClientRectangle);
        }

        // A nonzero result reports the background as erased, which stops the default erase.
        m.Result = (IntPtr)1;
    }

    private bool _busy, _danger, _closeStyle;
    private double? _progress;

    /// <summary>
    /// These setters repaint only when the value actually changes.
    /// </summary>
    public bool Busy { get => _busy; set { if (_busy == value) return; _busy = value; Invalidate(); } }
    public bool Danger { get => _danger; set { if (_danger == value) return; _danger = value; Invalidate(); } }
    public bool CloseStyle { get => _closeStyle; set { if (_closeStyle == value) return; _closeStyle = value; Invalidate(); } }
    /// <summary>
    /// Colour shared by the primary fill and the shadow rings.
    /// </summary>
    private Color Fill => _closeStyle ? Theme.CloseRed : Theme.Accent;
    /// <summary>Fraction 0..1 → progress-fill style.</summary>
    public double? Progress { get => _progress; set { _progress = value; Invalidate(); } }

    /// <summary>
    /// One clock shared by every instance; it drives the shine phase, the halo and the skeleton
    /// pulse.
    /// </summary>
    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    private static double Now => Clock.Elapsed.TotalSeconds;
    /// <summary>
    /// Scale from 96-dpi units to device px; at 144 dpi this is 1.5.
    /// </summary>
    private float Dpi => DeviceDpi / 96f;
    private int _dpi;
    /// <summary>DPI of the screen the control is on; Mono's WinForms has no Control.DeviceDpi.</summary>
    public new int DeviceDpi { get { if (_dpi == 0) using (var g = CreateGraphics()) _dpi = (int)g.DpiX; return _dpi; } }

    /// <summary>Screen Y the info row (dot/text, skeleton) is centered on: 66 CSS px under the button's bottom line, rounded to whole device px.</summary>
    public float InfoRowY => MathF.Round(Top + ButtonRect.Bottom + 66f * Dpi);

    /// <summary>Shape rect in client coordinates at the CURRENT DPI — inset/bottom are CSS px.</summary>
    private RectangleF ButtonRect
    {
        get
        {
            // Example: Width 300, Height 120, InsetCss 4, BottomCss 40, Dpi 1.25 gives i 5 and b
            // 50, so the rect is (5, 5, 290, 65).
            float s = Dpi;
            float i = InsetCss * s, b = BottomCss * s;
            return new RectangleF(i, i, Width - 2 * i, Height - i - b);
        }
    }

    private string _caption = "";
    private bool _captionError;

    public void SetCaption(string text, bool error)
    {
        // A non-empty caption takes the place of the status row and the skeleton, both in
        // StaticLayer and in OnPaint.
        if (_caption == text && _captionError == error) return;
        _caption = text;
        _captionError = error;
        Invalidate();
    }

    private StatusRow? _row;
    private bool _loadingRow;

    /// <summary>Show the pulsing placeholder in place of the status row.</summary>
    public bool StatusLoading
    {
        get => _loadingRow;
        set { if (_loadingRow == value) return; _loadingRow = value; Invalidate(); }
    }

    public void SetStatusRow(StatusRow row)
    {
        // A row equal to the current one causes no repaint.
        if (Equals(_row, row)) return;
        _row = row;
        Invalidate();
    }

    /// <summary>Hover state from the live OS cursor position; also sets the hand cursor while over the enabled button shape.</summary>
    public void PollHover()
    {
        // With no handle, or when hidden, hover is cleared.
        bool now = false;
        if (IsHandleCreated && Visible)
        {
            var p = MousePosition;
            now = IsUnderCursor(this, p) && ButtonRect.Contains(PointToClient(p));   // over this window AND inside the button shape
        }

        // Only the flag is set here; Tick moves the animated _hoverT toward it.
        _hover = now;
        var cur = now && Enabled ? Cursors.Hand : Cursors.Default;
        // The cursor is assigned only when it differs.
        if (Cursor != cur) Cursor = cur;
    }

    protected override void OnMouseMove(MouseEventArgs e) { PollHover(); base.OnMouseMove(e); }
    protected override void OnMouseLeave(EventArgs e) { PollHover(); base.OnMouseLeave(e); }
    private float _hoverT;
    private bool _hover, _downInButton;

    /// <summary>
    /// Remembers whether the press began inside the button shape, so presses on the inset or the
    /// caption area below do not count.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e) { _downInButton = ButtonRect.Contains(e.Location); base.OnMouseDown(e); }
    /// <summary>
    /// The click is raised only for presses that began in the shape while the control is enabled.
    /// </summary>
    protected override void OnClick(EventArgs e) { if (_downInButton && Enabled) base.OnClick(e); }

    protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }
    /// <summary>
    /// Moving changes the background region that StaticLayer copies, so a repaint is needed.
    /// </summary>
    protected override void OnLocationChanged(EventArgs e) { Invalidate(); base.OnLocationChanged(e); }
    /// <summary>
    /// Enabled affects the hand cursor as well as the colours.
    /// </summary>
    protected override void OnEnabledChanged(EventArgs e) { PollHover(); Invalidate(); base.OnEnabledChanged(e); }

    /// <summary>Advance animations and report the area needing repaint (empty rect = static).</summary>
    public Rectangle Tick(float dt)
    {
        // While busy, the hover target stays 1 even when the control is disabled.
        int target = _hover && (Enabled || _busy) ? 1 : 0;
        float cur = _hoverT;
        if (cur != target)
        {
            // _hoverT moves 1 unit per 0.10 s; with dt 0.016 it steps 0.16, about seven ticks end
            // to end. The whole client area is returned because the lift moves both the shape and
            // the shadow.
            _hoverT = target > cur ? Math.Min(1f, cur + dt / 0.10f) : Math.Max(0f, cur - dt / 0.10f);
            return ClientRectangle;
        }

        float s = Dpi;
        var dirty = Rectangle.Empty;
        // The 0.02 margin past the sweep keeps the band dirty for a little after the stripe
        // leaves, so its last position is repainted.
        bool shine = Primary && !_closeStyle && Visible && Enabled && !_busy && _progress == null && ShinePhase() < ShineFrac + 0.02;
        if (shine) dirty = Rectangle.Intersect(ClientRectangle, Rectangle.Round(RectangleF.Inflate(ButtonRect, 4f * s, 4f * s)));   // sweep band + margin
        // The halo is drawn up to 0.8 of HaloSeconds; the dirty window runs to 0.9 so the fully
        // faded state is repainted.
        bool halo = Visible && _caption == "" && _row?.Dot == DotKind.Online && (Now - _haloAt) / HaloSeconds < 0.9;
        if (halo)
        {
            if (_dotCenter == default) return ClientRectangle;     // no layout pass yet → full repaint
            int rm = (int)MathF.Ceiling(13f * s) + 3;              // halo radius plus margin
            var hr = new Rectangle((int)MathF.Floor(_dotCenter.X) - rm, (int)MathF.Floor(_dotCenter.Y) - rm, 2 * rm, 2 * rm);
            dirty = dirty.IsEmpty ? hr : Rectangle.Union(dirty, hr);
        }

        // The skeleton pulses continuously, so its strip is dirty on every tick while loading with
        // no caption and no row.
        if (Visible && _loadingRow && _caption == "" && _row == null)              // pulsing skeleton row
        {
            var sk = Skeleton();
            // A full-width strip around the skeleton line with 4 px of margin above and below.
            var sr = new Rectangle(0, (int)MathF.Floor(sk.Top - 4f * s), Width, (int)MathF.Ceiling(sk.LineH + 8f * s));
            dirty = dirty.IsEmpty ? sr : Rectangle.Union(dirty, sr);
        }

        // Every dirty part is clipped to the client area.
        return Rectangle.Intersect(ClientRectangle, dirty);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // Once set, WndProc stops painting the background during erase.
        _painted = true;
        var g = e.Graphics;
        // SourceCopy overwrites every pixel, removing the previous frame's lift, shine and halo;
        // the overlays after it use SourceOver.
        g.CompositingMode = CompositingMode.SourceCopy;
        Theme.Blit(g, StaticLayer(), 0, 0);                       // one static bitmap (bg+text)
        g.CompositingMode = CompositingMode.SourceOver;
        float s = Dpi;
        var rectAll = ButtonRect;
        // Progress mode draws only the track, the bar and the two-colour text: no shadow, lift,
        // shine, dot or skeleton.
        if (_progress is double pf)
        {
            Theme.Prepare(g);
            using var shape = Theme.RoundRect(rectAll, Radius * s);
            PaintProgress(g, shape, rectAll, s, pf);
            return;
        }

        // Smoothstep of the hover blend: 0.25 gives about 0.156 and 0.5 gives 0.5.
        float strength = _hoverT * _hoverT * (3f - 2f * _hoverT);
        // At full hover the shape is drawn 2 px (scaled) higher.
        float lift = 2f * s * strength;
        if (Primary && Enabled && !_busy && _hoverT > 0.01f) DrawShadow(g, rectAll, lift, strength);
        var r = rectAll;
        r.Offset(0, -lift);
        Theme.Prepare(g);
        using var path = Theme.RoundRect(r, Radius * s);
        if (Primary)
        {
            // Alpha 140 dims the fill while busy or disabled.
            using (var fb = new SolidBrush(_busy || !Enabled ? Color.FromArgb(140, Fill) : Fill))
                g.FillPath(fb, path);
            DrawText(g, r, s, _closeStyle ? Color.White : Theme.AccentText);
        }
        else
        {
            DrawText(g, r, s, _danger ? Theme.Error : (Enabled ? Theme.Text : Theme.Muted));
            // When enabled, the border blends from Line toward Muted as hover rises.
            using var border = new Pen(_danger ? Theme.Error : Theme.Lerp(Theme.Line, Theme.Muted, Enabled ? _hoverT : 0f), s);
            g.DrawPath(border, path);
        }

        if (Primary && Enabled && !_busy && !_closeStyle) DrawShine(g, path, r);

        // The row's text is already in the static layer; the dot is drawn every frame so the halo
        // can animate, using the _dotCenter that StaticLayer just set.
        if (_caption == "" && _row != null) DrawDot(g, _row.Dot);
        else if (_caption == "" && _loadingRow) DrawSkeleton(g);
    }

    /// <summary>Placeholder shapes in the row's exact positions: a dot, bars where the texts land, and a small circle at the
    /// separator. Measured once per (dpi, width, bottom, row texts).</summary>
    private SkelLayout? _skel;
    /// <summary>
    /// Cache key for _skel; the layout is rebuilt when any element differs.
    /// </summary>
    private (int Dpi, int Width, float Bottom, string Label, string Detail)? _skelKey;

    private SkelLayout Skeleton()
    {
        // Lays out a sample row with the localized online strings and a count of "0", so the bars
        // match the widths of the row expected to replace them.
        var row = new StatusRow(DotKind.Online, Localizer.Translate("serverOnline"), Localizer.Translate("currentOnline"), "0");
        float s = Dpi;
        var key = (DeviceDpi, Width, ButtonRect.Bottom, row.Label, row.Detail);
        if (_skel != null && _skelKey == key) return _skel;
        var fn = Theme.Ui(13f * s, false);
        var fb = Theme.Ui(13f * s, true);
        var fs = Theme.Ui(14f * s, true);
        float bin = 8f * s, dotR = 4f * s;
        // Appends then trims a space, matching how DrawStatusText treats the detail when a count
        // follows.
        string detail = row.Detail + " ";
        using var g = CreateGraphics();
        float w1 = Theme.Measure(g, row.Label, fn);
        float wSep = Theme.Measure(g, "·", fs);
        float w2 = Theme.Measure(g, detail.TrimEnd(), fn);
        float w3 = Theme.Measure(g, row.Count!, fb);
        // The row's top is 22 px (scaled) below the button's bottom edge, rounded to a whole px.
        float top = MathF.Round(ButtonRect.Bottom + 22f * s);
        float lineH = Theme.LineHeight(fn), dx = 0f;
        // Example at s 1: dotR 4 gives x1 16; with w1 60, x2 is 84; with wSep 5, x3 is 97; with w2
        // 80, x4 is 183.
        float x1 = dx + 2f * dotR + bin, x2 = x1 + w1 + bin, x3 = x2 + wSep + bin, x4 = x3 + w2 + 6f * s;
        using var path = new GraphicsPath();
        path.AddEllipse(dx, top + lineH / 2f - dotR, 2 * dotR, 2 * dotR);
        AddInk(path, row.Label, fn, x1, top);
        AddInk(path, "·", fs, x2, top);
        AddInk(path, detail.TrimEnd(), fn, x3, top);
        AddInk(path, row.Count!, fb, x4, top);
        // Bounds come from glyph outlines, so centring uses the visible ink rather than advance
        // widths.
        var bounds = path.GetBounds();
        // Shifts the group so its ink centre lands on Width/2, rounded to a whole px.
        float ox = MathF.Round(Width / 2f - (bounds.Left + bounds.Width / 2f));
        // Bars are 9 px tall and the separator circle is 4 px wide, centred on the separator's
        // advance.
        _skel = new SkelLayout(top, lineH, top + lineH / 2f, 9f * s, dx + ox, x2 + ox + wSep / 2f, 4f * s, dotR,
            [(x1 + ox, w1), (x3 + ox, w2), (x4 + ox, w3)]);
        _skelKey = key;
        return _skel;
    }

    private void DrawSkeleton(Graphics g)
    {
        var sk = Skeleton();
        // A sine with a 1.4 s period maps t into 0..1, blending the grey from 42 to 66.
        float t = 0.5f + 0.5f * MathF.Sin((float)(Now * 2 * Math.PI / 1.4));
        var c = Theme.Lerp(Color.FromArgb(42, 42, 42), Color.FromArgb(66, 66, 66), t);
        Theme.Prepare(g);
        using var b = new SolidBrush(c);
        g.FillEllipse(b, sk.DotX, sk.Cy - sk.DotR, 2 * sk.DotR, 2 * sk.DotR);
        foreach (var (x, w) in sk.Bars)
            using (var p = Theme.RoundRect(new RectangleF(x, sk.Cy - sk.BarH / 2f, w, sk.BarH), sk.BarH / 2f)) g.FillPath(b, p);
        g.FillEllipse(b, sk.SepX - sk.SepD / 2f, sk.Cy - sk.SepD / 2f, sk.SepD, sk.SepD);
    }

    /// <summary>Single-line status: dot, label, separator, detail, count, centred as one group.</summary>
    private void DrawStatusText(Graphics g, StatusRow row)
    {
        float s = Dpi;
        var fn = Theme.Ui(13f * s, false);
        var fb = Theme.Ui(13f * s, true);
        var fs = Theme.Ui(14f * s, true);
        float bin = 8f * s, dotR = 4f * s;
        // The trailing space exists only when a count follows; it is drawn but left out of the
        // measurement.
        string detail = row.Count != null ? row.Detail + " " : row.Detail;
        float wL = Theme.Measure(g, row.Label, fn), wSep = Theme.Measure(g, "·", fs), wD = Theme.Measure(g, detail.TrimEnd(), fn);
        float top = MathF.Round(ButtonRect.Bottom + 22f * s), lineH = Theme.LineHeight(fn);
        float dx = 0f;                                             // dot at 2·dotR so its left edge is the group's left edge
        float x1 = dx + 2 * dotR + bin, x2 = x1 + wL + bin, x3 = x2 + wSep + bin, x4 = x3 + wD + (row.Count != null ? 6f * s : 0f);
        using var path = new GraphicsPath();
        path.AddEllipse(dx, top + lineH / 2f - dotR, 2 * dotR, 2 * dotR);
        AddInk(path, row.Label, fn, x1, top);
        AddInk(path, "·", fs, x2, top);
        AddInk(path, detail.TrimEnd(), fn, x3, top);
        if (row.Count != null) AddInk(path, row.Count, fb, x4, top);
        var bounds = path.GetBounds();
        float ox = MathF.Round(Width / 2f - (bounds.Left + bounds.Width / 2f));
        // Saved for DrawDot and for the halo's dirty rectangle in Tick.
        _dotCenter = new PointF(dx + ox + dotR, top + lineH / 2f);
        using var bMuted = new SolidBrush(Theme.Muted);
        using var bSep = new SolidBrush(Color.FromArgb(128, Theme.Muted));
        using var bText = new SolidBrush(Theme.Text);
        // Positions are rounded to whole px. Label and detail are muted, the separator is half
        // alpha, and the count is bold in the text colour.
        Theme.DrawText(g, row.Label, fn, bMuted, MathF.Round(x1 + ox), top);
        Theme.DrawText(g, "·", fs, bSep, MathF.Round(x2 + ox), top);
        Theme.DrawText(g, detail, fn, bMuted, MathF.Round(x3 + ox), top);
        if (row.Count != null) Theme.DrawText(g, row.Count, fb, bText, MathF.Round(x4 + ox), top);
    }

    private static void AddInk(GraphicsPath path, string text, Font font, float x, float y)
    { if (text.Length > 0) path.AddString(text, font.FontFamily, (int)font.Style, font.Size, new PointF(x, y), Theme.Typo); }

    /// <summary>Starts the online dot's halo: it grows by 5 px with ease-out over 0.8 s while its alpha fades 150→0.</summary>
    public void PulseHalo() { _haloAt = Now; }
    /// <summary>
    /// Starting far in the past keeps the halo off until PulseHalo is called.
    /// </summary>
    private double _haloAt = -100;
    private const double HaloSeconds = 1.0;
    private static readonly Color DotOnline = ColorTranslator.FromHtml("#4caf6d");
    private static readonly Color DotOffline = ColorTranslator.FromHtml("#888888");
    private static readonly Color DotUnreachable = Color.FromArgb(178, ColorTranslator.FromHtml("#aa3333"));

    private void DrawDot(Graphics g, DotKind kind)
    {
        float s = Dpi;
        float r = 4 * s;
        var c = _dotCenter;
        var sm = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        if (kind == DotKind.Online)
        {
            // Example: 0.4 s after the pulse, t 0.5 gives ease 0.75, so the radius is 4 + 3.75 px
            // (scaled) at alpha 75.
            double td = (Now - _haloAt) / HaloSeconds;
            if (td is >= 0 and < 0.8)
            {
                float t = (float)(td / 0.8);
                float ease = 1 - (1 - t) * (1 - t);
                float r2 = r + 5 * s * ease;
                using var hb = new SolidBrush(Color.FromArgb((int)(150 * (1 - t)), DotOnline));
                g.FillEllipse(hb, c.X - r2, c.Y - r2, r2 * 2, r2 * 2);
            }
        }

        // Any kind other than Online and Offline uses the translucent unreachable red.
        var col = kind switch { DotKind.Online => DotOnline, DotKind.Offline => DotOffline, _ => DotUnreachable };
        using var b = new SolidBrush(col);
        g.FillEllipse(b, c.X - r, c.Y - r, r * 2, r * 2);
        // Restores the caller's smoothing mode.
        g.SmoothingMode = sm;
    }

    private bool _painted;
    private Bitmap? _static, _shadow;
    private object? _staticKey, _shadowKey;

    /// <summary>Background crop plus caption or status text, cached as one bitmap and blitted with SourceCopy; rebuilt when bounds,
    /// background, caption, status row or DPI change.</summary>
    private Bitmap StaticLayer()
    {
        var src = BackgroundSource?.Invoke();
        Rectangle at = Bounds;
        // The key holds the background bitmap reference, its version, caption, error flag, row and
        // DPI, and is compared element by element through Equals.
        var key = (at, src, BackgroundVersion?.Invoke() ?? 0, _caption, _captionError, _row, DeviceDpi);
        if (_static != null && Equals(_staticKey, key)) return _static;
        // The bitmap is reallocated only when the size changes; the Max(1, …) keeps both sides at
        // least 1 px, since a zero-sized Bitmap cannot be created.
        if (_static == null || _static.Width != Math.Max(1, Width) || _static.Height != Math.Max(1, Height))
        {
            _static?.Dispose();
            // An alpha-free format: the layer is opaque and copied over with SourceCopy.
            _static = new Bitmap(Math.Max(1, Width), Math.Max(1, Height), PixelFormat.Format32bppRgb);
        }

        using var g = Graphics.FromImage(_static);
        g.Clear(Theme.Bg);                                          // never-painted (first frame): deterministic dark, not garbage
        if (src != null) Theme.BlitRegion(g, src, new Rectangle(0, 0, Width, Height), at);
        if (_caption != "")
        {
            Theme.Prepare(g);
            float s = Dpi;
            // The caption box starts 22 px (scaled) under the button and fills the rest of the
            // control's height.
            float gapY = ButtonRect.Bottom + 22f * s;
            var f14 = Theme.Ui(14f * s, false);
            using var cb = new SolidBrush(_captionError ? Theme.Error : Theme.Muted);
            Theme.DrawTextBox(g, _caption, f14, cb, new RectangleF(0, gapY, Width, Height - gapY), true, true);
        }
        else if (_row != null)
        {
            Theme.Prepare(g);
            // Besides drawing, this sets _dotCenter for this layout.
            DrawStatusText(g, _row);
        }

        _staticKey = key;
        return _static;
    }

    /// <summary>
    /// Stays at default (0,0) until a status row has been laid out; Tick treats that as no layout
    /// yet.
    /// </summary>
    private PointF _dotCenter;

    /// <summary>Soft shadow in the fill colour, built from stacked translucent rounded rects and faded near the control's edges. The bitmap is
    /// cached per (size, dpi, radius, style, edge fade); its alpha follows the hover strength.</summary>
    private void DrawShadow(Graphics g, RectangleF r, float lift, float strength)
    {
        float s = Dpi;
        // Fade the whole shadow when the button sits close to the control's edge so no ring gets cut off.
        float side = MathF.Min(r.X, Width - r.Right) - 2f;
        float below = Height - r.Bottom - 2f;
        // Example at s 1: side 6.5 gives 0.5 and below 30 gives 1.5, so dist is 0.5 and the rings
        // and drop are halved.
        float dist = Math.Clamp(MathF.Min(side / (13f * s), below / (20f * s)), 0f, 1f);
        // dist is in the key, so the bitmap is rebuilt when the button's room to the edges
        // changes.
        var key = (Size, DeviceDpi, Radius, _closeStyle, dist);
        if (_shadow == null || !Equals(_shadowKey, key))
        {
            _shadow?.Dispose();
            _shadow = new Bitmap(Math.Max(1, Width), Math.Max(1, Height), PixelFormat.Format32bppPArgb);
            // When dist is 0.05 or less, the bitmap stays fully transparent.
            if (dist > 0.05f)
            {
                using var c = Graphics.FromImage(_shadow);
                c.SmoothingMode = SmoothingMode.AntiAlias;
                // 26 rings from +13·s·dist down to −12·s·dist px of inflation; each adds alpha 3,
                // so the overlapping centre is darkest and the edge fades out.
                const int lo = -24, hi = 26;
                for (int k = hi; k >= lo; k -= 2)
                {
                    float inf = k * 0.5f * s * dist;
                    var ri = RectangleF.Inflate(r, inf, inf);
                    ri.Offset(0f, 7f * s * dist);
                    if (ri.Width <= 0 || ri.Height <= 0) continue;  // ring collapsed
                    // The corner radius follows the inflation and stays at least 1.
                    using var p = Theme.RoundRect(ri, Math.Max(1f, Radius * s + inf));
                    using var bb = new SolidBrush(Color.FromArgb(3, Fill));
                    c.FillPath(bb, p);
                }
            }

            _shadowKey = key;
        }

        using var ia = new ImageAttributes();
        // Matrix33 scales the alpha channel by the hover strength
        ia.SetColorMatrix(new ColorMatrix { Matrix33 = Math.Clamp(strength, 0f, 1f) });
        // The rings were built at the resting position; drawing at −lift moves the shadow up with
        // the raised shape.
        Theme.BlitSmooth(g, _shadow, 0f, -lift, ia);
    }

    private void PaintProgress(Graphics g, GraphicsPath shape, RectangleF r, float s, double p)
    {
        // Track: a faint accent fill at alpha 36 and a 1 px outline.
        using (var fs = new SolidBrush(Color.FromArgb(36, Theme.Accent))) g.FillPath(fs, shape);
        using (var pen = new Pen(Theme.Accent, s)) g.DrawPath(pen, shape);
        // The bar width is the clamped fraction of the shape width: p 0.25 on a 200 px shape gives
        // 50 px.
        var bar = new RectangleF(r.X, r.Y, r.Width * (float)Math.Clamp(p, 0, 1), r.Height);
        var st = g.Save();
        // Inside the bar, clipped to the shape, come a solid accent fill and AccentText lettering.
        g.SetClip(shape, CombineMode.Intersect);
        g.SetClip(bar, CombineMode.Intersect);
        using (var fa = new SolidBrush(Theme.Accent)) g.FillRectangle(fa, bar);
        DrawText(g, r, s, Theme.AccentText);
        g.Restore(st);
        st = g.Save();
        g.SetClip(shape, CombineMode.Intersect);
        // Outside the bar the lettering is drawn in the accent colour, so the text changes colour
        // exactly at the bar's edge.
        g.SetClip(bar, CombineMode.Exclude);
        DrawText(g, r, s, Theme.Accent);
        g.Restore(st);
    }

    private const double ShinePeriod = 3.0;
    /// <summary>
    /// About 0.367: the sweep takes 1.1 s of every 3 s period.
    /// </summary>
    private const double ShineFrac = 1.1 / ShinePeriod;
    private double _shineStart = double.NaN;

    /// <summary>Position (0..1) in the 3 s shine period; the sweep runs during the first <see cref="ShineFrac"/> of it.
    /// Returns 1 and resets while hidden, disabled, busy, close-styled or showing progress.</summary>
    private double ShinePhase()
    {
        // Clearing the start makes the next eligible frame begin a new period.
        if (!Primary || _closeStyle || !Visible || !Enabled || _busy || _progress != null) { _shineStart = double.NaN; return 1; }
        if (double.IsNaN(_shineStart)) _shineStart = Now - 1.1;    // first eligible frame: start at the sweep's left edge
        // The modulo wraps elapsed time into one period.
        return ((Now - _shineStart) % ShinePeriod) / ShinePeriod;
    }

    /// <summary>Sheared white gradient stripe, pre-rasterized per scale and blitted 1:1.</summary>
    private Bitmap? _shineBmp;
    private (float Sx, float Sy)? _shineKey;
    private const float ShineRefW = 360f, ShineRefH = 52f, ShinePad = 12f;
    /// <summary>
    /// 33 evenly spaced gradient stops from 0 to 1.
    /// </summary>
    private static readonly float[] ShinePositions = Enumerable.Range(0, 33).Select(i => i / 32f).ToArray();
    private static readonly Color[] ShineColors = Enumerable.Range(0, 33).Select(i =>
    {
        // x runs from −0.5 to 0.5 across the stripe.
        float x = i / 32f - 0.5f;
        float band = MathF.Exp(-MathF.Pow(x / 0.2f, 2));
        float fade = MathF.Exp(-MathF.Pow(2.5f, 2));
        // A Gaussian of width 0.2, lowered by its value at the ends (x/0.2 = ±2.5) and
        // renormalised: the centre stop (i 16) gets alpha 85 and the end stops get 0.
        return Color.FromArgb((int)MathF.Round(85 * (band - fade) / (1 - fade)), 255, 255, 255);
    }).ToArray();

    private Bitmap ShineBitmap(float sx, float sy)
    {
        // One bitmap is kept, keyed by the scale pair, so a resized button rebuilds it.
        if (_shineBmp != null && _shineKey == (sx, sy)) return _shineBmp;
        _shineBmp?.Dispose();
        // The stripe is 252 reference px wide, with ShinePad on each side; shearing by 20° over
        // the half height of 26 moves the corners about 9.5 px, within the 12 px pad.
        const float refW = 252f;
        _shineBmp = new Bitmap(Math.Max(1, (int)MathF.Ceiling((refW + 2 * ShinePad) * sx)), Math.Max(1, (int)MathF.Ceiling(ShineRefH * sy)), PixelFormat.Format32bppPArgb);
        using var c = Graphics.FromImage(_shineBmp);
        c.SmoothingMode = SmoothingMode.AntiAlias;
        c.ScaleTransform(sx, sy);
        var rect = new RectangleF(ShinePad, 0, refW, ShineRefH);
        float cx = rect.X + rect.Width / 2, cy = rect.Y + rect.Height / 2;   // shear pivot is the box center
        c.TranslateTransform(cx, cy);
        using (var shear = new Matrix(1, 0, -MathF.Tan(20 * MathF.PI / 180), 1, 0, 0))   // x' = x + y·tan(20°)
            c.MultiplyTransform(shear);
        c.TranslateTransform(-cx, -cy);
        // Stops spread across the stripe's width; every stop is white, and only alpha varies.
        using var stripeBrush = new LinearGradientBrush(RectangleF.Inflate(rect, 1, 0), Color.White, Color.White, LinearGradientMode.Horizontal) { InterpolationColors = new ColorBlend { Colors = ShineColors, Positions = ShinePositions } };
        c.FillRectangle(stripeBrush, rect);
        _shineKey = (sx, sy);
        return _shineBmp;
    }

    /// <summary>Sweeps the shine bitmap across the button with a cosine ease during the first part of the period, clipped to the button shape.</summary>
    private void DrawShine(Graphics g, GraphicsPath shape, RectangleF r)
    {
        double p = ShinePhase();
        if (p > ShineFrac) return;
        // Scale from the 360×52 reference box to the real shape.
        var bmp = ShineBitmap(r.Width / ShineRefW, r.Height / ShineRefH);
        // The cosine ease moves the stripe from −270 to +380 reference px over the sweep; at sx 1,
        // half way (p = ShineFrac/2) gives 55 + r.X − 12.
        float x = ((-270 + 650 * (float)(0.5 - 0.5 * Math.Cos(Math.PI * p / ShineFrac))) * (r.Width / ShineRefW) + r.X) - ShinePad * (r.Width / ShineRefW);
        var st = g.Save();
        g.SetClip(shape, CombineMode.Intersect);
        g.CompositingMode = CompositingMode.SourceOver;            // SourceCopy would disagree with the path's antialiased edge
        g.InterpolationMode = InterpolationMode.NearestNeighbor;   // 1:1 blit, defensive
        g.PixelOffsetMode = PixelOffsetMode.Half;
        // Whole-px position for an unscaled 1:1 draw.
        g.DrawImageUnscaled(bmp, (int)MathF.Round(x), (int)MathF.Round(r.Y));
        g.Restore(st);
    }

    private void DrawText(Graphics g, RectangleF r, float s, Color color)
    {
        string txt = Text.ToUpperInvariant();
        float fpx = FontPx * s;
        var font = Theme.Ui(fpx, true);
        float adv = Letter * fpx;
        float w = Theme.MeasureSpaced(g, txt, font, adv);
        // Leaves 22 px (scaled) of padding on each side.
        float max = r.Width - 44 * s;
        if (w > max && w > 0)
        {
            // Shrinks in proportion but not below 70%: w 300 with max 240 gives 0.8, so 16 px
            // becomes 12.8 px at s 1.
            fpx *= Math.Max(0.7f, max / w);
            font = Theme.Ui(fpx, true);
            adv = Letter * fpx;
            w = Theme.MeasureSpaced(g, txt, font, adv);
        }

        using var b = new SolidBrush(color);
        // Centred horizontally on the measured spaced width.
        Theme.DrawSpaced(g, txt, font, b, r.X + (r.Width - w) / 2, Theme.TopForCaps(font, r.Y + r.Height / 2), adv);   // centre on the cap height
    }

    protected override void Dispose(bool disposing)
    {
        // The three cached bitmaps belong to this control and are released with it.
        if (disposing) { _static?.Dispose(); _shadow?.Dispose(); _shineBmp?.Dispose(); }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Skeleton geometry in client px; each entry in Bars is an (x, width) pair.
    /// </summary>
    private sealed record SkelLayout(float Top, float LineH, float Cy, float BarH, float DotX, float SepX, float SepD, float DotR, (float, float)[] Bars);
}
