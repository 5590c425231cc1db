/*
 * Handles the side panels for selected elements: attachments, insertion and reordering for
 * mind-map nodes, tab switching for the mind-map, table and video panels with a shared layer
 * panel, and image border, opacity, shadow and reflection controls. Each mind-map edit runs as a
 * lambda passed to ExecuteMindMapStructureChange, and the redraw and status text follow that call.
 * Each image-style edit goes through ApplyStyle, which changes the engine's selected images and
 * then restyles their cached controls. The Sync methods copy the first selected image's style into
 * the sliders with _suppressStyleEvents set, so the slider handlers return early instead of
 * writing those values back to every selected image. Small static builders draw 60×20 icons for
 * the three insert buttons.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Media;
using Elvavio.Engine.Core;
using Elvavio.Engine.Document;
using Elvavio.Engine.MindMap;
using Elvavio.Engine.Media;
using Microsoft.Win32;

namespace telveTia;

public partial class MainWindow
{
    /// <summary>
    /// Only .mp3 and .wav are saved as audio; any other extension, including every video type in
    /// the filter, goes to SaveVideo. A cancelled dialog returns with no change, and an exception
    /// from saving or attaching is shown through ShowFailure with nothing attached.
    /// </summary>
    private void PickMindMapMediaAttachment(MindMapElement mindMap, MindMapNode node)
    {
        var dlg = new OpenFileDialog
        {
            Filter = "音视频文件|*.mp3;*.wav;*.mp4;*.avi;*.mov;*.mkv;*.wmv;*.flv;*.webm;*.m4v",
        };
        if (dlg.ShowDialog() != true) return;

        try
        {
            var store = _engine.Assets;
            // Lower-casing lets "Song.MP3" give ".mp3" and count as audio.
            var ext = System.IO.Path.GetExtension(dlg.FileName).ToLowerInvariant();
            bool isAudio = ext is ".mp3" or ".wav";
            string assetId = isAudio ? store.SaveAudio(dlg.FileName) : store.SaveVideo(dlg.FileName);
            // The attachment keeps only the id the store returned, plus the bare file name for
            // display.
            var att = new MindMapAttachment
            {
                Kind = isAudio ? MindMapAttachmentKind.Audio : MindMapAttachmentKind.Video,
                AssetId = assetId,
                DisplayName = System.IO.Path.GetFileName(dlg.FileName),
            };
            AddMindMapAttachment(mindMap, node, att);
        }
        catch (Exception ex)
        {
            ShowFailure("添加音视频失败", ex, null);
        }
    }

    /// <summary>
    /// The lambda looks the node up again by Id and skips the add if it is gone. AutoSizeNode runs
    /// after the list changes. The attachment list, canvas and status bar are updated after the
    /// structure change, whether or not a node was found.
    /// </summary>
    private void AddMindMapAttachment(MindMapElement mindMap, MindMapNode node, MindMapAttachment att)
    {
        ExecuteMindMapStructureChange(mindMap, () =>
        {
            var current = mindMap.FindNode(node.Id);
            if (current != null)
            {
                current.Attachments.Add(att);
                mindMap.AutoSizeNode(current);
            }
        });
        RefreshMindMapAttachmentList(mindMap);
        InvalidateCanvas();
        StatusText.Text = "已附加：" + GetAttachmentDisplayName(att);
    }

    /// <summary>
    /// The button's Tag holds the attachment index as an int; a non-int Tag, no selected mind map
    /// or node, or an index out of range returns early. For example, with 2 attachments a Tag of 2
    /// is rejected. Inside the change the index is checked again against the re-found node's list,
    /// which can differ from the one checked here.
    /// </summary>
    private void MindMapAttachmentDelete_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: int idx }) return;
        var mindMap = GetSelectedMindMap();
        if (mindMap == null) return;
        var node = mindMap.GetSelectedNode();
        if (node == null) return;
        if (idx < 0 || idx >= node.Attachments.Count) return;

        ExecuteMindMapStructureChange(mindMap, () =>
        {
            var current = mindMap.FindNode(node.Id);
            if (current != null && idx < current.Attachments.Count)
            {
                current.Attachments.RemoveAt(idx);
                mindMap.AutoSizeNode(current);
            }
        });
        RefreshMindMapAttachmentList(mindMap);
        InvalidateCanvas();
        StatusText.Text = "已移除附件";
    }

    /// <summary>
    /// Returns a rounded w×h rectangle placed at (x, y) on its parent Canvas. Each call creates new
    /// fill and stroke brushes.
    /// </summary>
    private static System.Windows.Shapes.Rectangle MiniNode(double w, double h, double x, double y)
    {
        var r = new System.Windows.Shapes.Rectangle
        {
            Width = w, Height = h,
            RadiusX = 3, RadiusY = 3,
            Fill = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#C9D6E8")!),
            Stroke = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#5F6B7A")!),
            StrokeThickness = 1,
        };
        Canvas.SetLeft(r, x);
        Canvas.SetTop(r, y);
        return r;
    }

    /// <summary>
    /// Line from (x1, y1) to (x2, y2) in canvas coordinates, stroked like MiniPolyline.
    /// </summary>
    private static System.Windows.Shapes.Line MiniLine(double x1, double y1, double x2, double y2)
    {
        return new System.Windows.Shapes.Line
        {
            X1 = x1, Y1 = y1, X2 = x2, Y2 = y2,
            Stroke = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#8A97A8")!),
            StrokeThickness = 1,
        };
    }

    /// <summary>
    /// Points are joined in the order given; with no points the polyline is empty.
    /// </summary>
    private static System.Windows.Shapes.Polyline MiniPolyline(params (double x, double y)[] pts)
    {
        var pl = new System.Windows.Shapes.Polyline
        {
            Stroke = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#8A97A8")!),
            StrokeThickness = 1,
        };
        foreach (var p in pts) pl.Points.Add(new System.Windows.Point(p.x, p.y));
        return pl;
    }

    /// <summary>
    /// The existing node spans x 2–18 and y 1–9, and the dashed, transparent new node spans x 40–56
    /// and y 11–19. The elbow runs from the existing node's bottom centre (10, 9) down to y 15, the
    /// new node's vertical middle, then right to its left edge at x 40.
    /// </summary>
    private static Canvas BuildInsertIconSibling()
    {
        var icon = new Canvas
        {
            Width = 60, Height = 20,
        };
        icon.Children.Add(MiniNode(16, 8, 2, 1));
        var newNode = MiniNode(16, 8, 40, 11);
        newNode.StrokeDashArray = new DoubleCollection { 2, 1.5 };
        newNode.Fill = Brushes.Transparent;
        icon.Children.Add(newNode);
        icon.Children.Add(MiniPolyline((10, 9), (10, 15), (40, 15)));
        return icon;
    }

    /// <summary>
    /// Both nodes span y 6–14. The connector at y 10, their middle, runs from the existing node's
    /// right edge at 18 to the new dashed node's left edge at 40.
    /// </summary>
    private static Canvas BuildInsertIconChild()
    {
        var icon = new Canvas { Width = 60, Height = 20 };
        icon.Children.Add(MiniNode(16, 8, 2, 6));
        var newNode = MiniNode(16, 8, 40, 6);
        newNode.StrokeDashArray = new DoubleCollection { 2, 1.5 };
        newNode.Fill = Brushes.Transparent;
        icon.Children.Add(newNode);
        icon.Children.Add(MiniLine(18, 10, 40, 10));
        return icon;
    }

    /// <summary>
    /// Same geometry as the child icon, but here the dashed new node is the left one.
    /// </summary>
    private static Canvas BuildInsertIconParent()
    {
        var icon = new Canvas { Width = 60, Height = 20 };
        var newNode = MiniNode(16, 8, 2, 6);
        newNode.StrokeDashArray = new DoubleCollection { 2, 1.5 };
        newNode.Fill = Brushes.Transparent;
        icon.Children.Add(newNode);
        icon.Children.Add(MiniNode(16, 8, 40, 6));
        icon.Children.Add(MiniLine(18, 10, 40, 10));
        return icon;
    }

    /// <summary>
    /// Tag 0 inserts a sibling after the selected node, 1 adds a child, and 2 inserts a parent. Any
    /// other tag yields null, so selection, canvas and status stay as they were.
    /// </summary>
    private void MindMapInsertBtn_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: int tag }) return;
        var mindMap = GetSelectedMindMap();
        if (mindMap == null) return;
        var node = mindMap.GetSelectedNode();
        if (node == null)
        {
            StatusText.Text = "请先选中一个节点";
            return;
        }

        // The lambda writes created, and it is read once ExecuteMindMapStructureChange returns.
        MindMapNode? created = null;
        ExecuteMindMapStructureChange(mindMap, () =>
        {
            created = tag switch
            {
                0 => mindMap.InsertSibling(node, "新节点", after: true),
                1 => mindMap.AddChildTo(node, "新节点"),
                2 => mindMap.InsertParent(node, "新节点"),
                _ => null,
            };
        });
        // Selecting the new node makes it the target of the next insert or move.
        if (created != null)
        {
            mindMap.SelectedNodeId = created.Id;
            InvalidateCanvas();
            StatusText.Text = "已插入节点（双击编辑文字）";
        }
    }

    /// <summary>
    /// Tag 0 moves the selected node up and any other tag moves it down. When the move reports
    /// false, nothing is redrawn and the status text is left unchanged.
    /// </summary>
    private void MindMapMoveBtn_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: int tag }) return;
        var mindMap = GetSelectedMindMap();
        if (mindMap == null) return;
        var node = mindMap.GetSelectedNode();
        if (node == null)
        {
            StatusText.Text = "请先选中一个节点";
            return;
        }

        bool ok = false;
        ExecuteMindMapStructureChange(mindMap, () =>
        {
            ok = tag == 0 ? mindMap.MoveNodeUp(node) : mindMap.MoveNodeDown(node);
        });

        if (ok)
        {
            InvalidateCanvas();
            StatusText.Text = tag == 0 ? "节点已上移" : "节点已下移";
        }
    }

    /// <summary>
    /// The style tab is index 0.
    /// </summary>
    private void MindMapStyleTabBtn_Click(object sender, RoutedEventArgs e)
    {
        SwitchMindMapTab(0);
    }

    private void MindMapLayerTabBtn_Click(object sender, RoutedEventArgs e)
    {
        SwitchMindMapTab(LayerTabIndex);
    }

    /// <summary>
    /// Remembers the tab in _mindMapTab and shows only the matching sub-panel. Any value other than
    /// 0 or LayerTabIndex collapses both sub-panels.
    /// </summary>
    private void SwitchMindMapTab(int tab)
    {
        _mindMapTab = tab;
        MindMapStyleSubPanel.Visibility = tab == 0 ? Visibility.Visible : Visibility.Collapsed;
        MindMapLayerSubPanel.Visibility = tab == LayerTabIndex ? Visibility.Visible : Visibility.Collapsed;
        ApplyLayerTabVisibility(tab == LayerTabIndex);
        SetTabActive(MindMapStyleTabBtn, tab == 0);
        SetTabActive(MindMapLayerTabBtn, tab == LayerTabIndex);
    }

    /// <summary>
    /// Index 0 shows the table panel, 1 the layout panel and LayerTabIndex the layer panel.
    /// LayoutPanel is shared with the video tabs, so this method and SwitchVideoTab both set its
    /// visibility. The layout buttons are refreshed each time tab 1 is shown.
    /// </summary>
    private void SwitchTableTab(int tab)
    {
        _tableTab = tab;
        TableSubPanel.Visibility = tab == 0 ? Visibility.Visible : Visibility.Collapsed;
        LayoutPanel.Visibility = tab == 1 ? Visibility.Visible : Visibility.Collapsed;
        ApplyLayerTabVisibility(tab == LayerTabIndex);
        SetTabActive(TableTabBtn, tab == 0);
        SetTabActive(TableLayoutTabBtn, tab == 1);
        SetTabActive(TableLayerTabBtn, tab == LayerTabIndex);
        if (tab == 1)
        {
            UpdateLayoutButtonsState();
        }
    }

    private void VideoTabBtn_Click(object sender, RoutedEventArgs e)
    {
        SwitchVideoTab(0);
    }

    private void VideoLayoutTabBtn_Click(object sender, RoutedEventArgs e)
    {
        SwitchVideoTab(1);
    }

    private void VideoLayerTabBtn_Click(object sender, RoutedEventArgs e)
    {
        SwitchVideoTab(LayerTabIndex);
    }

    /// <summary>
    /// Same pattern as SwitchTableTab, with the video panel at index 0.
    /// </summary>
    private void SwitchVideoTab(int tab)
    {
        _videoTab = tab;
        VideoSubPanel.Visibility = tab == 0 ? Visibility.Visible : Visibility.Collapsed;
        LayoutPanel.Visibility = tab == 1 ? Visibility.Visible : Visibility.Collapsed;
        ApplyLayerTabVisibility(tab == LayerTabIndex);
        SetTabActive(VideoTabBtn, tab == 0);
        SetTabActive(VideoLayoutTabBtn, tab == 1);
        SetTabActive(VideoLayerTabBtn, tab == LayerTabIndex);
        if (tab == 1)
        {
            UpdateLayoutButtonsState();
        }
    }

    /// <summary>
    /// wasHidden must be read before the visibility changes. The list is rebuilt with
    /// RefreshLayerPanel only when the panel goes from hidden to shown; if it was already shown,
    /// only the selection highlight is updated. Hiding just collapses the panel and clears
    /// _layerTabActive.
    /// </summary>
    private void ApplyLayerTabVisibility(bool show)
    {
        var wasHidden = LayerPanel.Visibility != Visibility.Visible;
        LayerPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        _layerTabActive = show;
        if (show && wasHidden)
        {
            RefreshLayerPanel();
        }
        else if (show)
        {
            UpdateLayerSelectionVisual();
        }
    }

    /// <summary>
    /// Resets every selected image to a plain, fully opaque rectangle with no border, shadow or
    /// reflection. Shadow colour and offsets are left as they were; only the blur is zeroed.
    /// </summary>
    private void PresetNone_Click(object sender, RoutedEventArgs e)
    {
        ApplyStyle(s =>
        {
            s.BorderWidth = 0;
            s.Shape = ImageShape.Rectangle;
            s.HasShadow = false;
            s.HasReflection = false;
            s.Opacity = 1f;
            s.ShadowBlur = 0;
        });
        SyncImageBorderSummary();
    }

    /// <summary>
    /// A plain rectangle becomes RoundedSmall so the 6-wide border has rounded corners; any other
    /// shape is kept.
    /// </summary>
    private void PresetBorder_Click(object sender, RoutedEventArgs e)
    {
        ApplyStyle(s =>
        {
            s.BorderWidth = 6;
            s.BorderColor = new ColorRgba(1, 1, 1, 1);
            if (s.Shape == ImageShape.Rectangle) s.Shape = ImageShape.RoundedSmall;
        });
        SyncImageBorderSummary();
    }

    /// <summary>
    /// The shadow falls straight down: no X offset, 8 down, blur 20.
    /// </summary>
    private void PresetShadow_Click(object sender, RoutedEventArgs e)
    {
        ApplyStyle(s =>
        {
            s.HasShadow = true;
            s.ShadowBlur = 20;
            s.ShadowOffsetY = 8;
            s.ShadowOffsetX = 0;
            s.ShadowColor = new ColorRgba(0, 0, 0, 0.5f);
        });
        SyncImageBorderSummary();
    }

    /// <summary>
    /// The reflection preset changes values the reflection sliders show, so they are synced before
    /// the border summary.
    /// </summary>
    private void PresetReflect_Click(object sender, RoutedEventArgs e)
    {
        ApplyStyle(s => s.ApplyReflectionPreset(ReflectionPreset.Preset1));
        SyncImageReflectionControls();
        SyncImageBorderSummary();
    }

    private void ImageBorderPresetBtn_Click(object sender, RoutedEventArgs e)
    {
        ImageBorderPopup.IsOpen = true;
    }

    /// <summary>
    /// The popup closes before the style is applied. The button shows the first selected image's
    /// shape; with no image selected, its visual is left as it was.
    /// </summary>
    private void ApplyImageBorderPreset(ImageShape shape)
    {
        ImageBorderPopup.IsOpen = false;
        ApplyStyle(s =>
        {
            s.Shape = shape;
        });
        var first = _engine.SelectedElements.OfType<ImageItem>().FirstOrDefault();
        if (first != null)
        {
            SetBorderButtonVisual(ImageBorderPresetBtn, first.Style.Shape);
        }
    }

    /// <summary>
    /// _suppressStyleEvents is true while a Sync method writes slider values, so those writes are
    /// not applied back to the images. The "0" format rounds, so 5.6 shows as "6 磅".
    /// </summary>
    private void BorderWidthSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_suppressStyleEvents) return;
        var v = (float)e.NewValue;
        BorderWidthValue.Text = $"{v:0} 磅";
        ApplyStyle(s => s.BorderWidth = v);
    }

    private void OpacitySlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_suppressStyleEvents) return;
        var v = (float)e.NewValue;
        // The label shows the value times PercentScale, rounded to a whole number.
        OpacityValue.Text = $"{v * PercentScale:0}%";
        ApplyStyle(s => s.Opacity = v);
    }

    /// <summary>
    /// Toggles the border section and swaps the arrow glyph between open and closed.
    /// </summary>
    private void ImageBorderLabel_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        var show = ImageBorderContent.Visibility != Visibility.Visible;
        ImageBorderContent.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        ImageBorderArrow.Text = show ? "▾" : "▸";
    }

    /// <summary>
    /// With no image selected, the button shows the text "无" in place of a shape visual.
    /// </summary>
    private void SyncImageBorderSummary()
    {
        var first = _engine.SelectedElements.OfType<ImageItem>().FirstOrDefault();
        if (first == null)
        {
            ImageBorderPresetBtn.Content = "无";
            return;
        }
        SetBorderButtonVisual(ImageBorderPresetBtn, first.Style.Shape);
    }

    private void ImageShadowBtn_Click(object sender, RoutedEventArgs e)
    {
        ImageShadowPopup.IsOpen = true;
    }

    /// <summary>
    /// The toggle reads the angle row's current visibility. The angle row stays collapsed when the
    /// first selected image's ShadowKind is Floor, while the other rows follow the toggle.
    /// </summary>
    private void ImageShadowLabel_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        var show = ImageShadowAngleRow.Visibility != Visibility.Visible;
        var selected = _engine.SelectedElements.OfType<ImageItem>().FirstOrDefault();
        bool otherInward = selected?.Style.ShadowKind == ShadowKind.Floor;
        ImageShadowAngleRow.Visibility = (show && !otherInward) ? Visibility.Visible : Visibility.Collapsed;
        ImageShadowColorRow.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        ImageShadowDistanceRow.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        ImageShadowBlurRow.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        ImageShadowOpacityRow.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        ImageShadowArrow.Text = show ? "▾" : "▸";
    }

    /// <summary>
    /// Closes the popup, applies the preset to all selected images, then reloads the sliders from
    /// the first selected image.
    /// </summary>
    private void ApplyImageShadowPreset(ShadowPreset preset)
    {
        ImageShadowPopup.IsOpen = false;
        ApplyStyle(s => s.ApplyShadowPreset(preset));
        SyncImageShadowControls();
    }

    /// <summary>
    /// With no image selected, the button shows no shadow and the sliders keep their old values.
    /// The flag is saved and then restored in finally, so an exception cannot leave it stuck.
    /// Restoring the old value instead of false keeps an outer caller's suppression in place.
    /// </summary>
    private void SyncImageShadowControls()
    {
        var style = _engine.SelectedElements.OfType<ImageItem>().FirstOrDefault()?.Style;
        if (style == null)
        {
            SetShadowButtonVisual(ImageShadowBtn, false, default);
            return;
        }
        SetShadowButtonVisual(ImageShadowBtn, style.HasShadow, ToShadowParams(style));

        var prev = _suppressStyleEvents;
        _suppressStyleEvents = true;
        try
        {
            ImageShadowAngleSlider.Value = style.ShadowAngle;
            ImageShadowAngleValue.Text = $"{style.ShadowAngle:0}°";
            ImageShadowDistanceSlider.Value = style.ShadowDistance;
            ImageShadowDistanceValue.Text = $"{style.ShadowDistance:0}磅";
            ImageShadowBlurSlider.Value = style.ShadowBlur;
            ImageShadowBlurValue.Text = $"{style.ShadowBlur:0}磅";
            ImageShadowOpacitySlider.Value = style.ShadowOpacity;
            ImageShadowOpacityValue.Text = $"{style.ShadowOpacity * PercentScale:0}%";
            ImageShadowColorBtn.Background = ToOpaqueBrush(style.ShadowColor);
        }
        finally
        {
            _suppressStyleEvents = prev;
        }
    }

    private void ImageShadowAngleSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_suppressStyleEvents) return;
        var v = (float)e.NewValue;
        ImageShadowAngleValue.Text = $"{v:0}°";
        ApplyStyle(s => s.ShadowAngle = v);
    }

    /// <summary>
    /// The shadow is on while either distance or blur is above zero. For example, distance 0 with
    /// blur 20 keeps it on, and setting both to 0 turns it off.
    /// </summary>
    private void ImageShadowDistanceSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_suppressStyleEvents) return;
        var v = (float)e.NewValue;
        ImageShadowDistanceValue.Text = $"{v:0}磅";
        ApplyStyle(s =>
        {
            s.ShadowDistance = v;
            s.HasShadow = v > 0 || s.ShadowBlur > 0;
        });
    }

    /// <summary>
    /// Mirrors the distance handler: blur 0 turns the shadow off only if the distance is also 0.
    /// </summary>
    private void ImageShadowBlurSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_suppressStyleEvents) return;
        var v = (float)e.NewValue;
        ImageShadowBlurValue.Text = $"{v:0}磅";
        ApplyStyle(s =>
        {
            s.ShadowBlur = v;
            s.HasShadow = v > 0 || s.ShadowDistance > 0;
        });
    }

    /// <summary>
    /// A positive opacity turns the shadow on, but 0 leaves HasShadow unchanged rather than turning
    /// it off.
    /// </summary>
    private void ImageShadowOpacitySlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_suppressStyleEvents) return;
        var v = (float)e.NewValue;
        ImageShadowOpacityValue.Text = $"{v * PercentScale:0}%";
        ApplyStyle(s =>
        {
            s.ShadowOpacity = v;
            if (v > 0) s.HasShadow = true;
        });
    }

    /// <summary>
    /// Opens the colour panel for the shadow target, anchored at the shadow colour button.
    /// </summary>
    private void ImageShadowColorBtn_Click(object sender, RoutedEventArgs e)
    {
        OpenColorPanel(ColorTarget.Shadow, ImageShadowColorBtn);
    }

    private void ImageReflectionBtn_Click(object sender, RoutedEventArgs e)
    {
        ImageReflectionPopup.IsOpen = true;
    }

    /// <summary>
    /// Toggles the reflection opacity and distance rows together, using the opacity row's
    /// visibility as the current state.
    /// </summary>
    private void ImageReflectionLabel_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        var show = ImageReflectionOpacityRow.Visibility != Visibility.Visible;
        ImageReflectionOpacityRow.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        ImageReflectionDistanceRow.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        ImageReflectionArrow.Text = show ? "▾" : "▸";
    }

    private void ApplyImageReflectionPreset(ReflectionPreset preset)
    {
        ImageReflectionPopup.IsOpen = false;
        ApplyStyle(s => s.ApplyReflectionPreset(preset));
        SyncImageReflectionControls();
    }

    /// <summary>
    /// Same pattern as SyncImageShadowControls; with no image selected, the button shows
    /// ReflectionPreset.None and the sliders are left alone.
    /// </summary>
    private void SyncImageReflectionControls()
    {
        var style = _engine.SelectedElements.OfType<ImageItem>().FirstOrDefault()?.Style;
        if (style == null)
        {
            SetReflectionButtonVisual(ImageReflectionBtn, false, ReflectionPreset.None);
            return;
        }
        SetReflectionButtonVisual(ImageReflectionBtn, style.HasReflection, style.ReflectionPreset);

        var prev = _suppressStyleEvents;
        _suppressStyleEvents = true;
        try
        {
            ImageReflectionOpacitySlider.Value = style.ReflectionOpacity;
            ImageReflectionOpacityValue.Text = $"{style.ReflectionOpacity * PercentScale:0}%";
            ImageReflectionDistanceSlider.Value = style.ReflectionDistance;
            ImageReflectionDistanceValue.Text = $"{style.ReflectionDistance:0}磅";
        }
        finally
        {
            _suppressStyleEvents = prev;
        }
    }

    private void ImageReflectionOpacitySlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_suppressStyleEvents) return;
        var v = (float)e.NewValue;
        ImageReflectionOpacityValue.Text = $"{v * PercentScale:0}%";
        ApplyStyle(s => s.ReflectionOpacity = v);
    }

    private void ImageReflectionDistanceSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_suppressStyleEvents) return;
        var v = (float)e.NewValue;
        ImageReflectionDistanceValue.Text = $"{v:0}磅";
        ApplyStyle(s => s.ReflectionDistance = v);
    }

    /// <summary>
    /// The engine applies the change to all selected images first. Then each selected image that
    /// has a control in _imageControls is restyled from its updated Style, and images without a
    /// control are skipped. Finally the shadow button is refreshed, because presets and sliders can
    /// change HasShadow.
    /// </summary>
    private void ApplyStyle(Action<ImageStyle> apply)
    {
        _engine.ApplyStyleToSelectedImages(apply);
        foreach (var img in _engine.SelectedImageItems)
        {
            if (_imageControls.TryGetValue(img.Id, out var border))
            {
                ApplyImageStyle(border, img.Style);
            }
        }
        RefreshImageShadowButton();
    }

    /// <summary>
    /// With no selected image, this returns and leaves the button's visual as it was.
    /// </summary>
    private void RefreshImageShadowButton()
    {
        var sel = _engine.SelectedImageItems.FirstOrDefault();
        if (sel == null) return;
        SetShadowButtonVisual(ImageShadowBtn, sel.Style.HasShadow, ToShadowParams(sel.Style));
    }

    /// <summary>
    /// Effects go through the engine, and InvalidateAfterEffects then redraws.
    /// </summary>
    private void ApplyEffects(Action<ElementEffects> apply)
    {
        _engine.ApplyEffectsToSelected(apply);
        InvalidateAfterEffects();
    }

    /// <summary>
    /// Same as ApplyEffects, but uses the engine's text-effects method.
    /// </summary>
    private void ApplyTextEffects(Action<ElementEffects> apply)
    {
        _engine.ApplyTextEffectsToSelected(apply);
        InvalidateAfterEffects();
    }
}
