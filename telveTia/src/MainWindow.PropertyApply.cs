using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Elvavio.Engine.Core;
using Elvavio.Engine.Document;
using Elvavio.Engine.Media;
using Elvavio.Engine.Rendering;
using SkiaSharp;
using WpfCanvas = System.Windows.Controls.Canvas;
using WpfPoint = System.Windows.Point;

namespace telveTia;

public partial class MainWindow
{
    /// <summary>
    /// Maps a board element to its dedicated WPF control (the same mapping
    /// RefreshMediaViews uses). Null when the element has no media host.
    /// </summary>
    private FrameworkElement? GetElementHost(BoardElement el) => el switch
    {
        ImageItem img => _imageControls.GetValueOrDefault(img.Id),
        VideoItem vid => _videoPlayers.GetValueOrDefault(vid.Id),
        TextElement txt => _textControls.GetValueOrDefault(txt.Id),
        ShapeElement sh => _shapeControls.GetValueOrDefault(sh.Id),
        PdfItem pdf => _pdfControls.GetValueOrDefault(pdf.Id),
        _ => null
    };

    private static bool IsGeometryAdjustHandle(SelectionHandle handle) =>
        handle == SelectionHandle.ShapeOutlineHandle ||
        handle == SelectionHandle.ShapeFillHandle ||
        (int)handle >= (int)SelectionHandle.IconNormalizedAnchorBase;

    /// <summary>
    /// The single handle-drag closing routine shared by the mouse-up and lost-
    /// capture paths. Order: clear the captured-handle state FIRST, then remove the
    /// preview host / restore the original, THEN end or cancel the engine's handle
    /// drag. Returns false when no handle drag is active.
    /// </summary>
    private bool EndHandleDragUi(bool commit)
    {
        // Returning false here lets both the mouse-up and lost-capture paths call this without
        // checking first; a second call does nothing.
        if (!_isDraggingHandle) return false;
        // The drag flags are cleared before any UI or engine work, so anything reacting to the
        // teardown sees no active handle drag.
        _isDraggingHandle = false;
        _draggingHandle = SelectionHandle.None;
        // Removing the preview host and showing the original comes before the engine's end or
        // cancel call, matching the order set out in the summary above.
        SetPreviewOpacity(false);
        if (commit) _engine.EndHandleDrag();
        else _engine.CancelHandleDrag();
        return true;
    }

    /// <summary>
    /// Shows or removes the on-top drag-preview host. While previewing, the
    /// original control is hidden for the handles in HandlesThatHideOriginal and
    /// for geometry-adjust handles; when the preview ends, the host is removed and
    /// the original is shown again. Always invalidates SelectionOverlay.
    /// </summary>
    private void SetPreviewOpacity(bool preview)
    {
        if (preview)
        {
            SyncPreviewHost();
            // Only the listed handles and geometry-adjust handles hide the original. For other
            // handles the original stays visible under the half-transparent preview.
            if (Array.IndexOf(HandlesThatHideOriginal, _draggingHandle) >= 0 || IsGeometryAdjustHandle(_draggingHandle))
                SetOriginalElementVisibility(false);
        }
        else
        {
            HidePreviewHost();
            // Visibility is restored on every preview end, even when the original was never
            // hidden; setting it to Visible again has no visible effect.
            SetOriginalElementVisibility(true);
        }
        // The Skia overlay is repainted in both directions so selection chrome follows the preview
        // host appearing or going away.
        SelectionOverlay.InvalidateVisual();
    }

    /// <summary>
    /// Shows or hides the WPF control(s) of the engine's drag target element.
    /// Groups expand recursively into their children.
    /// </summary>
    private void SetOriginalElementVisibility(bool visible)
    {
        var original = _engine.DragTargetElement;
        if (original is null) return;
        SetElementControlVisibility(original, visible);
    }

    private void SetElementControlVisibility(BoardElement el, bool visible)
    {
        if (el is GroupElement group)
        {
            foreach (var child in group.Children)
                SetElementControlVisibility(child, visible);
            return;
        }

        var visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        switch (el)
        {
            case ImageItem img when _imageControls.TryGetValue(img.Id, out var ic):
                ic.Visibility = visibility;
                return;
            case ShapeElement sh when _shapeControls.TryGetValue(sh.Id, out var sc):
                sc.Visibility = visibility;
                return;
            case TextElement txt when _textControls.TryGetValue(txt.Id, out var tc):
                tc.Visibility = visibility;
                return;
            case PdfItem pdf when _pdfControls.TryGetValue(pdf.Id, out var pc):
                pc.Visibility = visibility;
                return;
            case TableElement table when _tableControls.TryGetValue(table.Id, out var tableControl):
                tableControl.Visibility = visibility;
                return;
            case VideoButtonElement vbtn when _videoButtonControls.TryGetValue(vbtn.Id, out var vbc):
                vbc.Visibility = visibility;
                return;
        }
    }

