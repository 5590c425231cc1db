/*
 * Handles page management and crash recovery for a multi-tab board editor window. Selected
 * elements are cloned into an in-window clipboard and cloned again on each paste. Page thumbnails
 * are rebuilt from the active engine in one of two ways: synchronously, or as placeholders that a
 * background task fills in. That task stops when its batch token or the current engine changes.
 * Dragging a thumbnail reorders pages, and a document hash kept in _lastThumbHash decides when the
 * list must be rebuilt. Autosave writes each dirty tab to its own file, or to a per-tab recovery
 * file listed in a JSON manifest; startup reads the manifest to offer restoration, and a normal
 * close deletes it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Elvavio.Engine;
using Elvavio.Engine.Document;
using Microsoft.Win32;
using SkiaSharp;
using SkiaSharp.Views.WPF;

namespace telveTia;

/// <summary>
/// 窗口交互逻辑（多标签版）。
/// 支持同时打开多个 .zrboke，每个标签独立的 BoardEngine 与脏态（IsDirty）。
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Walks up the visual tree from child and returns the first node of type T, which may be child
    /// itself. Returns null when child is null or the root is passed with no match.
    /// </summary>
    private static T? FindVisualParent<T>(DependencyObject? child) where T : DependencyObject
    {
        while (child != null)
        {
            if (child is T t) return t;
            child = VisualTreeHelper.GetParent(child);
        }
        return null;
    }

    /// <summary>当前键盘焦点是否在文本输入控件内（用于拦截删除/方向键等会误改元素的全局快捷键）。</summary>
    private static bool IsTextInputFocused()
    {
        // Only these three control types count, so focus on any other control, such as the page
        // list, lets global shortcuts through.
        var focus = Keyboard.FocusedElement;
        return focus is TextBox or PasswordBox or RichTextBox;
    }

    /// <summary>是否处于文本编辑相关状态（光标置于 TextBox / 文本块编辑中 / 形状文字编辑中）。
    /// 用于区分「真正的 Ctrl+V」与「系统菜单/外部运行键」触发的 PASTE 命令。</summary>
    private bool IsTextEditingActive()
    {
        // An active canvas text edit or shape-text edit counts even when keyboard focus is not in
        // one of the text controls.
        return IsTextInputFocused() || _editingTextId.HasValue || _editingShapeTextId.HasValue;
    }

    /// <summary>
    /// True when focus is the page list itself or sits inside any ListBoxItem container, found by
    /// walking visual parents from the focused element.
    /// </summary>
    private bool IsPageListFocused()
    {
        var focus = Keyboard.FocusedElement;
        if (focus == null)
            return false;

        if (focus == PageList)
            return true;

        return focus is DependencyObject depObj &&
               FindVisualParent<ListBoxItem>(depObj) is not null;
    }

    /// <summary>复制选中控件到程序内剪贴板。</summary>
    private void ClipboardCopyElements()
    {
        // Each copy replaces the previous clipboard contents and clears the cut flag, so a copy
        // made after a cut never triggers the clear-after-paste rule.
        _clipboardElements.Clear();
        _clipboardElementsCut = false;
        foreach (var el in _engine.SelectedElements)
        {
            // Clones are stored rather than the live selected elements.
            _clipboardElements.Add(el.Clone());
        }

        // With nothing selected, the element list stays empty and the source page, database path
        // and sequence stamp keep their previous values, so a later paste does nothing.
        if (_clipboardElements.Count > 0)
        {
            _clipboardElementsSourcePage = _engine.Document.CurrentPage;
            _clipboardSourceDatabasePath = _engine.Assets.DatabasePath;
            // Stamps the internal copy with the value GetClipboardSequenceNumber returns at this
            // moment.
            _internalClipboardSeq = GetClipboardSequenceNumber();
            StatusText.Text = $"已复制 {_clipboardElements.Count} 个控件，Ctrl+V 可粘贴";
        }
    }

    /// <summary>剪切选中控件到程序内剪贴板（从页面移除并缓存）。</summary>
    private void ClipboardCutElements()
    {
        _clipboardElements.Clear();
        _clipboardElementsCut = true;
        // ToList snapshots the selection, so removing elements from the page inside the loop does
        // not change the sequence being enumerated.
        foreach (var el in _engine.SelectedElements.ToList())
        {
            _clipboardElements.Add(el.Clone());
            _engine.Document.CurrentPage.Remove(el);
        }

        if (_clipboardElements.Count > 0)
        {
            _clipboardElementsSourcePage = _engine.Document.CurrentPage;
            _clipboardSourceDatabasePath = _engine.Assets.DatabasePath;
            _internalClipboardSeq = GetClipboardSequenceNumber();
            // Deselecting, rebuilding media controls and redrawing follow the removal, so the
            // canvas no longer shows handles or media hosts for the removed elements.
            _engine.Deselect();
            RebuildMediaControls();
            SyncMediaControls();
            InvalidateCanvas();
            UpdateStatus();
            StatusText.Text = $"已剪切 {_clipboardElements.Count} 个控件";
        }
    }

    /// <summary>从程序内剪贴板粘贴控件到当前页面（克隆，位置偏移）。</summary>
    private void ClipboardPasteElements()
    {
        // The list is empty when nothing was copied, when a copy found no selection, or when a cut
        // has already been pasted once.
        if (_clipboardElements.Count == 0)
        {
            return;
        }

        var page = _engine.Document.CurrentPage;
        // Compares the current page by reference with the page captured at copy or cut time. A
        // paste onto that same page is shifted; a paste onto any other page is not.
        var sameDocumentPaste = ReferenceEquals(_clipboardElementsSourcePage, page);
        // Runs before cloning so that assets referenced by the stored elements are imported first;
        // the cross-document test itself is inside the helper.
        ImportAssetsIfCrossDocumentForElements(_clipboardElements);
        _engine.Deselect();
        foreach (var el in _clipboardElements)
        {
            // Each paste clones the stored elements again, so the stored set remains available for
            // further pastes. For example, three pastes on the source page add three sets, all at
            // the same 24,24 offset from the stored position.
            var cloned = el.Clone();
            // 同页复制时仅位置偏移；跨页时保持原位不偏移，避免粘到别页看起来"乱跑"。
            if (sameDocumentPaste)
                ElementTransformer.Translate(cloned, 24, 24);
            // Pasted elements become the new selection, replacing the one cleared by Deselect
            // above.
            cloned.IsSelected = true;
            page.Add(cloned);
        }

        // 粘贴后清剪贴板条目，防止剪切被粘贴后可被反复粘贴导致重复控件。
        if (_clipboardElementsCut)
        {
            _clipboardElements.Clear();
            _clipboardElementsCut = false;
        }
        RebuildMediaControls();
        SyncMediaControls();
        InvalidateCanvas();
        UpdateStatus();
        StatusText.Text = "已粘贴控件";
    }

    /// <summary>
    /// A single selection switches the engine to the chosen page. Any other selection count is
    /// ignored.
    /// </summary>
    private void PageList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // 多选保留给工具栏「删除页面」按钮用；单选自动切页面
        if (PageList.SelectedItems.Count != 1) return;

        var item = PageList.SelectedItem as PageThumbItem;
        // The reference check also ends the round trip when SyncPageSelection sets SelectedItem to
        // the page that is already current.
        if (item != null && !ReferenceEquals(item.Page, _engine.Document.CurrentPage))
        {
            // Pending text edits are flushed and ended before GoToPage so they are applied to the
            // page they were made on. The selection and the Bezier edit id are cleared at the same
            // point.
            FlushEditingTexts();
            EndActiveTextEdit();
            _engine.Deselect();
            _bezierEditingId = null;
            _engine.GoToPage(item.Page);
            // Deferred page-switch mode is entered before media controls are rebuilt for the new
            // page.
            EnterPageSwitchDeferMode();
            RebuildMediaControls();
            UpdateStatus();
            InvalidateCanvas();
            SyncPageSelection();
        }
    }

    /// <summary>
    /// Depth-first search that returns the first ScrollViewer found in child order. Any exception
    /// while walking the tree yields null.
    /// </summary>
    private static ScrollViewer? FindScrollViewer(DependencyObject root)
    {
        try
        {
            int n = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < n; i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                if (child is ScrollViewer sv)
                    return sv;
                var found = FindScrollViewer(child);
                if (found != null)
                    return found;
            }
        }
        catch
        {
        }
        return null;
    }

    private void SyncPageSelection()
    {
        try
        {
            // Records the current document hash as the value RefreshThumbnailIfChanged compares
            // against. If hashing fails, the previous value is kept.
            _lastThumbHash = _engine.ComputeDocumentHash();
        }
        catch
        {
        }

        var current = _engine.Document.CurrentPage;
        if (current is null)
            return;

        var sel = PageList.SelectedItem as PageThumbItem;
        if (sel != null && ReferenceEquals(sel.Page, current))
            return;

        // Finds the current page's thumbnail by reference. If the list has no such item, the
        // selection is left unchanged.
        var item = PageList.Items.OfType<PageThumbItem>().FirstOrDefault(x => ReferenceEquals(x.Page, current));
        if (item != null && ReferenceEquals(PageList.SelectedItem, item) == false)
            PageList.SelectedItem = item;
    }

    private void ThumbAddBtn_Click(object sender, RoutedEventArgs e)
    {
        // The add button carries its thumbnail in Tag, and the new page is inserted right after
        // that thumbnail's page. The title uses page count plus one, so with 4 pages the new page
        // is numbered 5 whatever its position.
        if (sender is not Button b || b.Tag is not PageThumbItem thumb) return;

        var page = new BoardPage { Title = $"页面 {_engine.Document.Pages.Count + 1}" };
        InsertPageAfter(thumb.Page, page);
    }

    private void ThumbCard_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement fe) return;
        if (fe.DataContext is not PageThumbItem item) return;

        // 只记录起始位置；拖拽由 MouseMove 以「移动距离阈值」判定发起，
        // 这样 Handled=false 就不会阻断 ListBox 的单击选择，页面切换照常
        _thumbDragStart = e.GetPosition(null);
        _thumbDragItem = item;
    }

    private void ThumbCard_MouseMove(object sender, MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed || _thumbDragItem is null) return;

        var pos = e.GetPosition(null);
        // The move is ignored only while both axes stay under the system drag distances; crossing
        // either one starts the drag.
        if (Math.Abs(pos.X - _thumbDragStart.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(pos.Y - _thumbDragStart.Y) < SystemParameters.MinimumVerticalDragDistance) return;

        var item = _thumbDragItem;
        // The pending item is cleared before DoDragDrop, so one press starts at most one drag and
        // later moves without a new press do nothing.
        _thumbDragItem = null;
        try
        {
            // DoDragDrop runs the drag loop until the drop ends. The PageThumbItem itself is the
            // payload, which ThumbCard_Drop reads back by type.
            DragDrop.DoDragDrop((DependencyObject)sender, item, DragDropEffects.Move);
        }
        catch
        {
        }
    }

    private void ThumbCard_Drop(object sender, DragEventArgs e)
    {
        // Drops carrying anything other than a PageThumbItem are ignored.
        if (!(e.Data.GetData(typeof(PageThumbItem)) is PageThumbItem source)) return;
        if (sender is not FrameworkElement fe || fe.DataContext is not PageThumbItem target) return;

        var fromIdx = _engine.Document.Pages.IndexOf(source.Page);
        var toIdx   = _engine.Document.Pages.IndexOf(target.Page);
        // Both pages must still be in the document and must differ; dropping a card on itself
        // leaves the order unchanged.
        if (fromIdx < 0 || toIdx < 0 || fromIdx == toIdx) return;

        // After the reorder, media controls and the thumbnail list are rebuilt from the new order.
        _engine.MovePage(fromIdx, toIdx);
        RebuildMediaControls();
        RefreshPageList();
        UpdateStatus();
        InvalidateCanvas();
        e.Handled = true;
    }

    /// <summary>重建页面缩略图列表；延后装载媒体期间先占位，再由后台逐页填充。</summary>
    private void RefreshPageList()
    {
        // The deferred flag decides between rendering every thumbnail now on the UI thread and
        // inserting null placeholders for the background fill.
        var deferred = DeferHeavyMediaLoadActive;
        int thumbW = _pageThumbWidth;
        // Height keeps the canvas aspect ratio. Width 120 on a 1920x1080 canvas gives
        // 120*1080/1920 = 67.5, truncated to 67; Math.Max keeps the result at least 1 for very
        // wide canvases.
        int thumbH = Math.Max(
            1,
            (int)((double)thumbW * _engine.Viewport.CanvasHeight / _engine.Viewport.CanvasWidth));
        // 后台批量生成：先以空缩略图占位，随后后台渐进填充。
        double boardCanvasW = thumbW, boardCanvasH = thumbH;
        var thumbItems = new List<PageThumbItem>();
        int idx_  = 0;
        var swThumb = System.Diagnostics.Stopwatch.StartNew();
        foreach (var p in _engine.Document.Pages)
        {
            if (deferred)
            {
                // idx_ is a zero-based position; the log lines show it plus one.
                thumbItems.Add(new PageThumbItem(p, null, idx_++, boardCanvasW, boardCanvasH));
            }
            else
            {
                var swPage = System.Diagnostics.Stopwatch.StartNew();
                var pageThumb = GeneratePageThumbnail(p);
                RecentLog($"[PERF]     页{idx_ + 1} 缩略图 {swPage.ElapsedMilliseconds} ms");
                thumbItems.Add(new PageThumbItem(p, pageThumb, idx_++, boardCanvasW, boardCanvasH));
            }
        }
        RecentLog($"[PERF]     缩略图总计 {swThumb.ElapsedMilliseconds} ms（{thumbItems.Count} 页，延后模式={deferred}）");

        var current    = _engine.Document.CurrentPage;
        double scrollOffset = 0;
        // The scroll offset is read before ItemsSource is replaced, because replacing it
        // regenerates the item containers.
        var sv = FindScrollViewer(PageList);
        if (sv != null) scrollOffset = sv.VerticalOffset;

        PageList.ItemsSource   = thumbItems;
        PageList.SelectedItem  = thumbItems.FirstOrDefault(x => ReferenceEquals(x.Page, current));

        if (sv != null && scrollOffset > 0)
        {
            var svRef = sv;
            // The restore is queued at Loaded priority so it runs after the new items are laid
            // out. An offset of 0 needs no restore.
            PageList.Dispatcher.BeginInvoke(() => { try { svRef.ScrollToVerticalOffset(scrollOffset); } catch { } }, DispatcherPriority.Loaded);
        }

        if (deferred)
        {
            // Each rebuild creates a fresh token object, so any background fill started by an
            // earlier rebuild sees a mismatch and stops. Non-deferred rebuilds set the token to
            // null, which stops a running batch the same way.
            var token = new object();
            _thumbBatchToken = token;
            StartPageThumbnailFillAsync(thumbItems, token);
        }
        else
        {
            _thumbBatchToken = null;
        }

        // The hash is recorded after the rebuild, so RefreshThumbnailIfChanged sees no change
        // until the document differs again.
        try { _lastThumbHash = _engine.ComputeDocumentHash(); } catch { }
    }

    /// <summary>
    /// 页面缩略图后台软渲染。
    /// <para>渲染暂时取不到结果的页面短暂退让后回队尾重试，生成结果回传 UI 线程点亮；
    /// 批次令牌过期或活动引擎切换时放弃本批次。</para>
    /// </summary>
    private void StartPageThumbnailFillAsync(List<PageThumbItem> items, object batchToken)
    {
        // The engine and width are captured so the worker renders with the values current at
        // start, and can detect a later tab switch by comparing against _engine.
        var engine = _engine;
        var thumbW = _pageThumbWidth;
        Task.Run(() =>
        {
            // 队列化：首轮抢不到锁的页面回队尾重试，直至生成成功或总尝试预算耗尽。
            var queue = new Queue<int>();
            for (int q = 0; q < items.Count; q++) queue.Enqueue(q);
            // The pass budget counts both successes and retries. For example, 5 pages allow 5*3+10
            // = 25 passes, and pages that keep rendering null are abandoned once the budget runs
            // out.
            int safety = 0, safetyMax = items.Count * 3 + 10;
            while (queue.Count > 0 && safety++ < safetyMax)
            {
                // Closing, the batch token and the engine are rechecked on every pass, so a close,
                // a newer rebuild or a tab switch ends the batch before the next page.
                if (_isClosing) return;
                if (!ReferenceEquals(_thumbBatchToken, batchToken)) return;  // 过期
                if (!ReferenceEquals(_engine, engine)) return;  // 引擎已切换
                int qi = queue.Dequeue();
                var p = items[qi].Page;
                var thumbH = Math.Max(1, (int)(thumbW * engine.Viewport.CanvasHeight / engine.Viewport.CanvasWidth));
                try
                {
                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    ImageSource thumb;
                    using (var bmp = engine.RenderPageToBitmap(p, thumbW, thumbH, highFidelity: false))
                    {
                        if (bmp is null)
                        {
                            // A null bitmap sends the page to the back of the queue and waits 60
                            // ms, so other pages can finish in the meantime.
                            queue.Enqueue(qi);           // 初始化未完成/抢不到锁 → 回队尾重试
                            Thread.Sleep(60);
                            continue;
                        }
                        // Conversion happens inside the using block while the bitmap is still
                        // alive. The frozen result can then be used from the UI thread.
                        thumb = BitmapToImageSource(bmp);
                    }
                    RecentLog($"[PERF]     [后台]页{qi + 1} 缩略图 {sw.ElapsedMilliseconds} ms");
                    var capturedItem = items[qi];
                    // The item update is posted to the UI thread and rechecks closing and the
                    // token, because a newer rebuild may replace the list between posting and
                    // running.
                    Dispatcher.BeginInvoke(() =>
                    {
                        if (_isClosing) return;
                        if (!ReferenceEquals(_thumbBatchToken, batchToken)) return;  // 过期
                        capturedItem.Thumb = thumb;
                    });
                    // 稍作间歇：把系统内存/CPU 峰值压平，避免拖垮用户的输入响应。
                    Thread.Sleep(8);
                }
                catch (Exception ex)
                {
                    // An exception drops that page for this batch without re-queuing it, so its
                    // placeholder stays empty.
                    RecentLog($"[PERF]     [后台]页{qi + 1} 缩略图失败：{ex.Message}");
                }
            }
            // Pages still queued here mean the budget ran out while they kept rendering null.
            if (queue.Count > 0)
                RecentLog($"[PERF]     [后台]仍有 {queue.Count} 页缩略图未生成（渲染锁持续被占用）");
        });
    }

    /// <summary>SKBitmap → ImageSource 转换。</summary>
    static ImageSource BitmapToImageSource(SKBitmap bitmap)
    {
        // Zero-size bitmaps are rejected before any pixel work, because WriteableBitmap needs
        // positive dimensions.
        if (bitmap.Width <= 0 || bitmap.Height <= 0)
            throw new InvalidOperationException($"离屏位图尺寸非法：{bitmap.Width}x{bitmap.Height}");
        byte[] bytes;
        int stride;
        // Bgra8888 bytes are used directly; any other color type is first copied into Bgra8888 to
        // match the Bgra32 target.
        if (bitmap.Info.ColorType == SKColorType.Bgra8888)
        {
            bytes = bitmap.Bytes;
            // Stride is computed as tightly packed rows of 4 bytes per pixel.
            stride = bitmap.Width * 4;
        }
        else
        {
            using var converted = bitmap.Copy(SKColorType.Bgra8888);
            bytes = converted.Bytes;
            stride = converted.Width * 4;
        }
        // A buffer shorter than stride times height is zero-padded. For example, 100x50 needs
        // 400*50 = 20000 bytes, so a 19600-byte buffer gets 400 trailing zero bytes, which is the
        // last row.
        var expectedLength = stride * bitmap.Height;
        if (bytes.Length < expectedLength)
        {
            var padded = new byte[expectedLength];
            Array.Copy(bytes, padded, Math.Min(bytes.Length, expectedLength));
            bytes = padded;
        }
        var writeableBitmap = new WriteableBitmap(bitmap.Width, bitmap.Height, 96, 96,
            System.Windows.Media.PixelFormats.Bgra32, null);
        writeableBitmap.WritePixels(
            new System.Windows.Int32Rect(0, 0, bitmap.Width, bitmap.Height),
            bytes, stride, 0);
        // Freezing makes the bitmap read-only and usable across threads, which lets the background
        // fill hand it to the UI thread.
        writeableBitmap.Freeze();
        return writeableBitmap;
    }

    /// <summary>页面缩略图生成：离屏渲染并转换为 WriteableBitmap。</summary>
    private ImageSource? GeneratePageThumbnail(BoardPage page)
    {
        // 按 RowBytes 整块复制，兼容行对齐 padding。
        void CopyPixels(SKBitmap src, WriteableBitmap dst)
        {
            // Uses RowBytes rather than width times 4 as the stride, so any row padding in the
            // source is copied and passed to WritePixels unchanged.
            int srcStride = src.RowBytes;
            int byteCount = srcStride * src.Height;
            var allBytes = new byte[byteCount];
            // Marshal.Copy reads the whole pixel block, stride times height bytes, from the
            // bitmap's native memory.
            System.Runtime.InteropServices.Marshal.Copy(src.GetPixels(), allBytes, 0, byteCount);
            dst.WritePixels(
                new System.Windows.Int32Rect(0, 0, src.Width, src.Height),
                allBytes, srcStride, 0);
        }

        var thumbW = _pageThumbWidth;
        var canvasW = _engine.Viewport.CanvasWidth;
        var canvasH = _engine.Viewport.CanvasHeight;
        // Uses the same aspect-ratio rule as the list rebuild.
        var thumbH = Math.Max(1, (int)(thumbW * canvasH / canvasW));

        var bmp = _engine.RenderPageToBitmap(page, thumbW, thumbH, highFidelity: false);
        // A null render yields a null thumbnail, which RefreshPageList passes to PageThumbItem
        // as-is.
        if (bmp is null) return null;

        using (bmp)
        {
            var wb = new WriteableBitmap(bmp.Width, bmp.Height, 96, 96,
                                         System.Windows.Media.PixelFormats.Bgra32, null);

            // Non-Bgra8888 output is converted into a temporary Bgra8888 copy, which is disposed
            // right after its pixels are written.
            if (bmp.Info.ColorType != SKColorType.Bgra8888)
            {
                using var converted = bmp.Copy(SKColorType.Bgra8888);
                CopyPixels(converted, wb);
            }
            else
            {
                CopyPixels(bmp, wb);
            }

            wb.Freeze();
            return wb;
        }
    }

    private void RefreshThumbnailIfChanged()
    {
        // Reentrancy guard: a refresh already under way is not started again.
        if (_thumbRefreshPending)
            return;
        // Skipped when there is no active tab or while the edit view is hidden.
        if (_activeTab is null || EditView.Visibility != Visibility.Visible) return;
        try
        {
            // Rebuilds only when the hash differs from the one stored by the last rebuild or page
            // sync. Hashing errors are swallowed and skip the refresh.
            if (_engine.ComputeDocumentHash() != _lastThumbHash)
            {
                _thumbRefreshPending = true;
                try { RefreshPageList(); }
                finally { _thumbRefreshPending = false; }
            }
        }
        catch { }
    }

    /// <summary>
    /// Ctrl+滚轮调节页面缩略图大小（60~360 px 宽）。只改显示尺寸，
    /// 磁盘/媒体资源/渲染管线全部不变。
    /// </summary>
    private void PageList_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Only Control on its own counts; Control combined with Shift or Alt falls through to
        // normal wheel handling.
        if (Keyboard.Modifiers != ModifierKeys.Control) return;
        // Each wheel event moves the width by 20 px whatever the delta size: from 100, scrolling
        // up gives 120 and scrolling down gives 80.
        int delta = e.Delta > 0 ? 20 : -20;
        int newW = Math.Clamp(_pageThumbWidth + delta, PageThumbWidthMin, PageThumbWidthMax);
        // At either clamp limit the width does not change, so no rebuild happens and the event is
        // left unhandled.
        if (newW == _pageThumbWidth) return;
        _pageThumbWidth = newW;
        RefreshPageList();   // 重生成缩略图并应用到所有页
        e.Handled = true;    // 防止 Ctrl+滚轮时 ListBox 横向滚动
    }

    private void Window_Closing(object sender, CancelEventArgs e)
    {
        // Set first so background thumbnail work and posted media callbacks stop; it is reset if
        // the close is cancelled.
        _isClosing = true;
        FlushEditingTexts();

        // When _updatingForInstall is set, the save prompts are skipped.
        if (!_updatingForInstall)
        {
            // 任意一个标签需要保存 → 弹窗确认
            foreach (var tab in _tabs.ToList())
            {
                // Tabs are prompted one by one. The first false result cancels the close, leaves
                // later tabs unprompted and keeps all recovery files on disk.
                if (!PromptSaveBeforeClose(tab, "退出 TelveTia"))
                {
                    e.Cancel = true;
                    _isClosing = false;
                    return;
                }
            }
        }

        // 实时预览窗需显式关闭，主进程方能终止。
        try { _liveWindow?.ClosePermanently(); _liveWindow = null; } catch { }

        // 正常关闭即清除恢复文件。
        ClearAllRecoveryFiles();

        // 停止 GPU 探测定时器
        try { _gpuProbeTimer?.Stop(); } catch { }
        try { _gpuPixelCheckTimer?.Stop(); } catch { }
        try { _deferExitTimer?.Stop(); } catch { }
        _deferExitTimer = null;
        // Video players are disposed before the renderers.
        DisposeAllVideoPlayers();

        // 销毁各引擎渲染器。
        foreach (var engine in _tabEngines.Values.ToList())
        {
            // Every tab engine's renderer is disposed, not just the active one; each failure is
            // swallowed so the rest still run.
            try { engine.Renderer.Dispose(); } catch { }
        }

        // 清理图片控件缓存
        _imageControls.Clear();

        // 取消静态订阅，防止关闭中的窗口实例仍处理事件。
        MediaBindingManager.GroupActivated -= OnMediaGroupActivated;

        _thumbRefreshTimer?.Stop();
        _gifTimer?.Stop();
        _caretBlinkTimer?.Stop();
        _autoSaveTimer.Stop();
        StopAutoScroll();
    }

    /// <summary>同组媒体互斥激活：将新激活控件以外，停用之前已激活的全部视频控件。</summary>
    private void OnMediaGroupActivated(string group, Guid newActiveId)
    {
        // 该通知可能来自后台线程，控件访问与重绘必须在 WPF UI 线程执行。
        Dispatcher.BeginInvoke(() =>
        {
            // Checked when the queued work runs, because by then the window may have started
            // closing or may not be loaded.
            if (_isClosing || !IsLoaded)
                return;
            // Only the current page is scanned; matching buttons on other pages keep their state.
            foreach (var el in _engine.Document.CurrentPage.Elements)
            {
                // A button is stopped only when it shares the group, is active and is not the
                // newly activated one.
                if (el is VideoButtonElement b && b.Id != newActiveId && b.PlayGroupId == group && b.IsActive)
                {
                    if (_videoButtonPlayers.TryGetValue(b.Id, out var vp))
                        vp.Pause();
                    b.Deactivate();
                    b.IsSelected = false;
                    if (_videoButtonControls.TryGetValue(b.Id, out var ctrl))
                        ctrl.InvalidateVisual();
                }
            }
            SyncMediaControls();
            SelectionOverlay.InvalidateVisual();
        });
    }

    // ==========================================================
    // 自动保存与异常恢复
    //   有路径的脏标签直接写回原文件；未命名或写回失败的写到恢复目录，
    //   并在清单(manifest.json) 中记录 tab id / 标题 / 落盘路径 / 落盘时间；
    //   下次启动时检测，存在则由用户选择是否恢复。
    // ==========================================================
    private void AutoSaveAll()
    {
        // The whole round is wrapped so that any failure is logged rather than thrown to the
        // caller.
        try
        {
            FlushEditingTexts();
            var entries = new List<RecoveryManifestEntry>();
            string? firstError = null;
            int failures = 0;

            foreach (var tab in _tabs)
            {
                if (!_tabEngines.TryGetValue(tab.Id, out var engine)) continue;
                // Dirty state is recomputed first, so a tab whose content matches its saved hash
                // again is skipped.
                UpdateDirtyState(tab);
                if (!tab.IsDirty)
                    continue;

                // 已有路径 → 直接替换原文件。
                if (!string.IsNullOrEmpty(tab.FilePath))
                {
                    try
                    {
                        engine.Save(tab.FilePath);
                        // A successful save resets the saved hash to the current content, so later
                        // dirty checks treat the tab as clean.
                        tab.SavedHash = engine.ComputeDocumentHash();
                        tab.IsDirty = false;   // 落盘即清脏
                        continue;
                    }
                    catch (Exception ex)
                    {
                        failures++;
                        if (firstError is null) firstError = ex.Message;
                        AutosaveLog($"[自动保存] 原文件保存失败 tab={tab.Id:N} 路径={tab.FilePath} 原因={ex.Message}");
                        // 原文件写失败（只读/磁盘满/被占）→ 降级写到恢复文件，避免修改丢失。
                        try
                        {
                            Directory.CreateDirectory(RecoveryDir);
                            // The recovery file is named from the tab id, so each tab has one file
                            // that later autosave rounds overwrite.
                            var fallback = Path.Combine(RecoveryDir, $"autosave_{tab.Id:N}.zrboke");
                            engine.Save(fallback);
                            entries.Add(new RecoveryManifestEntry
                            {
                                TabId = tab.Id,
                                Title = tab.Title,
                                File = fallback,
                                SavedAtUtc = DateTime.UtcNow.ToString("o")
                            });
                            AutosaveLog($"[自动保存] 已改存恢复文件 {fallback}");
                        }
                        catch (Exception ex2)
                        {
                            AutosaveLog($"[自动保存] 恢复文件亦失败：{ex2.Message}");
                        }
                        continue;
                    }
                }

                // 全新未命名 → 写恢复稿，记入清单供下次启动恢复
                try
                {
                    Directory.CreateDirectory(RecoveryDir);
                    var file = Path.Combine(RecoveryDir, $"autosave_{tab.Id:N}.zrboke");
                    engine.Save(file);
                    entries.Add(new RecoveryManifestEntry
                    {
                        TabId = tab.Id,
                        Title = tab.Title,
                        File = file,
                        SavedAtUtc = DateTime.UtcNow.ToString("o")
                    });
                }
                catch (Exception ex)
                {
                    failures++;
                    if (firstError is null) firstError = ex.Message;
                    AutosaveLog($"[自动保存] 恢复文件保存失败 tab={tab.Id:N} 原因={ex.Message}");
                }
            }

            // The manifest is rewritten each round from this round's entries only, so tabs saved
            // to their own files since the last round drop out. When there are no entries, an
            // empty list is written.
            WriteRecoveryManifest(entries);

            if (failures > 0)
            {
                // Shows the total failure count with only the first error message.
                StatusText.Text = $"⚠ 自动保存失败 {failures} 个文件：{firstError}";
                AutosaveLog($"[自动保存] 本轮共 {failures} 个失败，已提示用户");
            }
        }
        catch (Exception ex)
        {
            AutosaveLog($"[自动保存] 外层异常：{ex}");
        }
    }

    /// <summary>
    /// Appends one timestamped line per message to a log in the temp directory; write errors are
    /// ignored.
    /// </summary>
    private static void AutosaveLog(string msg)
    {
        try
        {
            File.AppendAllText(Path.Combine(Path.GetTempPath(), "telveTia_autosave.log"),
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {msg}\n");
        }
        catch { }
    }

    private void CheckForRecoveryOnStartup()
    {
        try
        {
            if (!File.Exists(RecoveryManifestPath)) return;
            var entries = ReadRecoveryManifest();
            // A missing, unreadable or empty manifest returns early and leaves any recovery files
            // on disk untouched.
            if (entries is null || entries.Count == 0) return;

            // 收集磁盘上真实存在的恢复文件（清单与文件可能不一致时按文件继续。）
            var validEntries = entries.Where(e => !string.IsNullOrEmpty(e.File) && File.Exists(e.File)).ToList();
            // If no listed file exists, the stale manifest and any leftover autosave files are
            // removed.
            if (validEntries.Count == 0)
            {
                ClearAllRecoveryFiles();
                return;
            }

            var lines = new System.Text.StringBuilder();
            lines.AppendLine("检测到上次未正常保存的内容：");
            // Each entry is listed with its title and the file's last-write time.
            foreach (var e in validEntries)
                lines.AppendLine($"· {e.Title}（{File.GetLastWriteTime(e.File):yyyy-MM-dd HH:mm:ss}）");
            lines.AppendLine();
            lines.AppendLine("是否恢复这些内容？");

            // Both answers end by clearing the recovery directory, except for files that fail to
            // open during restore.
            if (FriendlyDialog.Confirm("恢复未保存内容",
                lines.ToString(),
                FriendlyDialogKind.Info,
                "恢复", "不恢复"))
            {
                var failed = new List<RecoveryManifestEntry>();
                foreach (var e in validEntries)
                {
                    // A file that fails to load is kept on disk and recorded, and the other
                    // entries are still opened.
                    try { OpenRecoveredFile(e.File!, e.Title); }
                    catch (Exception ex)
                    {
                        failed.Add(e);
                        AutosaveLog($"[恢复] 恢复文件加载失败 {e.File} 原因={ex.Message}");
                    }
                }
                // Successful opens have already deleted their files in OpenRecoveredFile, so the
                // rewritten manifest lists only the failures. ClearAllRecoveryFiles is skipped on
                // this path, so unlisted autosave files also stay.
                if (failed.Count > 0)
                {
                    // 保留无法打开的恢复文件，并提示用户。
                    WriteRecoveryManifest(failed);
                    StatusText.Text = $"⚠ {failed.Count} 个恢复文件无法打开，已保留：{failed[0].File}";
                }
                else
                {
                    // 恢复后清理恢复目录，避免下次重复提示。
                    ClearAllRecoveryFiles();
                }
            }
            else
            {
                // 用户选「不恢复」→ 清理恢复目录。
                ClearAllRecoveryFiles();
            }
        }
        catch { }
    }

    /// <summary>打开一个恢复文件为新标签，随后删除该临时文件。</summary>
    private void OpenRecoveredFile(string file, string title)
    {
        // Each recovered file gets its own new engine and tab.
        var engine = new BoardEngine();
        engine.Load(file);
        // Font family names are migrated after loading and before the tab is activated.
        MigrateFontFamilyNames(engine);

        // An empty path and an empty saved hash keep the tab unsaved and unnamed, so the next
        // autosave round writes it to a recovery file again.
        var tab = new TabItem
        {
            FilePath = string.Empty,
            Title = string.IsNullOrEmpty(title) ? "未命名" : title,
            IsDirty = true,
            SavedHash = string.Empty
        };
        _tabs.Add(tab);
        _tabEngines[tab.Id] = engine;
        ActivateTab(tab);

        // 内存引擎已接管；恢复文件可删（避免下次重复恢复旧稿）。
        try { File.Delete(file); } catch { }
    }

    // ---------- 恢复清单 IO ----------
    private static void WriteRecoveryManifest(List<RecoveryManifestEntry> entries)
    {
        try
        {
            Directory.CreateDirectory(RecoveryDir);
            // Serialized with System.Text.Json defaults. Any IO or serialization failure is
            // swallowed without notice.
            var json = System.Text.Json.JsonSerializer.Serialize(entries);
            File.WriteAllText(RecoveryManifestPath, json);
        }
        catch { }
    }

    private static List<RecoveryManifestEntry>? ReadRecoveryManifest()
    {
        try
        {
            if (!File.Exists(RecoveryManifestPath)) return null;
            var json = File.ReadAllText(RecoveryManifestPath);
            // A missing file, unreadable JSON or any other error all return null, which the
            // startup check handles the same way as an empty manifest.
            return System.Text.Json.JsonSerializer.Deserialize<List<RecoveryManifestEntry>>(json);
        }
        catch { return null; }
    }

    private static void ClearAllRecoveryFiles()
    {
        try
        {
            if (Directory.Exists(RecoveryDir))
            {
                // Only files matching the autosave name pattern are deleted. Each delete is tried
                // separately, so one locked file does not stop the rest.
                foreach (var f in Directory.GetFiles(RecoveryDir, "autosave_*.zrboke"))
                {
                    try { File.Delete(f); } catch { }
                }
            }
            // The manifest is removed after the recovery files.
            if (File.Exists(RecoveryManifestPath))
            {
                try { File.Delete(RecoveryManifestPath); } catch { }
            }
        }
        catch { }
    }

    /// <summary>清理所有视频播放器资源</summary>
    private void DisposeAllVideoPlayers()
    {
        // Both player maps are disposed entry by entry and then cleared; a Dispose failure does
        // not stop the others.
        foreach (var (_, player) in _videoPlayers)
        {
            try { player.Dispose(); } catch { }
        }
        _videoPlayers.Clear();
        foreach (var (_, player) in _videoButtonPlayers)
        {
            try { player.Dispose(); } catch { }
        }
        _videoButtonPlayers.Clear();
    }
}
