/*
 * Applies a picked color to whichever property `_activeColorTarget` names (text, outline, shadow,
 * fill, border, line or stroke) across the current selection. It also reads the current colors
 * back and restores them when a color preview ends, and it manages page background colors and
 * images. The same target switch drives writing, reading, restoring and seeding the pickers, so
 * each target value has to be handled consistently in those methods. The custom dialog and the
 * screen picker both end in `ApplyColor` with an opaque color and its `#RRGGBB` string. Each
 * background change is saved through `_engine.Save(null)`, and then the background panel and the
 * canvas are refreshed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using Elvavio.Engine;
using Elvavio.Engine.Commands;
using Elvavio.Engine.Document;
using Elvavio.Engine.Media;
using Elvavio.Player;
using Elvavio.TextEditor;
using SkiaSharp;
using SkiaSharp.Views.WPF;
using System.Text.Json;
using System.Windows.Threading;
using SkiaSharp.Views.Desktop;
using System.Runtime.InteropServices;
using System.Windows;


namespace telveTia
{
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// Writes `color` into the property chosen by `_activeColorTarget` on every matching
        /// selected element, then invalidates the canvas once. Targets with no case here, such as
        /// `Background`, change nothing and only invalidate.
        /// </summary>
        private void ApplyColorToElements(Elvavio.Engine.Core.ColorRgba color)
        {
            switch (_activeColorTarget)
            {
                // Both halves always run: shapes with internal text first, then standalone text
                // elements. A mixed selection therefore gets recolored in both kinds.
                case ColorTarget.Text:
                    {
                        // 形状内的文本字符颜色
                        if (!ApplyShapeStyleToSelection(run => run.Color = color))
                        {
                            // 没有文本选区，改整个形状文本颜色
                            foreach (var shape in _engine.SelectedClosedShapeItems)
                            {
                                // When no character range is selected, the color becomes the
                                // shape-wide text color.
                                shape.TextColor = color;
                                // Per-run colors are set to null, so no run keeps an older value
                                // next to the new shape-wide color.
                                foreach (var run in shape.Runs)
                                {
                                    run.Color = null;
                                }
                            }
                        }

                        // 独立文本字符颜色
                        if (ApplyStyleToSelection(run => run.Color = color))
                        {
                            // When a character range was styled, only the first selected text item
                            // is refreshed, because a text selection belongs to the item being
                            // edited.
                            var t = _engine.SelectedTextItems.FirstOrDefault();
                            if (t != null)
                            {
                                ApplyTextRefresh(t);
                            }
                        }
                        else
                        {
                            // 没有文本选区，改整个元素颜色
                            foreach (var t in _engine.SelectedTextItems)
                            {
                                // The whole-element path sets the element color and nulls every
                                // run color, so the element color covers all runs.
                                t.Color = color;
                                foreach (var run in t.Runs)
                                {
                                    run.Color = null;
                                }
                            }
                        }
                        break;
                    }
                // Shadow color goes into both the general effects and the text effects of the
                // selection, because text elements keep their shadow in `TextEffects`.
                case ColorTarget.Shadow:
                    _engine.ApplyEffectsToSelected(fx => fx.ShadowColor = color);
                    _engine.ApplyTextEffectsToSelected(fx => fx.ShadowColor = color);
                    // Per-run shadow colors on text and shape runs are nulled, so the
                    // element-level shadow color covers all characters.
                    foreach (var t in _engine.SelectedTextItems)
                    {
                        foreach (var run in t.Runs)
                        {
                            run.ShadowColor = null;
                        }
                    }
                    foreach (var shape in _engine.SelectedClosedShapeItems)
                    {
                        foreach (var run in shape.Runs)
                        {
                            run.ShadowColor = null;
                        }
                    }
                    // Images keep their shadow in `Style`, so they are updated separately and then
                    // restyled visually.
                    _engine.ApplyStyleToSelectedImages(s => s.ShadowColor = color);
                    foreach (var img in _engine.SelectedImageItems)
                    {
                        // Images that have no entry in `_imageControls` get the model change but
                        // no visual restyle here.
                        if (_imageControls.TryGetValue(img.Id, out var border))
                        {
                            ApplyImageStyle(border, img.Style);
                        }
                    }
                    break;
                // `HasFill` is switched on, so choosing a fill color also makes a previously
                // unfilled shape show it.
                case ColorTarget.ShapeFill:
                    foreach (var shape in _engine.SelectedFillableItems)
                    {
                        shape.FillColor = color;
                        shape.HasFill = true;
                    }

                    break;
                case ColorTarget.ShapeBorder:
                    foreach (var shape in _engine.SelectedFillableItems)
                    {
                        shape.Color = color;
                        // A stroke of zero or less is raised to 3 so the new border color is
                        // visible. For example, a width of 0 becomes 3, while 1.5 stays 1.5.
                        if (shape.StrokeWidth <= 0f)
                        {
                            shape.StrokeWidth = 3f;
                        }
                    }

                    break;
                // This is the shape-only half of the `Text` case: a styled character range if
                // there is one, otherwise the shape-wide text color with run colors cleared.
                case ColorTarget.ShapeText:
                    {
                        // 闭合图形内部颜色
                        if (!ApplyShapeStyleToSelection(run => run.Color = color))
                        {
                            foreach (var shape in _engine.SelectedClosedShapeItems)
                            {
                                shape.TextColor = color;
                                foreach (var run in shape.Runs)
                                {
                                    run.Color = null;
                                }
                            }
                        }
                        break;
                    }
                case ColorTarget.Line:
                    foreach (var line in _engine.SelectedLineItems)
                    {
                        line.Color = color;
                    }

                    break;
                case ColorTarget.ShapeBorderStroke:
                    // Only `ShapeElement` instances among the fillable items carry the
                    // border-stroke properties, so other fillable items are skipped.
                    foreach (var shape in _engine.SelectedFillableItems.OfType<Elvavio.Engine.Document.ShapeElement>())
                    {
                        shape.BorderStrokeColor = color;
                        // Setting `HasBorderStroke` means picking a color also turns the stroke
                        // on.
                        shape.HasBorderStroke = true;
                    }
                    // The flag is set around showing the detail panel and cleared in `finally`, so
                    // it resets even if the visibility change throws.
                    _suppressStyleEvents = true;
                    try { ShapeBorderStrokeDetail.Visibility = Visibility.Visible; }
                    finally { _suppressStyleEvents = false; }
                    break;
                case ColorTarget.LineStroke:
                    foreach (var line in _engine.SelectedLineItems)
                    {
                        line.BorderStrokeColor = color;
                        line.HasBorderStroke = true;
                    }
                    // This uses the same flag pattern as the shape border stroke, here for the
                    // line stroke detail panel.
                    _suppressStyleEvents = true;
                    try { LineStrokeDetail.Visibility = Visibility.Visible; }
                    finally { _suppressStyleEvents = false; }
                    break;

                // Outline works like `Text`, except that after styling a character range it
                // refreshes every selected text item, not only the first.
                case ColorTarget.TextOutline:
                    {
                        // 形状内的文本字符颜色
                        if (!ApplyShapeStyleToSelection(run => run.TextOutlineColor = color))
                        {
                            // 没有文本选区，改整个形状文本颜色
                            foreach (var shape in _engine.SelectedClosedShapeItems)
                            {
                                shape.TextOutlineColor = color;
                                foreach (var run in shape.Runs)
                                {
                                    run.TextOutlineColor = null;
                                }
                            }
                        }

                        // 独立文本字符颜色
                        if (ApplyStyleToSelection(run => run.TextOutlineColor = color))
                        {
                            foreach (var t in _engine.SelectedTextItems)
                            {
                                ApplyTextRefresh(t);
                            }
                        }
                        else
                        {
                            // 没有文本选区，改整个元素颜色
                            foreach (var t in _engine.SelectedTextItems)
                            {
                                t.TextOutlineColor = color;
                                foreach (var run in t.Runs)
                                {
                                    run.TextOutlineColor = null;
                                }
                            }
                        }
                        break;
                    }

                // This is the shape-only half of `TextOutline`, with the same fallback to a
                // shape-wide outline color and cleared run outlines.
                case ColorTarget.ShapeTextOutline:
                    {
                        // 形状内的文本字符颜色
                        if (!ApplyShapeStyleToSelection(run => run.TextOutlineColor = color))
                        {
                            // 没有文本选区，改整个形状文本颜色
                            foreach (var shape in _engine.SelectedClosedShapeItems)
                            {
                                shape.TextOutlineColor = color;
                                foreach (var run in shape.Runs)
                                {
                                    run.TextOutlineColor = null;
                                }
                            }
                        }
                        break;
                    }
            }
            // A single invalidation after the switch covers every branch.
            InvalidateAfterEffects();
        }

        /// <summary>
        /// Undoes a color preview from three separate backups: the edit-session run snapshot,
        /// per-run shadow colors keyed by element id, and the element-level `_colorPreviewBackup`.
        /// Each backup that is present is restored and then reset.
        /// </summary>
        private void EndElementColorPreview()
        {
            // The run snapshot can only be restored while an edit session is open. Otherwise the
            // snapshot is left as it is.
            if (_colorPreviewRunSnapshot != null && _editSession != null)
            {
                _editSession.ReplaceRuns(_colorPreviewRunSnapshot);
                _colorPreviewRunSnapshot = null;
                // Only the text item being edited is re-synced to the renderer, and only if it is
                // still selected.
                var t = _engine.SelectedTextItems.FirstOrDefault(t => t.Id == _editingTextId);
                if (t != null)
                {
                    SyncEditSessionToRenderer(t);
                }
            }
            if (_shadowPreviewRunColors != null)
            {
                foreach (var kv in _shadowPreviewRunColors)
                {
                    // Each id is looked up among the selected text items first, then among the
                    // selected closed shapes. Ids no longer in the selection are skipped.
                    var t = _engine.SelectedTextItems.FirstOrDefault(t => t.Id == kv.Key)
                         as BoardElement ?? _engine.SelectedClosedShapeItems.FirstOrDefault(s => s.Id == kv.Key);
                    if (t != null)
                    {
                        var runs = t is TextElement te ? te.Runs : ((Elvavio.Engine.Document.ShapeElement)t).Runs;
                        // Colors are restored by index up to the shorter of the two lists. For
                        // example, 3 saved colors and 5 runs restore runs 0 to 2 and leave runs 3
                        // and 4 untouched.
                        for (int i = 0; i < runs.Count && i < kv.Value.Count; i++)
                        {
                            runs[i].ShadowColor = kv.Value[i];
                        }
                    }
                }
                _shadowPreviewRunColors = null;
            }
            // With no element-level backup, the run-level restores above are all that happens.
            if (_colorPreviewBackup.Count == 0)
            {
                return;
            }
            // The backup is cleared after restoring, so a second call does nothing at element
            // level.
            RestoreElementColors(_colorPreviewBackup);
            _colorPreviewBackup.Clear();
        }

        /// <summary>
        /// Yields an (id, color) pair for each selected element the active target applies to.
        /// Because it is an iterator, nothing is read until it is enumerated, so callers see the
        /// colors as they are at that moment.
        /// </summary>
        private IEnumerable<(Guid Id, Elvavio.Engine.Core.ColorRgba Color)> GetTargetElementColors()
        {
            switch (_activeColorTarget)
            {
                case ColorTarget.Text:
                    foreach (var t in _engine.SelectedTextItems)
                    {
                        yield return (t.Id, t.Color);
                    }

                    break;
                case ColorTarget.ShapeFill:
                    foreach (var s in _engine.SelectedFillableItems)
                    {
                        yield return (s.Id, s.FillColor);
                    }

                    break;
                case ColorTarget.ShapeBorder:
                    foreach (var s in _engine.SelectedFillableItems)
                    {
                        yield return (s.Id, s.Color);
                    }

                    break;
                case ColorTarget.ShapeText:
                    foreach (var s in _engine.SelectedClosedShapeItems)
                    {
                        yield return (s.Id, s.TextColor);
                    }

                    break;
                case ColorTarget.Line:
                    foreach (var line in _engine.SelectedLineItems)
                    {
                        yield return (line.Id, line.Color);
                    }

                    break;
                case ColorTarget.ShapeBorderStroke:
                    foreach (var s in _engine.SelectedFillableItems.OfType<Elvavio.Engine.Document.ShapeElement>())
                    {
                        yield return (s.Id, s.BorderStrokeColor);
                    }

                    break;
                case ColorTarget.LineStroke:
                    foreach (var line in _engine.SelectedLineItems)
                    {
                        yield return (line.Id, line.BorderStrokeColor);
                    }

                    break;
                case ColorTarget.TextOutline:
                    foreach (var t in _engine.SelectedTextItems)
                    {
                        // An unset outline is reported as opaque black, so every selected text
                        // item still yields a color to back up.
                        yield return (t.Id, t.TextOutlineColor ?? Elvavio.Engine.Core.ColorRgba.FromArgb(255, 0, 0, 0));
                    }

                    break;
                case ColorTarget.ShapeTextOutline:
                    foreach (var s in _engine.SelectedClosedShapeItems)
                    {
                        yield return (s.Id, s.TextOutlineColor ?? Elvavio.Engine.Core.ColorRgba.FromArgb(255, 0, 0, 0));
                    }

                    break;
                // Shadow covers every selected element except strokes, reading `TextEffects` for
                // text and `Effects` for the rest, then also covers selected images through
                // `Style`.
                case ColorTarget.Shadow:
                    foreach (var el in _engine.SelectedElements)
                    {
                        if (el is StrokeElement)
                        {
                            continue;
                        }

                        if (el is TextElement te)
                        {
                            yield return (el.Id, te.TextEffects.ShadowColor);
                        }
                        else
                        {
                            yield return (el.Id, el.Effects.ShadowColor);
                        }
                    }
                    foreach (var img in _engine.SelectedImageItems)
                    {
                        yield return (img.Id, img.Style.ShadowColor);
                    }
                    break;
            }
        }

        /// <summary>
        /// Writes backed-up colors back to the selected elements of the active target. Elements
        /// whose id is missing from `backup` keep their current color.
        /// </summary>
        private void RestoreElementColors(Dictionary<Guid, Elvavio.Engine.Core.ColorRgba> backup)
        {
            switch (_activeColorTarget)
            {
                case ColorTarget.Text:
                    foreach (var t in _engine.SelectedTextItems)
                    {
                        if (backup.TryGetValue(t.Id, out var c))
                        {
                            t.Color = c;
                        }
                    }

                    break;
                case ColorTarget.Shadow:
                    _engine.ApplyEffectsToSelected(_ => { }); // 占位，实际恢复走下面的 per-element 循环
                    break;
                case ColorTarget.ShapeFill:
                    foreach (var s in _engine.SelectedFillableItems)
                    {
                        if (backup.TryGetValue(s.Id, out var c))
                        {
                            s.FillColor = c;
                        }
                    }

                    break;
                case ColorTarget.ShapeBorder:
                    foreach (var s in _engine.SelectedFillableItems)
                    {
                        if (backup.TryGetValue(s.Id, out var c))
                        {
                            s.Color = c;
                        }
                    }

                    break;
                case ColorTarget.ShapeText:
                    foreach (var s in _engine.SelectedClosedShapeItems)
                    {
                        if (backup.TryGetValue(s.Id, out var c))
                        {
                            s.TextColor = c;
                        }
                    }

                    break;
                case ColorTarget.Line:
                    foreach (var line in _engine.SelectedLineItems)
                    {
                        if (backup.TryGetValue(line.Id, out var c))
                        {
                            line.Color = c;
                        }
                    }

                    break;
                case ColorTarget.ShapeBorderStroke:
                    foreach (var s in _engine.SelectedFillableItems.OfType<Elvavio.Engine.Document.ShapeElement>())
                    {
                        if (backup.TryGetValue(s.Id, out var c))
                        {
                            s.BorderStrokeColor = c;
                        }
                    }

                    break;
                case ColorTarget.LineStroke:
                    foreach (var line in _engine.SelectedLineItems)
                    {
                        if (backup.TryGetValue(line.Id, out var c))
                        {
                            line.BorderStrokeColor = c;
                        }
                    }

                    break;
                case ColorTarget.TextOutline:
                    foreach (var t in _engine.SelectedTextItems)
                    {
                        if (backup.TryGetValue(t.Id, out var c))
                        {
                            t.TextOutlineColor = c;
                        }
                    }

                    break;
                case ColorTarget.ShapeTextOutline:
                    foreach (var s in _engine.SelectedClosedShapeItems)
                    {
                        if (backup.TryGetValue(s.Id, out var c))
                        {
                            s.TextOutlineColor = c;
                        }
                    }

                    break;
            }
            // The actual shadow restore mirrors `GetTargetElementColors`: strokes are skipped,
            // text uses `TextEffects`, other elements use `Effects`, and images use `Style`.
            if (_activeColorTarget == ColorTarget.Shadow)
            {
                foreach (var el in _engine.SelectedElements)
                {
                    if (el is StrokeElement)
                    {
                        continue;
                    }
                    if (backup.TryGetValue(el.Id, out var c))
                    {
                        if (el is TextElement te)
                        {
                            te.TextEffects.ShadowColor = c;
                        }
                        else
                        {
                            el.Effects.ShadowColor = c;
                        }
                    }
                }
                foreach (var img in _engine.SelectedImageItems)
                {
                    if (backup.TryGetValue(img.Id, out var c))
                    {
                        img.Style.ShadowColor = c;
                    }
                }
            }

            // Invalidation runs even when nothing matched the backup.
            InvalidateAfterEffects();
        }

        /// <summary>
        /// Opens the color dialog seeded with the target's current color and applies the chosen
        /// color as opaque.
        /// </summary>
        private void OpenCustomColorDialog()
        {
            var dialog = new ColorPickerDialog
            {
                Owner = this
            };
            var currentColor = GetCurrentTargetColor();
            if (currentColor.HasValue)
            {
                // Channels are scaled from 0–1 to 0–255, clamped, and then truncated by the byte
                // cast. For example, R = 0.5 gives 127.5, which becomes 127, and R = 1.2 clamps to
                // 255.
                dialog.SelectedColor = System.Windows.Media.Color.FromRgb(
                    (byte)Math.Clamp(currentColor.Value.R * 255f, 0f, 255f),
                    (byte)Math.Clamp(currentColor.Value.G * 255f, 0f, 255f),
                    (byte)Math.Clamp(currentColor.Value.B * 255f, 0f, 255f));
            }
            // A cancelled or closed dialog applies nothing.
            if (!dialog.ShowDialog().GetValueOrDefault())
            {
                return;
            }

            var c = dialog.SelectedColor;
            var hex = $"#{c.R:X2}{c.G:X2}{c.B:X2}";
            // The dialog color's alpha is ignored: alpha is always 1. The hex string carries only
            // RGB, for example #7F0000.
            ApplyColor(new Elvavio.Engine.Core.ColorRgba(c.R / 255f, c.G / 255f, c.B / 255f, 1f), hex);
        }

        /// <summary>
        /// Converts the canvas bounds into screen pixels and opens the screen picker limited to
        /// that region.
        /// </summary>
        private void OpenScreenColorPicker()
        {
            var origin = CanvasElement.TransformToAncestor(this).TransformBounds(
                new System.Windows.Rect(0, 0, CanvasElement.ActualWidth, CanvasElement.ActualHeight));
            // The two corners are converted separately, and the region is their difference,
            // rounded to whole pixels.
            var a = PointToScreen(origin.TopLeft);
            var b = PointToScreen(origin.BottomRight);
            var region = new System.Drawing.Rectangle(
                (int)Math.Round(a.X), (int)Math.Round(a.Y),
                (int)Math.Round(b.X - a.X), (int)Math.Round(b.Y - a.Y));
            // If the canvas has no area, for example when it is not laid out yet, the picker falls
            // back to the whole virtual screen.
            if (region.Width <= 0 || region.Height <= 0)
            {
                region = new System.Drawing.Rectangle(
                    (int)SystemParameters.VirtualScreenLeft, (int)SystemParameters.VirtualScreenTop,
                    (int)SystemParameters.VirtualScreenWidth, (int)SystemParameters.VirtualScreenHeight);
            }
            var picker = new ScreenColorPicker(region) { Owner = this };
            if (!picker.ShowDialog().GetValueOrDefault())
            {
                return;
            }

            var c = picker.PickedColor;
            var hex = $"#{c.R:X2}{c.G:X2}{c.B:X2}";
            ApplyColor(new Elvavio.Engine.Core.ColorRgba(c.R / 255f, c.G / 255f, c.B / 255f, 1f), hex);
        }

        /// <summary>
        /// Returns the color of the first matching selected item only. It returns null when nothing
        /// matches, when the outline is unset, or for targets with no case here, such as
        /// `ShapeBorderStroke` and `LineStroke`.
        /// </summary>
        private Elvavio.Engine.Core.ColorRgba? GetCurrentTargetColor()
        {
            switch (_activeColorTarget)
            {
                case ColorTarget.Background:
                    return _engine.Document.CurrentPage?.BackgroundColor;
                case ColorTarget.Text:
                    return _engine.SelectedTextItems.FirstOrDefault()?.Color;
                case ColorTarget.ShapeFill:
                    return _engine.SelectedFillableItems.FirstOrDefault()?.FillColor;
                case ColorTarget.ShapeBorder:
                    return _engine.SelectedFillableItems.FirstOrDefault()?.Color;
                case ColorTarget.ShapeText:
                    return _engine.SelectedClosedShapeItems.FirstOrDefault()?.TextColor;
                case ColorTarget.Line:
                    return _engine.SelectedLineItems.FirstOrDefault()?.Color;
                case ColorTarget.TextOutline:
                    return _engine.SelectedTextItems.FirstOrDefault()?.TextOutlineColor;
                case ColorTarget.ShapeTextOutline:
                    return _engine.SelectedClosedShapeItems.FirstOrDefault()?.TextOutlineColor;
                case ColorTarget.Shadow:
                    // Strokes are skipped when choosing the first element. If no other element is
                    // selected, the first selected image's shadow is used.
                    var el = _engine.SelectedElements.FirstOrDefault(x => !(x is StrokeElement));
                    if (el is TextElement te)
                    {
                        return te.TextEffects.ShadowColor;
                    }
                    if (el != null)
                    {
                        return el.Effects.ShadowColor;
                    }
                    return _engine.SelectedImageItems.FirstOrDefault()?.Style.ShadowColor;
            }
            return null;
        }

        // 更多背景菜单
        private void MoreBackgroundBtn_Click(object sender, RoutedEventArgs e)
        {
            // Builds a context menu of preset background colors under the button. Each item sets
            // the color on the page that was current when the menu opened.
            var page = _engine.Document.CurrentPage;
            if (page == null)
            {
                return;
            }

            var colors = new[]
            {
                (Name: "纯白", Hex: "#FFFFFF"),
                (Name: "米白", Hex: "#F7F5EF"),
                (Name: "浅灰", Hex: "#E8E8E8"),
                (Name: "浅蓝", Hex: "#EAF2FA"),
                (Name: "浅绿", Hex: "#EAF7EE"),
                (Name: "浅黄", Hex: "#FBF6E3"),
                (Name: "淡粉", Hex: "#FBEEF0"),
            };

            var menu = new System.Windows.Controls.ContextMenu();
            foreach (var (name, hex) in colors)
            {
                var item = new System.Windows.Controls.MenuItem { Header = name };
                // Each click handler captures the hex and name of its own menu item.
                var capturedHex = hex;
                item.Click += (_, _) =>
                {
                    var color = ParseHexColor(capturedHex);
                    page.BackgroundColor = color;
                    // The background image is cleared so that the solid color shows instead.
                    page.BackgroundAssetId = null;
                    _engine.Save(null);
                    RefreshPageBackgroundPanel();
                    InvalidateCanvas();
                    StatusText.Text = "已设置背景：" + name;
                };
                menu.Items.Add(item);
            }

            menu.PlacementTarget = MoreBackgroundBtn;
            menu.IsOpen = true;
        }

        private void LocalImageBgBtn_Click(object sender, RoutedEventArgs e)
        {
            // Uses an image when the page already has one, otherwise adds a new one. Both paths
            // open the same file dialog.
            var page = _engine.Document.CurrentPage;
            if (page == null)
            {
                return;
            }

            // 已有背景图 → 直接换图（替换而非删除）
            if (!string.IsNullOrEmpty(page.BackgroundAssetId))
            {
                ChangePageBackground();
            }
            else
            {
                AddPageBackground();
            }
        }

        /// <summary>
        /// Copies the chosen image into the asset store and makes it the current page's background,
        /// replacing any color.
        /// </summary>
        private void AddPageBackground()
        {
            var page = _engine.Document.CurrentPage;
            if (page == null)
            {
                return;
            }

            var dialog = new OpenFileDialog
            {
                Title = "选择背景图片",
                Filter = "图片文件|*.png;*.jpg;*.jpeg;*.bmp;*.webp;*.gif|所有文件|*.*"
            };
            if (!dialog.ShowDialog().GetValueOrDefault())
            {
                return;
            }

            try
            {
                // If `SaveImage` throws, the page is left unchanged and the error is shown through
                // `ShowFailure`.
                var assetId = _engine.Assets.SaveImage(dialog.FileName);
                page.BackgroundAssetId = assetId;
                // The color is set to null, so the page's background comes from the image alone.
                page.BackgroundColor = null;
                _engine.Save(null);
                RefreshPageBackgroundPanel();
                InvalidateCanvas();
                StatusText.Text = "已设置页面背景";
            }
            catch (Exception ex)
            {
                ShowFailure("设置背景失败", ex);
            }
        }

        private void ChangePageBackground()
        {
            // 直接调用添加逻辑，不删除旧图
            AddPageBackground();
        }

        // "应用到所有页面"
        private void ApplyThemeBtn_Click(object sender, RoutedEventArgs e)
        {
            // Copies the current page's background asset id and color onto every other page,
            // overwriting both fields on each one.
            var page = _engine.Document.CurrentPage;
            if (page == null)
            {
                return;
            }

            // 复制当前页背景到所有页面
            if (string.IsNullOrEmpty(page.BackgroundAssetId) && page.BackgroundColor == null)
            {
                FriendlyDialog.ShowMessage("提示", "当前页面尚未设置背景。", FriendlyDialogKind.Info);
                return;
            }

            // Both fields are copied together, so a page that only has a color ends up with its
            // image cleared, and the reverse.
            var bgAsset = page.BackgroundAssetId;
            var bgColor = page.BackgroundColor;
            var count = 0;
            foreach (var p in _engine.Document.Pages)
            {
                // The source page is skipped, so the count covers only the other pages. For
                // example, a 5-page document reports 4.
                if (p.Id == page.Id)
                {
                    continue;
                }

                p.BackgroundAssetId = bgAsset;
                p.BackgroundColor = bgColor;
                count++;
            }

            // One save after the loop covers all the page changes.
            _engine.Save(null);
            InvalidateCanvas();
            StatusText.Text = $"已将背景应用到 {count} 个页面";
        }

        /// <summary>
        /// Converts a `#RRGGBB` or `RRGGBB` string into an opaque color.
        /// </summary>
        private static Elvavio.Engine.Core.ColorRgba ParseHexColor(string hex)
        {
            hex = hex.TrimStart('#');
            // Anything other than exactly six digits after trimming returns black. For example,
            // "#FFF" becomes "FFF", which has length 3.
            if (hex.Length != 6)
            {
                return Elvavio.Engine.Core.ColorRgba.Black;
            }

            // `Convert.ToByte` with base 16 throws `FormatException` for non-hex characters. For
            // example, "F7F5EF" gives r = 247, g = 245, b = 239.
            var r = Convert.ToByte(hex[..2], 16);
            var g = Convert.ToByte(hex[2..4], 16);
            var b = Convert.ToByte(hex[4..6], 16);
            return Elvavio.Engine.Core.ColorRgba.FromArgb(255, r, g, b);
        }
    }
}