    /// <summary>
    /// Creates/updates the WPF host that paints the live drag preview on top of
    /// every media control, reading the engine's DragPreviewElement. The host is
    /// rebuilt when it no longer matches the preview element's type, and always
    /// for groups.
    /// </summary>
    private void SyncPreviewHost()
    {
        var preview = _engine.DragPreviewElement;
        if (preview is null)
        {
            HidePreviewHost();
            return;
        }

        // Rebuild when the host no longer matches the preview, and always for groups.
        if (_dragPreviewHost is not null && (!IsPreviewHostCompatible(_dragPreviewHost, preview) || preview is GroupElement))
            HidePreviewHost();
        if (_dragPreviewHost is null)
        {
            _dragPreviewHost = CreatePreviewHost(preview);
            // Element kinds with no preview host leave _dragPreviewHost null, so the next sync
            // tries to create one again.
            if (_dragPreviewHost is null) return;
            // These handles show the element as it will look after the drag, so the preview is
            // fully opaque. Other handles, such as resize, show a 50% ghost.
            bool pixelFaithfulPreview = _draggingHandle == SelectionHandle.Move
                || _draggingHandle == SelectionHandle.Fill
                || _draggingHandle == SelectionHandle.Outline
                || _draggingHandle == SelectionHandle.Rotate
                || _draggingHandle == SelectionHandle.Shadow
                || IsGeometryAdjustHandle(_draggingHandle);
            _dragPreviewHost.Opacity = pixelFaithfulPreview ? 1.0 : 0.5;
            // The preview must not catch mouse input, or it would take hits away from the handles
            // and the canvas under it.
            _dragPreviewHost.IsHitTestVisible = false;
            // Added to MediaOverlay (above every media host and the Skia
            // overlay) so the manipulated element is never hidden behind an
            // opaque original. MediaOverlay is an actual Canvas (WPF host,
            // SelectionOverlay is the SKElement).
            MediaOverlay.Children.Add(_dragPreviewHost);
            // int.MaxValue - 1 keeps one z-slot above the preview free for anything that must sit
            // over it.
            WpfCanvas.SetZIndex(_dragPreviewHost, int.MaxValue - 1);
        }
        // Bounds are written on every sync, not only on creation, because the preview element
        // changes as the drag goes on.
        ApplyPreviewBounds(_dragPreviewHost, preview);
    }

    private void HidePreviewHost()
    {
        // Calling this with no host does nothing, so it is used freely as a reset before
        // rebuilding.
        if (_dragPreviewHost is null) return;
        MediaOverlay.Children.Remove(_dragPreviewHost);
        _dragPreviewHost = null;
    }

    /// <summary>
    /// Image and text previews both use a Border, so a Border host is reused when the preview
    /// switches between those two kinds.
    /// </summary>
    private static bool IsPreviewHostCompatible(FrameworkElement host, BoardElement preview) =>
        (host is ShapeControl && preview is ShapeElement) ||
        (host is Border && preview is ImageItem) ||
        (host is Border && preview is TextElement) ||
        (host is PdfControl && preview is PdfItem) ||
        (host is WpfCanvas && preview is GroupElement);

    /// <summary>
    /// Builds the on-top drag-preview WPF host for a preview element. A group
    /// gets a Canvas holding one positioned host per child; element kinds
    /// without a preview host yield null.
    /// </summary>
    private FrameworkElement? CreatePreviewHost(BoardElement preview)
    {
        switch (preview)
        {
            case GroupElement group:
                var panel = new WpfCanvas();
                foreach (var child in group.Children)
                {
                    var childHost = CreatePreviewHost(child);
                    // Children without a preview host are skipped, so the panel can hold fewer
                    // hosts than the group has children.
                    if (childHost is null) continue;
                    ApplyPreviewBounds(childHost, child);
                    panel.Children.Add(childHost);
                }
                return panel;
            case ShapeElement shape:
                return new ShapeControl(shape);
            case ImageItem img:
                return CreateImageControl(img);
            case TextElement txt:
                return CreateTextControl(txt);
            case PdfItem pdf:
                return CreatePdfControl(pdf);
            default:
                return null;
        }
    }

