/*
 * Drives the main editing window: the constructor builds the style pickers and preset panels,
 * binds the tab bar, creates the first board engine, and starts periodic timers for thumbnails,
 * GIF frames, login expiry, caret blink, network checks and autosave. The Loaded handler either
 * enters directly or demands a successful login dialog, and otherwise shuts the application down.
 * Rendering starts on the GPU canvas and falls back to the CPU canvas in three ways: the Loaded
 * probe finds OpenGL below 3.3, a 1.5-second timer sees content but no successful paint, or a
 * 2.5-second check finds the sampled output almost entirely black. Ctrl+9 toggles between the two
 * canvases, and every GPU decision is appended to a diagnostic log in the temp folder.
 */
using Elvavio.Engine;
using Elvavio.Engine.Core;
using Elvavio.Engine.Document;
using SkiaSharp;
using SkiaSharp.Views.Desktop;
using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Point = System.Windows.Point;
using Color = System.Windows.Media.Color;

namespace telveTia;

public partial class MainWindow : Window
{
    // ── 推迟重型媒体加载 ──────────────────────────────────────
    // 在 _deferUntil 之前视为推迟窗口期；多次请求只会延长、不会缩短窗口。
    private bool DeferHeavyMediaLoadActive => DateTime.UtcNow < _deferUntil;
    /// <summary>
    /// Computes an absolute UTC deadline and keeps whichever is later, so the deferral window can
    /// grow but never shrink; e.g. with 10 s left, a 3 s request changes nothing and a 20 s request
    /// pushes the deadline out.
    /// </summary>
    private void RequestDeferHeavyMediaLoad(TimeSpan duration)
    {
        var until = DateTime.UtcNow + duration;
        // A zero or negative duration yields a deadline at or before now, so
        // DeferHeavyMediaLoadActive stays false unless an earlier request is still running.
        if (until > _deferUntil)
        {
            _deferUntil = until;
        }
    }

    private BoardEngine _engine = null!;
    private bool _isSelectMode = true;
    private readonly ObservableCollection<TabItem> _tabs = new();
    /// <summary>
    /// Each open tab owns its own engine, looked up by the tab's Id.
    /// </summary>
    private readonly Dictionary<Guid, BoardEngine> _tabEngines = new(); // key=tab.Id, value=engine
    private readonly List<BoardElement> _clipboardElements = new();
    private int _pageThumbWidth = 120;

    // 推迟窗口的截止时间（UTC）
    private DateTime _deferUntil = DateTime.MinValue;

    // ── 文档打开期「首屏优先加载」相关状态 ──────────────────────────────
    // 同时打开大量文档时，记录被推迟媒体加载的非可视页，把首屏位图让出来。
    private readonly HashSet<Guid> _deferFirstScreenTabs = new();

    // ── 打开期加载失败收集 ─────────────────────────────────────
    private List<Elvavio.Engine.Diagnostics.LoadFailure> _loadFailures = new();
    private readonly object _loadFailureGate = new();

