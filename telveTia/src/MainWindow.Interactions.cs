/*
 * Handles the toolbar's insert and draw interactions. It refreshes the draw-tool button previews
 * from the saved settings and opens tool popups for shapes, icons, mind maps, tables and
 * video-button groups. Each inserted element is centred on the canvas, then selected, and the
 * media controls, canvas and status are refreshed. Icon geometry parsed from path strings is
 * frozen and kept in a shared static cache. Entering a draw mode turns off hit testing on the
 * overlay controls so canvas input reaches the drawing code. ExitDrawModesAndRestore and
 * CancelBezierDraw reset the shared Bezier state and turn hit testing back on. Each video-button
 * group gets one player per element id in _videoButtonPlayers.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Elvavio.Engine.Core;
using Elvavio.Engine.Document;
using Elvavio.Engine.Commands;
using Elvavio.Engine.Persistence;
using Elvavio.Engine.MindMap;

namespace telveTia;

public partial class MainWindow
{
    /// <summary>刷新绘制工具按钮图标与配色预览（使用当前设置）。</summary>
    private void RefreshDrawButtonAppearance()
    {
        // Returns early while either icon path is null, so nothing below touches a missing
        // element.
        if (GraphBtnIcon is null || LineBtnIcon is null) return;

        var settings = AppConfig.Settings;
        var lineKind = DrawStylePanel.NormalizeKind(settings.DrawLineKind, forLine: true);
        var lineColor = ColorRgba.FromHex(settings.DrawLineColor, ColorRgba.Black);
        var lineWidth = settings.DrawLineWidth;
        var lineDash = DrawStylePanel.NormalizeDashKind(settings.DrawLineStyle, StrokeStyleKind.Solid);

        var shapeKind = DrawStylePanel.NormalizeKind(settings.DrawShapeKind, forLine: false);
        var shapeStroke = ColorRgba.FromHex(settings.DrawShapeStrokeColor, ColorRgba.Black);
        var hasFill = settings.DrawShapeHasFill;
        var shapeFill = ColorRgba.FromHex(settings.DrawShapeFillColor, ColorRgba.Black);
        var strokeWidth = settings.DrawShapeStrokeWidth;
        var shapeDash = DrawStylePanel.NormalizeDashKind(settings.DrawShapeStrokeStyle, StrokeStyleKind.Solid);

        // Builds one signature from every value that affects the previews. Widths use the
        // round-trip "R" format with invariant culture, so the same double always produces the
        // same text. The fill colour only counts when fill is on; otherwise it contributes "-", so
        // editing a hidden fill colour causes no redraw.
        var sig = string.Join("|",
            ((int)lineKind).ToString(),
            ((int)shapeKind).ToString(),
            lineColor.ToHex(),
            shapeStroke.ToHex(),
            hasFill ? shapeFill.ToHex() : "-",
            lineWidth.ToString("R", CultureInfo.InvariantCulture),
            strokeWidth.ToString("R", CultureInfo.InvariantCulture),
            ((int)lineDash).ToString(),
            ((int)shapeDash).ToString());

        // Skips rebuilding brushes and geometry when the settings match the last applied
        // signature, which is stored in _drawButtonSig.
        if (sig == _drawButtonSig) return;
        _drawButtonSig = sig;

        // 图形按钮
        TrySetIconData(GraphBtnIcon, DrawStylePanel.IconForShape(shapeKind));
        // With fill off, the shape icon gets a transparent fill and shows only its outline.
        GraphBtnIcon.Fill = hasFill ? ToBrush(shapeFill) : System.Windows.Media.Brushes.Transparent;
        GraphBtnIcon.Stroke = ToBrush(shapeStroke);
        // The shape preview always uses a 1.0 stroke, whatever stroke width is configured; only
        // the line preview scales with width.
        GraphBtnIcon.StrokeThickness = 1.0;
        ApplyDashPreview(GraphBtnIcon, shapeDash);
        if (GraphBtn is not null)
            GraphBtn.ToolTip = $"绘制图形（当前：{GetShapeName(shapeKind)}，点右下三角选择）";

        // 线条按钮
        TrySetIconData(LineBtnIcon, DrawStylePanel.IconForLine(lineKind));
        LineBtnIcon.Stroke = ToBrush(lineColor);
        // Maps the configured width to a readable icon stroke. Width 2 gives 0.84, which is raised
        // to 1.3. Width 5 gives 2.1. Width 10 gives 4.2, which is cut to 3.2.
        LineBtnIcon.StrokeThickness = Math.Clamp(lineWidth * 0.42, 1.3, 3.2);
        ApplyDashPreview(LineBtnIcon, lineDash);
        if (LineBtn is not null)
            LineBtn.ToolTip = $"绘制线条（当前：{GetShapeName(lineKind)}，点右下三角选择）";
    }

    /// <summary>
    /// Sets an icon's Data from path markup and reuses a cached Geometry when the same string was
    /// seen before. Blank or unparsable markup returns without touching the icon, so it keeps its
    /// previous shape.
    /// </summary>
    private static void TrySetIconData(System.Windows.Shapes.Path icon, string pathData)
    {
        if (icon is null || string.IsNullOrWhiteSpace(pathData)) return;

        // A cache hit hands out the already-frozen instance, so many icons can share one geometry.
        if (_iconGeometryCache.TryGetValue(pathData, out var cached))
        {
            icon.Data = cached;
            return;
        }

        Geometry geometry;
        try
        {
            geometry = Geometry.Parse(pathData);
        }
        catch (FormatException)
        {
            // A parse error leaves the icon as it was and caches nothing.
            return;
        }
        catch (ArgumentException)
        {
            return;
        }

        var canCache = false;
        try
        {
            // Only a frozen geometry is stored in the cache. If Freeze throws, the geometry is
            // still applied to this icon, but it will be parsed again next time.
            geometry.Freeze();
            canCache = true;
        }
        catch (InvalidOperationException)
        {
        }

        if (canCache)
            _iconGeometryCache[pathData] = geometry;
        icon.Data = geometry;
    }

    private static void ApplyDashPreview(System.Windows.Shapes.Shape icon, StrokeStyleKind kind)
    {
        // Dash values are in multiples of the stroke thickness. A null array draws a solid line,
        // which covers Solid and any kind not listed here.
        icon.StrokeDashArray = kind switch
        {
            StrokeStyleKind.Dash => new DoubleCollection { 3, 2 },
            StrokeStyleKind.DashDot => new DoubleCollection { 5, 3 },
            StrokeStyleKind.DashDotDot => new DoubleCollection { 5, 2, 1, 2 },
            StrokeStyleKind.Dot => new DoubleCollection { 1, 2 },
            _ => null
        };
    }

    private void ShowShapeInsertDialog()
    {
        // Closes any open tool popup first, so only one popup is shown. Choosing a shape then
        // starts drawing through EnterShapeDrawMode.
        CloseToolPopup();
        var d = new ShapeInsertDialog();
        d.ShapeSelected += kind =>
        {
            EnterShapeDrawMode(kind);
        };
        d.RequestClose += CloseToolPopup;
        ShowToolPopup(d, this);
    }

    /// <summary>
    /// Copies the toolbar's draw settings onto a shape. Open-path kinds take the line settings and
    /// always have fill turned off. All other kinds take the shape stroke and fill settings.
    /// </summary>
    private void ApplyDrawToolbarStyle(ShapeElement shape)
    {
        var settings = AppConfig.Settings;
        if (IsOpenPathKind(shape.Kind))
        {
            shape.HasFill = false;
            shape.Color = ColorRgba.FromHex(settings.DrawLineColor, shape.Color);
            shape.StrokeWidth = settings.DrawLineWidth;
            shape.BorderStyle = DrawStylePanel.NormalizeDashKind(settings.DrawLineStyle);
            return;
        }

        shape.HasFill = settings.DrawShapeHasFill;
        // The fill colour is only overwritten when fill is enabled, so a shape with fill off keeps
        // its previous FillColor.
        if (settings.DrawShapeHasFill)
            shape.FillColor = ColorRgba.FromHex(settings.DrawShapeFillColor, shape.FillColor);
        shape.Color = ColorRgba.FromHex(settings.DrawShapeStrokeColor, shape.Color);
        shape.StrokeWidth = settings.DrawShapeStrokeWidth;
        shape.BorderStyle = DrawStylePanel.NormalizeDashKind(settings.DrawShapeStrokeStyle);
    }

    /// <summary>
    /// Freeform and CurveSurface are not in this list. They are drawn in vertex mode but are styled
    /// with the shape stroke and fill settings.
    /// </summary>
    private static bool IsOpenPathKind(ShapeKind kind) =>
        kind is ShapeKind.Line or ShapeKind.Arrow or ShapeKind.DoubleArrow or ShapeKind.Polyline
            or ShapeKind.Bezier or ShapeKind.BezierArrow or ShapeKind.ElbowConnector;

    private void IconBtn_Click(object sender, RoutedEventArgs e)
    {
        // 隐藏之前 Popup
        CloseToolPopup();

        var d = new IconInsertDialog();
        d.IconSelected += info =>
        {
            InsertIcon(info);
        };
        d.RequestClose += () => { CloseToolPopup(); };
        ShowToolPopup(d, this);
    }

    private void MindMapBtn_Click(object sender, RoutedEventArgs e)
    {
        CloseToolPopup();
        var d = new MindMapDialog();
        d.LayoutSelected += kind => InsertMindMap(kind);
        d.RequestClose += () => { CloseToolPopup(); };
        ShowToolPopup(d, this);
    }

    /// <summary>
    /// Builds a root node with two children and adds it inside a 400x300 box around the canvas
    /// centre. It then re-centres the element using whatever size LayoutBounds has after
    /// AddMindMap. Example: a 1600x900 canvas with a 500x200 layout gets Left 550 and Top 350.
    /// </summary>
    private void InsertMindMap(MindMapLayoutKind kind)
    {
        var page = _engine.Document.CurrentPage;
        if (page is null) return;

        var root = new MindMapNode("中心主题");
        root.AddChild("主题 1");
        root.AddChild("主题 2");

        var canvasW = _engine.Viewport.CanvasWidth;
        var canvasH = _engine.Viewport.CanvasHeight;
        var centerX = canvasW / 2f;
        var centerY = canvasH / 2f;

        var bounds = new Bounds(centerX - 200, centerY - 150, centerX + 200, centerY + 150);
        var el = _engine.AddMindMap(root, kind, bounds);

        var w = el.LayoutBounds.Width;
        var h = el.LayoutBounds.Height;
        el.LayoutBounds = new Bounds(centerX - w / 2, centerY - h / 2, centerX + w / 2, centerY + h / 2);

        // Clears the previous selection before selecting the new element.
        _engine.Deselect();
        _engine.SelectElement(el);
        RebuildMediaControls();
        InvalidateCanvas();
        UpdateStatus();
    }

    private void InsertIcon(IconInfo info)
    {
        var page = _engine.Document.CurrentPage;
        if (page is null) return;

        // Icon width is one eighth of the canvas width, and height is width divided by the aspect
        // ratio. Example: a 1600-wide canvas gives width 200; a 400x200 image has ratio 2, so
        // height is 100.
        var sz = _engine.Viewport.CanvasWidth / 8f;
        var ar = 1f;
        if (info.Kind == IconKind.Image)
            ar = GetIconImageAspect(info);
        var w = sz;
        var h = sz / ar;
        var cx = _engine.Viewport.CanvasWidth / 2f;
        var cy = _engine.Viewport.CanvasHeight / 2f;
        var bounds = new Bounds(cx - w / 2, cy - h / 2, cx + w / 2, cy + h / 2);
        var el = _engine.AddIcon(info, bounds);
        el.AspectRatio = ar;
        _engine.Deselect();
        _engine.SelectElement(el);
        RebuildMediaControls();
        InvalidateCanvas();
        UpdateStatus();
    }

    /// <summary>右键进入「更改图标...」：打开图库选择器，应用到目标图标保留其边界与颜色。</summary>
    private void BeginChangeIcon(IconElement icon)
    {
        CloseToolPopup();
        var d = new IconInsertDialog();
        d.IconSelected += info => ApplyIconChange(icon, info);
        d.RequestClose += () => { CloseToolPopup(); };
        ShowToolPopup(d, this);
    }

    /// <summary>
    /// Applies a picked item to the icon stored in _iconChangeTarget, and does nothing when no
    /// target is set.
    /// </summary>
    private void IconChangePicker_IconSelected(IconInfo info)
    {
        if (_iconChangeTarget is not { } icon) return;
        ApplyIconChange(icon, info);
    }

    /// <summary>把图标替换为指定图库对象，保留原有边界与填充颜色。</summary>
    private void ApplyIconChange(IconElement icon, IconInfo info)
    {
        if (_engine.Document.CurrentPage is null) return;

        var newImageData = "";
        // Image bytes are saved through the asset store. The extension is .jpg when the MIME type
        // contains "jpeg" and .png otherwise. Any failure leaves the image data empty, and the
        // change still goes ahead.
        if (info.Kind == IconKind.Image && info.ImageData is { Length: > 0 })
        {
            try
            {
                var ext = !string.IsNullOrEmpty(info.ImageMime) && info.ImageMime.Contains("jpeg", StringComparison.OrdinalIgnoreCase) ? ".jpg" : ".png";
                newImageData = _engine.Assets.SaveImageBytes(info.ImageData, "icon" + ext);
            }
            catch { newImageData = ""; }
        }

        // The snapshot keeps the icon's own fill colour and aspect ratio, using 1 when the ratio
        // is not positive. Everything else comes from the picked item. A non-positive view box
        // size falls back to IconInfo.DefaultViewBoxSize.
        var newSnap = new IconSnapshot(
            info.Kind,
            (ShapeKind)info.ShapeKind,
            info.SvgData ?? "",
            info.HasFill,
            icon.FillColor,
            newImageData,
            icon.AspectRatio > 0 ? icon.AspectRatio : 1f,
            info.ViewBoxSize > 0 ? info.ViewBoxSize : IconInfo.DefaultViewBoxSize);

        var oldBounds = icon.LayoutBounds;
        // Runs through History so the change can be undone, passing the current bounds to the
        // command.
        _engine.History.Execute(new Elvavio.Engine.Commands.ChangeIconCommand(icon, newSnap, oldBounds));
        RebuildMediaControls();
        SyncMediaControls();
        InvalidateCanvas();
        SelectionOverlay.InvalidateVisual();
        UpdateStatus();
    }

    /// <summary>
    /// Reads only the first frame's pixel size. Empty data, a zero dimension or any decode error
    /// gives 1. Example: a 640x480 image gives about 1.333.
    /// </summary>
    private static float GetIconImageAspect(IconInfo info)
    {
        var data = info.ImageData;
        if (data is null || data.Length <= 0) return 1f;
        try
        {
            using var ms = new MemoryStream(data);
            var frame = System.Windows.Media.Imaging.BitmapDecoder.Create(ms,
                System.Windows.Media.Imaging.BitmapCreateOptions.DelayCreation,
                System.Windows.Media.Imaging.BitmapCacheOption.None).Frames[0];
            int pw = frame.PixelWidth, ph = frame.PixelHeight;
            if (pw <= 0 || ph <= 0) return 1f;
            return (float)pw / ph;
        }
        catch { return 1f; }
    }

    private void TableBtn_Click(object sender, RoutedEventArgs e)
    {
        if (_engine.Document.CurrentPage is null) return;

        // 清掉上一次未提交的数字键盘，避免误吃输入
        if (_tableInsertDialog is not null)
        {
            _tableInsertDialog.Confirmed -= OnTableInsertConfirmed;
            _tableInsertDialog = null;
        }

        CloseToolPopup();

        var keypad = new TableInsertDialog();
        keypad.Confirmed += OnTableInsertConfirmed;
        _tableInsertDialog = keypad;
        keypad.RequestClose += CloseToolPopup;

        // 弹出位置靠近"绘制表格"按钮
        ShowToolPopup(keypad, TableBtn, System.Windows.Controls.Primitives.PlacementMode.Bottom);
    }

    private void OnTableInsertConfirmed(int rows, int cols)
    {
        // Clears the pending reference first, so the next TableBtn_Click does not treat this
        // finished dialog as open.
        _tableInsertDialog = null;
        if (_engine.Document.CurrentPage is null) return;

        // 默认画布中心附近一个 cols×colW by rows×rowH 的尺寸，但不超过当前画布
        var canvasW = _engine.Viewport.CanvasWidth;
        var canvasH = _engine.Viewport.CanvasHeight;
        var colW = 120f;
        var rowH = 40f;
        // Uses 120 per column and 40 per row, capped at 70% of canvas width and 60% of canvas
        // height. On a 1600x900 canvas, 5 columns by 3 rows gives 600x120. With 20 columns the
        // width would be 2400, so it is capped at 1120.
        var defaultW = Math.Min(cols * colW, canvasW * 0.7f);
        var defaultH = Math.Min(rows * rowH, canvasH * 0.6f);
        var cx = canvasW / 2f;
        var cy = canvasH / 2f;
        var bounds = new Bounds(cx - defaultW / 2, cy - defaultH / 2, cx + defaultW / 2, cy + defaultH / 2);

        var el = _engine.InsertTable(bounds, rows, cols);
        RebuildMediaControls();
        _engine.SelectElement(el);
        InvalidateCanvas();
        SelectionOverlay.InvalidateVisual();
        StatusText.Text = $"已插入 {rows}×{cols} 表格（Ctrl+V 可粘贴 Excel 表格数据）";
    }

    private void VideoButtonBtn_Click(object sender, RoutedEventArgs e)
    {
        if (_engine.Document.CurrentPage is null) return;
        if (_videoButtonInsertDialog is not null)
        {
            _videoButtonInsertDialog.Confirmed -= OnVideoButtonInsertConfirmed;
            _videoButtonInsertDialog = null;
        }
        CloseToolPopup();
        var dlg = new VideoButtonInsertDialog();
        dlg.Confirmed += OnVideoButtonInsertConfirmed;
        _videoButtonInsertDialog = dlg;
        dlg.RequestClose += CloseToolPopup;
        ShowToolPopup(dlg, this);
    }

    private void OnVideoButtonInsertConfirmed(string buttonText)
    {
        _videoButtonInsertDialog = null;
        // The whole insertion sits in a try, so any failure is reported through ShowFailure
        // instead of escaping the event handler.
        try
        {
            if (_engine.Document.CurrentPage is null) return;
            var canvasW = _engine.Viewport.CanvasWidth;
            var canvasH = _engine.Viewport.CanvasHeight;
            // A canvas with zero or negative size inserts nothing.
            if (canvasW <= 0 || canvasH <= 0) return;
            // Button width is 280, capped at 40% of the canvas width; a 500-wide canvas gives 200.
            // Height is fixed at 64.
            var defaultButtonW = Math.Min(280f, canvasW * 0.4f);
            var defaultButtonH = 64f;
            var cx = canvasW / 2f;
            var cy = canvasH / 2f;
            var bounds = new Bounds(cx - defaultButtonW / 2, cy - defaultButtonH / 2, cx + defaultButtonW / 2, cy + defaultButtonH / 2);

            var vb = _engine.InsertVideoButton(bounds, buttonText);
            // 视频显示框默认放按钮下方，宽度与按钮一致，高度按比例
            var videoW = defaultButtonW;
            // The video box sits 24 below the button, at the same width. Its height comes from the
            // element's VideoAspectRatio; for example, width 280 at 16:9 gives 157.5.
            var videoH = videoW / vb.VideoAspectRatio;
            vb.VideoBounds = new Bounds(cx - defaultButtonW / 2, cy + defaultButtonH / 2 + 24,
                                        cx + defaultButtonW / 2, cy + defaultButtonH / 2 + 24 + videoH);
            RebuildMediaControls();
            _engine.SelectElement(vb);
            InvalidateCanvas();
            SelectionOverlay.InvalidateVisual();

            // 弹窗 → 绑定视频
            BindVideoToButton(vb);
        }
        catch (Exception ex)
        {
            ShowFailure("插入视频按钮组失败", ex);
        }
    }

    private void BindVideoToButton(VideoButtonElement vb)
    {
        // 弹出文件对话框
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "选择要绑定的视频文件",
            Filter = "视频文件|*.mp4;*.mkv;*.avi;*.mov;*.wmv;*.flv;*.webm;*.m4v|所有文件|*.*"
        };
        // Cancelling the dialog, or picking a path that no longer exists, leaves the button
        // unbound.
        if (dialog.ShowDialog() != true) return;

        var path = dialog.FileName;
        if (!File.Exists(path)) return;

        try
        {
            // The bound element starts inactive, so the video only appears once it is played or
            // selected.
            vb.VideoSource = path;
            vb.BindKind = MediaBindKind.Video;
            vb.IsActive = false;
            // Loads the file only if a player already exists for this id. When video info arrives,
            // it recomputes the aspect ratio and the box height, keeping left, top and width.
            // Example: a 1920x1080 video in a 280-wide box gives height 157.5.
            if (_videoButtonPlayers.TryGetValue(vb.Id, out var player))
            {
                player.Load(path);
                player.VideoInfoLoaded += (_, _) =>
                {
                    try
                    {
                        var w = player.VideoWidth;
                        var h = player.VideoHeight;
                        if (w > 0 && h > 0)
                        {
                            vb.VideoAspectRatio = (float)w / h;
                            // 更新视频框高度（保持宽度不变）
                            var vb_bounds = vb.VideoBounds;
                            var newH = vb_bounds.Width / vb.VideoAspectRatio;
                            vb.VideoBounds = new Bounds(vb_bounds.Left, vb_bounds.Top, vb_bounds.Right, vb_bounds.Top + newH);
                            SyncMediaControls();
                        }
                    }
                    catch (Exception) { }
                };
            }
            StatusText.Text = $"已为按钮组绑定视频：{Path.GetFileName(path)}（点击播放/暂停，关闭隐藏）";
            InvalidateCanvas();
        }
        catch (Exception ex)
        {
            ShowFailure("绑定视频失败", ex);
        }
    }

    private void SyncVideoButtonPlayer(VideoButtonElement vb)
    {
        if (!_videoButtonPlayers.TryGetValue(vb.Id, out var player)) return;
        // The player is shown only when the element has video and is either selected or active. It
        // is drawn at z-index 1000 so it sits above the other overlay children. Hiding it also
        // pauses and mutes it.
        var show = (vb.IsSelected || vb.IsActive) && vb.HasVideo;
        if (show)
        {
            player.Visibility = Visibility.Visible;
            ApplyMediaBounds(player, vb.VideoBounds, 0);
            Panel.SetZIndex(player, 1000);
        }
        else
        {
            player.Visibility = Visibility.Collapsed;
            player.Pause();
            player.SetMute(true);
        }
    }

    /// <summary>
    /// Creates at most one player per element id. A new player starts hidden, with interaction off,
    /// and is added to MediaOverlay. Later rebuilds reuse the existing player and only attach the
    /// control's handlers.
    /// </summary>
    private void AttachVideoButtonHandlers(VideoButtonControl vbCtrl, VideoButtonElement vb)
    {
        // 创建内部播放器
        if (!_videoButtonPlayers.TryGetValue(vb.Id, out var player))
        {
            player = new Elvavio.Player.VideoPlayerControl();
            player.InteractionEnabled = false;
            _videoButtonPlayers[vb.Id] = player;
            MediaOverlay.Children.Add(player);
            player.Visibility = Visibility.Collapsed;
            if (!string.IsNullOrEmpty(vb.VideoSource))
                player.Load(vb.VideoSource);
        }

        vbCtrl.PlayToggleClicked += screenPt =>
        {
            // Does nothing without video. If active, it pauses and deactivates both the element
            // and MediaBindingManager. Otherwise it selects the element, activates it and plays.
            if (!vb.HasVideo) return;
            if (vb.IsActive)
            {
                player.Pause();
                vb.Deactivate();
                MediaBindingManager.Deactivate(vb);
                StatusText.Text = $"已暂停：{Path.GetFileName(vb.VideoSource)}";
            }
            else
            {
                _engine.SelectElement(vb);
                MediaBindingManager.Activate(vb);
                player.Play();
                StatusText.Text = $"播放中：{Path.GetFileName(vb.VideoSource)}";
            }
            vbCtrl.InvalidateVisual();
            SyncMediaControls();
            SelectionOverlay.InvalidateVisual();
        };

        vbCtrl.CloseClicked += screenPt =>
        {
            // 关闭视频显示
            if (vb.IsActive) player.Pause();
            vb.Deactivate();
            MediaBindingManager.Deactivate(vb);
            vbCtrl.InvalidateVisual();
            SyncMediaControls();
            SelectionOverlay.InvalidateVisual();
            StatusText.Text = "已关闭视频";
        };

        vbCtrl.BodyClicked += screenPt =>
        {
            _engine.SelectElement(vb);
            SyncMediaControls();
            SelectionOverlay.InvalidateVisual();
        };
    }

    /// <summary>
    /// Turns input on or off for every overlay control. Video players use InteractionEnabled rather
    /// than IsHitTestVisible.
    /// </summary>
    private void SetInteractiveHitTest(bool enabled)
    {
        foreach (var c in _imageControls.Values) c.IsHitTestVisible = enabled;
        foreach (var c in _textControls.Values) c.IsHitTestVisible = enabled;
        foreach (var c in _hyperlinkBadges.Values) c.IsHitTestVisible = enabled;
        foreach (var v in _videoPlayers.Values) v.InteractionEnabled = enabled;
        foreach (var c in _videoButtonControls.Values) c.IsHitTestVisible = enabled;
        foreach (var v in _videoButtonPlayers.Values) v.InteractionEnabled = enabled;
    }

    private void ExitDrawModesAndRestore()
    {
        // Clears every draw and text-placement flag together, so no mode survives the exit.
        _drawingShapeKind = null; _drawingShapeDrag = false;
        _bezierDrawing = false; _bezierPoints.Clear(); _bezierTangents.Clear(); _bezierTangentDragging = false; _bezierTangentIndex = -1;
        _isPlacingText = false; _placingTextDrag = false;
        CanvasElement.Cursor = System.Windows.Input.Cursors.Arrow;
        SetInteractiveHitTest(true);
    }

    private void EnterShapeDrawMode(ShapeKind kind)
    {
        _drawingShapeKind = kind;
        // Turns off overlay hit testing first, so clicks on images, text or players reach the
        // canvas drawing code.
        SetInteractiveHitTest(false);
        // These five kinds use click-to-place vertex drawing with fresh point lists. All other
        // kinds use drag drawing.
        if (kind == ShapeKind.Bezier || kind == ShapeKind.BezierArrow || kind == ShapeKind.Freeform || kind == ShapeKind.CurveSurface || kind == ShapeKind.Polyline)
        {
            _bezierDrawing = true;
            _bezierPoints.Clear();
            _bezierTangents.Clear();
            _bezierTangentDragging = false;
            _bezierTangentIndex = -1;
            CanvasElement.Cursor = System.Windows.Input.Cursors.Cross;
            var name = GetShapeName(kind);
            // Only Freeform and Polyline get the hint about dragging out control points and
            // finishing with a right click.
            var hasTangent = kind == ShapeKind.Freeform || kind == ShapeKind.Polyline;
            StatusText.Text = hasTangent
                ? $"{name}：单击放置顶点，按住拖动可拉出曲线控制点，双击/右键结束（Esc 取消）"
                : $"{name}：单击放置顶点，双击结束（Esc 取消）";
            return;
        }
        _bezierDrawing = false;
        CanvasElement.Cursor = System.Windows.Input.Cursors.Cross;
        StatusText.Text = $"形状模式：拖拽绘制{GetShapeName(kind)}（Esc 取消）";
    }

    /// <summary>绘制过程右键：弹出「完成 / 取消」菜单（结束绘制，或放弃已放置的点）。</summary>
    private void ShowDrawContextMenu()
    {
        var target = (System.Windows.UIElement)CanvasElement;
        if (target is null) return;
        var menu = new System.Windows.Controls.ContextMenu
        {
            PlacementTarget = target,
            Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint
        };

        var finishItem = new System.Windows.Controls.MenuItem { Header = "绘制完成" };
        // Finishing needs at least 2 placed points; below that the item is disabled and the
        // tooltip says why.
        finishItem.IsEnabled = _bezierPoints.Count >= 2;
        finishItem.ToolTip = _bezierPoints.Count >= 2 ? null : "至少需要放置 2 个点";
        finishItem.Click += (_, _) =>
        {
            FbLog($"[绘制] 右键菜单 → 绘制完成（点数={_bezierPoints.Count}）");
            FinishBezierDraw();
        };
        var cancelItem = new System.Windows.Controls.MenuItem { Header = "取消绘制" };
        cancelItem.Click += (_, _) =>
        {
            FbLog($"[绘制] 右键菜单 → 取消绘制（丢弃点数={_bezierPoints.Count}）");
            CancelBezierDraw();
        };

        menu.Items.Add(finishItem);
        menu.Items.Add(new System.Windows.Controls.Separator());
        menu.Items.Add(cancelItem);
        menu.IsOpen = true;
    }

    /// <summary>撤销/重做/切页后清理过期的顶点编辑句柄（被编辑图形已被删除或切页）。</summary>
    private void PruneStaleVertexEdit()
    {
        // Does nothing unless a vertex edit is in progress. The edit is dropped when there is no
        // current page, or when the edited id is no longer among the page's elements.
        if (_bezierEditingId is null) return;
        var page = _engine?.Document?.CurrentPage;
        if (page is null)
        {
            _bezierEditingId = null;
            return;
        }
        var id = _bezierEditingId.Value;
        bool exists = page.Elements.Any(el => el.Id == id);
        if (!exists)
        {
            _bezierEditingId = null;
            SelectionOverlay?.InvalidateVisual();
        }
    }

    private void CancelBezierDraw()
    {
        _bezierDrawing = false;
        _bezierPoints.Clear();
        _bezierTangents.Clear();
        _bezierTangentDragging = false;
        _bezierTangentIndex = -1;
        // Releases mouse capture before ExitDrawModesAndRestore clears the draw kind and restores
        // the arrow cursor and hit testing.
        ReleaseCanvasCapture();
        ExitDrawModesAndRestore();
        InvalidateCanvas();
        SelectionOverlay.InvalidateVisual();
        UpdateStatus();
    }
}
