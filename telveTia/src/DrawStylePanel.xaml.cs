/*
 * Lets the user pick, for either shape drawing or line drawing, a kind, a stroke colour, a fill
 * (shapes only), a dash style and a width, all read from and written to AppConfig.Settings. Open
 * sets the mode, reloads the saved kinds and calls Rebuild, which regenerates every row of buttons
 * from the static option tables and the current settings. The selected entry in each row gets a
 * 2px blue border. Each click updates the setting, saves the config with failures ignored,
 * rebuilds, and raises StyleChanged. The static helpers let other code check stored ids and look
 * up icons against the same tables.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Input;
using System.Windows.Media;
using Elvavio.Engine.Core;
using Elvavio.Engine.Document;
using Elvavio.Engine.Persistence;

namespace telveTia;

/// <summary>
/// 绘制样式面板：切换「图形 / 线条」时分别配置类型、颜色、线型、线宽并实时写回全局配置。
/// </summary>
public partial class DrawStylePanel : UserControl
{
    /// <summary>类型列表项（图形或线条）。</summary>
    private sealed record KindOption(ShapeKind Kind, string Label, string Icon);

    /// <summary>
    /// Shape-mode options, in button order. Icons are WPF path mini-language strings parsed by
    /// Geometry.Parse, and membership here decides which stored ids ReadKind accepts in shape mode.
    /// </summary>
    private static readonly KindOption[] ShapeKinds =
    [
        new(ShapeKind.Freeform, "自由多边形", "M2,11 L5,3 L12,2 L17,8 L13,16 L5,15 Z"),
        new(ShapeKind.CurveSurface, "自由曲面", "M2,10 C4,3 8,15 11,8 C14,2 16,10 18,10"),
        new(ShapeKind.Rectangle, "矩形", "M2,3 H18 V15 H2 Z"),
        new(ShapeKind.RoundedRectangle, "圆角矩形", "M5,3 H15 A3,3 0 0 1 18,6 V12 A3,3 0 0 1 15,15 H5 A3,3 0 0 1 2,12 V6 A3,3 0 0 1 5,3 Z"),
        new(ShapeKind.Ellipse, "椭圆", "M10,3 A8,6 0 1 1 9.99,3 Z"),
        new(ShapeKind.Triangle, "三角形", "M10,3 L18,15 H2 Z"),
        new(ShapeKind.Diamond, "菱形", "M10,2 L18,9 L10,16 L2,9 Z"),
        new(ShapeKind.Hexagon, "六边形", "M6,3 H14 L18,9 L14,15 H6 L2,9 Z"),
        new(ShapeKind.Star, "五角星", "M10,2 L12.4,7.4 L18,8 L14,12 L15,17.5 L10,14.7 L5,17.5 L6,12 L2,8 L7.6,7.4 Z"),
        new(ShapeKind.BlockArrow, "箭头", "M2,6 H11 V3 L18,9 L11,15 V12 H2 Z"),
        new(ShapeKind.Cylinder, "圆柱", "M3,5 A7,3 0 1 0 17,5 A7,3 0 1 0 3,5 M3,5 V14 A7,3 0 0 0 17,14 V5"),
        new(ShapeKind.Cross, "十字", "M7,2 H13 V7 H18 V13 H13 V18 H7 V13 H2 V7 H7 Z")
    ];

    /// <summary>
    /// Line-mode options, playing the same role as ShapeKinds. ShapeKind.Arrow here and
    /// ShapeKind.BlockArrow in ShapeKinds share a label but are different kinds.
    /// </summary>
    private static readonly KindOption[] LineKinds =
    [
        new(ShapeKind.Bezier, "贝塞尔", "M2,14 C6,14 6,3 10,3 C14,3 14,14 18,14"),
        new(ShapeKind.Line, "直线", "M3,15 L17,3"),
        new(ShapeKind.Arrow, "箭头", "M3,15 L17,3 M12,3 H17 V8"),
        new(ShapeKind.DoubleArrow, "双向箭头", "M3,15 L17,3 M3,11 V15 H7 M13,3 H17 V7"),
        new(ShapeKind.Polyline, "多段线", "M2,14 L7,7 L12,11 L18,3"),
        new(ShapeKind.BezierArrow, "贝塞尔箭头", "M2,14 C6,14 6,4 13,4 M13,1 L18,4 L13,7"),
        new(ShapeKind.ElbowConnector, "肘形连接", "M3,15 H10 V4 H18")
    ];

    /// <summary>
    /// ARGB hex palette. Stroke colours use all entries, and the fill row uses only the first
    /// seven.
    /// </summary>
    private static readonly string[] PresetColors =
    [
        "#FF000000", "#FF5A6472", "#FFFFFFFF", "#FFD64545", "#FFE67E22", "#FFEAB308",
        "#FF2E9E5B", "#FF1ABC9C", "#FF2B5B9E", "#FF649BE7", "#FF7C4DFF", "#FFE91E63",
        "#FF8B5E3C", "#FFB0BEC5", "#FFFDECEA", "#FFE8F0FE"
    ];

    /// <summary>
    /// Dash choices shown as buttons, which also form the whitelist that NormalizeDashKind checks
    /// against.
    /// </summary>
    private static readonly (StrokeStyleKind Kind, string Label)[] DashOptions =
    [
        (StrokeStyleKind.Solid, "实线"),
        (StrokeStyleKind.Dash, "短虚线"),
        (StrokeStyleKind.DashMedium, "虚线"),
        (StrokeStyleKind.DashDot, "点划线"),
        (StrokeStyleKind.Dot, "点线")
    ];

    /// <summary>
    /// Width choices in pixels. The stored width is matched to one of these with a 0.01 tolerance,
    /// so a stored value such as 5 highlights no button.
    /// </summary>
    private static readonly float[] WidthOptions = [1, 2, 3, 4, 6, 8, 12];

    /// <summary>
    /// Set only by Open; CurrentKind and every Build method branch on it.
    /// </summary>
    private bool _forLine;

    /// <summary>样式（类型、颜色、线型、线宽）改变。</summary>
    public event System.Action? StyleChanged;
    /// <summary>
    /// Raised by the "+" button, which BuildKindPanel adds only in shape mode. It does not change
    /// the selection.
    /// </summary>
    public event System.Action? MoreShapesRequested;

    /// <summary>「开始绘制」按钮被点击（请求启动图形/线条的创建工具）。</summary>
    public event System.Action? StartDrawingRequested;

    /// <summary>
    /// 当前模式下选中的类型（线条模式取线条类型，否则取图形类型）。
    /// 在 <see cref="Open"/> 调用前，这里只返回内存里的初值。
    /// </summary>
    public ShapeKind CurrentKind => _forLine ? CurrentLineKind : CurrentShapeKind;

    /// <summary>当前选中的图形类型。</summary>
    public ShapeKind CurrentShapeKind { get; private set; } = ShapeKind.Freeform;

    /// <summary>当前选中的线条类型。</summary>
    public ShapeKind CurrentLineKind { get; private set; } = ShapeKind.Bezier;

    /// <summary>
    /// Only loads the XAML; no option buttons exist until Open calls Rebuild.
    /// </summary>
    public DrawStylePanel()
    {
        InitializeComponent();
    }

    /// <summary>打开面板（forLine=false 图形 / forLine=true 线条）。</summary>
    public void Open(bool forLine)
    {
        _forLine = forLine;
        // Kinds are re-read on every Open, so changes made to the config elsewhere show up the
        // next time the panel opens.
        LoadKindsFromConfig();
        KindLabel.Text = forLine ? "线条类型" : "图形类型";
        ColorLabel.Text = forLine ? "线条颜色" : "边线颜色";
        // Fill applies only to shapes, and Rebuild also skips building the fill grid in line mode.
        FillSection.Visibility = forLine ? Visibility.Collapsed : Visibility.Visible;
        StartDrawLabel.Text = forLine ? "开始绘制线条" : "开始绘制图形";
        // Needs _forLine and the kinds set above, since every row depends on them.
        Rebuild();
    }

    private void StartDrawBtn_Click(object sender, RoutedEventArgs e)
    {
        StartDrawingRequested?.Invoke();
    }

    /// <summary>读取配置里上次选中的图形 / 线条类型（未配置或类型已失效则回退默认）。</summary>
    private void LoadKindsFromConfig()
    {
        // Both kinds are loaded whatever the mode, so switching modes later keeps each mode's own
        // selection.
        AppSettings cfg = AppConfig.Settings;
        CurrentShapeKind = ReadKind(cfg.DrawShapeKind, ShapeKinds, ShapeKind.Freeform);
        CurrentLineKind = ReadKind(cfg.DrawLineKind, LineKinds, ShapeKind.Bezier);
    }

    /// <summary>
    /// A negative id returns the fallback; any other id is cast and kept only if the allowed list
    /// contains it. For example, a stored line kind passed with ShapeKinds returns Freeform.
    /// </summary>
    private static ShapeKind ReadKind(int raw, KindOption[] allowed, ShapeKind fallback)
    {
        if (raw < 0) return fallback;
        var kind = (ShapeKind)raw;
        return allowed.Any(o => o.Kind == kind) ? kind : fallback;
    }

    /// <summary>线型 ID 规整到面板提供的线型（不在列表中则回退）。</summary>
    public static StrokeStyleKind NormalizeDashKind(int raw, StrokeStyleKind fallback = StrokeStyleKind.Solid)
    {
        // No range check is needed, because casting any int to the enum succeeds and an unknown
        // value simply fails the list test.
        var kind = (StrokeStyleKind)raw;
        return DashOptions.Any(o => o.Kind == kind) ? kind : fallback;
    }

    /// <summary>按当前模式规整 ID（图形 or 线条）。</summary>
    public static ShapeKind NormalizeKind(int raw, bool forLine)
        => ReadKind(raw, forLine ? LineKinds : ShapeKinds, forLine ? ShapeKind.Bezier : ShapeKind.Freeform);

    /// <summary>图形类型对应的图标路径（「实时形状」预览按钮复用）。</summary>
    public static string? IconForShape(ShapeKind kind)
        => ShapeKinds.FirstOrDefault(o => o.Kind == kind)?.Icon;

    /// <summary>线条类型对应的图标路径。</summary>
    public static string? IconForLine(ShapeKind kind)
        => LineKinds.FirstOrDefault(o => o.Kind == kind)?.Icon;

    /// <summary>把当前选择写回全局配置（随配置自动持久化）。</summary>
    private void SaveConfig()
    {
        AppSettings cfg = AppConfig.Settings;
        // Both kinds are written whatever the mode, matching how LoadKindsFromConfig reads them.
        cfg.DrawShapeKind = (int)CurrentShapeKind;
        cfg.DrawLineKind = (int)CurrentLineKind;
        // If saving fails, the new values stay in the in-memory settings but are not persisted.
        try { AppConfig.Save(); } catch { /* 磁盘异常不影响面板 */ }
    }

    /// <summary>
    /// Each Build method clears its container first, so calling Rebuild again after every click
    /// replaces the buttons instead of adding duplicates.
    /// </summary>
    private void Rebuild()
    {
        BuildKindPanel();
        BuildColorGrid();
        if (!_forLine) BuildFillGrid();
        BuildDashPanel();
        BuildWidthPanel();
    }

    private void BuildKindPanel()
    {
        KindPanel.Children.Clear();
        var items = _forLine ? LineKinds : ShapeKinds;
        // The selected kind is compared by value to pick which button gets the highlighted border.
        ShapeKind current = _forLine ? CurrentLineKind : CurrentShapeKind;
        foreach (KindOption opt in items)
        {
            bool on = opt.Kind == current;
            var btn = new Button
            {
                Width = 34,
                Height = 30,
                Margin = new Thickness(0, 0, 4, 4),
                Cursor = Cursors.Hand,
                ToolTip = opt.Label,
                Style = ChipButtonStyle,
                Content = new Path
                {
                    Data = Geometry.Parse(opt.Icon),
                    Stroke = new SolidColorBrush(Color.FromRgb(0x3A, 0x43, 0x54)),
                    StrokeThickness = 1.5,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round,
                    StrokeLineJoin = PenLineJoin.Round,
                    Width = 18,
                    Height = 15,
                    Stretch = Stretch.Uniform
                },
                BorderBrush = new SolidColorBrush(on ? Color.FromRgb(0x2B, 0x5B, 0x9E) : Color.FromRgb(0xE3, 0xE8, 0xEF)),
                BorderThickness = new Thickness(on ? 2 : 1)
            };
            // Captured by the click handler so each button sets its own kind.
            ShapeKind kind = opt.Kind;
            btn.Click += (_, _) =>
            {
                // Kinds are panel properties rather than settings fields, so this path uses
                // SaveConfig to copy them into the config, then rebuilds to move the highlight
                // before notifying listeners.
                if (_forLine) CurrentLineKind = kind; else CurrentShapeKind = kind;
                SaveConfig();
                Rebuild();
                StyleChanged?.Invoke();
            };
            KindPanel.Children.Add(btn);
        }

        // The extra "+" chip appears only for shapes and never shows as selected.
        if (!_forLine)
        {
            var more = new Button
            {
                Width = 34,
                Height = 30,
                Margin = new Thickness(0, 0, 4, 4),
                Cursor = Cursors.Hand,
                ToolTip = "更多形状…",
                Style = ChipButtonStyle,
                Content = new TextBlock { Text = "＋", FontSize = 14, Foreground = new SolidColorBrush(Color.FromRgb(0x2B, 0x5B, 0x9E)), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center },
                BorderBrush = new SolidColorBrush(Color.FromRgb(0xE3, 0xE8, 0xEF)),
                BorderThickness = new Thickness(1)
            };
            more.Click += (_, _) => MoreShapesRequested?.Invoke();
            KindPanel.Children.Add(more);
        }
    }

    private void BuildColorGrid()
    {
        ColorGrid.Children.Clear();
        AppSettings cfg = AppConfig.Settings;
        // Line mode reads the line colour and shape mode reads the shape stroke colour, with
        // ColorRgba.Black passed as the second argument of FromHex.
        ColorRgba current = ColorRgba.FromHex(_forLine ? cfg.DrawLineColor : cfg.DrawShapeStrokeColor, ColorRgba.Black);
        foreach (string hex in PresetColors)
        {
            var color = ColorRgba.FromHex(hex, ColorRgba.Black);
            // Matching uses SameColor's per-channel tolerance, so a stored colour that differs
            // slightly from a preset still highlights that preset.
            bool on = SameColor(color, current);
            ColorGrid.Children.Add(CreateChip(color, on, noFill: false, () =>
            {
                // Writes only the field for the current mode, so line and shape colours stay
                // independent.
                if (_forLine) cfg.DrawLineColor = color.ToHex(); else cfg.DrawShapeStrokeColor = color.ToHex();
                Commit();
            }));
        }
    }

    private void BuildFillGrid()
    {
        FillGrid.Children.Clear();
        AppSettings cfg = AppConfig.Settings;
        bool filled = cfg.DrawShapeHasFill;
        ColorRgba fill = ColorRgba.FromHex(cfg.DrawShapeFillColor, ColorRgba.Black);
        // The first chip means "no fill" and shows as selected whenever HasFill is false. The
        // white colour passed here is not drawn, because noFill draws a slash instead.
        FillGrid.Children.Add(CreateChip(ColorRgba.FromArgb(255, 255, 255, 255), !filled, noFill: true, () =>
        {
            cfg.DrawShapeHasFill = false;
            Commit();
        }));
        foreach (string hex in PresetColors.Take(7))
        {
            var color = ColorRgba.FromHex(hex, ColorRgba.Black);
            // No colour chip is highlighted while fill is off, even if the stored fill colour
            // matches a preset.
            bool on = filled && SameColor(color, fill);
            FillGrid.Children.Add(CreateChip(color, on, noFill: false, () =>
            {
                // Picking a fill colour also turns fill on.
                cfg.DrawShapeFillColor = color.ToHex();
                cfg.DrawShapeHasFill = true;
                Commit();
            }));
        }
    }

    private void BuildDashPanel()
    {
        DashPanel.Children.Clear();
        AppSettings cfg = AppConfig.Settings;
        // Unknown stored ids are normalised to Solid, so the Solid button shows as selected for
        // them.
        StrokeStyleKind current = NormalizeDashKind(_forLine ? cfg.DrawLineStyle : cfg.DrawShapeStrokeStyle);
        foreach ((StrokeStyleKind kind, string label) in DashOptions)
        {
            bool on = kind == current;
            var btn = new Button
            {
                Width = 30,
                Height = 26,
                Margin = new Thickness(0, 0, 4, 4),
                Cursor = Cursors.Hand,
                ToolTip = label,
                Style = ChipButtonStyle,
                Content = CreateDashGlyph(kind),
                BorderBrush = new SolidColorBrush(on ? Color.FromRgb(0x2B, 0x5B, 0x9E) : Color.FromRgb(0xE3, 0xE8, 0xEF)),
                BorderThickness = new Thickness(on ? 2 : 1)
            };
            btn.Click += (_, _) =>
            {
                // Both the line and shape dash fields are written whatever the mode, so one choice
                // applies to both modes.
                cfg.DrawLineStyle = (int)kind;
                cfg.DrawShapeStrokeStyle = (int)kind;
                Commit();
            };
            DashPanel.Children.Add(btn);
        }
    }

    private void BuildWidthPanel()
    {
        WidthPanel.Children.Clear();
        AppSettings cfg = AppConfig.Settings;
        // Unlike dash style, the highlighted width is read from the field for the current mode,
        // but a click writes both fields.
        float current = _forLine ? cfg.DrawLineWidth : cfg.DrawShapeStrokeWidth;
        foreach (float w in WidthOptions)
        {
            // Compares with a tolerance because widths are floats.
            bool on = Math.Abs(w - current) < 0.01f;
            var btn = new Button
            {
                Width = 30,
                Height = 26,
                Margin = new Thickness(0, 0, 4, 4),
                Cursor = Cursors.Hand,
                ToolTip = $"{w:0.#} 像素",
                Style = ChipButtonStyle,
                Content = new Border
                {
                    Width = 20,
                    Height = Math.Max(1.5, w),
                    CornerRadius = new CornerRadius(Math.Max(0.75, w / 2)),
                    Background = new SolidColorBrush(Color.FromRgb(0x3A, 0x43, 0x54))
                },
                BorderBrush = new SolidColorBrush(on ? Color.FromRgb(0x2B, 0x5B, 0x9E) : Color.FromRgb(0xE3, 0xE8, 0xEF)),
                BorderThickness = new Thickness(on ? 2 : 1)
            };
            btn.Click += (_, _) =>
            {
                // Writes both fields, like the dash buttons.
                cfg.DrawLineWidth = w;
                cfg.DrawShapeStrokeWidth = w;
                Commit();
            };
            WidthPanel.Children.Add(btn);
        }
    }

    /// <summary>
    /// Looked up on every access, and FindResource throws if no "ChipButton" resource is reachable
    /// from this control.
    /// </summary>
    private Style ChipButtonStyle => (Style)FindResource("ChipButton");

    /// <summary>创建颜色选择格子（noFill 模式绘制斜杠作为「无」）。</summary>
    private static Border CreateChip(ColorRgba color, bool selected, bool noFill, System.Action onClick)
    {
        // Selection is shown by a 2px blue border against a 1px grey one, matching the other rows.
        var chip = new Border
        {
            Width = 24,
            Height = 22,
            Margin = new Thickness(2),
            CornerRadius = new CornerRadius(4),
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(selected ? Color.FromRgb(0x2B, 0x5B, 0x9E) : Color.FromRgb(0xD8, 0xDF, 0xE9)),
            BorderThickness = new Thickness(selected ? 2 : 1),
            Cursor = Cursors.Hand
        };
        if (noFill)
        {
            chip.Child = new Path { Data = Geometry.Parse("M3,19 L19,3"), Stroke = new SolidColorBrush(Color.FromRgb(0xD6, 0x45, 0x45)), StrokeThickness = 1.8 };
            chip.ToolTip = "无填充";
        }
        else
        {
            var fillGrid = new Grid();
            fillGrid.Children.Add(new Border { CornerRadius = new CornerRadius(3), Background = Brushes.White });
            // The colour layer sits over a white layer, so a translucent preset is seen against
            // white.
            fillGrid.Children.Add(new Border { CornerRadius = new CornerRadius(3), Background = ToBrush(color) });
            chip.Child = fillGrid;
        }
        // The event is marked handled so the click does not bubble to parent elements.
        chip.MouseLeftButtonUp += (_, e) => { e.Handled = true; onClick(); };
        return chip;
    }

    /// <summary>线型示意图标（用 DashArray 绘制）。</summary>
    private static UIElement CreateDashGlyph(StrokeStyleKind kind)
    {
        // Draws a horizontal line across the 30x14 canvas at y=7.
        var line = new Line { X1 = 2, Y1 = 7, X2 = 28, Y2 = 7, StrokeThickness = 1.8, Stroke = new SolidColorBrush(Color.FromRgb(0x3A, 0x43, 0x54)), StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
        // Solid has no case, so its line keeps no dash array and is drawn continuous. Dash array
        // entries are multiples of StrokeThickness; for example, [3, 2] at thickness 1.8 gives
        // 5.4-unit dashes with 3.6-unit gaps.
        switch (kind)
        {
            case StrokeStyleKind.Dash:
                line.StrokeDashArray = [3, 2];
                break;
            case StrokeStyleKind.DashMedium:
                line.StrokeDashArray = [5, 3];
                break;
            case StrokeStyleKind.DashDot:
                line.StrokeDashArray = [5, 2, 1, 2];
                break;
            case StrokeStyleKind.Dot:
                line.StrokeDashArray = [1, 2];
                break;
        }
        return new Canvas { Width = 30, Height = 14, Children = { line } };
    }

    /// <summary>应用样式变化：写回配置 → 刷新按钮状态 → 通知监听者。</summary>
    private void Commit()
    {
        // The caller has already changed the settings fields, so this only persists them; a failed
        // save leaves the changes in memory.
        try { AppConfig.Save(); } catch { /* 忽略磁盘异常 */ }
        // Rebuilding before notifying means the highlights are already updated when StyleChanged
        // handlers run.
        Rebuild();
        StyleChanged?.Invoke();
    }

    /// <summary><see cref="ColorRgba"/>（RGBA 0~1）转 WPF 画刷。</summary>
    private static SolidColorBrush ToBrush(ColorRgba c)
    {
        // Maps a 0 to 1 channel to a byte by rounding and clamping. For example, 0.5 gives 127.5,
        // which rounds to 128 under MathF.Round's round-half-to-even rule, and 1.2 gives 306,
        // which is clamped to 255.
        static byte A(float v) => (byte)Math.Clamp((int)MathF.Round(v * 255f), 0, 255);
        var brush = new SolidColorBrush(Color.FromArgb(A(c.A), A(c.R), A(c.G), A(c.B)));
        brush.Freeze(); // 冻结为只读画刷
        return brush;
    }

    /// <summary>
    /// Treats channels within 0.01 of each other as equal, which is about 2.5 steps out of 255.
    /// </summary>
    private static bool SameColor(ColorRgba a, ColorRgba b)
        => MathF.Abs(a.R - b.R) < 0.01f && MathF.Abs(a.G - b.G) < 0.01f && MathF.Abs(a.B - b.B) < 0.01f && MathF.Abs(a.A - b.A) < 0.01f;
}
