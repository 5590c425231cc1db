using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using SkiaSharp.Views.WPF;

namespace telveTia;

public partial class TeachingWindow : Window
{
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
    internal TextBlock EraserBtnIcon = null!;
    internal TextBlock EraserBtnLabel = null!;
    internal Button MoreBtn = null!;
    internal Border PageThumbPanel = null!;
    internal Button PageThumbCloseBtn = null!;
    internal ScrollViewer PageThumbScroll = null!;
    internal ItemsControl PageThumbList = null!;
    internal Border BottomRightPageButtons = null!;
    internal Button PageIndicatorBtn = null!;
    internal TextBlock PageIndicator = null!;
    internal Border MinimalGuideHost = null!;
    internal Button MinimalGuideBtn = null!;
    internal TextBlock MinimalGuideIcon = null!;
    internal Border SidePageButtonLeft = null!;
    internal Button SideToolToggleBtnLeft = null!;
    internal TextBlock SideToolToggleIconLeft = null!;
    internal Button SideClearBtnLeft = null!;
    internal Button SideThumbBtnLeft = null!;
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
    internal Slider PenWidthSlider = null!;
    internal Slider PenOpacitySlider = null!;
    internal CheckBox ShapeRecogChk = null!;
    internal Popup AnnotationColorPopup = null!;
    internal Grid LiveMediaOverlay = null!;
    internal Border LiveMediaBackdrop = null!;
    internal Grid LiveMediaBackdropHit = null!;
    internal Grid LiveMediaStage = null!;
    internal ContentPresenter LiveMediaHost = null!;
    internal SKElement LiveImageCanvas = null!;
    internal Popup LiveMediaGearPopup = null!;
    internal Button LiveMediaSettingsBtn = null!;
    internal Popup LiveMediaStyleMenu = null!;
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

        RootGrid = new Grid();
        RootGrid.SizeChanged += RootGrid_SizeChanged;
        Content = RootGrid;

        // ── 画布：GPU 与 CPU 两套 ──
        CanvasElement = new SKGLElement();
        CanvasElement.PaintSurface += CanvasElement_PaintSurface;
        HookCanvasInput(CanvasElement);
        RootGrid.Children.Add(CanvasElement);

        CanvasElementCpu = new SKElement();
        CanvasElementCpu.PaintSurface += CanvasElementCpu_PaintSurface;
        HookCanvasInput(CanvasElementCpu);
        RootGrid.Children.Add(CanvasElementCpu);

        GpuFallbackNotice = new Border { Visibility = Visibility.Collapsed };
        RootGrid.Children.Add(GpuFallbackNotice);

        // ── 免费版提示与倒计时 ──
        FreeTipText = new TextBlock();
        FreeTipUpgradeBtn = NewButton(FreeTipUpgradeBtn_Click);
        FreeTipBanner = NewBar(Orientation.Horizontal, FreeTipText, FreeTipUpgradeBtn);
        FreeTipBanner.Visibility = Visibility.Collapsed;
        RootGrid.Children.Add(FreeTipBanner);

        CountdownText = new TextBlock();
        CountdownBanner = new Border { Child = CountdownText, Visibility = Visibility.Collapsed };
        RootGrid.Children.Add(CountdownBanner);

        MediaOverlay = new Canvas();
        RootGrid.Children.Add(MediaOverlay);
        BadgeOverlay = new Canvas();
        RootGrid.Children.Add(BadgeOverlay);

        // ── 底部工具栏 ──
        SettingsBtn = NewButton(MenuBtn_Click);
        MinimizeBtn = NewButton(MinimizeBtn_Click);
        UndoBtn = NewButton(UndoBtn_Click);
        BottomToolbarLeft = NewBar(Orientation.Horizontal, SettingsBtn, MinimizeBtn, UndoBtn);
        RootGrid.Children.Add(BottomToolbarLeft);

        SelectBtn = NewButton(SelectBtn_Click);
        SelectBtn.PreviewMouseLeftButtonDown += SelectBtn_PreviewMouseLeftButtonDown;
        SelectBtn.TouchDown += SelectBtn_TouchDown;