    /// <summary>
    /// Writes the preview element's bounds + rotation into an existing host.
    /// Group hosts a Canvas of per-child hosts and walks them in order so each
    /// child host pairs with the matching child preview element.
    /// </summary>
    private void ApplyPreviewBounds(FrameworkElement host, BoardElement preview)
    {
        switch (preview)
        {
            case GroupElement group when host is WpfCanvas panel:
                // Children are walked in order alongside the panel's hosts. A child whose kind does
                // not match the next host had no host created, so it is passed over without
                // consuming one.
                for (int i = 0, j = 0; i < group.Children.Count && j < panel.Children.Count; i++)
                {
                    var childHost = (FrameworkElement)panel.Children[j];
                    if (!IsPreviewHostCompatible(childHost, group.Children[i])) continue;
                    ApplyPreviewBounds(childHost, group.Children[i]);
                    j++;
                }
                return;
            case ShapeElement shape when host is ShapeControl shapeCtrl:
                ApplyShapeBounds(shapeCtrl, shape);
                return;
            case ImageItem img when host is Border imgBorder:
                ApplyMediaBounds(imgBorder, img.LayoutBounds, img.Rotation);
                return;
            case TextElement txt when host is Border txtBorder:
                ApplyMediaBounds(txtBorder, txt.LayoutBounds, txt.Rotation);
                return;
            case PdfItem pdf when host is PdfControl pdfCtrl:
                // PDF items are always placed with zero rotation, whatever the element holds.
                ApplyMediaBounds(pdfCtrl, pdf.LayoutBounds, 0f);
                return;
        }
    }

    /// <summary>
    /// Rebuilds the board-owned hyperlink badge controls for every linked
    /// image/text/shape/icon element of the current page.
    /// </summary>
    private void RebuildHyperlinkBadges()
    {
        // Every badge is removed and rebuilt from scratch, so the dictionary never keeps badges
        // for elements that were deleted or lost their link.
        foreach (var badge in _hyperlinkBadges.Values)
            MediaOverlay.Children.Remove(badge);
        _hyperlinkBadges.Clear();

        foreach (var el in _engine.Document.CurrentPage.Elements)
        {
            (HyperlinkKind kind, string target, bool useInternal)? link = el switch
            {
                ImageItem img when img.Hyperlink != HyperlinkKind.None => (img.Hyperlink, img.HyperlinkTarget, img.UseInternalTool),
                VideoItem vid when vid.Hyperlink != HyperlinkKind.None => (vid.Hyperlink, vid.HyperlinkTarget, vid.UseInternalTool),
                TextElement txt when txt.Hyperlink != HyperlinkKind.None => (txt.Hyperlink, txt.HyperlinkTarget, txt.UseInternalTool),
                ShapeElement sh when sh.Hyperlink != HyperlinkKind.None => (sh.Hyperlink, sh.HyperlinkTarget, sh.UseInternalTool),
                IconElement icon when icon.Hyperlink != HyperlinkKind.None => (icon.Hyperlink, icon.HyperlinkTarget, icon.UseInternalTool),
                _ => null
            };
            if (link == null) continue;

            var badge = CreateHyperlinkBadge();
            // The element is kept in Tag so the click handler can send it to the matching
            // ExecuteHyperlink overload.
            badge.Tag = el;
            badge.MouseLeftButtonUp += HyperlinkBadge_Click;
            _hyperlinkBadges[el.Id] = badge;
            MediaOverlay.Children.Add(badge);
        }
    }

    /// <summary>
    /// The WPF control that hosts an icon: its ShapeControl when present,
    /// otherwise its WPF Image host.
    /// </summary>
    private FrameworkElement? GetIconHostControl(IconElement icon)
    {
        // A ShapeControl host takes priority over the Image host when an icon has both.
        if (_iconControls.TryGetValue(icon.Id, out var ctrl)) return ctrl;
        return _iconImageControls.GetValueOrDefault(icon.Id);
    }