    // 导航颗粒刷新定时器（400ms hash 检查）— 兜底机制，保证导航缩略图「最终一致」。
    private readonly System.Windows.Threading.DispatcherTimer _thumbRefreshTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(400)
    };
    /// <summary>
    /// Ticks every 50 ms but only repaints when GifFrameTokenChanged reports a new frame, so still
    /// GIFs cost no redraws.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _gifTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(50)
    };
    private string _lastThumbHash = string.Empty;
    private readonly System.Windows.Threading.DispatcherTimer _loginExpiryTimer = new()
    {
        Interval = TimeSpan.FromSeconds(10),
    };
    /// <summary>
    /// Interval is assigned in the constructor (530 ms) and the timer only flips the caret while an
    /// edit session exists.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _caretBlinkTimer = new();
    private readonly System.Windows.Threading.DispatcherTimer _networkCheckTimer = new()
    {
        Interval = TimeSpan.FromMinutes(10),
    };
    private readonly System.Windows.Threading.DispatcherTimer _autoSaveTimer = new()
    {
        Interval = TimeSpan.FromSeconds(30),
    };
    private readonly System.Windows.Threading.DispatcherTimer _toastTimer = new()
    {
        Interval = TimeSpan.FromSeconds(5),
    };

    private bool _recentSortAscending = true;
    private readonly List<RecentFileItem> _recentFiles = new();
    /// <summary>
    /// Keys are compared with OrdinalIgnoreCase, so two keys that differ only in letter case share
    /// one cached size/time/dimension/page/element entry.
    /// </summary>
    private readonly Dictionary<string, (long size, DateTime modified, float W, float H, int Pages, int Elements)> _docMetaCache = new(StringComparer.OrdinalIgnoreCase);
    private int _pendingRightMenuEdgeSegment = -1;
    private readonly List<BoardElement> _lastStyleSelection = new(); // 最近选中（含多选），供滑块拖动改样式
    /// <summary>
    /// NaN is unequal to every value, including itself, so the first previewed font size never
    /// matches it and is always treated as new.
    /// </summary>
    private double _lastPreviewFontSize = double.NaN;
    private readonly Dictionary<Guid, StrokeStyleKind> _strokeHoverBackup = new();
    private double _imgPreviewScale = 1.0;
    private readonly HashSet<ComboBox> _charSpacingComboInited = new(); // 已填充字间距下拉框
    /// <summary>
    /// Same NaN starting value as the font-size preview, so the first character-spacing preview
    /// never compares equal.
    /// </summary>
    private float _lastPreviewCharSpacing = float.NaN;
    private readonly Dictionary<Guid, float> _charSpacingPreviewBackup = new();
    private readonly List<BoardElement> _layerOrder = new(); // 当前画板元素的显示顺序
    private readonly HashSet<Guid> _layerExpandedGroups = new(); // 当前展开的组 Id 集合
    // 每行非缩放期望几何（Item, L, T）
    private readonly List<(Border Item, double L, double T)> _layerRowBaseGeometry = new();
    private readonly Dictionary<Guid, ImageSource> _layerThumbCache = new(); // 图层缩略图渲染结果缓存
    private readonly List<string> _recentBgColors = new();
    private readonly Dictionary<Guid, Elvavio.Engine.Core.ColorRgba> _colorPreviewBackup = new();
    private string _drawButtonSig = string.Empty;
    private readonly HashSet<string> _gifDecodePending = new();
    private readonly Dictionary<Guid, Border> _imageControls = new();
    private readonly Dictionary<Guid, Elvavio.Player.VideoPlayerControl> _videoPlayers = new();
    private readonly Dictionary<Guid, Border> _textControls = new();
    private readonly Dictionary<Guid, ShapeControl> _shapeControls = new();
    private readonly Dictionary<Guid, ShapeControl> _iconControls = new();
    private readonly Dictionary<Guid, Image> _iconImageControls = new();
    private readonly Dictionary<Guid, TableControl> _tableControls = new();
    private readonly Dictionary<Guid, VideoButtonControl> _videoButtonControls = new();
    private readonly Dictionary<Guid, Elvavio.Player.VideoPlayerControl> _videoButtonPlayers = new();
    private readonly Dictionary<Guid, Border> _hyperlinkBadges = new();
    private readonly Dictionary<Guid, PdfControl> _pdfControls = new();
    private readonly Dictionary<Guid, Grid> _imageContentGrids = new(); // 图片内容区域（用于题注偏移量计算）
    private readonly Dictionary<Guid, bool> _imageIsGif = new(); // 缓存是否 GIF
    /// <summary>
    /// Colour distance under which pixels become transparent, on a 0–255 scale; 30 is the starting
    /// value.
    /// </summary>
    private float _bgTolerance = 30f; // 透明化容差（0–255）
    private readonly List<PointF2> _bezierPoints = new(); // 贝塞尔路径锚点（预览显示）
    private readonly List<PointF2> _bezierTangents = new(); // 每个锚点的切线方向向量（预览显示用）
    private int _bezierTangentIndex = -1;
    private int _editingAttachmentIndex = -1; // -1=主内容，其余为附件索引
    private readonly Elvavio.TextEditor.RichTextEditAdapter _textEdit = new();
    private readonly HashSet<Guid> _syncingTextHeights = new();

    // ── GIF 动画 token 快照 ──
    private readonly Dictionary<Guid, long> _gifFrameTokens = new();

    // ── 页级 GIF 动画管理 ────────────────────
    private readonly Dictionary<Guid, Elvavio.Engine.Media.GifAnimator> _pageGifAnimators = new();
    /// <summary>
    /// Starts true, so the page GIF animators count as stale until something clears the flag.
    /// </summary>
    private bool _gifAnimatorsDirty = true;
    private readonly HashSet<Guid> _gifTokenScratch = new();

    // ── 静态缓存分层 ──
    // 静态部分用 SKPicture 缓存，动画元素单独记录位置。
    private readonly List<SKPicture> _staticSegments = new();
    private readonly List<(int spot, Guid id)> _animatedSpots = new();
    private readonly List<Guid> _animatedIdsForRecord = new();
    /// <summary>
    /// The static SKPicture cache is keyed by this dirty flag plus scale, offset, DPI, document
    /// hash and GIF hash.
    /// </summary>
    private bool _staticCacheDirty = true;
    /// <summary>
    /// NaN keys fail every equality check, so the cache cannot match a viewport until real scale,
    /// offset and DPI have been stored.
    /// </summary>
    private float _staticCacheScale = float.NaN;
    private float _staticCacheOffsetX = float.NaN;
    private float _staticCacheOffsetY = float.NaN;
    private float _staticCacheDpi = float.NaN;
    private string _staticCacheDocHash = string.Empty;
    private string _staticCacheGifHash = string.Empty;
    private readonly List<System.Windows.Shapes.Line> _clickDebugMarks = new();

    /// <summary>
    /// Suppresses style events while the stroke-style combos are filled, because filling selects an
    /// item and would otherwise fire handlers with settings not yet loaded.
    /// </summary>
    public MainWindow()
    {
        // 加载样式初始化期间，抑制 Checked 事件处理器（否则会用未初始化的值覆盖设置）
        _suppressStyleEvents = true;
        // Must run first: every named control used below (combos, panels, canvases, buttons) is
        // created here.
        InitializeComponent();
        SourceInitialized += MainWindow_SourceInitialized;

        // 填充流程/线条样式下拉（样式图形 Tag 即 StrokeStyleKind，按索引一一对应）
        StrokeStylePreview.Fill(ShapeBorderStyleCombo, ShapeBorderStyleNames, 0,
            k => PreviewStrokeStyle(k), () => EndStrokeStyleHoverPreview());
        // Gets the same style-name list, starting index 0 and hover preview/end callbacks as the
        // shape border combo, so both pickers preview identically.
        StrokeStylePreview.Fill(LineStyleCombo, ShapeBorderStyleNames, 0,
            k => PreviewStrokeStyle(k), () => EndStrokeStyleHoverPreview());
        // Events are live again only after both combos hold their items.
        _suppressStyleEvents = false;


        // ── 鼠标滚轮事件 ───────
        PreviewMouseWheel += MainWindow_PreviewMouseWheel;

        // 窗口图标使用应用程序图标（bokebiao.ico，与 exe/任务栏图标同一资源）。
        try
        {
            // Any failure locating or decoding the icon resource is swallowed, so the window
            // simply keeps its default icon.
            var iconStream = Application.GetResourceStream(new Uri("pack://application:,,,/bokebiao.ico"));
            if (iconStream is not null)
            {
                var dec = new System.Windows.Media.Imaging.IconBitmapDecoder(
                    iconStream.Stream,
                    System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat,
                    System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
                Icon = dec.Frames[dec.Frames.Count - 1]; // ICO 最高清帧
            }
        }
        catch { }

        // Binding to the ObservableCollection means adding or removing tabs in _tabs updates the
        // tab bar with no manual refresh.
        TabBar.ItemsSource = _tabs;
        BuildWordArtButtons();
        BuildReflectionPresetButtons(ShapeReflectionPresetPanel, ApplyShapeReflectionPreset);
        BuildReflectionPresetButtons(ImageReflectionPresetPanel, ApplyImageReflectionPreset);
        BuildReflectionPresetButtons(TextReflectionPresetPanel, ApplyTextReflectionPreset);
        BuildShadowPresetButtons(ShapeShadowPresetPanel, ApplyShapeShadowPreset);
        BuildShadowPresetButtons(ImageShadowPresetPanel, ApplyImageShadowPreset);
        BuildImageStyleThumbnails();
        BuildImageBorderPresetButtons();
        BuildFontSizeCombos();

        // 文本子面板使用 Orientation=Horizontal，必须位于竖排 ShapePropertyPanel 之后，
        // 否则会把纯色填充/线粗等控件挤到文本工具条右侧。
        MoveTextSubPanelAfterClosedShapePanel();

        // From here _engine is non-null; the null! initializer only silences the nullable warning
        // until this assignment.
        var engine = new BoardEngine();
        _engine = engine;

        // The window opens on the home view; the editing surface and toolbar stay collapsed until
        // a document is shown.
        EditView.Visibility = Visibility.Collapsed;
        HomeView.Visibility = Visibility.Visible;
        ToolBar.Visibility = Visibility.Collapsed;

        // 开发工具按钮仅开发者硬件可见
        ToolsBtn.Visibility = DeviceInfo.IsDeveloperDevice() ? Visibility.Visible : Visibility.Collapsed;

        IconBtn.Visibility = Visibility.Visible;

        // Keeps the engine's viewport in step with the GPU canvas's layout size.
        CanvasElement.SizeChanged += (_, _) => UpdateViewportSize();
        // 跨 DPI 切换（显示器缩放/分辨率切换、窗口换屏）不会触发 SizeChanged，需单独刷新视口与画布。
        DpiChanged += (_, _) =>
        {
            // Queued on the dispatcher rather than run inline, so the viewport and overlays are
            // recomputed after the DPI change handler has returned.
            Dispatcher.BeginInvoke(() =>
            {
                UpdateViewportSize();
                InvalidateCanvas();
                PreviewOverlay.InvalidateVisual();
                SelectionOverlay.InvalidateVisual();
            });
        };

        InitializeUpdateUi();

        engine.RenderGuidesInSkia = false;

        // 选中态编辑属性探针
        InjectSelectionEditStateProbes(engine);

        // 媒体组激活后刷新
        Elvavio.Engine.Document.MediaBindingManager.GroupActivated += OnMediaGroupActivated;

        // Size, location and window-state changes all go through ScheduleRefreshAllComponents
        // instead of refreshing immediately; state changes pass 250.
        SizeChanged += (_, _) =>
        {
            ScheduleRefreshAllComponents();
        };

        // 窗口移动（切屏 / 显示器 DPI 变化等）后组件 offset 需重新对齐。
        LocationChanged += (_, _) =>
        {
            ScheduleRefreshAllComponents();
        };

        // Resets every drag-related flag, so a mouse-up lost while the window was inactive cannot
        // leave a half-finished drag that the next click would continue.
        Deactivated += (_, _) =>
        {
            // 窗口失活（最小化/切走/跨显示器）→ 立即把鼠标 / 拖动 / 预览等瞬态状态归位，
            // 避免用户切回后仍带着过期的拖动状态。下一次 MouseDown 会重建一切。
            try
            {
                AbortControlDrag();
                _pendingMoveArmed = false;
                _pendingMoveSk = default;
                if (_isMoving)
                {
                    _isMoving = false;
                    _moveStartScreen = default;
                    _pendingEnterGroupId = null;
                    // The engine move is ended with false only when a move was actually in
                    // progress; the pending-move flags are cleared either way.
                    _engine.EndMove(false);
                }
                _isRubberBanding = false;
                _placingTextDrag = false;
                _drawingShapeDrag = false;
                // Crop interaction counts as active if move mode is set or an edge index is 0 or
                // above; -1 means no edge.
                if (_cropMoveMode || _cropDragEdge >= 0)
                {
                    _cropMoveMode = false;
                    _cropDragEdge = -1;
                    SetPreviewOpacity(false);
                }
                StopAutoScroll();
                Mouse.OverrideCursor = null;
                CanvasElement.Cursor = Cursors.Arrow;
                if (Mouse.DirectlyOver is FrameworkElement fe) fe.Cursor = Cursors.Arrow;
                // Releases capture so later mouse events go to whatever is under the pointer, not
                // the canvas.
                CanvasElement?.ReleaseMouseCapture();
                UpdateStatus();
                SelectionOverlay?.InvalidateVisual();
                InvalidateCanvas();
            }
            catch { }
        };

        // 起点残留虚影收尾：鼠标释放时清掉虚影并刷新。
        PreviewMouseLeftButtonUp += (_, _) =>
        {
            if (_engine is null) return;
            // Does nothing unless a start ghost still has bounds or visible alpha, which avoids a
            // repaint on every left-button release.
            if (!_engine.StartGhostBounds.HasValue && _engine.StartGhostAlpha <= 0f) return;
            _engine.ClearStartGhost();
            InvalidateCanvas();
        };

        StateChanged += (_, _) =>
        {
            ScheduleRefreshAllComponents(250);
            UpdateMaximizeButtonIcon();
        };

        RefreshRecentFiles();

        // 导航颗粒刷新定时器
        _thumbRefreshTimer.Tick += (_, _) => RefreshThumbnailIfChanged();
        _thumbRefreshTimer.Start();
        // The token check is the gate: without it the canvas would repaint 20 times a second even
        // with no animation.
        _gifTimer.Tick += (_, _) =>
        {
            if (GifFrameTokenChanged())
            {
                InvalidateCanvas();
            }
        };
        _gifTimer.Start();

        // 订阅全局 GIF 动画器就绪通知
        _gifReadyHandler = OnGifAnimatorReady;
        // The delegate is kept in a field so that the same instance registered here is still
        // reachable later.
        Elvavio.Engine.Media.GifAnimator.RegisterAnimatorReady(_gifReadyHandler);

        // 登录到期检测（每 10 秒）
        _loginExpiryTimer.Tick += (_, _) => CheckLoginExpiry();
        _loginExpiryTimer.Start();

        // 光标闪烁（530ms 间隔）
        _caretBlinkTimer.Interval = TimeSpan.FromMilliseconds(530);
        // Blinks only while both the edit controller and the edit session exist; otherwise the
        // tick does nothing.
        _caretBlinkTimer.Tick += (_, _) =>
        {
            if (_editController is not null && _editSession is not null)
            {
                _editController.CaretVisible = !_editController.CaretVisible;
                // 闪烁只翻转光标可见性：把新状态写到正在编辑文本的临时覆盖并失效画布。
                if (_editingTextId is { } eId
                    && Elvavio.Engine.Rendering.BoardRenderer.EditingTextOverrides.TryGetValue(eId, out var ov)
                    && ov is not null)
                {
                    ov.CaretVisible = _editController.CaretVisible;
                }
                InvalidateCanvas();
            }
        };

        // 网络恢复监控（每 10 分钟检测）
        _networkCheckTimer.Tick += (_, _) => CheckNetworkRecovery();
        _networkCheckTimer.Start();

        // 自动保存（每 30 秒）
        _autoSaveTimer.Tick += (_, _) => AutoSaveAll();
        _autoSaveTimer.Start();

        // Toast 提示自动隐藏
        _toastTimer.Tick += (_, _) => HideToast();

        // 检测显卡支持
        CheckGpuSupport();

        // 撤销/重做初始不可用
        UndoBtn.IsEnabled = false;
        RedoBtn.IsEnabled = false;

        // ── 启动登录检查 ──
        Loaded += MainWindow_LoadedLoginGuard;
    }

    /// <summary>
    /// Unsubscribes itself first so the login check runs on the first Loaded only, even if Loaded
    /// fires again.
    /// </summary>
    private void MainWindow_LoadedLoginGuard(object sender, RoutedEventArgs e)
    {
        Loaded -= MainWindow_LoadedLoginGuard;

        // OfflineLogin 模式或登录仍有效时直接进入，否则弹出登录窗口。
        bool canAutoEnter = Elvavio.Engine.Persistence.AppConfig.Settings.OfflineLogin
                            || Elvavio.Engine.Persistence.AppConfig.IsLoginValid();

        // Offline mode or a still-valid stored login skips the dialog; either path then refreshes
        // user info and checks for recovery.
        if (canAutoEnter)
        {
            RefreshUserInfo();
            CheckForRecoveryOnStartup();
        }
        else
        {
            var loginWin = new LoginWindow();
            bool? result = loginWin.ShowDialog();
            // Entry requires both a true dialog result and LoginSucceeded; closing, cancelling or
            // a false flag shuts the application down.
            if (result == true && loginWin.LoginSucceeded)
            {
                RefreshUserInfo();
                CheckForRecoveryOnStartup();
            }
            else
            {
                Application.Current.Shutdown();
            }
        }
    }

    // ── 显卡支持检测 ──
    // 启动时不主动创建 GL 绘制会话，只挂载 Loaded 探针与延迟兜底定时器：
    // 画布已有内容但 1.5 秒内未成功渲染，或 GPU 输出全黑，则降级到 CPU 控件。

    /// <summary>当前是否用 CPU 绘制（GPU 不可用时自动启用，或 Ctrl+9 手动切换）</summary>
    private bool UseCpuCanvas { get; set; }

    /// <summary>GPU 探测是否已武装</summary>
    private bool GpuProbeArmed { get; set; }

    /// <summary>探测 GL 上下文：在 Loaded 等已有 current 上下文的时机调用</summary>
    private void ProbeGpuContext(string phase)
    {
        // OpenTK 的 GL 入口只在它自己的上下文里加载；没有时调用 GL 会访问空指针（进程直接崩溃，catch 不到）。
        if (OpenTK.Graphics.GraphicsContext.CurrentContext == null)
        {
            GpuLog($"[{phase}] 无 current GL 上下文，跳过探测");
            return;
        }
        try
        {
            // Safe to call GL here only because the null-context check above returned first.
            var version = OpenTK.Graphics.OpenGL.GL.GetString(OpenTK.Graphics.OpenGL.StringName.Version);
            var renderer = OpenTK.Graphics.OpenGL.GL.GetString(OpenTK.Graphics.OpenGL.StringName.Renderer);
            var vendor = OpenTK.Graphics.OpenGL.GL.GetString(OpenTK.Graphics.OpenGL.StringName.Vendor);
            var glsl = OpenTK.Graphics.OpenGL.GL.GetString(OpenTK.Graphics.OpenGL.StringName.ShadingLanguageVersion);
            GpuLog($"[{phase}] 上下文就绪：Version={version} Renderer={renderer} " +
                      $"Vendor={vendor} GLSL={glsl}");

            // A null version is turned into an empty string, which IsOpenGlVersionSufficient
            // rejects, so an unreadable version also falls back to CPU.
            if (!IsOpenGlVersionSufficient(version ?? ""))
            {
                GpuLog($"[{phase}] OpenGL 版本不足（需要 3.3+，实际 {version}）→ 降级为 CPU 渲染");
                SwitchToCpuCanvas();
            }
        }
        catch (DllNotFoundException ex)
        {
            // These catches only log; falling back is left to the paint and pixel timers armed by
            // ArmGpuProbeTimer.
            GpuLog($"[{phase}] 原因=缺少 opengl32.dll（OpenGL 客户端库不可用）：{ex.Message}");
        }
        catch (EntryPointNotFoundException ex)
        {
            GpuLog($"[{phase}] 原因=opengl32.dll 缺少必需导出符号：{ex.Message}");
        }
        catch (Exception ex)
        {
            GpuLog($"[{phase}] 探测失败（此时无/未就绪的 current 上下文属正常）：{ex.GetType().Name}: {ex.Message}" +
                $"{DescribeInnerExceptions(ex)}");
        }
    }

    /// <summary>描述异常链中的内层异常（最多 5 层）</summary>
    private static string DescribeInnerExceptions(Exception ex)
    {
        try
        {
            var sb = new System.Text.StringBuilder();
            var inner = ex.InnerException;
            // Follows InnerException links for at most 5 levels; a chain 7 deep lists only its
            // first 5 inner exceptions, and no inner exception gives an empty string.
            for (var depth = 0; inner != null && depth < 5; inner = inner.InnerException, depth++)
            {
                sb.Append($" ← [{inner.GetType().Name}: {inner.Message}]");
            }
            return sb.ToString();
        }
        catch { return string.Empty; }
    }

    /// <summary>
    /// Creates the two fallback timers but does not start them; ArmGpuProbeTimer starts them, and
    /// each tick stops its own timer and restarts it only when it needs another wait.
    /// </summary>
    private void CheckGpuSupport()
    {
        // 启动期不触碰 OpenGL：只挂载 Loaded 探针和延迟兜底定时器。

        // Loaded 时上下文探测
        CanvasElement.Loaded += (_, _) =>
        {
            ProbeGpuContext("Loaded");
        };

        // 1.5 秒延迟兜底定时器：
        //   - UseCpuCanvas == true → 已是 CPU
        //   - Paint 已成功 → 不再降级
        //   - 画布尚无可渲染内容 → 继续等待
        //   - 画布已有内容但未收到渲染回调 → 降级 CPU
        _gpuProbeTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(1500)
        };
        // Stopping first makes every tick one-shot; restarting while the canvas is empty turns it
        // into a repeating 1.5 s wait for content.
        _gpuProbeTimer.Tick += (_, _) =>
        {
            _gpuProbeTimer?.Stop();
            // A single successful GPU paint cancels this fallback for good; it is re-enabled only
            // by the flag reset in SwitchToGpuCanvas.
            if (UseCpuCanvas || _gpuPaintSucceeded) return;   // 已经是 CPU 或 GPU 工作正常 → 无需兜底

            // 画布尚未有任何需要渲染的内容 → 继续等待
            if (!HasRenderableContent())
            {
                _gpuProbeTimer?.Start();   // 再挂一轮，等用户开始生成内容
                return;
            }

            // Logs layout, visibility and window state with the decision, so the log shows why the
            // canvas never painted.
            GpuLog("画布已有内容，但 1.5 秒内未收到任何渲染回调 → 降级为 CPU 渲染。"
                + $"现场：窗口已加载={CanvasElement.IsLoaded} "
                + $"画布可见={CanvasElement.IsVisible} "
                + $"窗口状态={WindowState} "
                + $"画布尺寸={CanvasElement.ActualWidth:F0}x{CanvasElement.ActualHeight:F0} "
                + $"上下文探测过={_gpuContextProbedInPaint}");

            SwitchToCpuCanvas();
        };

        // ── 黑屏检测：GPU 回调正常 + 画布有内容但像素全黑 = 光栅化输出异常 ──
        _gpuPixelCheckTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(2500)
        };
        // Waits until there is content, a successful GPU paint and a pixel sample of at least 4
        // bytes, then judges exactly once.
        _gpuPixelCheckTimer.Tick += (_, _) =>
        {
            _gpuPixelCheckTimer?.Stop();
            if (UseCpuCanvas || _gpuPixelBlackChecked) return;

            // 画布还没有内容 → 等待
            if (!HasRenderableContent())
            {
                _gpuPixelCheckTimer?.Start();
                return;
            }

            if (!_gpuPaintSucceeded)
            {
                // GPU 渲染回调尚未成功 → 等下一次 Paint 成功后再检
                _gpuPixelCheckTimer?.Start();
                return;
            }

            if (_gpuLastPixels == null || _gpuLastPixels.Length < 4)
            {
                _gpuPixelCheckTimer?.Start();
                return;
            }

            // Set before the check so the verdict is final whichever way it goes;
            // IsGpuOutputAllBlack also discards the sample.
            _gpuPixelBlackChecked = true;
            if (IsGpuOutputAllBlack())
            {
                GpuLog("GPU 渲染输出全黑（上下文可用但光栅化异常）→ 降级为 CPU 渲染");
                SwitchToCpuCanvas();
            }
            else
            {
                GpuLog("全黑检测通过：GPU 光栅化输出正常");
            }
        };
    }

    /// <summary>
    /// 武装 GPU 失败探测；已是 CPU 渲染、已武装或已有结论时跳过。
    /// </summary>
    private void ArmGpuProbeTimer()
    {
        // Each guard skips arming: already on CPU, timer not yet built, timer already running, or
        // a verdict already reached.
        if (UseCpuCanvas) return;
        if (_gpuProbeTimer == null) return;
        if (_gpuProbeTimer.IsEnabled) return;  // 已武装过
        if (_gpuPaintSucceeded || _gpuPixelBlackChecked) return; // 已有结论 → 不再武装
        GpuProbeArmed = true;
        _gpuProbeTimer.Start();

        // 光栅化检测也同时武装
        _gpuPixelCheckTimer?.Start();
    }

    /// <summary>
    /// 检查 <see cref="_gpuLastPixels"/> 中的像素是否几乎全黑。
    /// 「全黑」= 每个 RGB 分量都不大于阈值。
    /// </summary>
    private bool IsGpuOutputAllBlack()
    {
        // Reads the sample as 4-byte pixels and tests only the first three bytes of each, so the
        // fourth byte never affects the verdict.
        try
        {
            var pixels = _gpuLastPixels;
            if (pixels == null || pixels.Length < 4) return false;

            const int BlackThreshold = 16;  // RGB 分量均不大于此值视为「近黑」
            int nonBlackCount = 0;
            int totalPixels = pixels.Length / 4;
            // The i + 3 bound drops a trailing group of fewer than 4 bytes rather than reading
            // past the array.
            for (int i = 0; i + 3 < pixels.Length; i += 4)
            {
                if (pixels[i] > BlackThreshold
                    || pixels[i + 1] > BlackThreshold
                    || pixels[i + 2] > BlackThreshold)
                {
                    nonBlackCount++;
                }
            }

            // 非黑像素占比 < 0.1% 视为全黑异常
            return nonBlackCount == 0 || nonBlackCount / (double)Math.Max(1, totalPixels) < 0.001;
        }
        catch
        {
            // Any failure while scanning gives false, so an error never causes a CPU fallback by
            // itself.
            return false;
        }
        finally
        {
            // The sample is cleared on every exit path, so each capture is judged only once and
            // any later check needs a new one.
            _gpuLastPixels = null;
        }
    }

    /// <summary>
    /// 检查 OpenGL 版本格式（如 "4.6.0 NVIDIA 536.23"）是否满足最低版本要求 3.3。
    /// </summary>
    private static bool IsOpenGlVersionSufficient(string version)
    {
        if (string.IsNullOrWhiteSpace(version)) return false;
        // Takes the text before the first space and splits it on dots: "3.2.0 Build" gives 3 and 2
        // (too old), "4.1" passes, and "3" has one part and fails.
        var parts = version.Trim().Split(' ')[0].Split('.');
        if (parts.Length < 2) return false;
        if (!int.TryParse(parts[0], out int major)) return false;
        if (!int.TryParse(parts[1], out int minor)) return false;
        return major > 3 || (major == 3 && minor >= 3);
    }

    /// <summary>手动切换 GPU/CPU 渲染（Ctrl+9 调用）</summary>
    private void ToggleRenderBackend()
    {
        // Chooses the direction from the current backend and passes manual: true, so the user
        // always gets a notice.
        if (UseCpuCanvas)
        {
            // CPU → GPU
            SwitchToGpuCanvas(manual: true);
        }
        else
        {
            // GPU → CPU
            SwitchToCpuCanvas(manual: true);
        }
    }

    /// <summary>切换到 CPU 渲染</summary>
    private void SwitchToCpuCanvas(bool manual = false)
    {
        // Returns if already on CPU; the flag is set before the try, so the canvas stays marked as
        // CPU even if the visibility swap below throws.
        if (UseCpuCanvas) return;
        UseCpuCanvas = true;
        try
        {
            _gpuProbeTimer?.Stop();
            _gpuPixelCheckTimer?.Stop();
            CanvasElement.Visibility = Visibility.Collapsed;
            CanvasElementCpu.Visibility = Visibility.Visible;
            // 记录切换原因；日志中本行上方的各条判据即为切换依据
            GpuLog($"已切换为 CPU 渲染（{(manual ? "手动 Ctrl+9" : "自动降级")}）"
                + $"—— 之后如需排查 GPU 侧原因，日志中本行上方的各条判据即为依据");
            // Drops the cached static layers so the newly visible canvas rebuilds them from
            // scratch.
            InvalidateStaticCache();
            CanvasElementCpu.InvalidateVisual();
            // A manual switch shows a notice every time; an automatic fallback goes through
            // ShowGpuFallbackNotice, which shows one only once.
            if (manual)
            {
                ShowNotice("已切换为 CPU 渲染（Ctrl+9 可切回 GPU）");
            }
            else
            {
                ShowGpuFallbackNotice();
            }
        }
        catch (Exception ex)
        {
            GpuLog("切换 CPU 画布失败：" + ex.Message);
        }
    }

    /// <summary>切换回 GPU 渲染：复位探测状态、重启探测；manual=true 时弹短暂提示</summary>
    private void SwitchToGpuCanvas(bool manual = false)
    {
        // Returns if already on GPU; otherwise clears every probe verdict so the GPU path is
        // judged again from scratch.
        if (!UseCpuCanvas) return;
        UseCpuCanvas = false;
        try
        {
            CanvasElementCpu.Visibility = Visibility.Collapsed;
            CanvasElement.Visibility = Visibility.Visible;
            // 复位探测状态：用户可能已更新驱动，GPU 路径需要重新获得验证机会。
            _gpuPaintSucceeded = false;
            _gpuPixelSampleTaken = false;
            _gpuPixelBlackChecked = false;
            _gpuContextProbedInPaint = false;
            GpuLog("切回 GPU 渲染：已复位探测标志并重启探测（用户可能已更新驱动）");
            InvalidateStaticCache();
            CanvasElement.InvalidateVisual();
            // 重新武装探测定时器：若 GPU 仍然不可用，会再次降级
            ArmGpuProbeTimer();
            if (manual)
            {
                ShowNotice("已切换为 GPU 渲染（Ctrl+9 可切回 CPU）");
            }
        }
        catch (Exception ex)
        {
            GpuLog("切换 GPU 画布失败：" + ex.Message);
        }
    }

    /// <summary>
    /// Each call starts its own 5-second timer; on expiry it puts back the default fallback wording
    /// and hides the notice banner.
    /// </summary>
    private void ShowNotice(string message)
    {
        try
        {
            GpuFallbackText.Text = message;
            GpuFallbackNotice.Visibility = Visibility.Visible;
            var timer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(5)
            };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                GpuFallbackText.Text = "显卡加速暂不可用，已切换为 CPU 渲染";
                GpuFallbackNotice.Visibility = Visibility.Collapsed;
            };
            timer.Start();
        }
        catch { }
    }

    private void ShowGpuFallbackNotice()
    {
        // The once-only flag means repeated automatic fallbacks, such as after Ctrl+9 back to GPU,
        // show this notice at most once.
        if (_gpuFallbackNotified) return;
        _gpuFallbackNotified = true;
        ShowNotice("显卡加速暂不可用，已切换为 CPU 渲染");
    }

    /// <summary>显卡/GPU 问题诊断日志：写 %TEMP%\telveTia_gpu.log（追加）</summary>
    private static void GpuLog(string message)
    {
        // Timestamps to the millisecond so the order of probe, timer and switch events can be read
        // from the log.
        var line = $"[GPU] {DateTime.Now:HH:mm:ss.fff} {message}";
        try
        {
            var path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "telveTia_gpu.log");
            // The static flag makes the first call in each process overwrite the file with a
            // session header; later calls only append.
            if (!_gpuLogCleared)
            {
                // 每次启动先清空上一轮日志
                _gpuLogCleared = true;
                System.IO.File.WriteAllText(path,
                    $"===== GPU 诊断会话 {DateTime.Now:yyyy-MM-dd HH:mm:ss} =====\n"
                    + $"OS={Environment.OSVersion} 64bit={Environment.Is64BitProcess}\n"
                    + $"CLR={Environment.Version} 进程架构={System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture}\n");
            }
            // Any I/O error is swallowed, so logging can never interrupt rendering or the
            // fallback.
            System.IO.File.AppendAllText(path, line + "\n");
        }
        catch { /* 日志失败不影响主流程 */ }
    }

}