        PenBtn = NewButton(PenBtn_Click);
        PenBtn.PreviewMouseLeftButtonDown += PenBtn_PreviewMouseLeftButtonDown;
        PenBtn.PreviewMouseLeftButtonUp += PenBtn_PreviewMouseLeftButtonUp;
        PenBtn.PreviewMouseMove += PenBtn_PreviewMouseMove;
        PenBtn.LostMouseCapture += PenBtn_LostMouseCapture;
        PenBtn.TouchDown += PenBtn_TouchDown;
        PenBtn.TouchUp += PenBtn_TouchUp;
        PenBtn.MouseRightButtonDown += PenBtn_MouseRightButtonDown;

        EraserBtnIcon = new TextBlock();
        EraserBtnLabel = new TextBlock();
        EraserBtn = NewButton(EraserBtn_Click, NewStack(Orientation.Vertical, EraserBtnIcon, EraserBtnLabel));

        MoreBtn = NewButton(MoreBtn_Click);
        BottomToolbarCenter = NewBar(Orientation.Horizontal, SelectBtn, PenBtn, EraserBtn, MoreBtn);
        RootGrid.Children.Add(BottomToolbarCenter);

        // ── 页面缩略图面板 ──
        PageThumbCloseBtn = NewButton(PageThumbCloseBtn_Click);
        PageThumbList = new ItemsControl { ItemTemplate = CreatePageThumbTemplate() };
        PageThumbScroll = new ScrollViewer { Content = PageThumbList };
        PageThumbPanel = NewBar(Orientation.Vertical, PageThumbCloseBtn, PageThumbScroll);
        PageThumbPanel.Visibility = Visibility.Collapsed;
        RootGrid.Children.Add(PageThumbPanel);

        // ── 右下角翻页 ──
        PageIndicator = new TextBlock();
        PageIndicatorBtn = NewButton(PageIndicator_Click, PageIndicator);
        BottomRightPageButtons = NewBar(Orientation.Horizontal,
            NewButton(PrevPage_Click), PageIndicatorBtn, NewButton(NextPage_Click));
        RootGrid.Children.Add(BottomRightPageButtons);

        MinimalGuideIcon = new TextBlock();
        MinimalGuideBtn = NewButton(MinimalGuideBtn_Click, MinimalGuideIcon);
        MinimalGuideHost = new Border { Child = MinimalGuideBtn };
        RootGrid.Children.Add(MinimalGuideHost);

        // ── 左侧翻页 ──
        SideToolToggleIconLeft = new TextBlock();
        SideToolToggleBtnLeft = NewButton(SideToolToggle_Click, SideToolToggleIconLeft);
        SideClearBtnLeft = NewButton(SideClear_Click);
        SideCurrentPageLeft = new TextBlock();
        SideThumbBtnLeft = NewButton(SideThumbBtnLeft_Click, SideCurrentPageLeft);
        SideTotalPageLeft = new TextBlock();
        SideThumbBtnLeftTotal = NewButton(SideThumbBtnLeft_Click, SideTotalPageLeft);
        SidePageButtonLeft = NewBar(Orientation.Vertical,
            NewButton(PrevPage_Click), SideToolToggleBtnLeft, SideClearBtnLeft,
            SideThumbBtnLeft, SideThumbBtnLeftTotal, NewButton(NextPage_Click));
        RootGrid.Children.Add(SidePageButtonLeft);

        // ── 右侧翻页 ──
        SideToolToggleIconRight = new TextBlock();
        SideToolToggleBtnRight = NewButton(SideToolToggle_Click, SideToolToggleIconRight);
        SideClearBtnRight = NewButton(SideClear_Click);
        SideCurrentPageRight = new TextBlock();
        SideThumbBtnRight = NewButton(SideThumbBtnRight_Click, SideCurrentPageRight);
        SideTotalPageRight = new TextBlock();
        SideThumbBtnRightTotal = NewButton(SideThumbBtnRight_Click, SideTotalPageRight);
        SidePageButtonRight = NewBar(Orientation.Vertical,
            NewButton(PrevPage_Click), SideToolToggleBtnRight, SideClearBtnRight,
            SideThumbBtnRight, SideThumbBtnRightTotal, NewButton(NextPage_Click));
        RootGrid.Children.Add(SidePageButtonRight);

