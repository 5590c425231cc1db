/*
 * Manages the editor's document tabs and the home screen's recent-file list: creating, opening,
 * saving and importing boards, undo and redo, and the recent list's star ratings and hiding. Each
 * tab is a TabItem paired with its own BoardEngine in _tabEngines, and AddTab is the shared step
 * that registers the pair and activates it. A tab's SavedHash is set from ComputeDocumentHash when
 * a blank tab is created and after Save As, giving a baseline to compare changes against.
 * Recent-file actions write to AppConfig.Settings, save it, and then refresh the list using the
 * current search text.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Elvavio.Engine;
using Elvavio.Engine.Persistence;
using Point = System.Windows.Point;

namespace telveTia;

public partial class MainWindow
{
    // ── 文档标签、主页与最近文件 ──
    private TabItem? _activeTab;
    private RecentSortColumn _recentSortColumn = RecentSortColumn.None;
    private string? _lastSaveDirectory;
    private string? _lastInsertDirectory;
    private object? _thumbBatchToken;
    private PageThumbItem? _thumbDragItem;
    private Point _thumbDragStart;
    private bool _thumbRefreshPending;
    private bool _thumbnailBackfillDone;
    private bool _isClosing;
    private DispatcherTimer? _deferExitTimer;

    private const int PageThumbWidthMin = 60;
    private const int PageThumbWidthMax = 360;
    /// <summary>
    /// 50 × 1024 × 1024 = 52,428,800 bytes (50 MiB), and the huge threshold below is 200 MiB; the L
    /// suffix keeps the multiplication in long.
    /// </summary>
    private const long RecentBigFileBytes = 50L * 1024 * 1024;
    private const long RecentHugeFileBytes = 200L * 1024 * 1024;
    private const double RecentCommonWindowDays = 30;

    /// <summary>
    /// WPF filter syntax "description|pattern", shared by the open and Save As dialogs.
    /// </summary>
    private const string BoardFileFilter = "白板文件 (*.zrboke)|*.zrboke";

    private static string RecoveryDir => AppPaths.RecoveryDir;
    private static string RecoveryManifestPath => Path.Combine(RecoveryDir, "manifest.json");

    /// <summary>新建文档：先选画布尺寸（9:16 / 16:9 / 自定义），取消则不建标签。</summary>
    private bool CreateNewTab()
    {
        var dlg = new NewPageLayoutDialog { Owner = this };
        // Cancelling the size dialog returns false before any engine exists, so nothing needs
        // disposing.
        if (dlg.ShowDialog() != true) return false;

        var engine = new BoardEngine();
        engine.Viewport.SetCanvasSize(dlg.CanvasWidth, dlg.CanvasHeight);
        engine.Viewport.ResetView();
        // The blank document's hash is stored as SavedHash, so the untouched tab has a baseline to
        // compare later changes against.
        var tab = new TabItem
        {
            Title = "未命名",
            SavedHash = engine.ComputeDocumentHash(),
        };
        AddTab(tab, engine);
        return true;
    }

    private void AddTab(TabItem tab, BoardEngine engine)
    {
        _tabs.Add(tab);
        _tabEngines[tab.Id] = engine;
        // Detaching before attaching keeps exactly one subscription, even if the same engine
        // passes through AddTab again.
        engine.Renderer.OnMediaLoadFailed -= OnRendererMediaLoadFailed;
        engine.Renderer.OnMediaLoadFailed += OnRendererMediaLoadFailed;
        ActivateTab(tab);
        UpdateViewportSize();
    }

    /// <summary>回到主页（ShowEditView 的反向），并刷新最近文件列表。</summary>
    private void ShowHomeView()
    {
        EditView.Visibility = Visibility.Collapsed;
        HomeView.Visibility = Visibility.Visible;
        ToolBar.Visibility = Visibility.Collapsed;
        RefreshRecentFiles(RecentSearchBox.Text);
    }

    private void AppBrand_Click(object sender, RoutedEventArgs e) => ShowHomeView();

    private string GetSaveDirectory()
    {
        // Falls back to the recent-files directory when no save has happened yet or the remembered
        // folder has since been deleted.
        return !string.IsNullOrEmpty(_lastSaveDirectory) && Directory.Exists(_lastSaveDirectory)
            ? _lastSaveDirectory
            : GetRecentFilesDirectory();
    }

    private string GetInsertDirectory()
    {
        return !string.IsNullOrEmpty(_lastInsertDirectory) && Directory.Exists(_lastInsertDirectory)
            ? _lastInsertDirectory
            : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
    }

    private void OpenBtn_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "打开白板文件",
            Filter = BoardFileFilter,
            InitialDirectory = GetSaveDirectory(),
        };
        if (dlg.ShowDialog(this) != true) return;
        // The edit view is shown only when OpenFileTab reports success.
        if (OpenFileTab(dlg.FileName)) ShowEditView();
    }

    private void SaveBtn_Click(object sender, RoutedEventArgs e)
    {
        if (_activeTab == null) return;
        FlushEditingTexts();
        // A failed or cancelled save returns here, so the recent list, window title and status
        // stay unchanged.
        if (!SaveSpecificTab(_activeTab)) return;
        RecordRecentOpenedFile(_activeTab.FilePath);
        Title = "TelveTia 白板 - " + _activeTab.Title;
        StatusText.Text = "已保存到 " + _activeTab.FilePath;
    }

    private void SaveAsBtn_Click(object sender, RoutedEventArgs e)
    {
        var tab = _activeTab;
        if (tab == null || !_tabEngines.TryGetValue(tab.Id, out var engine)) return;
        FlushEditingTexts();
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = "另存为",
            Filter = BoardFileFilter,
            FileName = Path.GetFileNameWithoutExtension(tab.Title),
            DefaultExt = ".zrboke",
            AddExtension = true,
            InitialDirectory = GetSaveDirectory(),
        };
        if (dlg.ShowDialog(this) != true) return;
        // If Save throws, the method returns before touching the tab, so its path, title and hash
        // still describe the previous file.
        try
        {
            engine.Save(dlg.FileName);
        }
        catch (Exception ex)
        {
            ShowFailure("另存为失败", ex);
            return;
        }
        tab.FilePath = dlg.FileName;
        tab.Title = Path.GetFileName(dlg.FileName);
        // The hash is recomputed after the write, so the just-saved content becomes the new clean
        // baseline.
        tab.SavedHash = engine.ComputeDocumentHash();
        tab.IsDirty = false;
        _lastSaveDirectory = Path.GetDirectoryName(dlg.FileName);
        // The document now lives in a real file, so its recovery copy is dropped.
        RemoveRecoveryFile(tab.Id);
        RecordRecentOpenedFile(dlg.FileName);
        Title = "TelveTia 白板 - " + tab.Title;
        StatusText.Text = "已另存为 " + dlg.FileName;
    }

    /// <summary>导入 PPTX：每张幻灯片一页，放进新标签（未保存）。</summary>
    private void ImportBtn_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "导入 PPT",
            Filter = "PowerPoint 演示文稿 (*.pptx)|*.pptx",
            InitialDirectory = GetInsertDirectory(),
        };
        if (dlg.ShowDialog(this) != true) return;

        var engine = new BoardEngine();
        PptxImporter.ImportResult result;
        try
        {
            // The wait cursor is cleared in finally, so it is reset whether the import succeeds or
            // throws.
            Mouse.OverrideCursor = Cursors.Wait;
            result = new PptxImporter(engine.Assets).Import(dlg.FileName);
        }
        catch (Exception ex)
        {
            // The engine was never attached to a tab, so its renderer is disposed here before the
            // error is shown.
            engine.Renderer.Dispose();
            ShowFailure("导入失败", ex);
            return;
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }
        _lastInsertDirectory = Path.GetDirectoryName(dlg.FileName);
        // The new engine's own pages are replaced wholesale by the imported ones, keeping the
        // importer's current page.
        engine.Document.Pages.Clear();
        engine.Document.Pages.AddRange(result.Document.Pages);
        engine.Document.CurrentPage = result.Document.CurrentPage;
        engine.Viewport.SetCanvasSize(result.CanvasWidth, result.CanvasHeight);
        engine.Viewport.ResetView();

        // 与恢复稿相同：无路径、无保存哈希，关闭时提示保存。
        var tab = new TabItem
        {
            Title = Path.GetFileNameWithoutExtension(dlg.FileName),
            IsDirty = true,
        };
        AddTab(tab, engine);
        ShowEditView();
        StatusText.Text = $"已导入 {result.SlideCount} 页";
    }

    private void UndoBtn_Click(object sender, RoutedEventArgs e) => ApplyUndo();

    private void RedoBtn_Click(object sender, RoutedEventArgs e) => ApplyRedo();

    private void ApplyUndo()
    {
        // 先结束文字编辑，撤销作用于已落地的文档
        EndActiveTextEdit();
        // Text editing ends before the CanUndo check, so it also ends when there is nothing to
        // undo.
        if (!_engine.CanUndo) return;
        _engine.Undo();
        AfterHistoryChanged();
    }

    private void ApplyRedo()
    {
        EndActiveTextEdit();
        if (!_engine.CanRedo) return;
        _engine.Redo();
        AfterHistoryChanged();
    }

    private void AfterHistoryChanged()
    {
        // Runs after both undo and redo, because either can change any element; media controls are
        // rebuilt from the restored document.
        InvalidateStaticCache();
        RebuildMediaControls();
        AfterLayoutChanged();
        UpdateStatus();
    }

    // ── 最近文件列表 ──

    private void RecentSearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        RefreshRecentFiles(RecentSearchBox.Text);
    }

    private void RecentFilesList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (RecentFilesList.SelectedItem is not RecentFileItem item) return;
        // 清掉选中，再次点击同一项仍会触发
        RecentFilesList.SelectedItem = null;
        // 缺失项：点击即从列表移除（见 RowToolTip）
        if (item.IsMissing)
        {
            RemoveRecentFileFromList(item.Path);
            return;
        }
        if (OpenFileTab(item.Path)) ShowEditView();
    }

    private void RecentFilesList_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Walks up from the clicked visual to its row; right-clicks outside a row fall through
        // without a menu.
        var row = FindVisualParent<ListBoxItem>(e.OriginalSource as DependencyObject);
        if (row?.DataContext is not RecentFileItem item) return;

        var menu = new ContextMenu();
        // Open and Reveal are disabled for missing files, while Remove stays available.
        menu.Items.Add(CreateMenuItem("打开", "", () => { if (OpenFileTab(item.Path)) ShowEditView(); }, !item.IsMissing));
        menu.Items.Add(CreateMenuItem("在资源管理器中显示", "", () => RevealInExplorer(item.Path), !item.IsMissing));
        var star = new MenuItem { Header = "重要度标记" };
        // Six levels map to ratings 0 to 5, where 0 means no rating.
        string[] levels = { "无", "低", "较低", "中", "较高", "最高" };
        for (int level = 0; level < levels.Length; level++)
        {
            // The loop index is copied because C# for-loop variables are shared by closures;
            // without the copy every item would set level 6.
            int value = level;
            var mi = new MenuItem { Header = levels[level], IsCheckable = true, IsChecked = item.StarRating == value };
            mi.Click += (_, _) => SetRecentFileStar(item.Path, value);
            star.Items.Add(mi);
        }
        menu.Items.Add(star);
        menu.Items.Add(new Separator());
        menu.Items.Add(CreateMenuItem("从列表移除", "", () => RemoveRecentFileFromList(item.Path)));
        menu.PlacementTarget = row;
        menu.IsOpen = true;
        // Marking the event handled keeps the right-click from also selecting the row, which would
        // open the file.
        e.Handled = true;
    }

    private void SetRecentFileStar(string path, int star)
    {
        var stars = AppConfig.Settings.RecentFileStars;
        // Only positive ratings are stored; 0 removes the entry, and GetRecentFileStar then
        // reports 0 for it.
        if (star > 0) stars[path] = star;
        else stars.Remove(path);
        AppConfig.Save();
        RefreshRecentFiles(RecentSearchBox.Text);
    }

    private static int GetRecentFileStar(string path)
    {
        return AppConfig.Settings.RecentFileStars.TryGetValue(path, out var star) ? star : 0;
    }

    /// <summary>从最近列表移除：记入隐藏名单（扫描目录里的文件也不再出现），并删去打开历史。</summary>
    private void RemoveRecentFileFromList(string path)
    {
        var s = AppConfig.Settings;
        // Case-insensitive check so the hidden list holds each path once regardless of letter
        // case.
        if (!s.RecentFilesHidden.Any(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase)))
            s.RecentFilesHidden.Add(path);
        // Removes every case variant of the path from the opened history.
        s.RecentOpenedFiles.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        AppConfig.Save();
        RefreshRecentFiles(RecentSearchBox.Text);
    }

    /// <summary>默认白板文件（Bkdata/default.zrboke）；没有白板数据时写入一份空文档。失败返回空串。</summary>
    private static string EnsureDefaultDataFile()
    {
        // The default board sits in Bkdata next to the executable.
        string path = Path.Combine(AppContext.BaseDirectory, "Bkdata", "default.zrboke");
        try
        {
            try
            {
                // Loaded only to check that the file is readable; the result is discarded.
                new DocumentStore(path).LoadWithCanvas(path);
            }
            catch (Exception ex) when (ex is FileNotFoundException or InvalidDataException)
            {
                // A missing or unreadable file is replaced by an empty document; other exception
                // types reach the outer catch.
                var blank = new BoardEngine();
                try { blank.Save(path); }
                finally { blank.Renderer.Dispose(); }
            }
            return path;
        }
        catch
        {
            // Any failure, including the blank save, yields an empty string instead of a path.
            return string.Empty;
        }
    }

    /// <summary>读取文档画布尺寸（px）与页数/元素数；按文件大小与修改时间缓存。读不出时为 0。</summary>
    private (float W, float H, int Pages, int Elements) GetCachedDocMeta(string path, FileInfo info)
    {
        // A cached entry is reused only while both the file size and the last-write time match.
        if (_docMetaCache.TryGetValue(path, out var c) && c.size == info.Length && c.modified == info.LastWriteTimeUtc)
            return (c.W, c.H, c.Pages, c.Elements);
        (float W, float H, int Pages, int Elements) meta = (0, 0, 0, 0);
        try
        {
            var (doc, w, h) = new DocumentStore(path).LoadWithCanvas(path);
            meta = (w, h, doc.Pages.Count, doc.Pages.Sum(p => p.Elements.Count));
        }
        catch { }
        // Failed reads are cached too, so an unreadable file is not parsed again until its size or
        // timestamp changes.
        _docMetaCache[path] = (info.Length, info.LastWriteTimeUtc, meta.W, meta.H, meta.Pages, meta.Elements);
        return meta;
    }
}
