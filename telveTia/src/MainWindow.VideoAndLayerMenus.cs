/*
 * Connects the mouse events of each video player overlay to the engine's selection and move
 * pipeline. It also drives the video panel's loop buttons and its replace-video action, and builds
 * the layer-row context menu (clipboard, group, reorder, hyperlink, lock) and the shape-style
 * submenu. A press records shared state in _clickAdditive, _clickWasSelected, _clickMoved,
 * _mediaDragging, _mediaDragElement and _mediaDragStartScreen, which the move and release handlers
 * then read. The engine calls must run in order: BeginMove on press, UpdateMove on each move,
 * EndMove on release. Whenever the set of elements or their lock state changes,
 * RebuildMediaControls runs before SyncMediaControls so the overlay controls match the model.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Elvavio.Engine;
using Elvavio.Engine.Commands;
using Elvavio.Engine.Document;
using Elvavio.Engine.Media;
using Elvavio.Player;
using Microsoft.Win32;
using QRCoder;
using SkiaSharp;
using SkiaSharp.Views.Desktop;
using SkiaSharp.Views.WPF;

namespace telveTia
{
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// 为 VideoPlayerControl 附加视频元素专属的交互处理器
        /// </summary>
        private void AttachVideoInteractionHandlers(VideoPlayerControl player, BoardElement element)
        {
            // ── MouseDown：第一次点击选中 OR 增量选中切换 ──
            // 不设 e.Handled，确保 DoubleClick 照常触发
            player.VideoMouseDown += (s, pt) =>
            {
                // Additive mode is on when either Shift or Ctrl is held at the moment of the
                // press.
                var additive = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ||
                               Keyboard.Modifiers.HasFlag(ModifierKeys.Control);

                // These three values are taken before any selection change below, so MouseUp can
                // tell a plain additive click on an element that was already selected apart from a
                // drag.
                _clickAdditive = additive;
                _clickWasSelected = element.IsSelected;
                _clickMoved = false;

                // 统一坐标转换：始终使用 pt（已缩放坐标）转换到画布坐标
                var scaledPt = player.TranslatePoint(new Point(pt.X, pt.Y), CanvasElement);
                // The engine hit-tests in canvas coordinates, so the point converted from the
                // player is wrapped as an SKPoint.
                var screenPt = new SKPoint((float)scaledPt.X, (float)scaledPt.Y);

                // 使用原始点击坐标做命中测试（而非旧的最后移动坐标）
                var hitElement = _engine.HitTestElementAtScreen(screenPt);

                // In additive mode the handler only adds an element to the selection here. It
                // never removes one, so Shift-dragging an already selected group keeps it intact;
                // removal is left to MouseUp.
                if (additive)
                {
                    // Shift+点击/Ctrl+点击：命中元素参与切换选择集，
                    // 未命中时切换视频元素自身
                    var toToggle = (hitElement ?? element);
                    if (!toToggle.IsSelected)
                        _engine.ToggleSelect(toToggle);
                }
                else
                {
                    // The hit test can return a different element lying over the video; otherwise
                    // the video itself becomes the single selection.
                    _engine.SelectElement(hitElement ?? element);
                }

                InvalidateCanvas();
                UpdateStatus();

                // 无论是否已选中，都启动拖拽（允许已选中元素被拖拽移动）
                _mediaDragging = true;
                _mediaDragElement = element;

                // This is the same conversion as scaledPt and is stored as the last processed drag
                // point.
                var scaled = player.TranslatePoint(new Point(pt.X, pt.Y), CanvasElement);
                _mediaDragStartScreen = scaled;
                _engine.BeginMove(new SKPoint((float)scaled.X, (float)scaled.Y));
            };

            // ── MouseMove：拖拽移动（视频作为整体对象，无论是否已选中） ──
            player.VideoMouseMove += (s, pt) =>
            {
                // With no drag in progress, moving over the player only updates the hover cursor
                // from the canvas-space point.
                if (!_mediaDragging)
                {
                    var scaled = player.TranslatePoint(new Point(pt.X, pt.Y), CanvasElement);
                    player.Cursor = UpdateHoverCursor(scaled);
                    return;
                }
                if (_mediaDragElement == null) return;

                var currentScaled = player.TranslatePoint(new Point(pt.X, pt.Y), CanvasElement);
                // The delta is measured from the last point that was applied, not from the press
                // point.
                var dx = currentScaled.X - _mediaDragStartScreen.X;
                var dy = currentScaled.Y - _mediaDragStartScreen.Y;

                // Moves below 3 px on both axes are ignored without advancing the base point, so
                // small steps add up. For example, three 1 px steps to the right reach dx = 3 on
                // the third event and then pass.
                if (Math.Abs(dx) < 3 && Math.Abs(dy) < 3) return;

                // Once set, this flag stops MouseUp from treating the gesture as a deselecting
                // click.
                _clickMoved = true;

                // 使用统一坐标转换（从缩小后的容器映射到画布坐标）
                var isCtrlDown = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);
                // The live Ctrl and Shift state is passed to UpdateMove on every step. The release
                // handler links Ctrl-dragging to cloning.
                var isShiftDown = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);
                _engine.UpdateMove(new SKPoint((float)currentScaled.X, (float)currentScaled.Y), isCtrlDown, isShiftDown);
                // The base point advances, so the next UpdateMove receives only the new increment.
                _mediaDragStartScreen = currentScaled;

                // The overlay controls are repositioned after each step so the player follows the
                // moved element.
                SyncMediaControls();
                InvalidateCanvas();
            };

            // ── MouseUp：结束拖拽 + 增量取消选择（仅当可能为拖拽时触发） ──
            player.VideoMouseUp += (s, pt) =>
            {
                // Release does anything only if a press on this player armed a drag.
                if (_mediaDragging)
                {
                    // 增量模式下的点击取消选择
                    if (_clickAdditive && _clickWasSelected && !_clickMoved && element.IsSelected)
                    {
                        _engine.ToggleSelect(element);
                        InvalidateCanvas();
                    }

                    _mediaDragging = false;
                    _mediaDragElement = null;
                    // The move is ended on every release, including releases where nothing moved.
                    _engine.EndMove(true);

                    // Ctrl+拖拽克隆后需要重建控件数量
                    var isCtrlDown = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);
                    // A Ctrl-drag that moved can add cloned elements, which need new player
                    // controls. Other releases only reposition the existing controls.
                    if (_clickMoved && isCtrlDown)
                        RebuildMediaControls();
                    else
                        SyncMediaControls();
                    UpdateStatus();
                }
            };
        }

        /// <summary>
        /// 为 VideoPlayerControl 附加静音状态同步处理器
        /// </summary>
        private void AttachVideoMuteHandler(VideoPlayerControl player, BoardElement element)
        {
            // The mute toggle is written back to the model only when the element is a VideoItem.
            // For other element types the event changes nothing.
            player.MuteChanged += (s, muted) =>
            {
                if (element is VideoItem vid)
                    vid.IsMuted = muted;
            };
        }

        /// <summary>获取当前选中的视频 ,若没有视频则返回 null</summary>
        private (VideoItem? video, VideoPlayerControl? player) GetSelectedVideo()
        {
            // The first VideoItem in the selection is used. If no video is selected, both values
            // are null.
            var video = _engine.SelectedElements.OfType<VideoItem>().FirstOrDefault();
            if (video == null) return (null, null);

            // The player can be null even when a video is selected, if no control is registered
            // under its Id.
            _videoPlayers.TryGetValue(video.Id, out var player);
            return (video, player);
        }

        /// <summary>根据选中的视频刷新面板文字和按钮状态</summary>
        private void RefreshVideoPanel(VideoItem video)
        {
            // A null or empty Source gives an empty file name, which shows the placeholder text.
            var fileName = System.IO.Path.GetFileName(video.Source);
            VideoNameText.Text = string.IsNullOrEmpty(fileName) ? "（未命名视频）" : fileName;
            var isLoop = video.IsLoop;
            SetLoopButtonHighlight(isLoop);
        }

        /// <summary>高亮当前选中的按钮(蓝色=选中, 白底灰字=未选中)</summary>
        private void SetLoopButtonHighlight(bool loop)
        {
            // New brushes are created on every call.
            var blue = new SolidColorBrush(Color.FromRgb(74, 144, 226));
            var white = Brushes.White;
            var bg = new SolidColorBrush(Color.FromRgb(255, 255, 255));
            var fg = new SolidColorBrush(Color.FromRgb(107, 114, 128));
            // Exactly one of the two buttons is shown as active; the other gets a white background
            // and grey text.
            if (loop) { LoopPlayBtn.Background = blue; LoopPlayBtn.Foreground = white; PlayOnceBtn.Background = bg; PlayOnceBtn.Foreground = fg; }
            else { PlayOnceBtn.Background = blue; PlayOnceBtn.Foreground = white; LoopPlayBtn.Background = bg; LoopPlayBtn.Foreground = fg; }
        }

        // ---- 视频操作按钮事件 ----

        /// <summary>替换视频</summary>
        private void ReplaceVideoBtn_Click(object sender, RoutedEventArgs e)
        {
            var (video, player) = GetSelectedVideo();
            if (video == null) return;

            // The filter lists common video extensions plus an "all files" option, so any file can
            // still be chosen.
            var dialog = new OpenFileDialog
            {
                Title = "选择替换的视频",
                Filter = "视频文件|*.mp4;*.avi;*.mov;*.mkv;*.wmv;*.flv;*.webm;*.m4v;*.ts|所有文件|*.*"
            };
            if (dialog.ShowDialog() != true) return;

            var filePath = dialog.FileName;
            // A path that does not exist is rejected with a warning, and the item stays unchanged.
            if (!System.IO.File.Exists(filePath))
            {
                FriendlyDialog.ShowMessage("提示", $"视频文件不存在：\n{filePath}", FriendlyDialogKind.Warning);
                return;
            }

            try
            {
                // 1. 更新 VideoItem 的 Source、清除缩略图缓存
                video.Source = filePath;
                // Along with the thumbnail id, the recorded write time and length are zeroed, so
                // no metadata of the old file stays on the item.
                video.ThumbnailAssetId = null;
                video.SourceLastWriteTicks = 0;
                video.SourceLength = 0;

                // 2. 重建所有媒体控件(会创建新的 VideoPlayerControl)
                RebuildMediaControls();
                // SyncMediaControls positions the newly built controls.
                SyncMediaControls();

                // 3. 选中并刷新
                _engine.SelectElement(video);
                InvalidateCanvas();
                UpdateStatus();
                StatusText.Text = $"已替换视频：{System.IO.Path.GetFileName(filePath)}";
            }
            catch (Exception ex)
            {
                // If a later step throws, the Source has already been changed, so the item keeps
                // the new path.
                ShowFailure("替换视频失败", ex);
            }
        }

        /// <summary>播放一次按钮</summary>
        private void PlayOnceBtn_Click(object sender, RoutedEventArgs e)
        {
            var (video, player) = GetSelectedVideo();
            if (video == null) return;

            // The model is always updated. The live player is updated only if one exists; the
            // null-conditional call skips it otherwise.
            video.IsLoop = false;
            player?.SetLoop(false);
            SetLoopButtonHighlight(false);
        }

        /// <summary>循环播放按钮</summary>
        private void LoopPlayBtn_Click(object sender, RoutedEventArgs e)
        {
            var (video, player) = GetSelectedVideo();
            if (video == null) return;

            // This mirrors PlayOnceBtn_Click with the loop flag set to true.
            video.IsLoop = true;
            player?.SetLoop(true);
            SetLoopButtonHighlight(true);
        }

        // ---- 图层子TAB右键菜单 ----

        /// <summary>图层子TAB行右键菜单:复制/剪切/粘贴/创建副本/删除 + 排序/组合/锁定</summary>
        private void ShowLayerRowContextMenu(Border row, BoardElement element)
        {
            // The mouse position is taken first, before any refresh below, and falls back to (0,
            // 0) if it can't be converted.
            var pos = PointToScreenSafe();

            // Right-clicking a row that isn't selected replaces the selection with that row's
            // element. Right-clicking a selected row keeps a multi-selection intact.
            if (!element.IsSelected)
            {
                _engine.SelectElement(element);
                InvalidateCanvas();
                SelectionOverlay.InvalidateVisual();
                UpdateLayerSelectionVisual();
                UpdateStylePanelVisibility();
            }

            var menu = new System.Windows.Controls.ContextMenu
            {
                Placement = System.Windows.Controls.Primitives.PlacementMode.AbsolutePoint,
                HorizontalOffset = pos.X,
                VerticalOffset = pos.Y
            };

            // ---- 顶部工具项: 复制 / 剪切 / 粘贴 / 创建副本 / 删除 ----
            menu.Items.Add(CreateMenuItem("复制", "Ctrl+C", () => CopySelectedLayers(), true));
            menu.Items.Add(CreateMenuItem("剪切", "Ctrl+X", () => CutSelectedLayers(), true));
            // Paste is enabled only when the internal clipboard list holds elements.
            menu.Items.Add(CreateMenuItem("粘贴", "Ctrl+V", () => ClipboardPasteElements(), _clipboardElements.Count > 0));
            menu.Items.Add(CreateMenuItem("创建副本", "Ctrl+D", () => DuplicateSelectedLayers(), true));
            menu.Items.Add(new System.Windows.Controls.Separator());
            menu.Items.Add(CreateMenuItem("删除", "Del", () => DeleteSelectedLayers(), true));

            // ---- 组合/取消组合 ----
            var selCount = _engine.SelectedElements.Count(el => !el.IsLocked && el is not GroupElement);
            var canGroup = (selCount >= 2 && _engine.SelectedElements.Count >= 2);
            // Ungroup is offered only when every selected element is a group. Both items show the
            // Ctrl+G hint.
            var canUngroup = (_engine.SelectedElements.Count > 0 && _engine.SelectedElements.All(el => el is GroupElement));
            if (canGroup || canUngroup)
            {
                menu.Items.Add(new System.Windows.Controls.Separator());
                if (canGroup)
                {
                    var mi = new System.Windows.Controls.MenuItem { Header = "组合" };
                    mi.Click += (s, e) => DoGroupSelected();
                    menu.Items.Add(CreateShortcutItem(mi, "Ctrl+G"));
                }
                if (canUngroup)
                {
                    var mi = new System.Windows.Controls.MenuItem { Header = "取消组合" };
                    mi.Click += (s, e) => DoUngroupSelected();
                    menu.Items.Add(CreateShortcutItem(mi, "Ctrl+G"));
                }
            }

            // ---- 图层顺序 ----
            menu.Items.Add(new System.Windows.Controls.Separator());
            var layerMenu = new System.Windows.Controls.MenuItem { Header = "图层" };
            // Reordering is enabled only when every selected element is unlocked. With an empty
            // selection the clicked element alone decides.
            var canReorderAny = _engine.SelectedElements.Count > 0
                ? _engine.SelectedElements.All(el => !el.IsLocked)
                : !element.IsLocked;
            // Children of a group disable all four reorder items.
            if (IsGroupChild(element)) canReorderAny = false;
            var toTop = new System.Windows.Controls.MenuItem { Header = "置于顶层", IsEnabled = canReorderAny };
            // Each item passes an engine method to ReorderLayer, which applies it to every
            // eligible selected element.
            toTop.Click += (s, e) => ReorderLayer(el => _engine.BringToFront(el));
            var forward = new System.Windows.Controls.MenuItem { Header = "上移一层"  , IsEnabled = canReorderAny };
            forward.Click += (s, e) => ReorderLayer(el => _engine.BringForward(el));
            var backward = new System.Windows.Controls.MenuItem { Header = "下移一层", IsEnabled = canReorderAny };
            backward.Click += (s, e) => ReorderLayer(el => _engine.SendBackward(el));
            var toBottom = new System.Windows.Controls.MenuItem { Header = "置于底层", IsEnabled = canReorderAny };
            toBottom.Click += (s, e) => ReorderLayer(el => _engine.SendToBack(el));
            layerMenu.Items.Add(toTop);
            layerMenu.Items.Add(forward);
            layerMenu.Items.Add(backward);
            layerMenu.Items.Add(toBottom);
            menu.Items.Add(layerMenu);

            // ---- 超链接菜单（媒体/文本/自绘类型） ----
            var mediaItem = element as MediaItem;
            var textItem = element as TextElement;
            var shapeItem = element as ShapeElement;
            var iconItem = element as IconElement;
            if (mediaItem != null || textItem != null || shapeItem != null || iconItem != null)
            {
                // The final branch is reached only when the other three casts are null, which
                // leaves iconItem as the non-null one.
                var hasExistingHyperlink = mediaItem != null ? mediaItem.Hyperlink != HyperlinkKind.None
                    : textItem != null ? textItem.Hyperlink != HyperlinkKind.None
                    : shapeItem != null ? shapeItem.Hyperlink != HyperlinkKind.None
                    : iconItem!.Hyperlink != HyperlinkKind.None;

                // 打开超链接快捷项：仅当已存在超链接时显示在顶层菜单
                if (hasExistingHyperlink && GetBadgePosition(element) == BadgePosition.None)
                {
                    var openItem = new System.Windows.Controls.MenuItem { Header = "打开超链接" };
                    openItem.Click += (s, e) =>
                    {
                        if (mediaItem != null) ExecuteHyperlink(mediaItem);
                        else if (textItem != null) ExecuteHyperlink(textItem);
                        else if (shapeItem != null) ExecuteHyperlink(shapeItem);
                        else if (iconItem != null) ExecuteHyperlink(iconItem);
                    };
                    menu.Items.Add(openItem);
                }

                // "更多操作"二级菜单（含添加/移除超链接）
                var moreMenu = new System.Windows.Controls.MenuItem { Header = "更多操作" };
                var addItem = new System.Windows.Controls.MenuItem { Header = "添加超链接" };
                addItem.Click += (s, e) =>
                {
                    if (mediaItem != null) ShowHyperlinkDialog(mediaItem);
                    else if (textItem != null) ShowHyperlinkDialog(textItem);
                    else if (shapeItem != null) ShowHyperlinkDialog(shapeItem);
                    else if (iconItem != null) ShowHyperlinkDialog(iconItem);
                };
                moreMenu.Items.Add(addItem);
                // "移除超链接" is offered only when the element already has a hyperlink.
                if (hasExistingHyperlink)
                {
                    var removeItem = new System.Windows.Controls.MenuItem { Header = "移除超链接" };
                    removeItem.Click += (s, e) =>
                    {
                        // The kind, target and internal-tool flag are reset directly on the
                        // element, not through _engine.History.
                        if (mediaItem != null)
                        {
                            mediaItem.Hyperlink = HyperlinkKind.None;
                            mediaItem.HyperlinkTarget = null;
                            mediaItem.UseInternalTool = false;
                        }
                        else if (textItem != null)
                        {
                            textItem.Hyperlink = HyperlinkKind.None;
                            textItem.HyperlinkTarget = null;
                            textItem.UseInternalTool = false;
                        }
                        else if (shapeItem != null)
                        {
                            shapeItem.Hyperlink = HyperlinkKind.None;
                            shapeItem.HyperlinkTarget = null;
                            shapeItem.UseInternalTool = false;
                        }
                        else if (iconItem != null)
                        {
                            iconItem.Hyperlink = HyperlinkKind.None;
                            iconItem.HyperlinkTarget = null;
                            iconItem.UseInternalTool = false;
                        }
                        // The controls are rebuilt after the link is removed, then synced and
                        // redrawn.
                        RebuildMediaControls();
                        SyncMediaControls();
                        InvalidateCanvas();
                        UpdateStatus();
                    };
                    moreMenu.Items.Add(removeItem);
                }
                // 将"更多操作"加入顶层菜单（带分隔线）
                menu.Items.Add(new System.Windows.Controls.Separator());
                menu.Items.Add(moreMenu);
            }

            // ---- 锁定 / 解锁 ----
            var canAnyLock = _engine.SelectedElements.Count > 0
                ? _engine.SelectedElements.Any(el => !el.IsLocked)
                : !element.IsLocked;
            var canAnyUnlock = _engine.SelectedElements.Count > 0
                ? _engine.SelectedElements.Any(el => el.IsLocked)
                : element.IsLocked;
            if (canAnyLock || canAnyUnlock)
            {
                menu.Items.Add(new System.Windows.Controls.Separator());
            }
            if (canAnyLock)
            {
                var lockItem = new System.Windows.Controls.MenuItem { Header = "锁定" };
                lockItem.Click += (s, e) =>
                {
                    // The media controls are rebuilt after locking; the existing comment says this
                    // step is required.
                    _engine.LockSelected();
                    // 锁定后必须重建媒体控件
                    RebuildMediaControls();
                    SyncMediaControls();
                    InvalidateCanvas();
                    SelectionOverlay.InvalidateVisual();
                    UpdateLayoutButtonsState();
                    UpdateStatus();
                };
                menu.Items.Add(CreateShortcutItem(lockItem, "Ctrl+Shift+L"));
            }
            if (canAnyUnlock)
            {
                var unlockItem = new System.Windows.Controls.MenuItem { Header = "解锁" };
                unlockItem.Click += (s, e) =>
                {
                    // This mirrors the lock path, with UnlockSelected followed by the same refresh
                    // sequence.
                    _engine.UnlockSelected();
                    // 解锁后必须重建媒体控件
                    RebuildMediaControls();
                    SyncMediaControls();
                    InvalidateCanvas();
                    SelectionOverlay.InvalidateVisual();
                    UpdateLayoutButtonsState();
                    UpdateStatus();
                };
                menu.Items.Add(CreateShortcutItem(unlockItem, "Ctrl+Shift+L"));
            }

            // The menu opens at the absolute screen point captured at the start.
            menu.IsOpen = true;
        }

        /// <summary>
        /// Returns the mouse position relative to this window, converted to screen coordinates. If
        /// conversion throws, for example when the window has no presentation source, it returns
        /// (0, 0) and the menu opens at the screen origin.
        /// </summary>
        private System.Windows.Point PointToScreenSafe()
        {
            try
            {
                var pos = Mouse.GetPosition(this);
                return PointToScreen(pos);
            }
            catch
            {
                return new System.Windows.Point(0, 0);
            }
        }

        // ---- 可互换背景样式辅助方法 ----

        /// <summary>
        /// 判断一个 ShapeKind 是否属于"背景样式系列"（可互换的形状之一）
        /// </summary>
        private static bool IsInterchangeableShape(ShapeKind kind)
        {
            // Exactly these three kinds count as interchangeable background shapes.
            return kind == ShapeKind.Rectangle      // 矩形
                || kind == ShapeKind.RoundedRectangle    // 圆角矩形
                || kind == ShapeKind.Ellipse;       // 椭圆
        }

        /// <summary>
        /// 创建"背景样式"二级菜单（矩形 / 圆角矩形 / 椭圆），
        /// 每一项选中即切换为对应形状。
        /// </summary>
        private System.Windows.Controls.MenuItem CreateShapeStyleMenu(ShapeElement shape)
        {
            var styleMenu = new System.Windows.Controls.MenuItem { Header = "背景样式" };

            // The order of this array is the order of the submenu items.
            var items = new[]
            {
                (ShapeKind.Rectangle,   "矩形"),
                (ShapeKind.RoundedRectangle, "圆角矩形"),
                (ShapeKind.Ellipse,     "椭圆")
            };

            foreach (var (kind, label) in items)
            {
                var targetKind = kind;
                var mi = new System.Windows.Controls.MenuItem
                {
                    Header = label,
                    IsCheckable = true,
                    IsChecked = shape.Kind == kind
                };

                var targetItemLabel = label;
                mi.Click += (s, e) =>
                {
                    // Choosing the current kind does nothing, so no history entry is recorded.
                    if (shape.Kind == targetKind) return; // 已经是目标形状,无需操作
                    // The kind change goes through the history command, unlike the direct property
                    // writes used for hyperlink removal.
                    _engine.History.Execute(new ChangeShapeKindCommand(shape, targetKind));

                    InvalidateCanvas();
                    SelectionOverlay.InvalidateVisual();
                    // 如果是贝塞尔编辑中的元素,刷新控件
                    if (_bezierEditingId == shape.Id)
                        SyncMediaControls();
                    // 刷新样式面板
                    UpdateStylePanel_AfterShapeKindChange();
                    UpdateStatus();
                    // The status text is set after UpdateStatus, so this message replaces the
                    // generic status.
                    StatusText.Text = $"背景样式已改为「{targetItemLabel}」";
                };

                styleMenu.Items.Add(mi);
            }

            return styleMenu;
        }

        /// <summary>
        /// 背景样式切换后刷新样式面板
        /// </summary>
        private void UpdateStylePanel_AfterShapeKindChange()
        {
            // Any exception from the panel refresh is swallowed, so a failure there doesn't stop
            // the status update that follows.
            try
            {
                UpdateStylePanelVisibility();
            }
            catch { }
        }

        /// <summary>应用统一的图层排序动作,并在完成后刷新编辑器与图层TAB</summary>
        private void ReorderLayer(Action<BoardElement> action)
        {
            // With an empty selection nothing happens, even when the menu opened for a single
            // element.
            var sel = _engine.SelectedElements;
            if (sel.Count == 0) return;
            // The loop runs over a snapshot, so the live selection is not enumerated while the
            // action runs.
            foreach (var el in sel.ToList())
            {
                // Locked elements and group children are skipped here even if the menu item was
                // enabled.
                if (el.IsLocked || IsGroupChild(el)) continue;
                action(el);
            }
            SyncMediaControls();
            InvalidateCanvas();
            SelectionOverlay.InvalidateVisual();
            // The layer panel is rebuilt only while it is visible.
            if (LayerPanel.Visibility == Visibility.Visible)
                RefreshLayerPanel();
            UpdateStatus();
        }

        // ---- 图层右键菜单快捷操作辅助方法 ----

        /// <summary>层右键菜单"复制"操作</summary>
        private void CopySelectedLayers()
        {
            // The clipboard helper does the copying; this wrapper only refreshes the status
            // afterwards.
            ClipboardCopyElements();
            UpdateStatus();
        }

        /// <summary>层右键菜单"剪切"操作</summary>
        private void CutSelectedLayers()
        {
            // This mirrors CopySelectedLayers, using the cut helper.
            ClipboardCutElements();
            UpdateStatus();
        }

        /// <summary>层右键菜单"删除"操作</summary>
        private void DeleteSelectedLayers()
        {
            // Nothing is refreshed when the selection is empty or the engine reports that nothing
            // was deleted.
            if (_engine.SelectedElements.Count == 0) return;
            if (!_engine.DeleteSelectedElements()) return;
            // The controls are rebuilt so no player or overlay is left for a deleted element.
            RebuildMediaControls();
            SyncMediaControls();
            InvalidateCanvas();
            SelectionOverlay.InvalidateVisual();
            if (LayerPanel.Visibility == Visibility.Visible)
                RefreshLayerPanel();
            UpdateStatus();
        }

        /// <summary>层右键菜单"创建副本"操作(不走剪贴板)</summary>
        private void DuplicateSelectedLayers()
        {
            // Both a loaded page and a non-empty selection are required.
            var page = _engine.Document?.CurrentPage;
            var selected = _engine.SelectedElements;
            if (page == null || selected.Count == 0) return;

            var copies = new System.Collections.Generic.List<BoardElement>();
            foreach (var el in selected.ToList())
            {
                // Group children are skipped. Each remaining element is cloned, shifted by 24 on
                // each axis, and unlocked. For example, a copy of an element at (100, 50) would
                // land at (124, 74).
                if (IsGroupChild(el)) continue;
                var clone = el.Clone();
                ElementTransformer.Translate(clone, 24f, 24f);
                clone.IsLocked = false;
                clone.IsSelected = false;
                // Each copy is added as its own AddElementCommand, so one history entry is
                // recorded per copy.
                _engine.History.Execute(new AddElementCommand(page, clone));
                copies.Add(clone);
            }
            // If every selected element was a group child, no copy is made and only a status
            // message is shown.
            if (copies.Count == 0)
            {
                StatusText.Text = "没有可创建副本的元素";
                return;
            }
            // The selection is replaced by the new copies, so they can be moved or changed right
            // away.
            _engine.Deselect();
            foreach (var c in copies) _engine.AddToSelection(c);

            // New elements need new controls, so the controls are rebuilt before they are synced
            // and redrawn.
            RebuildMediaControls();
            SyncMediaControls();
            InvalidateCanvas();
            SelectionOverlay.InvalidateVisual();
            if (LayerPanel.Visibility == Visibility.Visible)
                RefreshLayerPanel();
            UpdateStatus();
            StatusText.Text = $"已创建 {copies.Count} 个副本";
        }
    }
}