    private void HyperlinkBadge_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is Border badge)
        {
            switch (badge.Tag)
            {
                // MediaItem is matched first, so image and video items go through the media
                // overload.
                case MediaItem media:
                    ExecuteHyperlink(media);
                    break;
                case TextElement text:
                    ExecuteHyperlink(text);
                    break;
                case ShapeElement shape:
                    ExecuteHyperlink(shape);
                    break;
                case IconElement icon:
                    ExecuteHyperlink(icon);
                    break;
            }
        }
        // The click is marked handled even when the sender or tag does not match, so a badge click
        // never reaches the canvas underneath.
        e.Handled = true;
    }

    private void ApplyShapeBounds(ShapeControl control, ShapeElement shape)
    {
        var bounds = shape.GetBounds();
        var topLeft = _engine.Viewport.ToScreen(new PointF2(bounds.Left, bounds.Top));
        var bottomRight = _engine.Viewport.ToScreen(new PointF2(bounds.Right, bounds.Bottom));
        // Width and height are clamped to at least 1 pixel, so a zero-size or inverted shape still
        // gets a valid control size.
        double width = Math.Max(1, bottomRight.X - topLeft.X);
        double height = Math.Max(1, bottomRight.Y - topLeft.Y);
        double currentLeft = WpfCanvas.GetLeft(control);
        double currentTop = WpfCanvas.GetTop(control);
        // A NaN size or position means the control has never been placed. Otherwise it is moved
        // only when it is off by more than half a pixel, which avoids layout passes for tiny
        // changes. For example, a width of 100.3 against 100.0 is left as it is.
        if (double.IsNaN(control.Width) || double.IsNaN(control.Height) || double.IsNaN(currentLeft) || double.IsNaN(currentTop) ||
            Math.Abs(control.Width - width) > 0.5 || Math.Abs(control.Height - height) > 0.5 ||
            Math.Abs(currentLeft - topLeft.X) > 0.5 || Math.Abs(currentTop - topLeft.Y) > 0.5)
        {
            control.Width = width;
            control.Height = height;
            WpfCanvas.SetLeft(control, topLeft.X);
            WpfCanvas.SetTop(control, topLeft.Y);
        }
        // Rotation is stored in radians. For example, π/2 becomes 90 degrees.
        double rotationDegrees = shape.Rotation * 180.0 / Math.PI;
        // Rotations under 0.01 degrees clear the transform instead of applying a near-identity
        // rotation.
        if (Math.Abs(rotationDegrees) > 0.01)
        {
            // Rotation is about the centre of the control, matching rotation about the centre of
            // the element's bounds.
            control.RenderTransformOrigin = new WpfPoint(0.5, 0.5);
            control.RenderTransform = new System.Windows.Media.RotateTransform(rotationDegrees);
        }
        else control.RenderTransform = null;
        // Geometry is refreshed on every call, even when the bounds did not move, so fill and
        // outline changes still show.
        control.RefreshGeometry();
    }

    private void ApplyIconBounds(ShapeControl control, IconElement icon)
    {
        var bounds = icon.GetBounds();
        var topLeft = _engine.Viewport.ToScreen(new PointF2(bounds.Left, bounds.Top));
        var bottomRight = _engine.Viewport.ToScreen(new PointF2(bounds.Right, bounds.Bottom));
        double width = Math.Max(1, bottomRight.X - topLeft.X);
        double height = Math.Max(1, bottomRight.Y - topLeft.Y);
        double currentLeft = WpfCanvas.GetLeft(control);
        double currentTop = WpfCanvas.GetTop(control);
        if (double.IsNaN(control.Width) || double.IsNaN(control.Height) || double.IsNaN(currentLeft) || double.IsNaN(currentTop) ||
            Math.Abs(control.Width - width) > 0.5 || Math.Abs(control.Height - height) > 0.5 ||
            Math.Abs(currentLeft - topLeft.X) > 0.5 || Math.Abs(currentTop - topLeft.Y) > 0.5)
        {
            control.Width = width;
            control.Height = height;
            WpfCanvas.SetLeft(control, topLeft.X);
            WpfCanvas.SetTop(control, topLeft.Y);
        }

        // Vertex rebuild and WPF effects only when Skia does not render the shape.
        if (!ShapeControl.RenderInSkia)
        {
            // Vertices are rebuilt from LayoutBounds on each call, so the vector outline follows
            // resizes.
            control.Shape.Vertices = IconElement.BuildVectorVertices(icon.VectorKind, icon.LayoutBounds);
            control.RefreshGeometry();
            control.InvalidateVisual();
            ApplyWpfEffects(icon);
        }
        double rotationDegrees = icon.Rotation * 180.0 / Math.PI;
        if (Math.Abs(rotationDegrees) > 0.01)
        {
            control.RenderTransformOrigin = new WpfPoint(0.5, 0.5);
            control.RenderTransform = new System.Windows.Media.RotateTransform(rotationDegrees);
        }
        else control.RenderTransform = null;
    }

    private void ApplyIconImageBounds(System.Windows.Controls.Image control, IconElement icon)
    {
        var bounds = icon.GetBounds();
        var topLeft = _engine.Viewport.ToScreen(new PointF2(bounds.Left, bounds.Top));
        var bottomRight = _engine.Viewport.ToScreen(new PointF2(bounds.Right, bounds.Bottom));
        double width = Math.Max(1, bottomRight.X - topLeft.X);
        double height = Math.Max(1, bottomRight.Y - topLeft.Y);
        double currentLeft = WpfCanvas.GetLeft(control);
        double currentTop = WpfCanvas.GetTop(control);
        if (double.IsNaN(control.Width) || double.IsNaN(control.Height) || double.IsNaN(currentLeft) || double.IsNaN(currentTop) ||
            Math.Abs(control.Width - width) > 0.5 || Math.Abs(control.Height - height) > 0.5 ||
            Math.Abs(currentLeft - topLeft.X) > 0.5 || Math.Abs(currentTop - topLeft.Y) > 0.5)
        {
            control.Width = width;
            control.Height = height;
            WpfCanvas.SetLeft(control, topLeft.X);
            WpfCanvas.SetTop(control, topLeft.Y);
        }
        double rotationDegrees = icon.Rotation * 180.0 / Math.PI;
        if (Math.Abs(rotationDegrees) > 0.01)
        {
            control.RenderTransformOrigin = new WpfPoint(0.5, 0.5);
            control.RenderTransform = new System.Windows.Media.RotateTransform(rotationDegrees);
        }
        else control.RenderTransform = null;
    }

    private void UpdateTextFontSize(Border textCtrl, float fontSize)
    {
        if (textCtrl.Child is not Grid textGrid) return;
        // The font size is scaled by the zoom level. For example, 12 at a scale of 2 becomes 24
        // screen units. RichTextBox children use ToScreenFontSize instead.
        double newFontSize = fontSize * _engine.Viewport.Scale;
        foreach (var child in textGrid.Children)
        {
            if (child is OutlinedTextBlock ob)
                ob.FontSize = newFontSize;
            else if (child is RichTextBox r)
                r.FontSize = ToScreenFontSize(fontSize, _engine.Viewport.Scale);
        }
    }

    private void SyncTextControlBoxSize(Border textCtrl, TextElement textItem)
    {
        if (textCtrl.Child is not Grid textGrid) return;
        // Sizing stops when the scale cannot be used, so the box keeps its last size and is not
        // set from a bad scale.
        if (!IsViewportScaleUsable) return;
        double boxWidth = textItem.LayoutBounds.Width * _engine.Viewport.Scale;
        double boxHeight = textItem.LayoutBounds.Height * _engine.Viewport.Scale;
        foreach (var child in textGrid.Children)
        {
            if (child is OutlinedTextBlock ob)
            {
                ob.BoxWidth = boxWidth;
                ob.BoxHeight = boxHeight;
            }
        }
    }

    private void SyncTextControlRuns(Border textCtrl, TextElement textItem)
    {
        if (textCtrl.Child is not Grid textGrid) return;
        if (!IsViewportScaleUsable) return;
        // Run font sizes are normalised before they are scaled to screen, so scaling works on
        // consistent values.
        NormalizeTextRunFontSizes(textItem);
        // With no runs, Runs is set to null instead of an empty list.
        var options = textItem.Runs.Count > 0 ? ScaleTextRunsToScreen(textItem.Runs, _engine.Viewport.Scale) : null;
        double lineHeight = ResolveTextLineHeightScreen(textItem, _engine.Viewport.Scale);
        foreach (var child in textGrid.Children)
        {
            if (child is OutlinedTextBlock ob)
            {
                ob.Runs = options;
                ob.LineHeight = lineHeight;
                ob.OutlineWidth = textItem.TextOutlineWidth * _engine.Viewport.Scale;
                // A missing outline colour clears the brush instead of keeping the one set
                // earlier.
                ob.OutlineColor = textItem.TextOutlineColor is { } outlineColor ? ToBrush(outlineColor) : null;
                ob.CharacterSpacing = textItem.CharacterSpacing * _engine.Viewport.Scale;
                // Paragraph spacing is stored in points. It is converted to pixels before the zoom
                // is applied.
                ob.ParagraphSpacingBefore = TypographyUnits.PointsToPixels(textItem.ParagraphSpacingBefore) * _engine.Viewport.Scale;
                ob.ParagraphSpacingAfter = TypographyUnits.PointsToPixels(textItem.ParagraphSpacingAfter) * _engine.Viewport.Scale;
                ob.TextEffects = textItem.TextEffects;
            }
        }
    }
}