        // ── 主菜单 ──
        RenderQualityMenuBtn = NewButton(RenderQualityMenuBtn_Click);
        TeachingMenu = NewPopup(
            NewButton(MenuSettings_Click),
            NewButton(MenuLayout_Click),
            RenderQualityMenuBtn,
            NewButton(MenuExit_Click),
            NewButton(MenuUserCenter_Click));
        RootGrid.Children.Add(TeachingMenu);

        // ── 更多菜单：图形与清除 ──
        Button ShapeButton(RoutedEventHandler click, MouseButtonEventHandler press)
        {
            var button = NewButton(click);
            button.PreviewMouseLeftButtonDown += press;
            return button;
        }

        MoreToggleEraserBtn = NewButton(MoreToggleEraser_Click);
        MoreMenu = NewPopup(
            ShapeButton(LineBtn_Click, LineBtn_PreviewMouseLeftButtonDown),
            ShapeButton(RectBtn_Click, RectBtn_PreviewMouseLeftButtonDown),
            ShapeButton(EllipseBtn_Click, EllipseBtn_PreviewMouseLeftButtonDown),
            ShapeButton(ArrowBtn_Click, ArrowBtn_PreviewMouseLeftButtonDown),
            ShapeButton(StarBtn_Click, StarBtn_PreviewMouseLeftButtonDown),
            NewButton(ClearAnnotationBtn_Click),
            MoreToggleEraserBtn);
        RootGrid.Children.Add(MoreMenu);

        LiveExitMenu = NewPopup(NewButton(LiveExitConfirm_Click), NewButton(LiveExitCancel_Click));
        RootGrid.Children.Add(LiveExitMenu);

        // ── 笔样式、颜色、粗细与透明度 ──
        PenStyleNormal = NewButton(PenStyleOption_Click);
        PenStyleBrush = NewButton(PenStyleOption_Click);
        PenStyleFountain = NewButton(PenStyleOption_Click);
        PenStyleHighlighter = NewButton(PenStyleOption_Click);
        PenStyleBoard = NewButton(PenStyleOption_Click);
        ColorBlack = NewButton(PenColor_Click);
        ColorRed = NewButton(PenColor_Click);
        ColorBlue = NewButton(PenColor_Click);
        ColorGreen = NewButton(PenColor_Click);
        ColorWhite = NewButton(PenColor_Click);
        PenWidthSlider = new Slider();
        PenWidthSlider.ValueChanged += PenWidthSlider_ValueChanged;
        PenOpacitySlider = new Slider();
        PenOpacitySlider.ValueChanged += PenOpacitySlider_ValueChanged;
        ShapeRecogChk = new CheckBox();
        ShapeRecogChk.Checked += ShapeRecogChk_Changed;
        ShapeRecogChk.Unchecked += ShapeRecogChk_Changed;
        PenStylePopup = NewPopup(
            NewStack(Orientation.Horizontal, PenStyleNormal, PenStyleBrush, PenStyleFountain, PenStyleHighlighter, PenStyleBoard),
            NewStack(Orientation.Horizontal, ColorBlack, ColorRed, ColorBlue, ColorGreen, ColorWhite),
            PenWidthSlider,
            PenOpacitySlider,
            ShapeRecogChk);
        RootGrid.Children.Add(PenStylePopup);

        // ── 批注颜色 ──
        Button AnnotationColorButton()
        {
            var button = NewButton(AnnotationColor_Click);
            button.MouseEnter += AnnotationColor_PreviewEnter;
            button.MouseLeave += AnnotationColor_PreviewLeave;
            return button;
        }

        AnnotationColorPopup = NewPopup(
            AnnotationColorButton(), AnnotationColorButton(), AnnotationColorButton(),
            AnnotationColorButton(), AnnotationColorButton());
        AnnotationColorPopup.Closed += AnnotationColorPopup_Closed;
        RootGrid.Children.Add(AnnotationColorPopup);

