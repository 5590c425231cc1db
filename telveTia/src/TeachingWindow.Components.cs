/*
 * Builds the whole teaching window in code: InitializeComponent creates every control, stores it
 * in the fields below, wires its handlers and adds it to RootGrid. Children added later draw over
 * earlier ones unless their ZIndex differs. Banners, docks and the thumbnail panel get ZIndex 1,
 * which lifts them above the canvases, the media canvases and the full-screen media overlay, all
 * left at 0. Small factory helpers (NewButton, NewStack, NewBar, NewPopup and the button-style
 * variants) give each kind of control a fixed look. PageThumbEntry objects feed the thumbnail list
 * through the data template built in CreatePageThumbTemplate.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using SkiaSharp.Views.WPF;

namespace telveTia;

public partial class TeachingWindow : Window
{
    /// <summary>
    /// A zero handle places the window at the top of the z-order without changing whether it is
    /// topmost, unlike the two values below.
    /// </summary>
    private static readonly nint HWND_TOP = nint.Zero;
    /// <summary>
    /// Special window handles for z-order placement: -1 puts the window above all non-topmost
    /// windows and -2 moves it back below them.
    /// </summary>
    private static readonly nint HWND_TOPMOST = new(-1);
    private static readonly nint HWND_NOTOPMOST = new(-2);

    // ── 图标工具：激活色与默认暗色 ──
    private static readonly System.Windows.Media.Brush ActiveBgOnLight = CreateFrozenBrush(144, 202, 249);
    /// <summary>
    /// Active background for dark surfaces, lighter than the one used on light surfaces so it still
    /// reads against the darker backdrop.
    /// </summary>
    private static readonly System.Windows.Media.Brush ActiveBgOnDark  = CreateFrozenBrush(187, 222, 251);
    private static readonly System.Windows.Media.Brush ActiveInk = CreateFrozenBrush(13, 71, 161);
    private static readonly System.Windows.Media.Brush IconOnlyActiveInk = CreateFrozenBrush(26, 102, 200);
    /// <summary>
    /// The argument is a single gray level used for all three channels; this one ink is shared by
    /// every tool in its normal state.
    /// </summary>
    private static readonly System.Windows.Media.Brush ToolInkNormal = CreateFrozenInk(217);       // shared normal tool ink

    /// <summary>
    /// Sits in the per-user temp folder, so it needs no install-time directory and any run can
    /// write to it.
    /// </summary>
    private static readonly string LiveDiagLogPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "telveTia_fill.log");

    // ── 布局元素 ──
    internal Grid RootGrid = null!;
    /// <summary>
    /// Both canvases stay in RootGrid at the same time, and only their Visibility decides which one
    /// draws. Every field here is assigned only in InitializeComponent; the null! initializers
    /// silence nullable warnings, so touching a field before that call yields null.
    /// </summary>
    internal SKGLElement CanvasElement = null!;
    internal SKElement CanvasElementCpu = null!;
    internal Border GpuFallbackNotice = null!;
    internal Border FreeTipBanner = null!;
    internal TextBlock FreeTipText = null!;
    internal Button FreeTipUpgradeBtn = null!;
    internal Border CountdownBanner = null!;
    internal TextBlock CountdownText = null!;
    internal Canvas MediaOverlay = null!;
    internal Canvas BadgeOverlay = null!;
    internal Border BottomToolbarLeft = null!;
    internal Button SettingsBtn = null!;
    internal Button MinimizeBtn = null!;
    internal Button UndoBtn = null!;
    internal Border BottomToolbarCenter = null!;
    internal Button SelectBtn = null!;
    internal Button PenBtn = null!;
    internal Button EraserBtn = null!;
    /// <summary>
    /// Kept as fields because EraserBtn is built from these two TextBlocks directly rather than
    /// from strings, so their text stays reachable after construction.
    /// </summary>
    internal TextBlock EraserBtnIcon = null!;
    internal TextBlock EraserBtnLabel = null!;
    internal Button MoreBtn = null!;
    internal Border PageThumbPanel = null!;
    internal Button PageThumbCloseBtn = null!;
    internal ScrollViewer PageThumbScroll = null!;
    internal ItemsControl PageThumbList = null!;
    internal Border BottomRightPageButtons = null!;
    internal Button PageIndicatorBtn = null!;
    /// <summary>
    /// This TextBlock is the content of PageIndicatorBtn, not a separate element in the layout.
    /// </summary>
    internal TextBlock PageIndicator = null!;
    internal Border MinimalGuideHost = null!;
    internal Button MinimalGuideBtn = null!;
    internal TextBlock MinimalGuideIcon = null!;
    internal Border SidePageButtonLeft = null!;
    internal Button SideToolToggleBtnLeft = null!;
    internal TextBlock SideToolToggleIconLeft = null!;
    internal Button SideClearBtnLeft = null!;
    internal Button SideThumbBtnLeft = null!;
    /// <summary>
    /// The current-page and total-page buttons on each side share one click handler, so both open
    /// the same thumbnail action.
    /// </summary>
    internal TextBlock SideCurrentPageLeft = null!;
    internal Button SideThumbBtnLeftTotal = null!;
    internal TextBlock SideTotalPageLeft = null!;
    internal Border SidePageButtonRight = null!;
    internal Button SideToolToggleBtnRight = null!;
    internal TextBlock SideToolToggleIconRight = null!;
    internal Button SideClearBtnRight = null!;
    internal Button SideThumbBtnRight = null!;
    internal TextBlock SideCurrentPageRight = null!;
    internal Button SideThumbBtnRightTotal = null!;
    internal TextBlock SideTotalPageRight = null!;
    internal Popup TeachingMenu = null!;
    internal Button RenderQualityMenuBtn = null!;
    internal Popup MoreMenu = null!;
    /// <summary>
    /// Created with empty text, so its label has to be assigned before the More menu shows anything
    /// on it.
    /// </summary>
    internal Button MoreToggleEraserBtn = null!;
    internal Popup LiveExitMenu = null!;
    internal Popup PenStylePopup = null!;
    internal Button PenStyleNormal = null!;
    internal Button PenStyleBrush = null!;
    internal Button PenStyleFountain = null!;
    internal Button PenStyleHighlighter = null!;
    internal Button PenStyleBoard = null!;
    internal Button ColorBlack = null!;
    internal Button ColorRed = null!;
    internal Button ColorBlue = null!;
    internal Button ColorGreen = null!;
    internal Button ColorWhite = null!;
    /// <summary>
    /// Width runs from 1 to 20. No Value is set here, so the slider starts at its minimum until
    /// something else assigns a value.
    /// </summary>
    internal Slider PenWidthSlider = null!;
    internal Slider PenOpacitySlider = null!;
    internal CheckBox ShapeRecogChk = null!;
    internal Popup AnnotationColorPopup = null!;
    internal Grid LiveMediaOverlay = null!;
    internal Border LiveMediaBackdrop = null!;
    internal Grid LiveMediaBackdropHit = null!;
    internal Grid LiveMediaStage = null!;
    internal ContentPresenter LiveMediaHost = null!;
    /// <summary>
    /// Added to LiveMediaStage after LiveMediaHost, so the image canvas draws over whatever content
    /// the host presents.
    /// </summary>
    internal SKElement LiveImageCanvas = null!;
    internal Popup LiveMediaGearPopup = null!;
    internal Button LiveMediaSettingsBtn = null!;
    internal Popup LiveMediaStyleMenu = null!;
    /// <summary>
    /// The Tag strings Fill, Dim, Fit and Overlay are how the shared LiveMediaStyle_Click handler
    /// tells the four options apart; their text starts empty.
    /// </summary>
    internal Button LiveMediaStyleFill = null!;
    internal Button LiveMediaStyleDim = null!;
    internal Button LiveMediaStyleFit = null!;
    internal Button LiveMediaStyleOverlay = null!;

    /// <summary>构建窗口布局并挂接事件。</summary>
    public void InitializeComponent()
    {
        KeyDown += TeachingWindow_KeyDown;
        KeyUp += TeachingWindow_KeyUp;
        SourceInitialized += TeachingWindow_SourceInitialized;
        Background = System.Windows.Media.Brushes.Black;

        // 工具文字样式：仅图标模式按此样式找出并隐藏文字（SetFocusIconsOnly）
        var toolLabel = new Style(typeof(TextBlock));
        toolLabel.Setters.Add(new Setter(TextBlock.FontSizeProperty, 12.0));
        toolLabel.Setters.Add(new Setter(HorizontalAlignmentProperty, HorizontalAlignment.Center));
        Resources["ToolLabel"] = toolLabel;
        // 停靠栏默认背景与边框（SetDockFilled 清除本地值后回到样式）
        var dockStyle = new Style(typeof(Border));
        dockStyle.Setters.Add(new Setter(Border.BackgroundProperty, CreateFrozenBrush(250, 250, 250)));
        dockStyle.Setters.Add(new Setter(Border.BorderBrushProperty, CreateFrozenBrush(210, 210, 210)));
        dockStyle.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(1)));
        dockStyle.Setters.Add(new Setter(Border.CornerRadiusProperty, new CornerRadius(12)));
        dockStyle.Setters.Add(new Setter(Border.PaddingProperty, new Thickness(4)));

        RootGrid = new Grid();
        RootGrid.SizeChanged += RootGrid_SizeChanged;
        Content = RootGrid;

        // ── 画布：GPU 与 CPU 两套 ──
        CanvasElement = new SKGLElement();
        CanvasElement.PaintSurface += CanvasElement_PaintSurface;
        HookCanvasInput(CanvasElement);
        RootGrid.Children.Add(CanvasElement);

        CanvasElementCpu = new SKElement { Visibility = Visibility.Collapsed };
        CanvasElementCpu.PaintSurface += CanvasElementCpu_PaintSurface;
        HookCanvasInput(CanvasElementCpu);
        RootGrid.Children.Add(CanvasElementCpu);

        GpuFallbackNotice = new Border
        {
            Visibility = Visibility.Collapsed,
            Child = new TextBlock { Text = "显卡加速暂不可用，已切换为 CPU 渲染", Foreground = System.Windows.Media.Brushes.White },
        };
        PlaceBanner(GpuFallbackNotice, 64);
        RootGrid.Children.Add(GpuFallbackNotice);

        // ── 免费版提示与倒计时 ──
        FreeTipText = new TextBlock
        {
            Foreground = System.Windows.Media.Brushes.White,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0),
        };
        FreeTipUpgradeBtn = NewButton(FreeTipUpgradeBtn_Click, "升级会员");
        FreeTipUpgradeBtn.Padding = new Thickness(10, 2, 10, 2);
        FreeTipBanner = NewBar(Orientation.Horizontal, FreeTipText, FreeTipUpgradeBtn);
        FreeTipBanner.Visibility = Visibility.Collapsed;
        PlaceBanner(FreeTipBanner, 16);
        RootGrid.Children.Add(FreeTipBanner);

        CountdownText = new TextBlock { Foreground = System.Windows.Media.Brushes.White, FontSize = 16 };
        CountdownBanner = new Border { Child = CountdownText, Visibility = Visibility.Collapsed };
        PlaceBanner(CountdownBanner, 16);
        CountdownBanner.Background = CreateFrozenBrush(198, 40, 40);
        RootGrid.Children.Add(CountdownBanner);

        MediaOverlay = new Canvas();
        RootGrid.Children.Add(MediaOverlay);
        BadgeOverlay = new Canvas();
        RootGrid.Children.Add(BadgeOverlay);

        // ── 底部工具栏 ──
        SettingsBtn = ToolButton(MenuBtn_Click, "⚙", "菜单");
        MinimizeBtn = ToolButton(MinimizeBtn_Click, "🖥", "桌面涂鸦");
        UndoBtn = ToolButton(UndoBtn_Click, "↶", "撤销");
        BottomToolbarLeft = NewBar(Orientation.Horizontal, SettingsBtn, MinimizeBtn, UndoBtn);
        PlaceDock(BottomToolbarLeft, dockStyle, HorizontalAlignment.Left, VerticalAlignment.Bottom, new Thickness(20, 0, 0, 20));
        RootGrid.Children.Add(BottomToolbarLeft);

        SelectBtn = ToolButton(SelectBtn_Click, "🖱", "选择");
        SelectBtn.PreviewMouseLeftButtonDown += SelectBtn_PreviewMouseLeftButtonDown;
        SelectBtn.TouchDown += SelectBtn_TouchDown;

        PenBtn = ToolButton(PenBtn_Click, "✏", "画笔");
        PenBtn.PreviewMouseLeftButtonDown += PenBtn_PreviewMouseLeftButtonDown;
        PenBtn.PreviewMouseLeftButtonUp += PenBtn_PreviewMouseLeftButtonUp;
        PenBtn.PreviewMouseMove += PenBtn_PreviewMouseMove;
        PenBtn.LostMouseCapture += PenBtn_LostMouseCapture;
        PenBtn.TouchDown += PenBtn_TouchDown;
        PenBtn.TouchUp += PenBtn_TouchUp;
        // 松开右键再弹出：按下时弹出的弹层（StaysOpen=false）会被随后落在弹层外的松开关闭
        PenBtn.MouseRightButtonUp += PenBtn_MouseRightButtonDown;

        EraserBtnIcon = new TextBlock { Text = "🧽" };
        EraserBtnLabel = new TextBlock { Text = "清除" };
        EraserBtn = ToolButton(NewButton(EraserBtn_Click), EraserBtnIcon, EraserBtnLabel);

        MoreBtn = ToolButton(MoreBtn_Click, "⋯", "更多");
        BottomToolbarCenter = NewBar(Orientation.Horizontal, SelectBtn, PenBtn, EraserBtn, MoreBtn);
        PlaceDock(BottomToolbarCenter, dockStyle, HorizontalAlignment.Center, VerticalAlignment.Bottom, new Thickness(0, 0, 0, 20));
        RootGrid.Children.Add(BottomToolbarCenter);

        // ── 页面缩略图面板 ──
        PageThumbCloseBtn = NewButton(PageThumbCloseBtn_Click, "✕ 关闭");
        PageThumbCloseBtn.Margin = new Thickness(6);
        PageThumbList = new ItemsControl { ItemTemplate = CreatePageThumbTemplate() };
        PageThumbScroll = new ScrollViewer { Content = PageThumbList, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // 列表占满关闭按钮以下的高度，才能滚动
        DockPanel.SetDock(PageThumbCloseBtn, Dock.Top);
        var thumbDock = new DockPanel();
        thumbDock.Children.Add(PageThumbCloseBtn);
        thumbDock.Children.Add(PageThumbScroll);
        PageThumbPanel = new Border
        {
            Child = thumbDock,
            Width = PageThumbWidth + 36,
            Background = CreateFrozenBrush(245, 245, 245),
            BorderBrush = CreateFrozenBrush(200, 200, 200),
        };
        PageThumbPanel.Visibility = Visibility.Collapsed;
        Panel.SetZIndex(PageThumbPanel, 1);
        RootGrid.Children.Add(PageThumbPanel);

        // ── 右下角翻页 ──
        PageIndicator = new TextBlock();
        PageIndicatorBtn = PageButton(PageIndicator_Click, PageIndicator);
        PageIndicatorBtn.ToolTip = "页面缩略图";
        BottomRightPageButtons = NewBar(Orientation.Horizontal,
            PageButton(PrevPage_Click, "◀"), PageIndicatorBtn, PageButton(NextPage_Click, "▶"));
        PlaceDock(BottomRightPageButtons, dockStyle, HorizontalAlignment.Right, VerticalAlignment.Bottom, new Thickness(0, 0, 20, 20));
        RootGrid.Children.Add(BottomRightPageButtons);

        MinimalGuideIcon = new TextBlock();
        MinimalGuideBtn = PageButton(MinimalGuideBtn_Click, MinimalGuideIcon);
        MinimalGuideHost = new Border { Child = MinimalGuideBtn };
        PlaceDock(MinimalGuideHost, dockStyle, HorizontalAlignment.Left, VerticalAlignment.Bottom, new Thickness(20, 0, 0, 20));
        RootGrid.Children.Add(MinimalGuideHost);

        // ── 左侧翻页 ──
        SideToolToggleIconLeft = new TextBlock();
        SideToolToggleBtnLeft = PageButton(SideToolToggle_Click, SideToolToggleIconLeft);
        SideClearBtnLeft = PageButton(SideClear_Click, "🗑");
        SideCurrentPageLeft = new TextBlock();
        SideThumbBtnLeft = PageButton(SideThumbBtnLeft_Click, SideCurrentPageLeft);
        SideTotalPageLeft = new TextBlock();
        SideThumbBtnLeftTotal = PageButton(SideThumbBtnLeft_Click, SideTotalPageLeft);
        SidePageButtonLeft = NewBar(Orientation.Vertical,
            PageButton(PrevPage_Click, "︿"), SideToolToggleBtnLeft, SideClearBtnLeft,
            SideThumbBtnLeft, SideThumbBtnLeftTotal, PageButton(NextPage_Click, "﹀"));
        PlaceDock(SidePageButtonLeft, dockStyle, HorizontalAlignment.Left, VerticalAlignment.Center, new Thickness(12, 0, 0, 0));
        RootGrid.Children.Add(SidePageButtonLeft);

        // ── 右侧翻页 ──
        SideToolToggleIconRight = new TextBlock();
        SideToolToggleBtnRight = PageButton(SideToolToggle_Click, SideToolToggleIconRight);
        SideClearBtnRight = PageButton(SideClear_Click, "🗑");
        SideCurrentPageRight = new TextBlock();
        SideThumbBtnRight = PageButton(SideThumbBtnRight_Click, SideCurrentPageRight);
        SideTotalPageRight = new TextBlock();
        SideThumbBtnRightTotal = PageButton(SideThumbBtnRight_Click, SideTotalPageRight);
        SidePageButtonRight = NewBar(Orientation.Vertical,
            PageButton(PrevPage_Click, "︿"), SideToolToggleBtnRight, SideClearBtnRight,
            SideThumbBtnRight, SideThumbBtnRightTotal, PageButton(NextPage_Click, "﹀"));
        PlaceDock(SidePageButtonRight, dockStyle, HorizontalAlignment.Right, VerticalAlignment.Center, new Thickness(0, 0, 12, 0));
        RootGrid.Children.Add(SidePageButtonRight);

        // ── 主菜单 ──
        RenderQualityMenuBtn = MenuButton(RenderQualityMenuBtn_Click, "🎨 渲染质量");
        TeachingMenu = NewPopup(
            MenuButton(MenuSettings_Click, "⚙ 教学设置"),
            MenuButton(MenuLayout_Click, "▦ 展示方式"),
            RenderQualityMenuBtn,
            MenuButton(MenuExit_Click, "⏏ 退出"),
            MenuButton(MenuUserCenter_Click, "👤 用户中心"));
        RootGrid.Children.Add(TeachingMenu);

        // ── 更多菜单：图形与清除 ──
        Button ShapeButton(RoutedEventHandler click, MouseButtonEventHandler press, string text)
        {
            var button = MenuButton(click, text);
            button.PreviewMouseLeftButtonDown += press;
            return button;
        }

        MoreToggleEraserBtn = MenuButton(MoreToggleEraser_Click, "");
        MoreMenu = NewPopup(
            ShapeButton(LineBtn_Click, LineBtn_PreviewMouseLeftButtonDown, "╱ 直线"),
            ShapeButton(RectBtn_Click, RectBtn_PreviewMouseLeftButtonDown, "▭ 矩形"),
            ShapeButton(EllipseBtn_Click, EllipseBtn_PreviewMouseLeftButtonDown, "◯ 椭圆"),
            ShapeButton(ArrowBtn_Click, ArrowBtn_PreviewMouseLeftButtonDown, "➜ 箭头"),
            ShapeButton(StarBtn_Click, StarBtn_PreviewMouseLeftButtonDown, "☆ 星形"),
            MenuButton(ClearAnnotationBtn_Click, "🧹 清除全部批注"),
            MoreToggleEraserBtn);
        RootGrid.Children.Add(MoreMenu);

        LiveExitMenu = NewPopup(
            new TextBlock { Text = "确定退出直播？", Margin = new Thickness(12, 6, 12, 6) },
            MenuButton(LiveExitConfirm_Click, "⏏ 退出直播"),
            MenuButton(LiveExitCancel_Click, "▶ 继续直播"));
        LiveExitMenu.PlacementTarget = RootGrid;
        LiveExitMenu.Placement = PlacementMode.Center;
        RootGrid.Children.Add(LiveExitMenu);

        // ── 笔样式、颜色、粗细与透明度 ──
        // Tag 为 PenStyle 的数值
        PenStyleNormal = PenStyleButton("0", "普通笔");
        PenStyleBrush = PenStyleButton("1", "毛笔");
        PenStyleFountain = PenStyleButton("2", "钢笔");
        PenStyleHighlighter = PenStyleButton("3", "荧光笔");
        PenStyleBoard = PenStyleButton("4", "粉笔");
        ColorBlack = ColorButton(PenColor_Click, "#FF000000");
        ColorRed = ColorButton(PenColor_Click, "#FFE53935");
        ColorBlue = ColorButton(PenColor_Click, "#FF1E88E5");
        ColorGreen = ColorButton(PenColor_Click, "#FF43A047");
        ColorWhite = ColorButton(PenColor_Click, "#FFFFFFFF");
        PenWidthSlider = new Slider { Minimum = 1, Maximum = 20, Width = 220 };
        PenWidthSlider.ValueChanged += PenWidthSlider_ValueChanged;
        // 透明度以百分比表示（读取时 /100）
        PenOpacitySlider = new Slider { Minimum = 10, Maximum = 100, Width = 220 };
        PenOpacitySlider.ValueChanged += PenOpacitySlider_ValueChanged;
        ShapeRecogChk = new CheckBox { Content = "形状识别", Foreground = System.Windows.Media.Brushes.White, Margin = new Thickness(0, 6, 0, 0) };
        ShapeRecogChk.Checked += ShapeRecogChk_Changed;
        ShapeRecogChk.Unchecked += ShapeRecogChk_Changed;
        PenStylePopup = NewPopup(
            NewStack(Orientation.Horizontal, PenStyleNormal, PenStyleBrush, PenStyleFountain, PenStyleHighlighter, PenStyleBoard),
            NewStack(Orientation.Horizontal, ColorBlack, ColorRed, ColorBlue, ColorGreen, ColorWhite),
            new TextBlock { Text = "粗细", Foreground = System.Windows.Media.Brushes.White, Margin = new Thickness(0, 6, 0, 0) },
            PenWidthSlider,
            new TextBlock { Text = "透明度", Foreground = System.Windows.Media.Brushes.White },
            PenOpacitySlider,
            ShapeRecogChk);
        ((Border)PenStylePopup.Child).Background = CreateFrozenBrush(48, 48, 48);
        RootGrid.Children.Add(PenStylePopup);

        // ── 批注颜色 ──
        Button AnnotationColorButton(string hex)
        {
            var button = ColorButton(AnnotationColor_Click, hex);
            button.MouseEnter += AnnotationColor_PreviewEnter;
            button.MouseLeave += AnnotationColor_PreviewLeave;
            return button;
        }

        AnnotationColorPopup = NewPopup(NewStack(Orientation.Horizontal,
            AnnotationColorButton("#FF000000"), AnnotationColorButton("#FFE53935"), AnnotationColorButton("#FF1E88E5"),
            AnnotationColorButton("#FF43A047"), AnnotationColorButton("#FFFDD835")));
        AnnotationColorPopup.Placement = PlacementMode.MousePoint;
        // 色板在按下批注的颜色按钮时弹出：让指针落在色板内，随后的松开才不会把它关掉
        AnnotationColorPopup.HorizontalOffset = AnnotationColorPopup.VerticalOffset = -6;
        AnnotationColorPopup.Closed += AnnotationColorPopup_Closed;
        RootGrid.Children.Add(AnnotationColorPopup);

        // ── 全屏媒体 ──
        LiveMediaBackdrop = new Border();
        // 透明底色让空白处也能收到点击
        LiveMediaBackdropHit = new Grid { Background = System.Windows.Media.Brushes.Transparent };
        LiveMediaBackdropHit.MouseDown += LiveMediaBackdropHit_MouseDown;

        LiveMediaHost = new ContentPresenter();
        LiveImageCanvas = new SKElement();
        LiveImageCanvas.PaintSurface += LiveImage_PaintSurface;
        LiveImageCanvas.MouseDown += LiveImageCanvas_MouseDown;
        LiveMediaStage = new Grid { Background = System.Windows.Media.Brushes.Transparent };
        LiveMediaStage.MouseDown += LiveMediaStage_MouseDown;
        LiveMediaStage.Children.Add(LiveMediaHost);
        LiveMediaStage.Children.Add(LiveImageCanvas);

        LiveMediaSettingsBtn = NewButton(LiveMediaSettingsBtn_Click, "⚙");
        LiveMediaSettingsBtn.Width = 32;
        LiveMediaSettingsBtn.Height = 32;
        LiveMediaSettingsBtn.ToolTip = "播放样式";
        // 偏移量为屏幕坐标（PositionLiveMediaSettingsBtn）
        LiveMediaGearPopup = new Popup { Child = LiveMediaSettingsBtn, Placement = PlacementMode.AbsolutePoint, AllowsTransparency = true };

        LiveMediaStyleFill = MenuButton(LiveMediaStyle_Click, "");
        LiveMediaStyleFill.Tag = "Fill";
        LiveMediaStyleDim = MenuButton(LiveMediaStyle_Click, "");
        LiveMediaStyleDim.Tag = "Dim";
        LiveMediaStyleFit = MenuButton(LiveMediaStyle_Click, "");
        LiveMediaStyleFit.Tag = "Fit";
        LiveMediaStyleOverlay = MenuButton(LiveMediaStyle_Click, "");
        LiveMediaStyleOverlay.Tag = "Overlay";
        LiveMediaStyleMenu = NewPopup(LiveMediaStyleFill, LiveMediaStyleDim, LiveMediaStyleFit, LiveMediaStyleOverlay);
        LiveMediaStyleMenu.Placement = PlacementMode.Bottom;
        LiveMediaStyleMenu.Opened += LiveMediaStyleMenu_Opened;
        LiveMediaStyleMenu.Closed += LiveMediaStyleMenu_Closed;

        LiveMediaOverlay = new Grid { Visibility = Visibility.Collapsed };
        LiveMediaOverlay.Children.Add(LiveMediaBackdrop);
        LiveMediaOverlay.Children.Add(LiveMediaBackdropHit);
        LiveMediaOverlay.Children.Add(LiveMediaStage);
        LiveMediaOverlay.Children.Add(LiveMediaGearPopup);
        LiveMediaOverlay.Children.Add(LiveMediaStyleMenu);
        var liveMediaClose = NewButton(LiveMediaCloseBtn_Click, "✕ 关闭投屏");
        liveMediaClose.HorizontalAlignment = HorizontalAlignment.Center;
        liveMediaClose.VerticalAlignment = VerticalAlignment.Top;
        liveMediaClose.Margin = new Thickness(0, 12, 0, 0);
        liveMediaClose.Padding = new Thickness(12, 4, 12, 4);
        LiveMediaOverlay.Children.Add(liveMediaClose);
        RootGrid.Children.Add(LiveMediaOverlay);
    }

    /// <summary>
    /// Subscribes stylus, mouse and touch down, move and up on the given element. Calling it twice
    /// on one element would attach every handler twice.
    /// </summary>
    private void HookCanvasInput(UIElement canvas)
    {
        // The same handlers are attached to both the GPU and the CPU canvas, so input keeps
        // working whichever surface is visible after a fallback.
        canvas.StylusDown += CanvasElement_StylusDown;
        canvas.StylusMove += CanvasElement_StylusMove;
        canvas.StylusUp += CanvasElement_StylusUp;
        canvas.MouseDown += CanvasElement_MouseDown;
        canvas.MouseMove += CanvasElement_MouseMove;
        canvas.MouseUp += CanvasElement_MouseUp;
        canvas.TouchDown += CanvasElement_TouchDown;
        canvas.TouchMove += CanvasElement_TouchMove;
        canvas.TouchUp += CanvasElement_TouchUp;
    }

    // 缩略图项：占位色块、缩略图、当前页标记与页码
    private DataTemplate CreatePageThumbTemplate()
    {
        // Visibility is bound so the placeholder block shows until a thumbnail image is assigned
        // to the entry.
        var skeleton = new FrameworkElementFactory(typeof(Border));
        skeleton.SetBinding(VisibilityProperty, new Binding(nameof(PageThumbEntry.SkeletonVisibility)));
        // Light gray fill for the placeholder block shown while no thumbnail image is present.
        skeleton.SetValue(Border.BackgroundProperty, CreateFrozenBrush(224, 224, 224));

        var image = new FrameworkElementFactory(typeof(Image));
        // When Thumb is null the Image shows nothing, so the placeholder underneath stays visible.
        image.SetBinding(Image.SourceProperty, new Binding(nameof(PageThumbEntry.Thumb)));
        // Uniform keeps the page aspect ratio inside the fixed-size button and leaves the unused
        // area empty rather than distorting the image.
        image.SetValue(Image.StretchProperty, System.Windows.Media.Stretch.Uniform);

        var mark = new FrameworkElementFactory(typeof(Border));
        // The blue 2-unit border appears only on the entry whose CurrentMarkVisibility is Visible.
        mark.SetBinding(VisibilityProperty, new Binding(nameof(PageThumbEntry.CurrentMarkVisibility)));
        mark.SetValue(Border.BorderBrushProperty, CreateFrozenBrush(30, 136, 229));
        mark.SetValue(Border.BorderThicknessProperty, new Thickness(2));

        var label = new FrameworkElementFactory(typeof(TextBlock));
        // The label is anchored to the bottom-right corner with a 4-unit inset over the image.
        label.SetBinding(TextBlock.TextProperty, new Binding(nameof(PageThumbEntry.Label)));
        label.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Right);
        label.SetValue(VerticalAlignmentProperty, VerticalAlignment.Bottom);
        label.SetValue(MarginProperty, new Thickness(4));

        // Children stack in append order, so the image covers the placeholder block, and the
        // current-page mark and label sit on top of the image.
        var grid = new FrameworkElementFactory(typeof(Grid));
        grid.AppendChild(skeleton);
        grid.AppendChild(image);
        grid.AppendChild(mark);
        grid.AppendChild(label);

        var button = new FrameworkElementFactory(typeof(Button));
        // The tooltip text comes from each entry, so every item can show its own hint.
        button.SetBinding(ToolTipProperty, new Binding(nameof(PageThumbEntry.Tooltip)));
        // PageThumbItem_Click 从 Tag 读页序号
        button.SetBinding(TagProperty, new Binding(nameof(PageThumbEntry.Index)));
        // 高 103 + 上下边距 12 = 115，与 ScrollCurrentThumbIntoView 的行高一致
        button.SetValue(WidthProperty, (double)PageThumbWidth);
        button.SetValue(HeightProperty, 103.0);
        // PageThumbPanel is PageThumbWidth + 36 wide, so these 6-unit side margins use 12 of the
        // extra width.
        button.SetValue(MarginProperty, new Thickness(6));
        // Zero padding lets the grid, and with it the thumbnail, fill the whole button face.
        button.SetValue(PaddingProperty, new Thickness(0));
        // Every thumbnail button shares one Click handler; the clicked item is identified from its
        // data context rather than from a per-item handler.
        button.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(PageThumbItem_Click));
        button.AppendChild(grid);

        // The template holds only the factory tree; each list item gets its own copy of the
        // button, grid and bindings when it is generated.
        return new DataTemplate { VisualTree = button };
    }

    /// <summary>
    /// Content may be null; a few buttons are created with no content and only a click handler.
    /// </summary>
    private static Button NewButton(RoutedEventHandler click, object? content = null)
    {
        // A null content gives an empty button that relies on its Background or Tag, as the colour
        // buttons do.
        var button = new Button { Content = content };
        button.Click += click;
        return button;
    }

    /// <summary>
    /// Children are added in parameter order, which sets the top-to-bottom or left-to-right order
    /// on screen.
    /// </summary>
    private static StackPanel NewStack(Orientation orientation, params UIElement[] children)
    {
        var panel = new StackPanel { Orientation = orientation };
        foreach (var child in children) panel.Children.Add(child);
        return panel;
    }

    /// <summary>
    /// Wraps a stack of children in a Border so toolbars and panels can be shown, hidden and styled
    /// as one element.
    /// </summary>
    private static Border NewBar(Orientation orientation, params UIElement[] children)
        => new Border { Child = NewStack(orientation, children) };

    /// <summary>
    /// Each popup gets a Border around a vertical stack, so items always list top to bottom in the
    /// order they are passed.
    /// </summary>
    private static Popup NewPopup(params UIElement[] children)
        => new Popup
        {
            // 点击弹层外部即关闭
            StaysOpen = false,
            AllowsTransparency = true,
            Placement = PlacementMode.Top,
            Child = new Border
            {
                Child = NewStack(Orientation.Vertical, children),
                Background = System.Windows.Media.Brushes.White,
                BorderBrush = CreateFrozenBrush(200, 200, 200),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(4),
            },
        };

    // ── 布局与按钮外观 ──

    /// <summary>顶部居中的提示条。</summary>
    private static void PlaceBanner(Border banner, double top)
    {
        banner.HorizontalAlignment = HorizontalAlignment.Center;
        banner.VerticalAlignment = VerticalAlignment.Top;
        banner.Margin = new Thickness(0, top, 0, 0);
        banner.Padding = new Thickness(16, 8, 16, 8);
        banner.CornerRadius = new CornerRadius(8);
        // Alpha 200 of 255 gives a mostly opaque black. PlaceBanner sets Background itself, so a
        // caller that wants another colour must assign it afterwards, as the countdown banner
        // does.
        banner.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(200, 0, 0, 0));
        // ZIndex 1 keeps banners above the canvases and media layers, which stay at the default 0.
        Panel.SetZIndex(banner, 1);
    }

    /// <summary>停靠栏：位置、默认外观，并压在直播媒体层之上。</summary>
    private static void PlaceDock(Border dock, Style style, HorizontalAlignment h, VerticalAlignment v, Thickness margin)
    {
        // Properties set through the style are overridden by any local value, so Background and
        // BorderBrush here only apply while nothing sets them directly.
        dock.Style = style;
        dock.HorizontalAlignment = h;
        dock.VerticalAlignment = v;
        dock.Margin = margin;
        // Docks, banners and the thumbnail panel all sit at ZIndex 1, so among them RootGrid order
        // decides. The bottom-right and side page docks are added after PageThumbPanel, so they
        // draw over it wherever they overlap.
        Panel.SetZIndex(dock, 1);
    }

    /// <summary>
    /// Wraps the icon and label strings in new TextBlocks and hands them to the overload below,
    /// which does all the styling.
    /// </summary>
    private Button ToolButton(RoutedEventHandler click, string icon, string label)
        => ToolButton(NewButton(click), new TextBlock { Text = icon }, new TextBlock { Text = label });

    /// <summary>工具按钮：图标在上、文字（ToolLabel 样式）在下。</summary>
    private Button ToolButton(Button button, TextBlock icon, TextBlock label)
    {
        // A 20-point icon above a 12-point label from the ToolLabel style.
        icon.FontSize = 20;
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        // ToolLabel must be in Resources before any tool button is built. If it is missing, the
        // indexer returns null, the label keeps the default style, and the icon-only lookup by
        // this style would not find it.
        label.Style = (Style)Resources["ToolLabel"];
        button.Content = NewStack(Orientation.Vertical, icon, label);
        // Every tool button gets the same fixed 64 by 58 size, so docks line up regardless of
        // label length.
        button.Width = 64;
        button.Height = 58;
        button.Margin = new Thickness(2);
        button.Background = System.Windows.Media.Brushes.Transparent;
        button.BorderThickness = new Thickness(0);
        // The icon and label set no Foreground of their own, so both inherit this shared ink from
        // the button.
        button.Foreground = ToolInkNormal;
        return button;
    }

    /// <summary>
    /// Content is an object, so it can be a TextBlock whose Text is updated later, as the page
    /// counters are.
    /// </summary>
    private static Button PageButton(RoutedEventHandler click, object content)
    {
        var button = NewButton(click, content);
        // MinWidth rather than Width lets wider content, such as a longer page count, grow the
        // button.
        button.MinWidth = 44;
        button.Height = 44;
        button.FontSize = 18;
        button.Margin = new Thickness(2);
        button.Background = System.Windows.Media.Brushes.Transparent;
        button.BorderThickness = new Thickness(0);
        return button;
    }

    /// <summary>
    /// Left-aligned text with a 160-unit minimum width gives the entries of a popup a uniform
    /// width.
    /// </summary>
    private static Button MenuButton(RoutedEventHandler click, string text)
    {
        var button = NewButton(click, text);
        button.HorizontalContentAlignment = HorizontalAlignment.Left;
        button.MinWidth = 160;
        button.Padding = new Thickness(12, 6, 12, 6);
        button.Background = System.Windows.Media.Brushes.Transparent;
        button.BorderThickness = new Thickness(0);
        return button;
    }

    /// <summary>
    /// Instance method because PenStyleOption_Click is an instance handler.
    /// </summary>
    private Button PenStyleButton(string tag, string text)
    {
        var button = NewButton(PenStyleOption_Click, text);
        // Tag is a digit string from "0" to "4", so the handler must parse it to get the style
        // value.
        button.Tag = tag;
        button.Padding = new Thickness(10, 4, 10, 4);
        button.Margin = new Thickness(2);
        button.BorderThickness = new Thickness(0);
        return button;
    }

    /// <summary>色块按钮：Tag 为颜色十六进制串。</summary>
    private static Button ColorButton(RoutedEventHandler click, string hex)
    {
        var button = NewButton(click);
        // The hex string stays on Tag, so the click handler can recover the colour without reading
        // Background back.
        button.Tag = hex;
        button.Width = 28;
        button.Height = 28;
        button.Margin = new Thickness(3);
        // BrushConverter parses the "#AARRGGBB" string. An unparsable string throws while the
        // window is being built, and the ! only suppresses the nullable warning.
        button.Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(hex)!;
        return button;
    }

    /// <summary>
    /// Raises change notifications for Thumb and the current-page mark only; Index, Label and
    /// Tooltip are init-only and fixed once the entry is built.
    /// </summary>
    private sealed class PageThumbEntry : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Bound to the button's Tag, which is how PageThumbItem_Click learns which page was
        /// clicked.
        /// </summary>
        public int Index { get; init; }
        public string Label { get; init; } = "";
        public string Tooltip { get; init; } = "";
        private System.Windows.Media.ImageSource? _thumb;
        public System.Windows.Media.ImageSource? Thumb
        {
            get => _thumb;
            set
            {
                // Reference comparison skips redundant notifications when the same image instance
                // is assigned again, so bound Image elements are not refreshed for nothing.
                if (ReferenceEquals(_thumb, value)) return;
                // The field is updated before raising, so bindings that react to the notification
                // read the new image.
                _thumb = value;
                Raise(nameof(Thumb));
                // SkeletonVisibility is computed from Thumb, so it must be raised here too;
                // without this the placeholder stays visible after the thumbnail arrives.
                Raise(nameof(SkeletonVisibility));
            }
        }
        // 缩略图尚未解码时显示占位色块。
        public System.Windows.Visibility SkeletonVisibility => Thumb == null ? Visibility.Visible : Visibility.Collapsed;
        // 当前页高亮标记
        private System.Windows.Visibility _currentMark = Visibility.Collapsed;
        /// <summary>
        /// Only the current page's entry should show this mark; the setter itself does not enforce
        /// that.
        /// </summary>
        public System.Windows.Visibility CurrentMarkVisibility
        {
            get => _currentMark;
            // Raises only on an actual change, so repeatedly marking the current page does not
            // re-notify every binding.
            set { if (_currentMark == value) return; _currentMark = value; Raise(nameof(CurrentMarkVisibility)); }
        }

        /// <summary>
        /// Subscribed by WPF data binding when the entry becomes the DataContext of a template
        /// copy.
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// With no subscribers, the null-conditional call does nothing, so setters are harmless
        /// before the entry is bound.
        /// </summary>
        private void Raise(string name) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
    }
}
