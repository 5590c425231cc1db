/*
 * Draws a rounded video button itself and turns each left press into one of three events, chosen
 * by where the press lands. The ends are squares whose side is the control's shorter dimension.
 * The left one holds a play or pause glyph, the right one holds a close cross when ShowClose is
 * true, and the text sits between them. HitZone is the one definition of those regions, shared by
 * hit testing, cursor choice and click dispatch, so all three agree. Redraws follow IsEditing
 * changes; state read from the element needs an outside InvalidateVisual.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Elvavio.Engine.Document;

namespace telveTia;

/// <summary>
/// 画布上的视频按钮控件（MainWindow 的引擎渲染不画视频按钮，由它自绘）：
/// 左侧播放 / 暂停圆钮（按 IsActive），中间按钮文字，视频可见时右侧显示关闭钮；
/// 已绑定视频为蓝色，未绑定为灰色。
/// 选中（IsEditing）后按钮主体鼠标穿透到画布，由画布负责移动与缩放。
/// 事件中的坐标都是父容器（MediaOverlay）坐标。
/// </summary>
public sealed class VideoButtonControl : FrameworkElement
{
    /// <summary>
    /// None means the point lies outside RenderSize.
    /// </summary>
    private enum Zone { None, Play, Close, Body }

    private readonly VideoButtonElement _button;
    /// <summary>
    /// Read by ShowClose and hit testing, so a change must trigger a redraw.
    /// </summary>
    private bool _isEditing;

    public event Action<Point>? PlayToggleClicked;
    public event Action<Point>? CloseClicked;
    public event Action<Point>? BodyClicked;

    public VideoButtonControl(VideoButtonElement button)
    {
        _button = button;
        SnapsToDevicePixels = true;
    }

    /// <summary>是否为唯一选中元素。</summary>
    public bool IsEditing
    {
        get => _isEditing;
        set
        {
            if (_isEditing == value) return;
            _isEditing = value;
            InvalidateVisual();
        }
    }

    /// <summary>视频区可见（与 SyncVideoButtonPlayer 的显示条件一致）时才有关闭钮。</summary>
    private bool ShowClose => _button.HasVideo && (_button.IsActive || _isEditing);

    /// <summary>
    /// Width of each round end; for a 200×40 control it is 40, so Play covers x 0–40 and Close,
    /// when shown, covers x 160–200.
    /// </summary>
    private double Side => Math.Min(ActualWidth, ActualHeight);

    /// <summary>
    /// Play is tested before Close, so on a control narrower than two sides the overlapping strip
    /// counts as Play; Body is whatever remains between the two squares.
    /// </summary>
    private Zone HitZone(Point p)
    {
        if (!new Rect(RenderSize).Contains(p)) return Zone.None;
        if (p.X <= Side) return Zone.Play;
        if (ShowClose && p.X >= ActualWidth - Side) return Zone.Close;
        return Zone.Body;
    }

    protected override void OnRender(DrawingContext dc)
    {
        // Nothing is drawn before layout has given the control a size.
        if (ActualWidth <= 0 || ActualHeight <= 0) return;
        double side = Side;
        // A corner radius of half the shorter side makes both ends full semicircles.
        double radius = side / 2;
        var background = _button.HasVideo
            ? new LinearGradientBrush(Color.FromRgb(0x3B, 0x82, 0xF6), Color.FromRgb(0x1D, 0x4E, 0xD8), 45)
            : new LinearGradientBrush(Color.FromRgb(0x9C, 0xA3, 0xAF), Color.FromRgb(0x6B, 0x72, 0x80), 45);
        dc.DrawRoundedRectangle(background, null, new Rect(RenderSize), radius, radius);

        // 播放 / 暂停圆钮
        var center = new Point(radius, ActualHeight / 2);
        dc.DrawEllipse(new SolidColorBrush(Color.FromArgb(0x40, 0xFF, 0xFF, 0xFF)), null, center, radius * 0.8, radius * 0.8);
        // The glyph's half-height is 35% of the radius; with radius 20 it is 7, so the pause bars
        // and the play triangle are 14 tall.
        double g = radius * 0.35;
        if (_button.IsActive)
        {
            dc.DrawRectangle(Brushes.White, null, new Rect(center.X - g * 0.8, center.Y - g, g * 0.55, g * 2));
            dc.DrawRectangle(Brushes.White, null, new Rect(center.X + g * 0.25, center.Y - g, g * 0.55, g * 2));
        }
        else
        {
            var tri = new StreamGeometry();
            using (var ctx = tri.Open())
            {
                ctx.BeginFigure(new Point(center.X - g * 0.6, center.Y - g), true, true);
                ctx.LineTo(new Point(center.X - g * 0.6, center.Y + g), false, false);
                ctx.LineTo(new Point(center.X + g * 1.0, center.Y), false, false);
            }
            dc.DrawGeometry(Brushes.White, null, tri);
        }

        // 关闭钮
        double right = ActualWidth;
        if (ShowClose)
        {
            // Pulls the right limit of the text area in by one square so the text cannot run under
            // the cross.
            right -= side;
            var c = new Point(ActualWidth - radius, ActualHeight / 2);
            var pen = new Pen(Brushes.White, Math.Max(1.5, side * 0.06));
            double x = radius * 0.28;
            dc.DrawLine(pen, new Point(c.X - x, c.Y - x), new Point(c.X + x, c.Y + x));
            dc.DrawLine(pen, new Point(c.X - x, c.Y + x), new Point(c.X + x, c.Y - x));
        }

        // 按钮文字（夹在两个圆钮之间）
        double textWidth = right - side;
        // The text area runs from the play square to the right limit; for a 200×40 button with
        // close shown it is 200 − 40 − 40 = 120. Text is skipped when it is empty or the area is 4
        // or narrower.
        if (!string.IsNullOrEmpty(_button.ButtonText) && textWidth > 4)
        {
            // The font size is 32% of the height, with a minimum of 12. The text is one line,
            // centred within MaxTextWidth and cut with an ellipsis, and PixelsPerDip matches the
            // current DPI.
            var text = new FormattedText(_button.ButtonText, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface("微软雅黑"), Math.Max(12, ActualHeight * 0.32), Brushes.White,
                VisualTreeHelper.GetDpi(this).PixelsPerDip)
            {
                TextAlignment = TextAlignment.Center,
                MaxTextWidth = textWidth,
                MaxLineCount = 1,
                Trimming = TextTrimming.CharacterEllipsis
            };
            // Starting at x = side makes the centring happen inside the gap between the round
            // buttons; y centres the measured line vertically.
            dc.DrawText(text, new Point(side, (ActualHeight - text.Height) / 2));
        }
    }

    /// <summary>选中后按钮主体不命中，让画布处理移动 / 缩放；两个圆钮始终可点。</summary>
    protected override HitTestResult? HitTestCore(PointHitTestParameters hitTestParameters)
    {
        var zone = HitZone(hitTestParameters.HitPoint);
        // Returning null lets the hit fall through to whatever lies beneath: outside the control,
        // or on the body while editing.
        if (zone == Zone.None || (zone == Zone.Body && _isEditing)) return null;
        return new PointHitTestResult(this, hitTestParameters.HitPoint);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // The hand cursor appears only over the two round buttons.
        Cursor = HitZone(e.GetPosition(this)) is Zone.Play or Zone.Close ? Cursors.Hand : Cursors.Arrow;
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        // Handlers get the point in the parent's coordinates, or in the control's own if the
        // parent is not an input element; the zone itself is judged in local coordinates.
        var point = e.GetPosition(VisualTreeHelper.GetParent(this) as IInputElement ?? this);
        switch (HitZone(e.GetPosition(this)))
        {
            case Zone.Play: PlayToggleClicked?.Invoke(point); break;
            case Zone.Close: CloseClicked?.Invoke(point); break;
            case Zone.Body: BodyClicked?.Invoke(point); break;
            // A press outside every zone is left unhandled.
            default: return;
        }
        // Marks the press handled so it does not bubble further.
        e.Handled = true;
    }
}