        // ── 全屏媒体 ──
        LiveMediaBackdrop = new Border();
        LiveMediaBackdropHit = new Grid();
        LiveMediaBackdropHit.MouseDown += LiveMediaBackdropHit_MouseDown;

        LiveMediaHost = new ContentPresenter();
        LiveImageCanvas = new SKElement();
        LiveImageCanvas.PaintSurface += LiveImage_PaintSurface;
        LiveImageCanvas.MouseDown += LiveImageCanvas_MouseDown;
        LiveMediaStage = new Grid();
        LiveMediaStage.MouseDown += LiveMediaStage_MouseDown;
        LiveMediaStage.Children.Add(LiveMediaHost);
        LiveMediaStage.Children.Add(LiveImageCanvas);

        LiveMediaSettingsBtn = NewButton(LiveMediaSettingsBtn_Click);
        LiveMediaGearPopup = new Popup { Child = LiveMediaSettingsBtn };

        LiveMediaStyleFill = NewButton(LiveMediaStyle_Click);
        LiveMediaStyleDim = NewButton(LiveMediaStyle_Click);
        LiveMediaStyleFit = NewButton(LiveMediaStyle_Click);
        LiveMediaStyleOverlay = NewButton(LiveMediaStyle_Click);
        LiveMediaStyleMenu = NewPopup(LiveMediaStyleFill, LiveMediaStyleDim, LiveMediaStyleFit, LiveMediaStyleOverlay);
        LiveMediaStyleMenu.Opened += LiveMediaStyleMenu_Opened;
        LiveMediaStyleMenu.Closed += LiveMediaStyleMenu_Closed;

        LiveMediaOverlay = new Grid { Visibility = Visibility.Collapsed };
        LiveMediaOverlay.Children.Add(LiveMediaBackdrop);
        LiveMediaOverlay.Children.Add(LiveMediaBackdropHit);
        LiveMediaOverlay.Children.Add(LiveMediaStage);
        LiveMediaOverlay.Children.Add(LiveMediaGearPopup);
        LiveMediaOverlay.Children.Add(LiveMediaStyleMenu);
        LiveMediaOverlay.Children.Add(NewButton(LiveMediaCloseBtn_Click));
        RootGrid.Children.Add(LiveMediaOverlay);
    }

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

        var image = new FrameworkElementFactory(typeof(Image));
        image.SetBinding(Image.SourceProperty, new Binding(nameof(PageThumbEntry.Thumb)));

        var mark = new FrameworkElementFactory(typeof(Border));
        mark.SetBinding(VisibilityProperty, new Binding(nameof(PageThumbEntry.CurrentMarkVisibility)));

        var label = new FrameworkElementFactory(typeof(TextBlock));
        label.SetBinding(TextBlock.TextProperty, new Binding(nameof(PageThumbEntry.Label)));

        // Children stack in append order, so the image covers the placeholder block, and the
        // current-page mark and label sit on top of the image.
        var grid = new FrameworkElementFactory(typeof(Grid));
        grid.AppendChild(skeleton);
        grid.AppendChild(image);
        grid.AppendChild(mark);
        grid.AppendChild(label);

        var button = new FrameworkElementFactory(typeof(Button));
        button.SetBinding(ToolTipProperty, new Binding(nameof(PageThumbEntry.Tooltip)));
        // Every thumbnail button shares one Click handler; the clicked item is identified from its
        // data context rather than from a per-item handler.
        button.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(PageThumbItem_Click));
        button.AppendChild(grid);

        return new DataTemplate { VisualTree = button };
    }

    /// <summary>
    /// Content may be null; a few buttons are created with no content and only a click handler.
    /// </summary>
    private static Button NewButton(RoutedEventHandler click, object? content = null)
    {
        var button = new Button { Content = content };
        button.Click += click;
        return button;
    }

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
        => new Popup { Child = new Border { Child = NewStack(Orientation.Vertical, children) } };

    /// <summary>
    /// Raises change notifications for Thumb and the current-page mark only; Index, Label and
    /// Tooltip are init-only and fixed once the entry is built.
    /// </summary>
    private sealed class PageThumbEntry : System.ComponentModel.INotifyPropertyChanged
    {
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

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        private void Raise(string name) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
    }
}
