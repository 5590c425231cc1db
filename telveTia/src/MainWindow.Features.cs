/*
 * Builds the mind map's side-panel buttons and carries out what they trigger on the selected node:
 * moving it, attaching images, icons or media, starting a relationship, or adding a summary. Each
 * builder clears its panel and adds buttons whose integer Tag a shared click handler switches on,
 * so a tag and its handler branch must change together. A relationship is made in two steps: the
 * extras handler stores the source node in _mindMapPendingRelFrom, and
 * HandleMindMapRelationshipDrop later adds it and opens an inline label editor. That editor's
 * state lives in _relationshipEditor and the two _editingRelationship fields until
 * EndMindMapRelationshipEdit clears them. The image preview overlay keeps its zoom in
 * _imgPreviewScale and its pan in ImagePreviewTranslate, and the mouse drag, wheel, button and
 * touch handlers all edit these two values.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Elvavio.Engine;
using Elvavio.Engine.Document;
using Elvavio.Engine.Core;
using Elvavio.Engine.Persistence;
using Elvavio.Engine.MindMap;
using Elvavio.Player;
using Svg.Skia;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using SkiaSharp;
using SkiaSharp.Views.Desktop;
using SkiaSharp.Views.WPF;
using Elvavio.TextEditor;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using Colors = System.Windows.Media.Colors;
using Cursors = System.Windows.Input.Cursors;
using DragDrop = System.Windows.DragDrop;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using FileDialog = Microsoft.Win32.FileDialog;
using FillBehavior = System.Windows.Media.Animation.FillBehavior;
using Group = System.Windows.Controls.GroupBox;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using IDataObject = System.Windows.IDataObject;
using Image = System.Windows.Controls.Image;
using Key = System.Windows.Input.Key;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxResult = System.Windows.MessageBoxResult;
using Orientation = System.Windows.Controls.Orientation;
using Panel = System.Windows.Controls.Panel;
using Path = System.IO.Path;
using PathFigure = System.Windows.Media.PathFigure;
using PathGeometry = System.Windows.Media.PathGeometry;
using Point = System.Windows.Point;
using Rect = System.Windows.Rect;
using Stream = System.IO.Stream;
using Vector = System.Windows.Vector;
using ContextMenu = System.Windows.Controls.ContextMenu;
using StackPanel = System.Windows.Controls.StackPanel;
using TextBlock = System.Windows.Controls.TextBlock;
using Button = System.Windows.Controls.Button;
using Application = System.Windows.Application;
using CheckBox = System.Windows.Controls.CheckBox;
using TextBox = System.Windows.Controls.TextBox;
using ComboBox = System.Windows.Controls.ComboBox;
using Label = System.Windows.Controls.Label;
using LineSegment = System.Windows.Media.LineSegment;
namespace telveTia;

/// <summary>
/// 导图右侧面板的操作：上/下移、多媒体附件、联系与总结、附件预览。
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// Rebuilds the move-up (Tag 0) and move-down (Tag 1) buttons; clearing first means repeated
    /// calls replace the buttons instead of appending, and every button gets the same enabled
    /// state.
    /// </summary>
    private void BuildMindMapMoveButtons(bool enabled)
    {
        MindMapMovePanel.Children.Clear();
        // The int in each pair becomes the button's Tag; all buttons share one Click handler, so
        // the Tag is what tells them apart there.
        var labels = new[] { ("上移", 0), ("下移", 1) };
        foreach (var (label, tag) in labels)
        {
            var b = new Button
            {
                Tag = tag,
                ToolTip = label,
                Height = 28,
                Margin = new Thickness(1),
                IsEnabled = enabled,
                Style = (Style)FindResource("MindMapColorButton"),
                Background = System.Windows.Media.Brushes.White
            };
            var t = new TextBlock
            {
                Text = label,
                FontSize = 12,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#5F6B7A"))
            };
            b.Content = t;
            b.Click += MindMapMoveBtn_Click;
            MindMapMovePanel.Children.Add(b);
        }
    }

    /// <summary>
    /// Same layout as the move buttons but with three tags, 0 image, 1 icon and 2 audio/video,
    /// matching the switch in MindMapMediaBtn_Click.
    /// </summary>
    private void BuildMindMapMediaButtons(bool enabled)
    {
        MindMapMediaPanel.Children.Clear();
        var labels = new[] { ("添加图片", 0), ("添加图标", 1), ("添加音视频", 2) };
        foreach (var (label, tag) in labels)
        {
            var b = new Button
            {
                Tag = tag,
                ToolTip = label,
                Height = 28,
                Margin = new Thickness(1),
                IsEnabled = enabled,
                Style = (Style)FindResource("MindMapColorButton"),
                Background = System.Windows.Media.Brushes.White
            };
            var t = new TextBlock
            {
                Text = label,
                FontSize = 11,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#5F6B7A"))
            };
            b.Content = t;
            b.Click += MindMapMediaBtn_Click;
            MindMapMediaPanel.Children.Add(b);
        }
    }

    /// <summary>
    /// Tag 0 starts relationship mode and Tag 1 adds a summary, as decided in
    /// MindMapExtraBtn_Click.
    /// </summary>
    private void BuildMindMapExtrasButtons(bool enabled)
    {
        MindMapExtrasPanel.Children.Clear();
        var labels = new[] { ("联系", 0), ("总结", 1) };
        foreach (var (label, tag) in labels)
        {
            var b = new Button
            {
                Tag = tag,
                ToolTip = label,
                Height = 28,
                Margin = new Thickness(1),
                IsEnabled = enabled,
                Style = (Style)FindResource("MindMapColorButton"),
                Background = System.Windows.Media.Brushes.White
            };
            var t = new TextBlock
            {
                Text = label,
                FontSize = 11,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#5F6B7A"))
            };
            b.Content = t;
            b.Click += MindMapExtraBtn_Click;
            MindMapExtrasPanel.Children.Add(b);
        }
    }

    private void MindMapExtraBtn_Click(object sender, RoutedEventArgs e)
    {
        // Senders that aren't buttons with an int Tag are ignored; with no selected map nothing is
        // reported, while a map with no selected node gets a status prompt.
        if (sender is not Button b || b.Tag is not int idx) return;
        var mindMap = GetSelectedMindMap();
        if (mindMap == null) return;
        var node = mindMap.GetSelectedNode();
        if (node == null)
        {
            StatusText.Text = "请先选中一个节点";
            return;
        }
        // Any tag other than 0 falls through to the summary branch below.
        if (idx == 0)
        {
            // 联系：进入两段式拖线创建模式。
            _mindMapPendingRelFrom = node.Id;
            // 缓存起点屏幕坐标，供预览线（PreviewOverlay）使用。
            var c = mindMap.CenterOf(node.Id);
            // If the node has no center, _mindMapRelFromScreen is left unchanged and keeps
            // whatever point it held before.
            if (c != null)
            {
                // The node center is in world coordinates; the viewport maps it to the screen
                // space in which the preview line is drawn.
                var sc = _engine.Viewport.ToScreen(c.Value);
                _mindMapRelFromScreen = new Point(sc.X, sc.Y);
            }
            MindMapExtrasHint.Text = "请点击目标节点（点击任意节点建立联系，Esc 取消）";
            MindMapExtrasHint.Visibility = Visibility.Visible;
            StatusText.Text = "联系模式：请点击目标节点";
            // Returning here leaves the relationship pending; HandleMindMapRelationshipDrop
            // completes it later with the stored node Id.
            return;
        }
        CreateMindMapSummary(mindMap, node);
    }

    private void CreateMindMapSummary(MindMapElement mindMap, MindMapNode node)
    {
        // The summary is added inside ExecuteMindMapStructureChange, the same wrapper every
        // structural edit in this file goes through.
        ExecuteMindMapStructureChange(mindMap, () =>
        {
            mindMap.AddSummary(node.Id, "概要");
        });
        StatusText.Text = "已添加总结";
    }

    /// <summary>结束联系模式：以给定位置为终点为起点节点建立联系，并进入标签编辑。</summary>
    private void HandleMindMapRelationshipDrop(string fromNodeId, PointF2 world)
    {
        // 关闭联系模式提示与待定起点。
        _mindMapPendingRelFrom = null;
        // Clearing the pending source and preview point first means the mode ends even when the
        // map is no longer selected and the method returns early below.
        _mindMapRelPreviewPoint = null;
        MindMapExtrasHint.Visibility = Visibility.Collapsed;
        // 末端预览已变空，刷新以擦除 Skia 联系线预览。
        PreviewOverlay.InvalidateVisual();
        var mindMap = GetSelectedMindMap();
        if (mindMap == null)
        {
            StatusText.Text = "已取消联系（导图已取消选中）";
            return;
        }
        // 先建立联系，再就地编辑标签。
        string? newRelId = null;
        // newRelId is only set inside the callback, so it stays null unless the callback runs and
        // yields an id; in that case only the status text is updated.
        ExecuteMindMapStructureChange(mindMap, () =>
        {
            var rel = mindMap.AddRelationshipToPoint(fromNodeId, world.X, world.Y, "");
            newRelId = rel.Id;
        });
        if (newRelId != null)
        {
            // A new relationship starts with an empty label, and the editor opens on it straight
            // away.
            BeginMindMapRelationshipEdit(mindMap, newRelId);
        }
        else
        {
            StatusText.Text = "已建立联系";
        }
    }

    /// <summary>进入关系标签内联编辑：把 TextBox 叠加到贝塞尔路径中点附近。
    /// Enter 提交、Esc 取消、失焦也提交。</summary>
    private void BeginMindMapRelationshipEdit(MindMapElement mindMap, string relId)
    {
        // Stops silently when the relationship or its endpoints cannot be resolved, so no editor
        // is shown.
        var rel = mindMap.FindRelationship(relId);
        if (rel == null) return;
        var eps = mindMap.GetRelationshipEndpoints(rel);
        if (eps == null) return;
        var (p1, p2) = eps.Value;
        // Endpoints and control points are converted to screen space before evaluating the curve,
        // so the result is an overlay position.
        var (cp1, cp2) = mindMap.GetRelationshipControlPoints(rel);
        var s1 = _engine.Viewport.ToScreen(p1);
        var s2 = _engine.Viewport.ToScreen(p2);
        var c1 = _engine.Viewport.ToScreen(cp1);
        var c2 = _engine.Viewport.ToScreen(cp2);
        // Evaluates the cubic Bezier at t = 0.5, where the weights become 0.125, 0.375, 0.375 and
        // 0.125; x values 0, 0, 100, 100 give bx = 0 + 0 + 37.5 + 12.5 = 50.
        const double t = 0.5;
        double mt = 1 - t;
        double bx = mt * mt * mt * s1.X + 3 * mt * mt * t * c1.X + 3 * mt * t * t * c2.X + t * t * t * s2.X;
        double by = mt * mt * mt * s1.Y + 3 * mt * mt * t * c1.Y + 3 * mt * t * t * c2.Y + t * t * t * s2.Y;

        // 关闭另一个导图上可能残留的编辑器。
        EndAllMindMapEditors();

        var editor = new TextBox
        {
            Text = rel.Label,
            FontSize = 12,
            FontFamily = new System.Windows.Media.FontFamily("微软雅黑"),
            TextAlignment = TextAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Background = System.Windows.Media.Brushes.White,
            BorderThickness = new Thickness(1),
            BorderBrush = System.Windows.Media.Brushes.SteelBlue,
            Padding = new Thickness(4, 1, 4, 1),
            MinWidth = 80,
            Height = 24
        };
        // Losing focus commits, so clicking elsewhere keeps the typed label; both this and the key
        // handler call EndMindMapRelationshipEdit, which tolerates being called twice.
        editor.LostKeyboardFocus += (_, _) => EndMindMapRelationshipEdit(commit: true);
        editor.KeyDown += (_, e) =>
        {
            // Enter and Esc are marked handled so they don't travel on to other key handlers once
            // the editor closes.
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                EndMindMapRelationshipEdit(commit: true);
                e.Handled = true;
            }
            else if (e.Key == System.Windows.Input.Key.Escape)
            {
                EndMindMapRelationshipEdit(commit: false);
                e.Handled = true;
            }
        };
        // These three fields are the editor's whole state; EndMindMapRelationshipEdit reads the
        // two ids and clears all three.
        _editingRelationshipId = relId;
        _editingRelationshipMapId = mindMap.Id;
        _relationshipEditor = editor;
        // 覆盖到 WPF 节点媒体层（MediaOverlay），确保位于所有 Skia 渲染之上；
        // 顶置 ZIndex 避免与媒体层其它子元素竞争。
        MediaOverlay.Children.Add(editor);
        Panel.SetZIndex(editor, int.MaxValue);
        // The editor is 120 wide, so subtracting 60 centres it horizontally on the curve midpoint,
        // and subtracting 24, its height, puts it just above that point.
        Canvas.SetLeft(editor, bx - 60);
        Canvas.SetTop(editor, by - 24);
        editor.Width = 120;
        // Focus plus select-all lets the user type over the existing label at once.
        editor.Focus();
        editor.SelectAll();
        StatusText.Text = "编辑联系标签：Enter 保存，Esc 取消";
    }

    private void EndMindMapRelationshipEdit(bool commit)
    {
        // The editor reference is cleared before anything else, so a second call, such as the
        // LostKeyboardFocus raised when Enter removes the editor, returns here and does nothing.
        if (_relationshipEditor == null) return;
        var editor = _relationshipEditor;
        _relationshipEditor = null;
        // A commit needs both ids; Esc passes commit false and only removes the editor.
        if (commit && _editingRelationshipMapId is Guid mid && _editingRelationshipId is string relId)
        {
            // 通过元素 Id 重新解析，避免对失效引用写入。
            foreach (var el in _engine.Document.CurrentPage.Elements)
            {
                // Only the current page's elements are searched, so if the map isn't on that page
                // or the relationship is gone, nothing is written.
                if (el is MindMapElement mm && mm.Id == mid)
                {
                    var rel = mm.FindRelationship(relId);
                    if (rel == null) break;
                    string newLabel = editor.Text ?? "";
                    // An unchanged label skips the structure change entirely.
                    if (newLabel != rel.Label)
                    {
                        ExecuteMindMapStructureChange(mm, () =>
                        {
                            // The relationship is looked up again inside the callback instead of
                            // reusing rel.
                            var r = mm.FindRelationship(relId);
                            if (r != null)
                                r.Label = newLabel;
                        });
                    }
                    break;
                }
            }
        }
        _editingRelationshipId = null;
        _editingRelationshipMapId = null;
        // The editor is removed after the fields are cleared, whether or not a commit happened.
        MediaOverlay.Children.Remove(editor);
        // 标签变更需要重绘 Skia 层以显示新标签。
        InvalidateCanvas();
    }

    /// <summary>刷新附件列表：图片/音频/视频 + 图标混排，每行可单独移除。</summary>
    private void RefreshMindMapAttachmentList(MindMapElement? mindMap)
    {
        // The list is cleared first, so with no map or no selected node it ends up empty.
        MindMapAttachmentList.Items.Clear();
        var node = mindMap?.GetSelectedNode();
        if (node == null) return;
        for (int i = 0; i < node.Attachments.Count; i++)
        {
            var att = node.Attachments[i];
            // index copies the loop variable into the row's Tag, recording the attachment's
            // position in node.Attachments at build time; the list must be rebuilt whenever that
            // collection changes for these positions to stay correct.
            int index = i;
            // Two columns: a star column for the name, trimmed with an ellipsis, and an auto
            // column for the remove button.
            var row = new Grid { Margin = new Thickness(0, 0, 0, 4) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var label = new TextBlock
            {
                Text = GetAttachmentDisplayName(att),
                FontSize = 11,
                Foreground = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#5F6B7A")),
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 4, 0)
            };
            Grid.SetColumn(label, 0);
            row.Children.Add(label);
            var del = new Button
            {
                Content = "×",
                ToolTip = "移除该附件",
                Width = 20,
                Height = 20,
                Padding = new Thickness(0),
                FontSize = 13,
                Foreground = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#E06060")),
                Background = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
                Tag = index
            };
            del.Click += MindMapAttachmentDelete_Click;
            Grid.SetColumn(del, 1);
            row.Children.Add(del);
            MindMapAttachmentList.Items.Add(row);
        }
    }

    private static string GetAttachmentDisplayName(MindMapAttachment att)
    {
        // A non-blank DisplayName wins; otherwise the name comes from Kind, with a generic label
        // for any kind not listed.
        if (!string.IsNullOrWhiteSpace(att.DisplayName)) return att.DisplayName;
        return att.Kind switch
        {
            MindMapAttachmentKind.Image => "图片",
            MindMapAttachmentKind.Audio => "音频",
            MindMapAttachmentKind.Video => "视频",
            MindMapAttachmentKind.Icon => "图标",
            _ => "附件"
        };
    }


    /// <summary>在应用内浮层预览图片附件——非系统弹窗。
    /// 带关闭按钮、缩放/适应/1:1 控件、滚轮缩放、鼠标拖拽平移及触控双指缩放/拖拽。</summary>
    private void ShowMindMapImagePreview(MindMapAttachment att)
    {
        try
        {
            // A null or empty byte array gives a status message instead of an error dialog.
            var bytes = _engine.Assets.LoadImage(att.AssetId);
            if (bytes == null || bytes.Length == 0)
            {
                StatusText.Text = "图片数据缺失，无法预览";
                return;
            }
            var src = new BitmapImage();
            src.BeginInit();
            // OnLoad decodes the whole stream during EndInit, so the bitmap doesn't depend on the
            // MemoryStream afterwards, and Freeze makes it read-only.
            src.CacheOption = BitmapCacheOption.OnLoad;
            src.StreamSource = new MemoryStream(bytes);
            src.EndInit();
            src.Freeze();
            ImagePreviewPicture.Source = src;
            // 以原图像素作为显示尺寸，缩放交给变换处理。
            ImagePreviewPicture.Width = src.PixelWidth;
            ImagePreviewPicture.Height = src.PixelHeight;
            // A blank display name falls back to a generic title.
            ImagePreviewTitle.Text = string.IsNullOrWhiteSpace(att.DisplayName) ? "图片预览" : att.DisplayName;
            ImagePreviewOverlay.Visibility = Visibility.Visible;
            ImagePreviewOverlay.Focus();
            // 延迟到浮层布局后再适应窗口。
            Dispatcher.BeginInvoke((Action)(() => ImagePreviewFit()));
        }
        catch (Exception ex)
        {
            // Any failure in loading, decoding or showing goes to ShowFailure.
            ShowFailure("预览图片失败", ex);
        }
    }

    /// <summary>将当前比例写入缩放变换并刷新比例标签。</summary>
    private void ImagePreviewApplyTransform()
    {
        // Scale is uniform; the label shows it rounded to a whole percent, so 0.456 becomes "46%".
        ImagePreviewScale.ScaleX = _imgPreviewScale;
        ImagePreviewScale.ScaleY = _imgPreviewScale;
        ImagePreviewZoomText.Text = $"{(int)Math.Round(_imgPreviewScale * 100)}%";
    }

    /// <summary>以浮层内的给定锚点为不动点缩放（锚点在缩放前后保持固定屏幕位置）。</summary>
    private void ImagePreviewZoomAt(double factor, Point anchor)
    {
        double old = _imgPreviewScale;
        // Zoom is clamped to 0.05–32, and k is the ratio actually applied, so at a limit k is 1
        // and the pan is unchanged. With scale 1, factor 1.25, anchor x 400 and translate x 100, k
        // is 1.25 and the new translate is 400 − 300 × 1.25 = 25, which keeps the image point
        // under x 400 in place.
        _imgPreviewScale = Math.Clamp(_imgPreviewScale * factor, 0.05, 32.0);
        double k = _imgPreviewScale / old;
        ImagePreviewTranslate.X = anchor.X - (anchor.X - ImagePreviewTranslate.X) * k;
        ImagePreviewTranslate.Y = anchor.Y - (anchor.Y - ImagePreviewTranslate.Y) * k;
        ImagePreviewApplyTransform();
    }

    /// <summary>以适应视图方式显示图片并在浮层内居中。</summary>
    private void ImagePreviewFit()
    {
        double vw = ImagePreviewOverlay.ActualWidth;
        double vh = ImagePreviewOverlay.ActualHeight;
        // Returns without change until the overlay has a size, which is why
        // ShowMindMapImagePreview defers this call.
        if (ImagePreviewPicture.Source is not BitmapSource bmp || vw <= 0 || vh <= 0) return;
        double sx = vw / bmp.PixelWidth;
        double sy = vh / bmp.PixelHeight;
        // The smaller ratio makes the whole image fit: an 800×600 overlay and a 1600×900 image
        // give sx 0.5 and sy about 0.667, so the scale is 0.5 and the translate is (0, 75).
        _imgPreviewScale = Math.Min(sx, sy);
        ImagePreviewTranslate.X = (vw - bmp.PixelWidth * _imgPreviewScale) / 2.0;
        ImagePreviewTranslate.Y = (vh - bmp.PixelHeight * _imgPreviewScale) / 2.0;
        ImagePreviewApplyTransform();
    }

    /// <summary>以原始大小（1:1）显示图片并在浮层内居中。</summary>
    private void ImagePreviewActual()
    {
        _imgPreviewScale = 1.0;
        // Uses the picture's Width and Height, which ShowMindMapImagePreview set to the pixel
        // size, so at scale 1 the image is centred at one unit per pixel.
        ImagePreviewTranslate.X = (ImagePreviewOverlay.ActualWidth - ImagePreviewPicture.Width) / 2.0;
        ImagePreviewTranslate.Y = (ImagePreviewOverlay.ActualHeight - ImagePreviewPicture.Height) / 2.0;
        ImagePreviewApplyTransform();
    }

    private void ImagePreviewClose_Click(object sender, RoutedEventArgs e)
    {
        // Only hides the overlay; the source and transform stay as they are until the next preview
        // replaces them.
        ImagePreviewOverlay.Visibility = Visibility.Collapsed;
    }

    private void ImagePreviewZoomIn_Click(object sender, RoutedEventArgs e)
    {
        // The buttons zoom about the overlay centre; 1.25 and 0.8 are inverses, so a zoom in
        // followed by a zoom out restores the scale unless the clamp intervened.
        ImagePreviewZoomAt(1.25, new Point(ImagePreviewOverlay.ActualWidth / 2, ImagePreviewOverlay.ActualHeight / 2));
    }

    private void ImagePreviewZoomOut_Click(object sender, RoutedEventArgs e)
    {
        ImagePreviewZoomAt(0.8, new Point(ImagePreviewOverlay.ActualWidth / 2, ImagePreviewOverlay.ActualHeight / 2));
    }

    private void ImagePreviewFit_Click(object sender, RoutedEventArgs e) => ImagePreviewFit();

    private void ImagePreviewActual_Click(object sender, RoutedEventArgs e) => ImagePreviewActual();

    private void ImagePreviewOverlay_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        Point anchor = e.GetPosition(ImagePreviewOverlay);
        // Only the sign of Delta is used, so each wheel event changes scale by exactly 10%, and
        // 1.1 followed by 1/1.1 cancel out.
        double factor = e.Delta > 0 ? 1.1 : 1.0 / 1.1;
        ImagePreviewZoomAt(factor, anchor);
        // Handled keeps the wheel from also reaching parent elements.
        e.Handled = true;
    }

    private void ImagePreviewOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // 触控提升为的鼠标事件会让合成触控指针也抓住鼠标，
        // 导致其后的真实触控指针无法触发 ManipulationDelta。
        if (IsTouchPromotion(e.StylusDevice)) return;
        // Capturing the mouse keeps move and up events coming even when the pointer leaves the
        // overlay.
        _imgPreviewDragging = true;
        _imgPreviewDragStart = e.GetPosition(ImagePreviewOverlay);
        ImagePreviewOverlay.CaptureMouse();
    }

    private void ImagePreviewOverlay_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_imgPreviewDragging) return;
        if (IsTouchPromotion(e.StylusDevice)) return;
        var p = e.GetPosition(ImagePreviewOverlay);
        // The image pans by the difference from the previous position, and then the reference
        // point moves, so each move adds only its own increment.
        ImagePreviewTranslate.X += p.X - _imgPreviewDragStart.X;
        ImagePreviewTranslate.Y += p.Y - _imgPreviewDragStart.Y;
        _imgPreviewDragStart = p;
    }

    private void ImagePreviewOverlay_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // A release with no drag in progress, including one after an ignored touch-promoted press,
        // does nothing.
        if (!_imgPreviewDragging) return;
        _imgPreviewDragging = false;
        ImagePreviewOverlay.ReleaseMouseCapture();
    }

    /// <summary>判断鼠标事件是否由触控提升而来。
    /// 触控设备输入（TabletDeviceType.Touch）视为触控提升，
    /// 其它设备（普通鼠标、触控笔）仍正常处理。</summary>
    private static bool IsTouchPromotion(StylusDevice? stylus)
    {
        // No stylus means a real mouse event.
        if (stylus == null) return false;
        try
        {
            // Any exception while reading the tablet device counts as not touch, so the event is
            // handled as a mouse event.
            return stylus.TabletDevice.Type == TabletDeviceType.Touch;
        }
        catch
        {
            return false;
        }
    }

    // 触控：单指平移 / 双指缩放（通过 ManipulationDelta）。
    private void ImagePreviewOverlay_TouchDown(object sender, TouchEventArgs e)
    {
        // Capturing the touch device keeps its events routed to the overlay after the finger
        // leaves it.
        ImagePreviewOverlay.CaptureTouch(e.TouchDevice);
    }

    private void ImagePreviewOverlay_TouchMove(object sender, TouchEventArgs e)
    {
    }

    private void ImagePreviewOverlay_TouchUp(object sender, TouchEventArgs e)
    {
        // Every captured touch is released on any touch-up.
        if (ImagePreviewOverlay.AreAnyTouchesCaptured)
            ImagePreviewOverlay.ReleaseAllTouchCaptures();
    }

    // WPF 触控操作：启用平移 + 缩放。
    private void ImagePreviewOverlay_ManipulationStarting(object sender, ManipulationStartingEventArgs e)
    {
        // Only scale and translate are requested, so a two-finger twist doesn't rotate the image.
        e.Mode = ManipulationModes.Scale | ManipulationModes.Translate;
        e.Handled = true;
    }

    private void ImagePreviewOverlay_ManipulationDelta(object sender, ManipulationDeltaEventArgs e)
    {
        // 平移：指尖的屏幕增量。
        ImagePreviewTranslate.X += e.DeltaManipulation.Translation.X;
        // Translation is applied before the zoom below, which then re-anchors the pan around the
        // manipulation origin.
        ImagePreviewTranslate.Y += e.DeltaManipulation.Translation.Y;
        // 缩放：双指的乘法增量，以操作原点为中心锚定。
        double sc = e.DeltaManipulation.Scale.X;
        // Only the X scale factor is used, which keeps the zoom uniform; a non-positive value is
        // treated as no change.
        if (sc <= 0) sc = 1.0;
        double updated = Math.Clamp(_imgPreviewScale * sc, 0.05, 32.0);
        // Changes under 0.0001, including a scale already held at a clamp limit, skip the
        // transform update.
        if (Math.Abs(updated - _imgPreviewScale) > 0.0001)
        {
            var origin = e.ManipulationOrigin;
            double k = updated / _imgPreviewScale;
            // Uses the same fixed-point formula as ImagePreviewZoomAt, with the new-to-old ratio
            // and the manipulation origin as the anchor.
            ImagePreviewTranslate.X = origin.X - (origin.X - ImagePreviewTranslate.X) * k;
            ImagePreviewTranslate.Y = origin.Y - (origin.Y - ImagePreviewTranslate.Y) * k;
            _imgPreviewScale = updated;
            ImagePreviewApplyTransform();
        }
        e.Handled = true;
    }

    private void MindMapMediaBtn_Click(object sender, RoutedEventArgs e)
    {
        // Same guards as the extras handler; a tag outside 0–2 matches no case and does nothing.
        if (sender is not Button b || b.Tag is not int tag) return;
        var mindMap = GetSelectedMindMap();
        if (mindMap == null) return;
        var node = mindMap.GetSelectedNode();
        if (node == null)
        {
            StatusText.Text = "请先选中一个节点";
            return;
        }
        switch (tag)
        {
            case 0:
                PickMindMapImageAttachment(mindMap, node);
                break;
            case 1:
                PickMindMapIconAttachment(mindMap, node);
                break;
            case 2:
                PickMindMapMediaAttachment(mindMap, node);
                break;
        }
    }

    private void PickMindMapImageAttachment(MindMapElement mindMap, MindMapNode node)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "图片文件|*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.webp"
        };
        // Cancelling the dialog returns with no change.
        if (dialog.ShowDialog() != true) return;
        try
        {
            // The file is saved as an asset before its size is read, so a failed size read still
            // yields an attachment.
            var assetId = _engine.Assets.SaveImage(dialog.FileName);
            int imgW = 0, imgH = 0;
            try
            {
                // The bitmap is disposed right after its size is read, so the file isn't held
                // open.
                using var img = new System.Drawing.Bitmap(dialog.FileName);
                imgW = img.Width;
                imgH = img.Height;
            }
            catch
            {
                // 尺寸读取失败则按零尺寸附件处理。
            }
            var att = new MindMapAttachment
            {
                Kind = MindMapAttachmentKind.Image,
                AssetId = assetId,
                DisplayName = Path.GetFileName(dialog.FileName),
                ImageW = imgW,
                ImageH = imgH
            };
            // Any exception from saving or adding goes to ShowFailure.
            AddMindMapAttachment(mindMap, node, att);
        }
        catch (Exception ex)
        {
            ShowFailure("添加图片失败", ex);
        }
    }

    private void PickMindMapIconAttachment(MindMapElement mindMap, MindMapNode node)
    {
        // Any open tool popup is closed first, and the icon dialog takes its place.
        CloseToolPopup();
        var dialog = new IconInsertDialog();
        // The handler captures mindMap and node from this call, so the chosen icon goes to the
        // node that was selected when the dialog opened.
        dialog.IconSelected += (IconInfo info) =>
        {
            // Missing SVG data becomes an empty string, a non-positive view box size falls back to
            // 24, and the fill channels are cast to byte.
            var att = new MindMapAttachment
            {
                Kind = MindMapAttachmentKind.Icon,
                IconKey = info.Id,
                DisplayName = info.DisplayName,
                SvgData = info.SvgData ?? "",
                IconViewBox = info.ViewBoxSize > 0 ? info.ViewBoxSize : 24,
                FillR = (byte)info.FillR,
                FillG = (byte)info.FillG,
                FillB = (byte)info.FillB,
                FillA = (byte)info.FillA
            };
            AddMindMapAttachment(mindMap, node, att);
        };
        // The dialog closes through CloseToolPopup, the same method that cleared the earlier
        // popup.
        dialog.RequestClose += CloseToolPopup;
        ShowToolPopup(dialog, this, System.Windows.Controls.Primitives.PlacementMode.Center);
    }
}
