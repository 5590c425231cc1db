/*
 * Builds the right-click menus for board elements, shape vertices and shape edges, and carries out
 * what those menus trigger: hyperlink editing and opening, grouping, locking, z-order changes,
 * deletion, and printing of the current page. ShowZOrderMenu decides which items to show from the
 * clicked element's type and from _engine.SelectedElements. Each item's click handler calls into
 * _engine and then repaints with a refresh sequence (RebuildMediaControls, SyncMediaControls,
 * InvalidateCanvas, SelectionOverlay, UpdateStatus). Hyperlink items dispatch on element type to
 * ShowHyperlinkDialog overloads, which write the dialog's result back onto the element. They also
 * dispatch to ExecuteHyperlink overloads, which all funnel into a single switch that navigates to
 * a page, opens a web address in the shell, or opens a file in the in-app player or with the
 * system. Printing renders the current page through SkiaSharp, converts it to a WPF image and
 * sends it to a PrintDialog.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Elvavio.Engine.Commands;
using Elvavio.Engine.Core;
using Elvavio.Engine.Document;
using Elvavio.Engine.Media;
using Elvavio.Player;
using SkiaSharp;

namespace telveTia;

public partial class MainWindow : Window
    {
        // ---- Context menu ----
        private void ShowZOrderMenu(UIElement control, BoardElement element)
        {
            // The menu is built anew on each right-click and opened against the given control at
            // the end. Menu order follows the order of the Add calls, so the z-order items created
            // further down appear after the hyperlink block, not where they are constructed.
            var cm = new ContextMenu();

            // 「编辑节点」置顶 — 仅矢量图形
            if (element is ShapeElement editShape && CanEnterVertexEdit(editShape))
            {
                // The editing flag is captured when the menu is built, so the click toggles based
                // on that snapshot. Setting _bezierEditingId to this shape's Id makes it the shape
                // in vertex-edit mode; setting it to null leaves that mode.
                bool editing = _bezierEditingId == editShape.Id;
                var editItem = new MenuItem { Header = editing ? "退出节点编辑" : "编辑节点" };
                editItem.Click += (s, e) =>
                {
                    if (editing)
                    {
                        _bezierEditingId = null;
                        StatusText.Text = "已退出节点编辑";
                    }
                    else
                    {
                        _bezierEditingId = editShape.Id;
                        StatusText.Text = "节点编辑：拖动节点调整（点击空白处或右键退出）";
                    }
                    // Media controls, canvas and selection overlay are all repainted so the vertex
                    // handles appear or disappear immediately after the toggle.
                    SyncMediaControls(); InvalidateCanvas();
                    SelectionOverlay.InvalidateVisual();
                };
                cm.Items.Add(editItem);
                cm.Items.Add(new Separator());
            }

            // 矢量图形：更改形状子菜单（图片/视频/音频/媒体按钮不可见）
            if (element is ShapeElement shapeEl && IsInterchangeableShape(shapeEl.Kind))
            {
                cm.Items.Add(CreateShapeStyleMenu(shapeEl));
                cm.Items.Add(new Separator());
            }

            // 图标：显示「更换图标」
            if (element is IconElement iconChange)
            {
                var changeItem = new MenuItem { Header = "更换图标" };
                changeItem.Click += (s, e) => BeginChangeIcon(iconChange);
                cm.Items.Add(changeItem);
                cm.Items.Add(new Separator());
            }

            // 「组合」检测 — 基于选中元素判断
            var selected = _engine.SelectedElements;
            // Only unlocked, non-group elements count toward grouping. Example: with two shapes
            // selected and one of them locked, groupableCount is 1, so canGroup is false.
            // Ungrouping requires every selected element to be a group, so a mixed selection of
            // one group and one shape offers neither item.
            int groupableCount = selected.Count(el => !el.IsLocked && el is not GroupElement);
            bool canGroup = selected.Count >= 2 && groupableCount >= 2;
            bool canUngroup = selected.Count > 0 && selected.All(el => el is GroupElement);
            if (canGroup || canUngroup)
            {
                // canGroup needs at least two non-group elements, while canUngroup needs all
                // selected elements to be groups, so at most one of the two items appears and they
                // can share the Ctrl+G label.
                if (canGroup)
                {
                    var groupItem = new MenuItem { Header = "组合" };
                    groupItem.Click += (s, e) => DoGroupSelected();
                    cm.Items.Add(CreateShortcutItem(groupItem, "Ctrl+G"));
                }
                if (canUngroup)
                {
                    var ungroupItem = new MenuItem { Header = "取消组合" };
                    ungroupItem.Click += (s, e) => DoUngroupSelected();
                    cm.Items.Add(CreateShortcutItem(ungroupItem, "Ctrl+G"));
                }
                cm.Items.Add(new Separator());
            }

            // Z 顺序（选中元素全部未锁定才允许）
            bool anyCanMove = selected.Count > 0
                ? selected.All(el => !el.IsLocked)
                : !element.IsLocked;

            // The four z-order items are enabled only when every selected element is unlocked, or,
            // with an empty selection, when the clicked element is unlocked. Their handlers pass
            // only the right-clicked element to the engine.
            var front = new MenuItem { Header = "置于顶层", IsEnabled = anyCanMove };
            front.Click += (s, e) => { _engine.BringToFront(element); SyncMediaControls(); InvalidateCanvas(); };

            var up = new MenuItem { Header = "上移一层", IsEnabled = anyCanMove };
            up.Click += (s, e) => { _engine.BringForward(element); SyncMediaControls(); InvalidateCanvas(); };

            var down = new MenuItem { Header = "下移一层", IsEnabled = anyCanMove };
            down.Click += (s, e) => { _engine.SendBackward(element); SyncMediaControls(); InvalidateCanvas(); };

            var back = new MenuItem { Header = "置于底层", IsEnabled = anyCanMove };
            back.Click += (s, e) => { _engine.SendToBack(element); SyncMediaControls(); InvalidateCanvas(); };

            // 超链接菜单（媒体 / 文本 / 图形 / 图标）
            var mediaItem = element as MediaItem;
            // Each cast yields null for a non-matching type. The chains below test media, then
            // text, then shape, then icon, and act on the first non-null one.
            var textItem = element as TextElement;
            var shapeItem = element as ShapeElement;
            var iconEl = element as IconElement;
            if (mediaItem != null || textItem != null || shapeItem != null || iconEl != null)
            {
                // An element counts as linked whenever its kind is anything other than
                // HyperlinkKind.None. The target string is not checked here.
                bool hasLink = mediaItem != null ? (mediaItem.Hyperlink != HyperlinkKind.None)
                             : textItem != null ? (textItem.Hyperlink != HyperlinkKind.None)
                             : shapeItem != null ? (shapeItem.Hyperlink != HyperlinkKind.None)
                             : (iconEl != null && iconEl.Hyperlink != HyperlinkKind.None);

                // The direct "open" item is shown only when the element has a link and no badge
                // position, so a link with a visible badge is opened through the badge rather than
                // this menu.
                if (hasLink && GetBadgePosition(element) == Elvavio.Engine.Media.BadgePosition.None)
                {
                    // "打开超链接" — 直接执行超链接（仅无角标时显示，避免与角标点击冲突）
                    var openLinkItem = new MenuItem { Header = "打开超链接" };
                    openLinkItem.Click += (s, e) =>
                    {
                        if (mediaItem != null) ExecuteHyperlink(mediaItem);
                        else if (textItem != null) ExecuteHyperlink(textItem);
                        else if (shapeItem != null) ExecuteHyperlink(shapeItem);
                        else if (iconEl != null) ExecuteHyperlink(iconEl);
                    };
                    cm.Items.Add(openLinkItem);
                }

                // The "更多操作" submenu always holds the add/edit item and holds the remove item only
                // when a link exists. It is placed after a separator, ahead of the z-order items.
                var detailItem = new MenuItem { Header = "更多操作" };

                // 超链接设置弹窗
                var editHlItem = new MenuItem { Header = "添加超链接" };
                editHlItem.Click += (s, e) =>
                {
                    if (mediaItem != null) ShowHyperlinkDialog(mediaItem);
                    else if (textItem != null) ShowHyperlinkDialog(textItem);
                    else if (shapeItem != null) ShowHyperlinkDialog(shapeItem);
                    else if (iconEl != null) ShowHyperlinkDialog(iconEl);
                };
                detailItem.Items.Add(editHlItem);

                // 移除超链接
                if (hasLink)
                {
                    var removeHlItem = new MenuItem { Header = "移除超链接" };
                    // Removal resets the link kind to None, clears the target and turns off the
                    // internal-tool flag on the element itself. The badge position field is left
                    // as it was.
                    removeHlItem.Click += (s, e) =>
                    {
                        if (mediaItem != null) { mediaItem.Hyperlink = HyperlinkKind.None; mediaItem.HyperlinkTarget = null; mediaItem.UseInternalTool = false; }
                        else if (textItem != null) { textItem.Hyperlink = HyperlinkKind.None; textItem.HyperlinkTarget = null; textItem.UseInternalTool = false; }
                        else if (shapeItem != null) { shapeItem.Hyperlink = HyperlinkKind.None; shapeItem.HyperlinkTarget = null; shapeItem.UseInternalTool = false; }
                        else if (iconEl != null) { iconEl.Hyperlink = HyperlinkKind.None; iconEl.HyperlinkTarget = null; iconEl.UseInternalTool = false; }
                        // Uses the same rebuild, sync, redraw and status order as a saved dialog,
                        // so overlay controls reflect the element's new link state.
                        RebuildMediaControls();
                        SyncMediaControls(); InvalidateCanvas(); UpdateStatus();
                    };
                    detailItem.Items.Add(removeHlItem);
                }

                cm.Items.Add(new Separator());
                cm.Items.Add(detailItem);
            }

            cm.Items.Add(front);
            cm.Items.Add(up);
            cm.Items.Add(down);
            cm.Items.Add(back);

            // 锁定 / 解锁
            bool canLock = selected.Count > 0
                ? selected.Any(el => !el.IsLocked)
                : !element.IsLocked;
            // Lock and unlock are judged separately, so a mixed selection can show both. Example:
            // one locked and one unlocked element yields both "锁定" and "解锁". Both handlers act on
            // the whole selection through LockSelected/UnlockSelected.
            bool canUnlock = selected.Count > 0
                ? selected.Any(el => el.IsLocked)
                : element.IsLocked;
            if (canLock || canUnlock)
                cm.Items.Add(new Separator());

            if (canLock)
            {
                var lockItem = new MenuItem { Header = "锁定" };
                lockItem.Click += (s, e) => { _engine.LockSelected(); RebuildMediaControls(); SyncMediaControls(); InvalidateCanvas(); SelectionOverlay.InvalidateVisual(); UpdateLayoutButtonsState(); UpdateStatus(); };
                cm.Items.Add(CreateShortcutItem(lockItem, "Ctrl+Shift+L"));
            }
            if (canUnlock)
            {
                var unlockItem = new MenuItem { Header = "解锁" };
                unlockItem.Click += (s, e) => { _engine.UnlockSelected(); RebuildMediaControls(); SyncMediaControls(); InvalidateCanvas(); SelectionOverlay.InvalidateVisual(); UpdateLayoutButtonsState(); UpdateStatus(); };
                cm.Items.Add(CreateShortcutItem(unlockItem, "Ctrl+Shift+L"));
            }

            cm.Items.Add(new Separator());
            // Paste is enabled according to HasPasteContent() at the moment the menu opens.
            cm.Items.Add(CreateMenuItem("粘贴", "Ctrl+V", PasteFromClipboard, HasPasteContent()));

            var toDelete = _engine.SelectedElements;
            // The header uses the selection count taken at build time. Example: three selected
            // gives "删除选中元素（3 个）"; zero or one gives "删除" plus the clicked element's category,
            // such as "删除图片".
            string deleteHeader = toDelete.Count > 1
                ? $"删除选中元素（{toDelete.Count} 个）"
                : "删除" + DescribeElementCategory(element);
            var deleteItem = new MenuItem { Header = deleteHeader };
            deleteItem.Click += (s, e) =>
            {
                // When deleting the selection reports false, the right-clicked element itself is
                // removed from the current page through a RemoveElementsCommand run by
                // _engine.History. If that element is no longer on the current page, the handler
                // returns without refreshing.
                bool deleted = _engine.DeleteSelectedElements();
                if (!deleted)
                {
                    var page = _engine.Document.CurrentPage;
                    if (page == null || !page.Elements.Contains(element))
                        return;
                    _engine.History.Execute(new RemoveElementsCommand(page, (IReadOnlyList<BoardElement>)[element]));
                    deleted = true;
                }
                if (!deleted)
                    return;
                // The refresh follows any successful removal. The layer panel is rebuilt only
                // while it is visible, and the status text is set after UpdateStatus so the
                // deletion message is the one that remains.
                PruneStaleVertexEdit();
                RebuildMediaControls();
                SyncMediaControls();
                InvalidateCanvas();
                SelectionOverlay.InvalidateVisual();
                if (LayerPanel.Visibility == Visibility.Visible)
                    RefreshLayerPanel();
                UpdateStatus();
                StatusText.Text = "已删除选中元素";
            };
            cm.Items.Add(new Separator());
            cm.Items.Add(CreateShortcutItem(deleteItem, "Del"));

            // Anchoring to the clicked control positions the menu relative to it; setting IsOpen
            // shows it at once.
            cm.PlacementTarget = control;
            cm.IsOpen = true;
        }

        /// <summary>
        /// Switch arms are tried top to bottom, so an element type that derives from one listed
        /// earlier gets the earlier label. Anything unmatched is described as "元素".
        /// </summary>
        private static string DescribeElementCategory(BoardElement el) => el switch
        {
            ImageItem => "图片",
            VideoItem => "视频",
            AudioItem => "音频",
            PdfItem => "PDF",
            TextElement => "文本",
            ShapeElement => "图形",
            IconElement => "图标",
            GroupElement => "组合",
            MindMapElement => "思维导图",
            TableElement => "表格",
            VideoButtonElement => "视频播放按钮",
            _ => "元素"
        };

        /// <summary>弹出超链接设置窗口。添加按钮关闭时保存；取消按钮关闭时保持内容。</summary>
        private void ShowHyperlinkDialog(MediaItem mediaItem)
        {
            // The dialog starts from the element's current kind, target, internal-tool flag and
            // badge position, and receives the document's pages. Fields are written back only when
            // ShowDialog returns true; any other close leaves the element untouched. The other
            // three overloads follow the same flow for their element types.
            var dialog = new HyperlinkDialog(_engine.Document.Pages, mediaItem.Hyperlink, mediaItem.HyperlinkTarget, mediaItem.UseInternalTool, mediaItem.HyperlinkBadgePosition)
            {
                Owner = this
            };
            if (dialog.ShowDialog() == true)
            {
                mediaItem.Hyperlink = dialog.Kind;
                mediaItem.HyperlinkTarget = dialog.Target;
                mediaItem.UseInternalTool = dialog.UseInternalTool;
                mediaItem.HyperlinkBadgePosition = dialog.BadgePosition;
                RebuildMediaControls();
                SyncMediaControls(); InvalidateCanvas(); UpdateStatus();
            }
        }

        /// <summary>
        /// Same flow as the MediaItem overload, applied to a text element's link fields.
        /// </summary>
        private void ShowHyperlinkDialog(TextElement textItem)
        {
            var dialog = new HyperlinkDialog(_engine.Document.Pages, textItem.Hyperlink, textItem.HyperlinkTarget, textItem.UseInternalTool, textItem.HyperlinkBadgePosition)
            {
                Owner = this
            };
            if (dialog.ShowDialog() == true)
            {
                textItem.Hyperlink = dialog.Kind;
                textItem.HyperlinkTarget = dialog.Target;
                textItem.UseInternalTool = dialog.UseInternalTool;
                textItem.HyperlinkBadgePosition = dialog.BadgePosition;
                RebuildMediaControls();
                SyncMediaControls(); InvalidateCanvas(); UpdateStatus();
            }
        }

        /// <summary>
        /// Same flow as the MediaItem overload, applied to a shape's link fields.
        /// </summary>
        private void ShowHyperlinkDialog(ShapeElement shapeItem)
        {
            var dialog = new HyperlinkDialog(_engine.Document.Pages, shapeItem.Hyperlink, shapeItem.HyperlinkTarget, shapeItem.UseInternalTool, shapeItem.HyperlinkBadgePosition)
            {
                Owner = this
            };
            if (dialog.ShowDialog() == true)
            {
                shapeItem.Hyperlink = dialog.Kind;
                shapeItem.HyperlinkTarget = dialog.Target;
                shapeItem.UseInternalTool = dialog.UseInternalTool;
                shapeItem.HyperlinkBadgePosition = dialog.BadgePosition;
                RebuildMediaControls();
                SyncMediaControls(); InvalidateCanvas(); UpdateStatus();
            }
        }

        /// <summary>
        /// Same flow as the MediaItem overload, applied to an icon's link fields.
        /// </summary>
        private void ShowHyperlinkDialog(IconElement iconItem)
        {
            var dialog = new HyperlinkDialog(_engine.Document.Pages, iconItem.Hyperlink, iconItem.HyperlinkTarget, iconItem.UseInternalTool, iconItem.HyperlinkBadgePosition)
            {
                Owner = this
            };
            if (dialog.ShowDialog() == true)
            {
                iconItem.Hyperlink = dialog.Kind;
                iconItem.HyperlinkTarget = dialog.Target;
                iconItem.UseInternalTool = dialog.UseInternalTool;
                iconItem.HyperlinkBadgePosition = dialog.BadgePosition;
                RebuildMediaControls();
                SyncMediaControls(); InvalidateCanvas(); UpdateStatus();
            }
        }

        /// <summary>直接执行元素上的超链接。</summary>
        private void ExecuteHyperlink(MediaItem mediaItem)
        {
            // Each overload forwards only kind, target and the internal-tool flag. Badge position
            // plays no part in opening a link.
            ExecuteHyperlink(mediaItem.Hyperlink, mediaItem.HyperlinkTarget, mediaItem.UseInternalTool);
        }

        private void ExecuteHyperlink(IconElement iconItem)
        {
            ExecuteHyperlink(iconItem.Hyperlink, iconItem.HyperlinkTarget, iconItem.UseInternalTool);
        }

        private void ExecuteHyperlink(TextElement textItem)
        {
            ExecuteHyperlink(textItem.Hyperlink, textItem.HyperlinkTarget, textItem.UseInternalTool);
        }

        private void ExecuteHyperlink(ShapeElement shapeItem)
        {
            ExecuteHyperlink(shapeItem.Hyperlink, shapeItem.HyperlinkTarget, shapeItem.UseInternalTool);
        }

        private void ExecuteHyperlink(HyperlinkKind kind, string? target, bool useInternalTool)
        {
            switch (kind)
            {
                // A page link stores the page Id as text and is matched by comparing it with each
                // page's Id.ToString(). With no match, or when GoToPage returns false, nothing
                // changes and no refresh runs.
                case HyperlinkKind.Page:
                    if (string.IsNullOrEmpty(target)) break;
                    var page = _engine.Document.Pages.FirstOrDefault(p => p.Id.ToString() == target);
                    if (page != null && _engine.GoToPage(page))
                    {
                        RebuildMediaControls();
                        SyncPageSelection(); UpdateStatus(); InvalidateCanvas();
                    }
                    break;

                case HyperlinkKind.Web:
                    if (string.IsNullOrEmpty(target)) break;
                    // An empty target is skipped silently, while a non-empty but unusable one
                    // produces a warning before anything is launched.
                    var webUri = TryGetWebUri(target);
                    if (webUri == null)
                    {
                        FriendlyDialog.ShowMessage("提示", "网址无效，无法打开。", FriendlyDialogKind.Warning);
                        break;
                    }
                    try
                    {
                        // UseShellExecute hands the address to the system's default handler.
                        // AbsoluteUri passes the parsed, normalized form rather than the raw text
                        // the user typed.
                        Process.Start(new ProcessStartInfo { FileName = webUri.AbsoluteUri, UseShellExecute = true });
                    }
                    catch (Exception ex) { ShowFailure("打开网址失败", ex); }
                    break;

                case HyperlinkKind.File:
                    // The target is passed through even when null or empty, because
                    // OpenHyperlinkFile reports that case itself.
                    OpenHyperlinkFile(target, useInternalTool);
                    break;
            }
        }

        private static Uri? TryGetWebUri(string target)
        {
            var text = target.Trim();
            if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) && !text.Contains("://"))
                Uri.TryCreate("http://" + text, UriKind.Absolute, out uri);
            // A parsed URI with an empty host, such as a local file path, is rejected here before
            // the scheme test.
            if (uri == null || string.IsNullOrEmpty(uri.Host))
                return null;
            return uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps ? uri : null;
        }

        private void OpenHyperlinkFile(string? target, bool useInternalTool)
        {
            var path = target;
            // File.Exists also returns false for directories and unreadable paths, so all of these
            // get the same "missing file" warning.
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                FriendlyDialog.ShowMessage("提示", "文件不存在或已被移除。", FriendlyDialogKind.Warning);
                return;
            }

            // Lowercasing lets ".MP4" and ".mp4" both match the extension list.
            var ext = Path.GetExtension(path).ToLowerInvariant();
            bool isVideo = IsInternalVideo(ext);

            // The in-app player is used only when the flag is set and the extension is a listed
            // video. The flag has no effect for other file types, which go to the system.
            if (useInternalTool && isVideo)
            {
                try
                {
                    // Owner keeps the player window tied to the main window. Show is non-modal, so
                    // the board remains usable while the video plays.
                    var playerWindow = new MediaPlayerWindow { Owner = this };
                    playerWindow.Play(path);
                    playerWindow.Show();
                    playerWindow.Activate();
                }
                catch (Exception ex) { ShowFailure("打开视频失败", ex); }
                return;
            }

            // 其余类型（以及非支持格式）交给系统默认程序处理
            try
            {
                // A false return from FileOpener produces a warning, while an exception goes to
                // ShowFailure. The two failure paths show different messages.
                if (!FileOpener.OpenAndBringToFront(path))
                    FriendlyDialog.ShowMessage("提示", "无法打开该文件。", FriendlyDialogKind.Warning);
            }
            catch (Exception ex) { ShowFailure("打开文件失败", ex); }
        }

        /// <summary>
        /// Expects a lowercase extension with its leading dot, as produced by ToLowerInvariant
        /// above. Any other extension returns false.
        /// </summary>
        private static bool IsInternalVideo(string ext) => ext switch
        {
            ".mp4" or ".mkv" or ".avi" or ".mov" or ".wmv" or ".flv" or ".m4v" or ".webm" or ".ts" => true,
            _ => false
        };

        /// <summary>
        /// Matches exact lowercase extensions only, so ".JPG" matches only after it has been
        /// lowered.
        /// </summary>
        private static bool IsInternalImage(string ext) => ext switch
        {
            ".jpg" or ".png" or ".bmp" or ".gif" or ".tif" or ".jpeg" or ".webp" or ".tiff" => true,
            _ => false
        };

        // ---- Vertex/Edge context menus ----
        private void ShowVertexMenu(UIElement control, ShapeElement shape, int vertexIndex)
        {
            var cm = new ContextMenu();

            // 直线 / 箭头至少保留 2 个节点，其余图形至少 3 个
            int minVertexCount = shape.Kind is ShapeKind.Line or ShapeKind.Arrow ? 2 : 3;
            // Example: a triangle with 3 vertices cannot lose one, so the item is disabled and
            // shows a tooltip; a line with 3 vertices can drop to 2. The click handler still
            // relies on DeleteLineVertexSafe and skips the repaint when it returns false.
            bool canDelete = shape.Vertices.Count > minVertexCount;
            var deleteItem = new MenuItem
            {
                Header = "删除节点",
                IsEnabled = canDelete
            };
            if (!canDelete)
                deleteItem.ToolTip = $"至少保留 {minVertexCount} 个节点，无法继续删除";
            deleteItem.Click += (s, e) =>
            {
                if (!_engine.DeleteLineVertexSafe(shape, vertexIndex))
                    return;
                SyncMediaControls(); InvalidateCanvas();
                SelectionOverlay.InvalidateVisual();
            };
            cm.Items.Add(deleteItem);

            cm.PlacementTarget = control;
            cm.IsOpen = true;
        }

        private void ShowEdgeMenu(UIElement control, ShapeElement shape, int segmentIndex, SKPoint? rightClickSk = null)
        {
            var cm = new ContextMenu();

            var addItem = new MenuItem { Header = "添加节点" };
            addItem.Click += (s, e) =>
            {
                // When the right-click position is known, it is projected onto the chosen segment
                // so the new vertex lands under the cursor. Otherwise null is passed and
                // TryInsertVertexAt picks the position.
                var projected = rightClickSk.HasValue
                    ? ProjectPointOntoEdge(shape, rightClickSk.Value, segmentIndex)
                    : (PointF2?)null;
                if (!_engine.TryInsertVertexAt(shape, segmentIndex, projected))
                    return;
                SyncMediaControls(); InvalidateCanvas();
                SelectionOverlay.InvalidateVisual();
                UpdateStatus();
            };
            cm.Items.Add(addItem);

            cm.PlacementTarget = control;
            cm.IsOpen = true;
        }

        // ---- Print / Preview ----
        private void ShowPrintPreview()
        {
            try
            {
                // Output width is fixed at 1500 pixels, and the height keeps the canvas aspect
                // ratio. Example: a 1920×1080 canvas gives (int)(1500×1080/1920) = 843. Math.Max
                // keeps the height at least 1.
                float cw = _engine.Viewport.CanvasWidth;
                float ch = _engine.Viewport.CanvasHeight;
                int w = 1500;
                int h = Math.Max(1, (int)(w * ch / cw));
                using var bitmap = _engine.RenderPageToBitmap(_engine.Document.CurrentPage, w, h, false);
                // A null bitmap ends the print with an informational message rather than an error.
                if (bitmap == null)
                {
                    FriendlyDialog.ShowMessage("提示", "打印渲染暂时被占用，请稍后重试。", FriendlyDialogKind.Info);
                    return;
                }
                // The Skia bitmap is encoded to PNG and decoded into a WPF BitmapImage. OnLoad
                // reads the whole stream during EndInit, and Freeze makes the image immutable so
                // it can be printed without further access to the source.
                using var image = SKImage.FromBitmap(bitmap);
                using var data = image.Encode(SKEncodedImageFormat.Png, 100);
                var bytes = data.ToArray();
                var wpfImage = new System.Windows.Media.Imaging.BitmapImage();
                wpfImage.BeginInit();
                wpfImage.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                wpfImage.StreamSource = new MemoryStream(bytes);
                wpfImage.EndInit();
                wpfImage.Freeze();
                // Uniform stretch keeps the page's aspect ratio when the control is arranged into
                // the printer's printable area.
                var imgCtrl = new System.Windows.Controls.Image { Source = wpfImage, Stretch = System.Windows.Media.Stretch.Uniform };
                var dlg = new PrintDialog();
                // The image control is printed directly without being placed in a visual tree, so it
                // is laid out on the printable area first (unlaid out it has no size and prints
                // blank). An unnamed tab falls back to "未命名" in the job title.
                if (dlg.ShowDialog() == true)
                {
                    var area = new Size(dlg.PrintableAreaWidth, dlg.PrintableAreaHeight);
                    imgCtrl.Measure(area);
                    imgCtrl.Arrange(new Rect(area));
                    // The job title joins a fixed prefix with the active tab's title.
                    dlg.PrintVisual(imgCtrl, "TelveTia 白板 - " + (_activeTab?.Title ?? "未命名"));
                }
            }
            catch (Exception ex) { ShowFailure("打印预览失败", ex); }
        }
    }
