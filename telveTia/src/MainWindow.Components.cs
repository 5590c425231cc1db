/*
 * Declares each named control of the main window as an empty instance, then wires their events in
 * code before handing them to the Build* methods that arrange them. Named fields are shared with
 * the other MainWindow partial files. Buttons, menu items, label panels and sort headers made by
 * the New* helpers exist only as locals passed into the Build* calls. All handlers are attached
 * before any Build* call, and BuildRoot runs last. The GPU and CPU canvases share one set of input
 * handlers through HookCanvasInput.
 */
using System.IO.Pipes;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Drawing;
using SkiaSharp;
using SkiaSharp.Views.WPF;
using SkiaSharp.Views.Desktop;

namespace telveTia;

public partial class MainWindow : Window
{
    // Title bar and tool bar
    internal Border TitleBar = new();
    /// <summary>
    /// InitializeComponent attaches no event to the tab bar, so anything it does comes from its
    /// items or from code outside this method.
    /// </summary>
    internal ItemsControl TabBar = new();
    /// <summary>
    /// Clicks go to MaximizeBtn_Click. UpdateMaximizeButtonIcon overwrites its Content and ToolTip
    /// whenever it runs.
    /// </summary>
    internal Button MaximizeBtn = new();
    /// <summary>
    /// CloseBtn_Click calls Close, which raises the window's Closing event and so reaches
    /// Window_Closing, hooked at the top of InitializeComponent.
    /// </summary>
    internal Button CloseBtn = new();
    internal Border ToolBar = new();
    /// <summary>
    /// The button and the quality menu items have separate handlers, so starting live mode and
    /// picking a quality stay separate actions.
    /// </summary>
    internal Button LiveBtn = new();
    /// <summary>
    /// The quality items built in InitializeComponent all route to LiveQuality_Click. That handler
    /// must tell the chosen quality from the sender.
    /// </summary>
    internal ContextMenu LiveQualityMenu = new();
    /// <summary>
    /// Also a TextBlock driven by MouseLeftButtonUp, so it only responds to the mouse.
    /// </summary>
    internal TextBlock ToolBarVersionText = new();
    /// <summary>
    /// The open, save-as, import and canvas-size items are locals handed to BuildToolBar as one
    /// array, in that order.
    /// </summary>
    internal Button FileBtn = new();
    /// <summary>
    /// Undo and redo each have their own click handler. The window-level PreviewKeyDown hook is
    /// wired separately.
    /// </summary>
    internal Button UndoBtn = new();
    internal Button RedoBtn = new();
    /// <summary>
    /// The drop-down arrow beside this button is a separate local Border hooked on
    /// PreviewMouseLeftButtonDown, so a press on the arrow is told apart from a click on the
    /// button.
    /// </summary>
    internal Button GraphBtn = new();
    /// <summary>
    /// Fully qualified to pin the WPF shape type, since more than one imported namespace offers a
    /// type named Path.
    /// </summary>
    internal System.Windows.Shapes.Path GraphBtnIcon = new();
    /// <summary>
    /// Paired with its own arrow Border on LineArrow_PreviewDown, just as GraphBtn is paired with
    /// GraphArrow_PreviewDown.
    /// </summary>
    internal Button LineBtn = new();
    internal System.Windows.Shapes.Path LineBtnIcon = new();
    internal Button IconBtn = new();
    internal Button TableBtn = new();
    internal Button MindMapBtn = new();
    internal Button ToolsBtn = new();

    // Edit view and canvas
    internal Grid EditView = new();
    /// <summary>
    /// Selection, right-button press and wheel are hooked. The last two are Preview events, so the
    /// handlers see them before the list's own handling of the click and of scrolling.
    /// </summary>
    internal ListBox PageList = new();
    internal Grid CanvasPane = new();
    /// <summary>
    /// GPU-backed drawing surface. It is painted by CanvasElement_PaintSurface and receives the
    /// same input hooks as the CPU surface below.
    /// </summary>
    internal SKGLElement CanvasElement = new();
    /// <summary>
    /// CPU drawing surface with its own paint handler and the same input hooks as the GPU surface.
    /// GpuFallbackNotice and GpuFallbackText sit alongside it.
    /// </summary>
    internal SKElement CanvasElementCpu = new();
    internal Border GpuFallbackNotice = new();
    internal TextBlock GpuFallbackText = new();
    /// <summary>
    /// Scroll is raised by user interaction with the bar, not by setting Value in code. Code that
    /// syncs the bar to the view therefore does not loop back into these handlers.
    /// </summary>
    internal ScrollBar CanvasVScrollBar = new();
    internal ScrollBar CanvasHScrollBar = new();
    /// <summary>
    /// InitializeComponent attaches no events to this overlay or to the guide, debug and crop
    /// layers below.
    /// </summary>
    internal Canvas MediaOverlay = new();
    /// <summary>
    /// Preview and selection are separate Skia surfaces with their own PaintSurface handlers.
    /// Either can be repainted without going through the main canvas paint.
    /// </summary>
    internal SKElement PreviewOverlay = new();
    internal SKElement SelectionOverlay = new();
    internal Canvas GuideOverlay = new();
    internal Canvas ClickDebugOverlay = new();
    internal Canvas CropFloatLayer = new();
    /// <summary>
    /// Wired to CropConfirmBtn_Click, the crop-confirm handler. Cancelling goes through
    /// CropCancelBtn in the image panel.
    /// </summary>
    internal Button CropFloatConfirmBtn = new();

    // Image preview
    internal Border ImagePreviewOverlay = new();
    /// <summary>
    /// Fully qualified because System.Drawing is imported and also defines Image. The bare name
    /// would be ambiguous.
    /// </summary>
    internal System.Windows.Controls.Image ImagePreviewPicture = new();
    /// <summary>
    /// Zoom and pan are held in separate transform objects, so each can be changed on its own.
    /// </summary>
    internal ScaleTransform ImagePreviewScale = new();
    internal TranslateTransform ImagePreviewTranslate = new();
    internal TextBlock ImagePreviewTitle = new();
    internal TextBlock ImagePreviewZoomText = new();

    // Image style panel
    internal Border StylePanel = new();
    internal StackPanel ImagePanel = new();
    /// <summary>
    /// Each tab button has its own click handler rather than one shared handler.
    /// </summary>
    internal Button ImageTabBtn = new();
    internal Button LayoutTabBtn = new();
    internal Button ImageLayerTabBtn = new();
    internal StackPanel ImageSubPanel = new();
    internal WrapPanel ImageStylePresetPanel = new();
    /// <summary>
    /// The four preset buttons each go to their own Preset*_Click handler.
    /// </summary>
    internal Button ImageStyleNoneBtn = new();
    internal Button ImageStyleBorderBtn = new();
    internal Button ImageStyleShadowBtn = new();
    internal Button ImageStyleReflectBtn = new();
    internal TextBlock ImageBorderArrow = new();
    /// <summary>
    /// The header row's label is a local StackPanel hooked to ImageBorderLabel_MouseLeftButtonUp.
    /// That handler is separate from this button's, so clicking the text and clicking the button
    /// can do different things.
    /// </summary>
    internal Button ImageBorderPresetBtn = new();
    /// <summary>
    /// InitializeComponent hooks no open or close events on this popup or on the other style
    /// popups.
    /// </summary>
    internal Popup ImageBorderPopup = new();
    internal WrapPanel ImageBorderPresetPanel = new();
    internal StackPanel ImageBorderContent = new();
    /// <summary>
    /// Raises BorderWidthSlider_Changed on every value change, including changes the code makes
    /// itself. Code that sets the value also triggers that handler.
    /// </summary>
    internal Slider BorderWidthSlider = new();
    internal TextBlock BorderWidthValue = new();
    /// <summary>
    /// OpacitySlider_Changed runs on code-set values as well as on user drags, like every
    /// ValueChanged hook in this class.
    /// </summary>
    internal Slider OpacitySlider = new();
    internal TextBlock OpacityValue = new();
    internal TextBlock ImageShadowArrow = new();
    internal Button ImageShadowBtn = new();
    internal Popup ImageShadowPopup = new();
    internal WrapPanel ImageShadowPresetPanel = new();
    internal Grid ImageShadowAngleRow = new();
    /// <summary>
    /// Each shadow property (angle, color, distance, blur and opacity) has its own handler, so one
    /// change touches only one property.
    /// </summary>
    internal Slider ImageShadowAngleSlider = new();
    internal TextBlock ImageShadowAngleValue = new();
    internal Grid ImageShadowColorRow = new();
    internal Button ImageShadowColorBtn = new();
    internal Grid ImageShadowDistanceRow = new();
    internal Slider ImageShadowDistanceSlider = new();
    internal TextBlock ImageShadowDistanceValue = new();
    internal Grid ImageShadowBlurRow = new();
    internal Slider ImageShadowBlurSlider = new();
    internal TextBlock ImageShadowBlurValue = new();
    internal Grid ImageShadowOpacityRow = new();
    internal Slider ImageShadowOpacitySlider = new();
    internal TextBlock ImageShadowOpacityValue = new();
    internal TextBlock ImageReflectionArrow = new();
    internal Button ImageReflectionBtn = new();
    internal Popup ImageReflectionPopup = new();
    internal WrapPanel ImageReflectionPresetPanel = new();
    internal Grid ImageReflectionOpacityRow = new();
    internal Slider ImageReflectionOpacitySlider = new();
    internal TextBlock ImageReflectionOpacityValue = new();
    internal Grid ImageReflectionDistanceRow = new();
    internal Slider ImageReflectionDistanceSlider = new();
    internal TextBlock ImageReflectionDistanceValue = new();
    internal Button CropBtn = new();
    internal Button RemoveBgBtn = new();
    /// <summary>
    /// The confirm panels have no events of their own. Only the buttons inside them are hooked.
    /// </summary>
    internal StackPanel CropConfirmPanel = new();
    internal Button CropShapeBtn = new();
    internal Button CropCancelBtn = new();
    internal StackPanel RemoveBgConfirmPanel = new();
    internal Button RemoveBgConfirmBtn = new();
    internal Button RemoveBgCancelBtn = new();

    // Text style panel
    internal StackPanel TextPanel = new();
    internal Button TextTabBtn = new();
    internal Button TextLayoutTabBtn = new();
    internal Button TextLayerTabBtn = new();
    internal StackPanel TextSubPanel = new();
    internal WrapPanel TextWordArtPanel = new();
    /// <summary>
    /// FormatBrushBtn_Click is the only hook on the format brush.
    /// </summary>
    internal Button FormatBrushBtn = new();
    internal Button BoldBtn = new();
    internal Button ItalicBtn = new();
    internal Button UnderlineBtn = new();
    internal Button StrikeBtn = new();
    /// <summary>
    /// Only SelectionChanged is hooked, unlike the five events on the size combo.
    /// </summary>
    internal ComboBox FontFamilyCombo = new();
    /// <summary>
    /// Listens to KeyDown, the drop-down opening and closing, lost focus and SelectionChanged. The
    /// same size can therefore arrive more than once from one edit, and the handlers should
    /// tolerate repeated identical values.
    /// </summary>
    internal ComboBox TextFontSizeCombo = new();
    internal Button TextFontSizeUpBtn = new();
    internal Button TextFontSizeDownBtn = new();
    internal TextBlock TextFontSizeHint = new();
    internal ComboBox TextLineSpacingModeCombo = new();
    /// <summary>
    /// Commits through KeyDown and LostKeyboardFocus rather than TextChanged. Typing alone applies
    /// nothing until a key is handled or focus leaves the box.
    /// </summary>
    internal TextBox TextLineSpacingInputBox = new();
    internal TextBlock TextLineSpacingValue = new();
    internal Button AlignLeftBtn = new();
    internal Button AlignCenterBtn = new();
    internal Button AlignRightBtn = new();
    internal Button VAlignTopBtn = new();
    internal Button VAlignMiddleBtn = new();
    internal Button VAlignBottomBtn = new();
    /// <summary>
    /// Hooked through the same five events as TextFontSizeCombo, so one edit can reach its handlers
    /// more than once, too.
    /// </summary>
    internal ComboBox TextCharSpacingCombo = new();
    internal Slider TextParaBeforeSlider = new();
    internal TextBlock TextParaBeforeValue = new();
    internal Slider TextParaAfterSlider = new();
    internal TextBlock TextParaAfterValue = new();
    internal Button FontColorBtn = new();
    internal ComboBox TextFillPatternCombo = new();
    internal Slider TextFillOpacitySlider = new();
    internal TextBlock TextFillOpacityValue = new();
    internal Button TextOutlineNoneBtn = new();
    internal Button TextOutlineColorBtn = new();
    internal ComboBox TextOutlineStyleCombo = new();
    internal Slider TextOutlineWidthSlider = new();
    internal TextBlock TextOutlineWidthValue = new();
    internal Slider TextOutlineOpacitySlider = new();
    internal TextBlock TextOutlineOpacityValue = new();
    /// <summary>
    /// Wired through HookToggle, so a single handler gets both Checked and Unchecked.
    /// </summary>
    internal CheckBox TextShadowCheckBox = new();
    internal Button ShadowColorBtn = new();
    internal Slider TextShadowAngleSlider = new();
    internal TextBlock TextShadowAngleValue = new();
    internal Slider TextShadowDistanceSlider = new();
    internal TextBlock TextShadowDistanceValue = new();
    internal Slider TextShadowBlurSlider = new();
    internal TextBlock TextShadowBlurValue = new();
    internal Slider TextShadowOpacitySlider = new();
    internal TextBlock TextShadowOpacityValue = new();
    /// <summary>
    /// The reflection header's clickable label is a local panel on
    /// TextReflectionLabel_MouseLeftButtonUp. This row itself has no hooks.
    /// </summary>
    internal Grid TextReflectionHeaderRow = new();
    internal TextBlock TextReflectionArrow = new();
    internal Button TextReflectionBtn = new();
    internal Popup TextReflectionPopup = new();
    internal WrapPanel TextReflectionPresetPanel = new();
    internal Grid TextReflectionOpacityRow = new();
    internal Slider TextReflectionOpacitySlider = new();
    internal TextBlock TextReflectionOpacityValue = new();
    internal Grid TextReflectionDistanceRow = new();
    internal Slider TextReflectionDistanceSlider = new();
    internal TextBlock TextReflectionDistanceValue = new();
    internal Slider TextOpacitySlider = new();
    internal TextBlock TextOpacityValue = new();

    // Closed shape panel
    internal StackPanel ClosedShapePanel = new();
    /// <summary>
    /// The shape panel has four tabs, one more than the text panel. The extra tab opens the shape's
    /// text settings.
    /// </summary>
    internal Button ShapeTabBtn = new();
    internal Button ShapeTextTabBtn = new();
    internal Button ShapeLayoutTabBtn = new();
    internal Button ShapeLayerTabBtn = new();
    internal StackPanel ShapeSubPanel = new();
    /// <summary>
    /// No events are attached to the quick-color panel here, so any swatch clicks must be wired
    /// where the swatches are made.
    /// </summary>
    internal WrapPanel QuickColorPanel = new();
    internal TextBlock ShapeFillArrow = new();
    internal Button ShapeFillColorBtn = new();
    internal Grid ShapeFillOpacityRow = new();
    internal Slider ShapeFillOpacitySlider = new();
    internal TextBlock ShapeFillOpacityValue = new();
    internal Separator ShapeFillBorderSeparator = new();
    internal Grid ShapeBorderHeaderRow = new();
    internal TextBlock ShapeBorderArrow = new();
    internal Button ShapeBorderColorBtn = new();
    internal Grid ShapeBorderOpacityRow = new();
    internal Slider ShapeBorderOpacitySlider = new();
    internal TextBlock ShapeBorderOpacityValue = new();
    internal Grid ShapeStrokeWidthRow = new();
    internal Slider ShapeStrokeWidthSlider = new();
    internal TextBlock ShapeStrokeWidthValue = new();
    internal Grid ShapeBorderStyleRow = new();
    /// <summary>
    /// Border style and stroke position are separate combos, each with its own SelectionChanged
    /// handler.
    /// </summary>
    internal ComboBox ShapeBorderStyleCombo = new();
    internal Grid ShapeBorderStrokeRow = new();
    internal Button ShapeBorderStrokeColorBtn = new();
    internal StackPanel ShapeBorderStrokeDetail = new();
    internal Slider ShapeBorderStrokeWidthSlider = new();
    internal TextBlock ShapeBorderStrokeWidthValue = new();
    internal ComboBox ShapeBorderStrokePositionCombo = new();
    internal Separator ShapeBorderShadowSeparator = new();
    internal Grid ShapeShadowHeaderRow = new();
    internal TextBlock ShapeShadowArrow = new();
    internal Button ShapeShadowBtn = new();
    internal Popup ShapeShadowPopup = new();
    internal WrapPanel ShapeShadowPresetPanel = new();
    internal Grid ShapeShadowAngleRow = new();
    internal Slider ShapeShadowAngleSlider = new();
    internal TextBlock ShapeShadowAngleValue = new();
    internal Grid ShapeShadowColorRow = new();
    internal Button ShapeShadowColorBtn = new();
    internal Grid ShapeShadowDistanceRow = new();
    internal Slider ShapeShadowDistanceSlider = new();
    internal TextBlock ShapeShadowDistanceValue = new();
    internal Grid ShapeShadowBlurRow = new();
    internal Slider ShapeShadowBlurSlider = new();
    internal TextBlock ShapeShadowBlurValue = new();
    internal Grid ShapeShadowOpacityRow = new();
    internal Slider ShapeShadowOpacitySlider = new();
    internal TextBlock ShapeShadowOpacityValue = new();
    internal Separator ShapeShadowReflectionSeparator = new();
    internal Grid ShapeReflectionHeaderRow = new();
    internal TextBlock ShapeReflectionArrow = new();
    internal Button ShapeReflectionBtn = new();
    internal Popup ShapeReflectionPopup = new();
    internal WrapPanel ShapeReflectionPresetPanel = new();
    internal Grid ShapeReflectionOpacityRow = new();
    internal Slider ShapeReflectionOpacitySlider = new();
    internal TextBlock ShapeReflectionOpacityValue = new();
    internal Grid ShapeReflectionDistanceRow = new();
    internal Slider ShapeReflectionDistanceSlider = new();
    internal TextBlock ShapeReflectionDistanceValue = new();
    internal Separator ShapeReflectionOpacitySeparator = new();
    internal Slider ShapeOpacitySlider = new();
    internal TextBlock ShapeOpacityValue = new();
    internal StackPanel IconChangePanel = new();
    internal Separator IconChangeSeparator = new();
    /// <summary>
    /// Created here with no events attached in InitializeComponent.
    /// </summary>
    internal IconPickerControl IconChangePicker = new();

    // Shape text panel
    internal StackPanel ShapeTextSubPanel = new();
    internal WrapPanel ShapeWordArtPanel = new();
    internal Button ShapeTextBoldBtn = new();
    internal Button ShapeTextItalicBtn = new();
    internal Button ShapeTextUnderlineBtn = new();
    internal Button ShapeTextStrikeBtn = new();
    internal ComboBox ShapeTextFontFamilyCombo = new();
    /// <summary>
    /// Unlike TextFontSizeCombo, this combo hooks only KeyDown and SelectionChanged. Its handlers
    /// do not see drop-down or focus events.
    /// </summary>
    internal ComboBox ShapeTextFontSizeCombo = new();
    internal Button ShapeTextFontSizeUpBtn = new();
    internal Button ShapeTextFontSizeDownBtn = new();
    internal TextBlock ShapeTextFontSizeHint = new();
    /// <summary>
    /// Like the text panel's spacing box, this input commits through KeyDown and LostKeyboardFocus,
    /// so typing alone applies nothing.
    /// </summary>
    internal ComboBox ShapeTextLineSpacingModeCombo = new();
    internal TextBox ShapeTextLineSpacingInputBox = new();
    internal TextBlock ShapeTextLineSpacingValue = new();
    internal Button ShapeTextAlignLeftBtn = new();
    internal Button ShapeTextAlignCenterBtn = new();
    internal Button ShapeTextAlignRightBtn = new();
    internal Button ShapeTextVAlignTopBtn = new();
    internal Button ShapeTextVAlignMiddleBtn = new();
    internal Button ShapeTextVAlignBottomBtn = new();
    /// <summary>
    /// Unlike ShapeTextFontSizeCombo, this combo has all five hooks (key, drop-down open and close,
    /// lost focus, selection), matching TextCharSpacingCombo.
    /// </summary>
    internal ComboBox ShapeTextCharSpacingCombo = new();
    internal Slider ShapeTextParaBeforeSlider = new();
    internal TextBlock ShapeTextParaBeforeValue = new();
    internal Slider ShapeTextParaAfterSlider = new();
    internal TextBlock ShapeTextParaAfterValue = new();
    internal Button ShapeTextColorBtn = new();
    internal ComboBox ShapeTextFillPatternCombo = new();
    internal Slider ShapeTextFillOpacitySlider = new();
    internal TextBlock ShapeTextFillOpacityValue = new();
    internal Button ShapeTextOutlineNoneBtn = new();
    internal Button ShapeTextOutlineColorBtn = new();
    internal ComboBox ShapeTextOutlineStyleCombo = new();
    internal Slider ShapeTextOutlineWidthSlider = new();
    internal TextBlock ShapeTextOutlineWidthValue = new();
    internal Slider ShapeTextOutlineOpacitySlider = new();
    internal TextBlock ShapeTextOutlineOpacityValue = new();

    // Mind map panel
    internal StackPanel MindMapPanel = new();
    internal Button MindMapStyleTabBtn = new();
    internal Button MindMapLayerTabBtn = new();
    internal StackPanel MindMapStyleSubPanel = new();
    /// <summary>
    /// The mind map insert, move, media and extras panels get no events in InitializeComponent.
    /// </summary>
    internal WrapPanel MindMapColorPanel = new();
    internal UniformGrid MindMapInsertPanel = new();
    internal UniformGrid MindMapMovePanel = new();
    internal UniformGrid MindMapMediaPanel = new();
    internal ItemsControl MindMapAttachmentList = new();
    internal UniformGrid MindMapExtrasPanel = new();
    internal TextBlock MindMapExtrasHint = new();
    /// <summary>
    /// The node-style and connector buttons each have a click handler. Their popups and preset
    /// panels have none here.
    /// </summary>
    internal Button MindMapNodeStyleBtn = new();
    internal Border MindMapNodeStyleBtnPreview = new();
    internal TextBlock MindMapNodeStyleBtnText = new();
    internal Popup MindMapNodeStylePopup = new();
    internal WrapPanel MindMapNodeStylePanel = new();
    internal Button MindMapConnectorBtn = new();
    internal Canvas MindMapConnectorBtnPreview = new();
    internal Popup MindMapConnectorPopup = new();
    internal WrapPanel MindMapConnectorPanel = new();
    /// <summary>
    /// Grow and shrink each have their own handler.
    /// </summary>
    internal Button MindMapGrowBtn = new();
    internal Button MindMapShrinkBtn = new();
    internal StackPanel MindMapLayerSubPanel = new();

    // Line panel
    internal StackPanel LinePanel = new();
    internal Button LineTabBtn = new();
    internal Button LineLayoutTabBtn = new();
    internal Button LineLayerTabBtn = new();
    internal StackPanel LineSubPanel = new();
    internal WrapPanel LineQuickColorPanel = new();
    /// <summary>
    /// The line color and stroke color have separate buttons and handlers.
    /// </summary>
    internal Button LineColorBtn = new();
    internal Slider LineStrokeWidthSlider = new();
    internal TextBlock LineStrokeWidthValue = new();
    internal ComboBox LineStyleCombo = new();
    internal Slider LineColorOpacitySlider = new();
    internal TextBlock LineColorOpacityValue = new();
    internal Button LineStrokeColorBtn = new();
    internal StackPanel LineStrokeDetail = new();
    /// <summary>
    /// A second stroke-width slider that is separate from LineStrokeWidthSlider. It has its own
    /// handler, LineStrokeWidthSlider2_Changed, so the two do not share change events.
    /// </summary>
    internal Slider LineStrokeWidthSlider2 = new();
    internal TextBlock LineStrokeWidthValue2 = new();
    internal ComboBox LineStrokePositionCombo = new();
    /// <summary>
    /// Both arrow boxes share LineArrow_Changed, so that handler has to check the sender or read
    /// both boxes to know which end changed.
    /// </summary>
    internal CheckBox LineStartArrowCheckBox = new();
    internal CheckBox LineEndArrowCheckBox = new();
    /// <summary>
    /// HookToggle gives one handler both transitions, the same as for the reflection box below.
    /// </summary>
    internal CheckBox LineShadowCheckBox = new();
    internal Slider LineShadowAngleSlider = new();
    internal TextBlock LineShadowAngleValue = new();
    internal Slider LineShadowDistanceSlider = new();
    internal TextBlock LineShadowDistanceValue = new();
    internal Slider LineShadowBlurSlider = new();
    internal TextBlock LineShadowBlurValue = new();
    internal Slider LineShadowOpacitySlider = new();
    internal TextBlock LineShadowOpacityValue = new();
    internal Button LineShadowColorBtn = new();
    internal CheckBox LineReflectionCheckBox = new();
    internal Slider LineReflectionOpacitySlider = new();
    internal TextBlock LineReflectionOpacityValue = new();
    internal Slider LineOpacitySlider = new();
    internal TextBlock LineOpacityValue = new();

    // Table panel
    internal StackPanel TablePanel = new();
    internal Button TableTabBtn = new();
    internal Button TableLayoutTabBtn = new();
    internal Button TableLayerTabBtn = new();
    internal StackPanel TableSubPanel = new();
    internal WrapPanel TableColorSchemePanel = new();
    internal TextBlock TableRowCountText = new();
    internal TextBlock TableSelectionText = new();
    /// <summary>
    /// Only KeyDown and SelectionChanged are hooked, so a typed size takes effect through a handled
    /// key or a selection.
    /// </summary>
    internal ComboBox TableFontSizeCombo = new();
    /// <summary>
    /// Each background, text and border action has its own handler, so clearing and resetting can
    /// differ.
    /// </summary>
    internal Button TableCellBgColorBtn = new();
    internal Button TableCellBgClearBtn = new();
    internal Button TableCellBgResetBtn = new();
    internal Button TableCellTextColorBtn = new();
    internal Button TableCellTextClearBtn = new();
    internal Button TableCellTextResetBtn = new();
    internal Button TableCellBorderColorBtn = new();
    internal Button TableCellBorderClearBtn = new();
    /// <summary>
    /// All four style buttons share CellBorderStyleBtn_Click, so the chosen style has to come from
    /// the sender.
    /// </summary>
    internal Button CellStyleSolidBtn = new();
    internal Button CellStyleDashBtn = new();
    internal Button CellStyleDotBtn = new();
    internal Button CellStyleDashDotBtn = new();
    /// <summary>
    /// All four width buttons share CellBorderWidthBtn_Click, so the handler has to tell thin,
    /// normal, thick and thicker apart by sender.
    /// </summary>
    internal Button CellWidthThinBtn = new();
    internal Button CellWidthNormalBtn = new();
    internal Button CellWidthThickBtn = new();
    internal Button CellWidthThickerBtn = new();
    internal Button TableInsertRowBtn = new();
    internal Button TableInsertColBtn = new();
    internal Button TableMergeBtn = new();
    internal Button TableDeleteRowBtn = new();
    internal Button TableDeleteColBtn = new();

    // Video panel
    internal StackPanel VideoPanel = new();
    internal Button VideoTabBtn = new();
    internal Button VideoLayoutTabBtn = new();
    internal Button VideoLayerTabBtn = new();
    internal StackPanel VideoSubPanel = new();
    internal TextBlock VideoNameText = new();
    internal Button ReplaceVideoBtn = new();
    /// <summary>
    /// Play-once and loop are separate buttons with separate handlers, not one toggle.
    /// </summary>
    internal Button PlayOnceBtn = new();
    internal Button LoopPlayBtn = new();

    // Layout and layer panels
    internal StackPanel LayoutPanel = new();
    internal Button BringToFrontBtn = new();
    internal Button BringForwardBtn = new();
    internal Button SendBackwardBtn = new();
    internal Button SendToBackBtn = new();
    internal Button DistributeHorizontalBtn = new();
    internal Button DistributeVerticalBtn = new();
    /// <summary>
    /// Group and ungroup each have their own handler.
    /// </summary>
    internal Button GroupBtn = new();
    internal Button UngroupBtn = new();
    /// <summary>
    /// LockBtn and UnlockBtn have separate handlers rather than one toggle, so each can run no
    /// matter what the current lock state is.
    /// </summary>
    internal Button LockBtn = new();
    internal Button UnlockBtn = new();
    internal StackPanel LayerPanel = new();
    /// <summary>
    /// Nothing is hooked on the layer list host, the list or the ghost layer here.
    /// </summary>
    internal Grid LayerListHost = new();
    internal StackPanel LayerListPanel = new();
    internal Canvas LayerGhostLayer = new();

    // Page background panel
    internal StackPanel PageBackgroundPanel = new();
    internal Button PageLayoutTabBtn = new();
    internal Button PageLayerTabBtn = new();
    internal StackPanel PageLayoutSubPanel = new();
    internal Canvas LayoutPreviewCanvas = new();
    internal TextBlock LayoutDescText = new();
    internal Button ChangeLayoutBtn = new();
    internal Button BgColorSwatchBtn = new();
    /// <summary>
    /// These swatch borders get no mouse events here, unlike BgColorSwatchBtn.
    /// </summary>
    internal Border BgStyleSwatch1 = new();
    internal Border BgStyleSwatch2 = new();
    internal Border BgStyleSwatch3 = new();
    internal Button MoreBackgroundBtn = new();
    internal Button LocalImageBgBtn = new();
    internal Button ApplyThemeBtn = new();
    internal TextBlock BgStatusText = new();
    internal Button SavePageAsImageBtn = new();
    /// <summary>
    /// A text block with no events attached here.
    /// </summary>
    internal TextBlock SaveImageVipHint = new();

    // Home view
    internal Grid HomeView = new();
    internal TextBlock UserAccountText = new();
    internal TextBlock UserIdText = new();
    internal Border VipBadge = new();
    internal TextBlock VipBadgeText = new();
    internal TextBlock UserHintText = new();
    internal Button LoginRegisterBtn = new();
    internal Button OpenVipBtn = new();
    /// <summary>
    /// A TextBlock used as a link. It reacts to MouseLeftButtonUp and has no Click event or
    /// keyboard activation of its own.
    /// </summary>
    internal TextBlock OpenUserCenterBtn = new();
    /// <summary>
    /// Wired the same way as OpenUserCenterBtn, a TextBlock on MouseLeftButtonUp, through
    /// CheckUpdateBtn_Click.
    /// </summary>
    internal TextBlock CheckUpdateBtn = new();
    internal TextBlock VersionText = new();
    /// <summary>
    /// TextChanged fires on every keystroke and on every code-set Text, so the handler runs once
    /// per character typed.
    /// </summary>
    internal TextBox RecentSearchBox = new();
    /// <summary>
    /// These named header texts have no hooks. The four clickable headers are the Border locals
    /// from NewSortHeader.
    /// </summary>
    internal TextBlock RecentSortNameHeader = new();
    internal TextBlock RecentSortUpdatedHeader = new();
    internal TextBlock RecentSortSizeHeader = new();
    internal TextBlock RecentSortStarHeader = new();
    /// <summary>
    /// Acts on SelectionChanged rather than a click, so a click on the row that is already selected
    /// raises nothing.
    /// </summary>
    internal ListBox RecentFilesList = new();

    // Status and toast
    internal TextBlock StatusText = new();
    /// <summary>
    /// The overlay and the card each hook MouseLeftButtonDown. A click on the card bubbles on to
    /// the overlay unless the card handler marks it handled.
    /// </summary>
    internal Grid ToastOverlay = new();
    internal Border ToastCard = new();
    internal TextBlock ToastTitle = new();
    internal TextBlock ToastMessage = new();
    internal StackPanel ToastActionPanel = new();
    /// <summary>
    /// Its click goes to ToastPrimaryBtn_Click, which closes the toast before it runs the stored
    /// action.
    /// </summary>
    internal Button ToastPrimaryBtn = new();

    /// <summary>
    /// Builds the window's controls in code rather than from markup: every field above starts as an
    /// empty control; this method attaches handlers, then the Build* methods of MainWindow.View.cs
    /// place, label and tag the controls and set Content. Several controls share one handler:
    /// six live-quality items, two report items, four cell-style buttons, four cell-width buttons
    /// and four sort headers. Those handlers must tell the source apart from the sender, because
    /// nothing else differs between the hookups. Controls made through the New* helpers stay in
    /// locals, so after this method they can be reached only through the visual tree or the sender
    /// of their events.
    /// </summary>
    private void InitializeComponent()
    {
        Closing += Window_Closing;
        PreviewKeyDown += Window_KeyDown;
        PreviewTextInput += Window_PreviewTextInput;

        // Title bar and tool bar
        TitleBar.PreviewMouseLeftButtonDown += TitleBar_PreviewMouseLeftButtonDown;
        var appBrandButton = NewButton(AppBrand_Click);
        var minimizeButton = NewButton(MinimizeBtn_Click);
        MaximizeBtn.Click += MaximizeBtn_Click;
        CloseBtn.Click += CloseBtn_Click;
        LiveBtn.Click += LiveBtn_Click;
        var liveQualityItems = new[]
        {
            NewMenuItem(LiveQuality_Click),
            NewMenuItem(LiveQuality_Click),
            NewMenuItem(LiveQuality_Click),
            NewMenuItem(LiveQuality_Click),
            NewMenuItem(LiveQuality_Click),
            NewMenuItem(LiveQuality_Click),
        };
        var reportButton = NewButton(ReportBtn_Click);
        var reportMenuItems = new[] { NewMenuItem(ReportMenu_Click), NewMenuItem(ReportMenu_Click) };
        ToolBarVersionText.MouseLeftButtonUp += ToolBarVersionText_Click;
        var teachingSettingsButton = NewButton(TeachingSettingsBtn_Click);
        FileBtn.Click += FileBtn_Click;
        var openMenuItem = NewMenuItem(OpenBtn_Click);
        var saveAsMenuItem = NewMenuItem(SaveAsBtn_Click);
        var importMenuItem = NewMenuItem(ImportBtn_Click);
        var canvasSizeMenuItem = NewMenuItem(CanvasSizeBtn_Click);
        var saveButton = NewButton(SaveBtn_Click);
        UndoBtn.Click += UndoBtn_Click;
        RedoBtn.Click += RedoBtn_Click;
        var mediaButton = NewButton(MediaBtn_Click);
        var textButton = NewButton(TextBtn_Click);
        GraphBtn.Click += GraphBtn_Click;
        var graphArrow = new Border();
        graphArrow.PreviewMouseLeftButtonDown += GraphArrow_PreviewDown;
        LineBtn.Click += LineBtn_Click;
        var lineArrow = new Border();
        lineArrow.PreviewMouseLeftButtonDown += LineArrow_PreviewDown;
        IconBtn.Click += IconBtn_Click;
        TableBtn.Click += TableBtn_Click;
        MindMapBtn.Click += MindMapBtn_Click;
        var videoButtonMenuItem = NewMenuItem(VideoButtonBtn_Click);
        var testShapesMenuItem = NewMenuItem(TestShapesBtn_Click);

        // Edit view and canvas
        var addPageButton = NewButton(AddPageBtn_Click);
        PageList.SelectionChanged += PageList_SelectionChanged;
        PageList.PreviewMouseRightButtonDown += PageList_PreviewMouseRightButtonDown;
        PageList.PreviewMouseWheel += PageList_PreviewMouseWheel;
        CanvasElement.PaintSurface += CanvasElement_PaintSurface;
        HookCanvasInput(CanvasElement);
        CanvasElementCpu.PaintSurface += CanvasElementCpu_PaintSurface;
        HookCanvasInput(CanvasElementCpu);
        CanvasVScrollBar.Scroll += CanvasVScrollBar_Scroll;
        CanvasHScrollBar.Scroll += CanvasHScrollBar_Scroll;
        PreviewOverlay.PaintSurface += PreviewOverlay_PaintSurface;
        SelectionOverlay.PaintSurface += SelectionOverlay_PaintSurface;
        CropFloatConfirmBtn.Click += CropConfirmBtn_Click;

        // Image preview
        ImagePreviewOverlay.TouchDown += ImagePreviewOverlay_TouchDown;
        ImagePreviewOverlay.TouchMove += ImagePreviewOverlay_TouchMove;
        ImagePreviewOverlay.TouchUp += ImagePreviewOverlay_TouchUp;
        ImagePreviewOverlay.ManipulationStarting += ImagePreviewOverlay_ManipulationStarting;
        ImagePreviewOverlay.ManipulationDelta += ImagePreviewOverlay_ManipulationDelta;
        ImagePreviewOverlay.MouseLeftButtonDown += ImagePreviewOverlay_MouseLeftButtonDown;
        ImagePreviewOverlay.MouseLeftButtonUp += ImagePreviewOverlay_MouseLeftButtonUp;
        ImagePreviewOverlay.MouseMove += ImagePreviewOverlay_MouseMove;
        ImagePreviewOverlay.MouseWheel += ImagePreviewOverlay_MouseWheel;
        var imagePreviewCloseButton = NewButton(ImagePreviewClose_Click);
        var imagePreviewZoomOutButton = NewButton(ImagePreviewZoomOut_Click);
        var imagePreviewZoomInButton = NewButton(ImagePreviewZoomIn_Click);
        var imagePreviewFitButton = NewButton(ImagePreviewFit_Click);
        var imagePreviewActualButton = NewButton(ImagePreviewActual_Click);

        // Image style panel
        ImageTabBtn.Click += ImageTabBtn_Click;
        LayoutTabBtn.Click += LayoutTabBtn_Click;
        ImageLayerTabBtn.Click += ImageLayerTabBtn_Click;
        ImageStyleNoneBtn.Click += PresetNone_Click;
        ImageStyleBorderBtn.Click += PresetBorder_Click;
        ImageStyleShadowBtn.Click += PresetShadow_Click;
        ImageStyleReflectBtn.Click += PresetReflect_Click;
        var imageBorderLabel = NewLabelPanel(ImageBorderLabel_MouseLeftButtonUp);
        ImageBorderPresetBtn.Click += ImageBorderPresetBtn_Click;
        BorderWidthSlider.ValueChanged += BorderWidthSlider_Changed;
        OpacitySlider.ValueChanged += OpacitySlider_Changed;
        var imageShadowLabel = NewLabelPanel(ImageShadowLabel_MouseLeftButtonUp);
        ImageShadowBtn.Click += ImageShadowBtn_Click;
        ImageShadowAngleSlider.ValueChanged += ImageShadowAngleSlider_Changed;
        ImageShadowColorBtn.Click += ImageShadowColorBtn_Click;
        ImageShadowDistanceSlider.ValueChanged += ImageShadowDistanceSlider_Changed;
        ImageShadowBlurSlider.ValueChanged += ImageShadowBlurSlider_Changed;
        ImageShadowOpacitySlider.ValueChanged += ImageShadowOpacitySlider_Changed;
        var imageReflectionLabel = NewLabelPanel(ImageReflectionLabel_MouseLeftButtonUp);
        ImageReflectionBtn.Click += ImageReflectionBtn_Click;
        ImageReflectionOpacitySlider.ValueChanged += ImageReflectionOpacitySlider_Changed;
        ImageReflectionDistanceSlider.ValueChanged += ImageReflectionDistanceSlider_Changed;
        CropBtn.Click += CropBtn_Click;
        RemoveBgBtn.Click += RemoveBgBtn_Click;
        CropShapeBtn.Click += CropShapeBtn_Click;
        CropCancelBtn.Click += CropCancelBtn_Click;
        RemoveBgConfirmBtn.Click += RemoveBgConfirmBtn_Click;
        RemoveBgCancelBtn.Click += RemoveBgCancelBtn_Click;

        // Text style panel
        TextTabBtn.Click += TextTabBtn_Click;
        TextLayoutTabBtn.Click += TextLayoutTabBtn_Click;
        TextLayerTabBtn.Click += TextLayerTabBtn_Click;
        FormatBrushBtn.Click += FormatBrushBtn_Click;
        BoldBtn.Click += BoldBtn_Click;
        ItalicBtn.Click += ItalicBtn_Click;
        UnderlineBtn.Click += UnderlineBtn_Click;
        StrikeBtn.Click += StrikeBtn_Click;
        FontFamilyCombo.SelectionChanged += FontFamilyCombo_Changed;
        TextFontSizeCombo.KeyDown += TextFontSizeCombo_KeyDown;
        TextFontSizeCombo.DropDownOpened += TextFontSizeCombo_DropDownOpened;
        TextFontSizeCombo.DropDownClosed += TextFontSizeCombo_DropDownClosed;
        TextFontSizeCombo.LostKeyboardFocus += TextFontSizeCombo_LostKeyboardFocus;
        TextFontSizeCombo.SelectionChanged += TextFontSizeCombo_Changed;
        TextFontSizeUpBtn.Click += TextFontSizeUpBtn_Click;
        TextFontSizeDownBtn.Click += TextFontSizeDownBtn_Click;
        TextLineSpacingModeCombo.SelectionChanged += TextLineSpacingModeCombo_Changed;
        TextLineSpacingInputBox.KeyDown += TextLineSpacingInputBox_KeyDown;
        TextLineSpacingInputBox.LostKeyboardFocus += TextLineSpacingInputBox_LostFocus;
        AlignLeftBtn.Click += AlignLeftBtn_Click;
        AlignCenterBtn.Click += AlignCenterBtn_Click;
        AlignRightBtn.Click += AlignRightBtn_Click;
        VAlignTopBtn.Click += VAlignTopBtn_Click;
        VAlignMiddleBtn.Click += VAlignMiddleBtn_Click;
        VAlignBottomBtn.Click += VAlignBottomBtn_Click;
        TextCharSpacingCombo.KeyDown += TextCharSpacingCombo_KeyDown;
        TextCharSpacingCombo.DropDownOpened += TextCharSpacingCombo_DropDownOpened;
        TextCharSpacingCombo.DropDownClosed += TextCharSpacingCombo_DropDownClosed;
        TextCharSpacingCombo.LostKeyboardFocus += TextCharSpacingCombo_LostFocus;
        TextCharSpacingCombo.SelectionChanged += TextCharSpacingCombo_Changed;
        TextParaBeforeSlider.ValueChanged += TextParaBeforeSlider_Changed;
        TextParaAfterSlider.ValueChanged += TextParaAfterSlider_Changed;
        FontColorBtn.Click += FontColorBtn_Click;
        TextFillPatternCombo.SelectionChanged += TextFillPatternCombo_Changed;
        TextFillOpacitySlider.ValueChanged += TextFillOpacitySlider_Changed;
        TextOutlineNoneBtn.Click += TextOutlineNoneBtn_Click;
        TextOutlineColorBtn.Click += TextOutlineColorBtn_Click;
        TextOutlineStyleCombo.SelectionChanged += TextOutlineStyleCombo_Changed;
        TextOutlineWidthSlider.ValueChanged += TextOutlineWidthSlider_Changed;
        TextOutlineOpacitySlider.ValueChanged += TextOutlineOpacitySlider_Changed;
        HookToggle(TextShadowCheckBox, TextShadowCheckBox_Changed);
        ShadowColorBtn.Click += ShadowColorBtn_Click;
        TextShadowAngleSlider.ValueChanged += TextShadowAngleSlider_Changed;
        TextShadowDistanceSlider.ValueChanged += TextShadowDistanceSlider_Changed;
        TextShadowBlurSlider.ValueChanged += TextShadowBlurSlider_Changed;
        TextShadowOpacitySlider.ValueChanged += TextShadowOpacitySlider_Changed;
        var textReflectionLabel = NewLabelPanel(TextReflectionLabel_MouseLeftButtonUp);
        TextReflectionBtn.Click += TextReflectionBtn_Click;
        TextReflectionOpacitySlider.ValueChanged += TextReflectionOpacitySlider_Changed;
        TextReflectionDistanceSlider.ValueChanged += TextReflectionDistanceSlider_Changed;
        TextOpacitySlider.ValueChanged += TextOpacitySlider_Changed;

        // Closed shape panel
        ShapeTabBtn.Click += ShapeTabBtn_Click;
        ShapeTextTabBtn.Click += ShapeTextTabBtn_Click;
        ShapeLayoutTabBtn.Click += ShapeLayoutTabBtn_Click;
        ShapeLayerTabBtn.Click += ShapeLayerTabBtn_Click;
        var shapeFillLabel = NewLabelPanel(ShapeFillLabel_MouseLeftButtonUp);
        ShapeFillColorBtn.Click += ShapeFillColorBtn_Click;
        ShapeFillOpacitySlider.ValueChanged += ShapeFillOpacitySlider_Changed;
        var shapeBorderLabel = NewLabelPanel(ShapeBorderLabel_MouseLeftButtonUp);
        ShapeBorderColorBtn.Click += ShapeBorderColorBtn_Click;
        ShapeBorderOpacitySlider.ValueChanged += ShapeBorderOpacitySlider_Changed;
        ShapeStrokeWidthSlider.ValueChanged += ShapeStrokeWidthSlider_Changed;
        ShapeBorderStyleCombo.SelectionChanged += ShapeBorderStyleCombo_Changed;
        ShapeBorderStrokeColorBtn.Click += ShapeBorderStrokeColorBtn_Click;
        ShapeBorderStrokeWidthSlider.ValueChanged += ShapeBorderStrokeWidthSlider_Changed;
        ShapeBorderStrokePositionCombo.SelectionChanged += ShapeBorderStrokePositionCombo_Changed;
        var shapeShadowLabel = NewLabelPanel(ShapeShadowLabel_MouseLeftButtonUp);
        ShapeShadowBtn.Click += ShapeShadowBtn_Click;
        ShapeShadowAngleSlider.ValueChanged += ShapeShadowAngleSlider_Changed;
        ShapeShadowColorBtn.Click += ShapeShadowColorBtn_Click;
        ShapeShadowDistanceSlider.ValueChanged += ShapeShadowDistanceSlider_Changed;
        ShapeShadowBlurSlider.ValueChanged += ShapeShadowBlurSlider_Changed;
        ShapeShadowOpacitySlider.ValueChanged += ShapeShadowOpacitySlider_Changed;
        var shapeReflectionLabel = NewLabelPanel(ShapeReflectionLabel_MouseLeftButtonUp);
        ShapeReflectionBtn.Click += ShapeReflectionBtn_Click;
        ShapeReflectionOpacitySlider.ValueChanged += ShapeReflectionOpacitySlider_Changed;
        ShapeReflectionDistanceSlider.ValueChanged += ShapeReflectionDistanceSlider_Changed;
        ShapeOpacitySlider.ValueChanged += ShapeOpacitySlider_Changed;

        // Shape text panel
        ShapeTextBoldBtn.Click += ShapeTextBoldBtn_Click;
        ShapeTextItalicBtn.Click += ShapeTextItalicBtn_Click;
        ShapeTextUnderlineBtn.Click += ShapeTextUnderlineBtn_Click;
        ShapeTextStrikeBtn.Click += ShapeTextStrikeBtn_Click;
        ShapeTextFontFamilyCombo.SelectionChanged += ShapeTextFontFamilyCombo_Changed;
        ShapeTextFontSizeCombo.KeyDown += ShapeTextFontSizeCombo_KeyDown;
        ShapeTextFontSizeCombo.SelectionChanged += ShapeTextFontSizeCombo_Changed;
        ShapeTextFontSizeUpBtn.Click += ShapeTextFontSizeUpBtn_Click;
        ShapeTextFontSizeDownBtn.Click += ShapeTextFontSizeDownBtn_Click;
        ShapeTextLineSpacingModeCombo.SelectionChanged += ShapeTextLineSpacingModeCombo_Changed;
        ShapeTextLineSpacingInputBox.KeyDown += ShapeTextLineSpacingInputBox_KeyDown;
        ShapeTextLineSpacingInputBox.LostKeyboardFocus += ShapeTextLineSpacingInputBox_LostFocus;
        ShapeTextAlignLeftBtn.Click += ShapeTextAlignLeftBtn_Click;
        ShapeTextAlignCenterBtn.Click += ShapeTextAlignCenterBtn_Click;
        ShapeTextAlignRightBtn.Click += ShapeTextAlignRightBtn_Click;
        ShapeTextVAlignTopBtn.Click += ShapeTextVAlignTopBtn_Click;
        ShapeTextVAlignMiddleBtn.Click += ShapeTextVAlignMiddleBtn_Click;
        ShapeTextVAlignBottomBtn.Click += ShapeTextVAlignBottomBtn_Click;
        ShapeTextCharSpacingCombo.KeyDown += ShapeTextCharSpacingCombo_KeyDown;
        ShapeTextCharSpacingCombo.DropDownOpened += ShapeTextCharSpacingCombo_DropDownOpened;
        ShapeTextCharSpacingCombo.DropDownClosed += ShapeTextCharSpacingCombo_DropDownClosed;
        ShapeTextCharSpacingCombo.LostKeyboardFocus += ShapeTextCharSpacingCombo_LostFocus;
        ShapeTextCharSpacingCombo.SelectionChanged += ShapeTextCharSpacingCombo_Changed;
        ShapeTextParaBeforeSlider.ValueChanged += ShapeTextParaBeforeSlider_Changed;
        ShapeTextParaAfterSlider.ValueChanged += ShapeTextParaAfterSlider_Changed;
        ShapeTextColorBtn.Click += ShapeTextColorBtn_Click;
        ShapeTextFillPatternCombo.SelectionChanged += ShapeTextFillPatternCombo_Changed;
        ShapeTextFillOpacitySlider.ValueChanged += ShapeTextFillOpacitySlider_Changed;
        ShapeTextOutlineNoneBtn.Click += ShapeTextOutlineNoneBtn_Click;
        ShapeTextOutlineColorBtn.Click += ShapeTextOutlineColorBtn_Click;
        ShapeTextOutlineStyleCombo.SelectionChanged += ShapeTextOutlineStyleCombo_Changed;
        ShapeTextOutlineWidthSlider.ValueChanged += ShapeTextOutlineWidthSlider_Changed;
        ShapeTextOutlineOpacitySlider.ValueChanged += ShapeTextOutlineOpacitySlider_Changed;

        // Mind map panel
        MindMapStyleTabBtn.Click += MindMapStyleTabBtn_Click;
        MindMapLayerTabBtn.Click += MindMapLayerTabBtn_Click;
        MindMapNodeStyleBtn.Click += MindMapNodeStyleBtn_Click;
        MindMapConnectorBtn.Click += MindMapConnectorBtn_Click;
        MindMapGrowBtn.Click += MindMapGrowBtn_Click;
        MindMapShrinkBtn.Click += MindMapShrinkBtn_Click;

        // Line panel
        LineTabBtn.Click += LineTabBtn_Click;
        LineLayoutTabBtn.Click += LineLayoutTabBtn_Click;
        LineLayerTabBtn.Click += LineLayerTabBtn_Click;
        LineColorBtn.Click += LineColorBtn_Click;
        LineStrokeWidthSlider.ValueChanged += LineStrokeWidthSlider_Changed;
        LineStyleCombo.SelectionChanged += LineStyleCombo_Changed;
        LineColorOpacitySlider.ValueChanged += LineColorOpacitySlider_Changed;
        LineStrokeColorBtn.Click += LineStrokeColorBtn_Click;
        LineStrokeWidthSlider2.ValueChanged += LineStrokeWidthSlider2_Changed;
        LineStrokePositionCombo.SelectionChanged += LineStrokePositionCombo_Changed;
        HookToggle(LineStartArrowCheckBox, LineArrow_Changed);
        HookToggle(LineEndArrowCheckBox, LineArrow_Changed);
        HookToggle(LineShadowCheckBox, LineShadowCheckBox_Changed);
        LineShadowAngleSlider.ValueChanged += LineShadowAngleSlider_Changed;
        LineShadowDistanceSlider.ValueChanged += LineShadowDistanceSlider_Changed;
        LineShadowBlurSlider.ValueChanged += LineShadowBlurSlider_Changed;
        LineShadowOpacitySlider.ValueChanged += LineShadowOpacitySlider_Changed;
        LineShadowColorBtn.Click += LineShadowColorBtn_Click;
        HookToggle(LineReflectionCheckBox, LineReflectionCheckBox_Changed);
        LineReflectionOpacitySlider.ValueChanged += LineReflectionOpacitySlider_Changed;
        LineOpacitySlider.ValueChanged += LineOpacitySlider_Changed;

        // Table panel
        TableTabBtn.Click += TableTabBtn_Click;
        TableLayoutTabBtn.Click += TableLayoutTabBtn_Click;
        TableLayerTabBtn.Click += TableLayerTabBtn_Click;
        TableFontSizeCombo.KeyDown += TableFontSizeCombo_KeyDown;
        TableFontSizeCombo.SelectionChanged += TableFontSizeCombo_Changed;
        TableCellBgColorBtn.Click += TableCellBgColorBtn_Click;
        TableCellBgClearBtn.Click += TableCellBgClearBtn_Click;
        TableCellBgResetBtn.Click += TableCellBgResetBtn_Click;
        TableCellTextColorBtn.Click += TableCellTextColorBtn_Click;
        TableCellTextClearBtn.Click += TableCellTextClearBtn_Click;
        TableCellTextResetBtn.Click += TableCellTextResetBtn_Click;
        TableCellBorderColorBtn.Click += TableCellBorderColorBtn_Click;
        TableCellBorderClearBtn.Click += TableCellBorderClearBtn_Click;
        CellStyleSolidBtn.Click += CellBorderStyleBtn_Click;
        CellStyleDashBtn.Click += CellBorderStyleBtn_Click;
        CellStyleDotBtn.Click += CellBorderStyleBtn_Click;
        CellStyleDashDotBtn.Click += CellBorderStyleBtn_Click;
        CellWidthThinBtn.Click += CellBorderWidthBtn_Click;
        CellWidthNormalBtn.Click += CellBorderWidthBtn_Click;
        CellWidthThickBtn.Click += CellBorderWidthBtn_Click;
        CellWidthThickerBtn.Click += CellBorderWidthBtn_Click;
        TableInsertRowBtn.Click += TableInsertRowBtn_Click;
        TableInsertColBtn.Click += TableInsertColBtn_Click;
        TableMergeBtn.Click += TableMergeBtn_Click;
        TableDeleteRowBtn.Click += TableDeleteRowBtn_Click;
        TableDeleteColBtn.Click += TableDeleteColBtn_Click;

        // Video panel
        VideoTabBtn.Click += VideoTabBtn_Click;
        VideoLayoutTabBtn.Click += VideoLayoutTabBtn_Click;
        VideoLayerTabBtn.Click += VideoLayerTabBtn_Click;
        ReplaceVideoBtn.Click += ReplaceVideoBtn_Click;
        PlayOnceBtn.Click += PlayOnceBtn_Click;
        LoopPlayBtn.Click += LoopPlayBtn_Click;

        // Layout panel
        BringToFrontBtn.Click += BringToFrontBtn_Click;
        BringForwardBtn.Click += BringForwardBtn_Click;
        SendBackwardBtn.Click += SendBackwardBtn_Click;
        SendToBackBtn.Click += SendToBackBtn_Click;
        var alignLeftButton = NewButton(AlignLeft_Click);
        var alignHCenterButton = NewButton(AlignHCenter_Click);
        var alignRightButton = NewButton(AlignRight_Click);
        var alignTopButton = NewButton(AlignTop_Click);
        var alignVCenterButton = NewButton(AlignVCenter_Click);
        var alignBottomButton = NewButton(AlignBottom_Click);
        DistributeHorizontalBtn.Click += DistributeHorizontal_Click;
        DistributeVerticalBtn.Click += DistributeVertical_Click;
        var rotateLeftButton = NewButton(RotateLeft_Click);
        var rotateRightButton = NewButton(RotateRight_Click);
        var flipHorizontalButton = NewButton(FlipHorizontal_Click);
        var flipVerticalButton = NewButton(FlipVertical_Click);
        GroupBtn.Click += GroupBtn_Click;
        UngroupBtn.Click += UngroupBtn_Click;
        LockBtn.Click += LockBtn_Click;
        UnlockBtn.Click += UnlockBtn_Click;

        // Page background panel
        PageLayoutTabBtn.Click += PageLayoutTabBtn_Click;
        PageLayerTabBtn.Click += PageLayerTabBtn_Click;
        ChangeLayoutBtn.Click += ChangeLayoutBtn_Click;
        BgColorSwatchBtn.Click += BgColorSwatchBtn_Click;
        MoreBackgroundBtn.Click += MoreBackgroundBtn_Click;
        LocalImageBgBtn.Click += LocalImageBgBtn_Click;
        ApplyThemeBtn.Click += ApplyThemeBtn_Click;
        SavePageAsImageBtn.Click += SavePageAsImageBtn_Click;

        // Home view
        var userAvatarButton = NewButton(UserAvatar_Click);
        LoginRegisterBtn.Click += LoginRegisterBtn_Click;
        OpenVipBtn.Click += OpenVipBtn_Click;
        OpenUserCenterBtn.MouseLeftButtonUp += OpenUserCenterBtn_Click;
        CheckUpdateBtn.MouseLeftButtonUp += CheckUpdateBtn_Click;
        var homeNewFileButton = NewButton(HomeNewFileBtn_Click);
        var homeOpenButton = NewButton(OpenBtn_Click);
        RecentSearchBox.TextChanged += RecentSearchBox_TextChanged;
        var recentSortHeaders = new[]
        {
            NewSortHeader(RecentSortHeader_Click),
            NewSortHeader(RecentSortHeader_Click),
            NewSortHeader(RecentSortHeader_Click),
            NewSortHeader(RecentSortHeader_Click),
        };
        RecentFilesList.SelectionChanged += RecentFilesList_SelectionChanged;
        RecentFilesList.PreviewMouseRightButtonDown += RecentFilesList_PreviewMouseRightButtonDown;

        // Toast
        ToastOverlay.MouseLeftButtonDown += ToastOverlay_MouseLeftButtonDown;
        ToastCard.MouseLeftButtonDown += ToastCard_MouseLeftButtonDown;
        ToastPrimaryBtn.Click += ToastPrimaryBtn_Click;

        // Place the controls, locals included (MainWindow.View.cs)
        BuildTitleBar(appBrandButton, minimizeButton);
        BuildToolBar(new[] { openMenuItem, saveAsMenuItem, importMenuItem, canvasSizeMenuItem }, saveButton, mediaButton,
            textButton, graphArrow, lineArrow, videoButtonMenuItem, testShapesMenuItem, reportButton, reportMenuItems,
            liveQualityItems, teachingSettingsButton);
        BuildImagePanel(imageBorderLabel, imageShadowLabel, imageReflectionLabel);
        BuildTextPanel(textReflectionLabel);
        BuildClosedShapePanel(shapeFillLabel, shapeBorderLabel, shapeShadowLabel, shapeReflectionLabel);
        BuildLayoutPanel(
            new[] { alignLeftButton, alignHCenterButton, alignRightButton, alignTopButton, alignVCenterButton, alignBottomButton },
            new[] { rotateLeftButton, rotateRightButton, flipHorizontalButton, flipVerticalButton });
        BuildEditView(addPageButton);
        BuildHomeView(userAvatarButton, homeNewFileButton, homeOpenButton, recentSortHeaders);
        BuildImagePreview(imagePreviewCloseButton, imagePreviewZoomOutButton, imagePreviewZoomInButton,
            imagePreviewFitButton, imagePreviewActualButton);
        BuildRoot();
    }

    /// <summary>
    /// Both the GPU surface and the CPU surface get the same handlers, so input behaves the same
    /// whichever one is showing. The handlers therefore cannot assume which element the sender is.
    /// </summary>
    private void HookCanvasInput(UIElement canvas)
    {
        // Hook order here decides nothing about delivery order. WPF raises MouseRightButtonDown
        // and MouseRightButtonUp out of MouseDown and MouseUp, so one right-button press reaches
        // both the generic and the right-button handlers. Those handlers must not both act on the
        // same press.
        canvas.MouseWheel += CanvasElement_MouseWheel;
        // Middle and extra buttons reach the canvas only through these generic MouseDown and
        // MouseUp hooks.
        canvas.MouseDown += CanvasElement_MouseDown;
        canvas.MouseUp += CanvasElement_MouseUp;
        // MouseMove fires whether or not a button is held, so drag handling has to keep track of
        // its own press state.
        canvas.MouseMove += CanvasElement_MouseMove;
        canvas.MouseLeave += CanvasElement_MouseLeave;
        // A lost capture, for example from focus moving away mid-drag, arrives without a matching
        // MouseUp. This hook is the only way the handlers hear that a press in progress has ended.
        canvas.LostMouseCapture += CanvasElement_LostMouseCapture;
        canvas.MouseRightButtonDown += CanvasElement_MouseRightButtonDown;
        canvas.MouseRightButtonUp += CanvasElement_MouseRightButtonUp;
    }

    /// <summary>
    /// One handler serves both states, so it has to read IsChecked instead of inferring the new
    /// state from which event fired. Indeterminate is not subscribed, so a three-state box would
    /// not report that state here.
    /// </summary>
    private static void HookToggle(CheckBox checkBox, RoutedEventHandler changed)
    {
        // Checked and Unchecked fire only on a real change. Setting IsChecked to its current value
        // calls nothing, while setting a new value in code does call the handler.
        checkBox.Checked += changed;
        checkBox.Unchecked += changed;
    }

    /// <summary>
    /// Returns a new button with only its click hooked. Placing it in a panel is up to the caller.
    /// Each call attaches the handler once, so calling it twice for one control would need two
    /// separate buttons.
    /// </summary>
    private static Button NewButton(RoutedEventHandler click)
    {
        var button = new Button();
        // Each call adds one subscription to a fresh button, so buttons never share an invocation
        // list.
        button.Click += click;
        return button;
    }

    /// <summary>
    /// Menu-item counterpart of NewButton. Each item carries its own Click subscription, even when
    /// several items share a handler.
    /// </summary>
    private static MenuItem NewMenuItem(RoutedEventHandler click)
    {
        var item = new MenuItem();
        item.Click += click;
        return item;
    }

    /// <summary>
    /// Hooks MouseLeftButtonUp rather than down, so the action fires when the button is released
    /// over the label. A press that starts on the label and is released elsewhere does nothing.
    /// </summary>
    private static StackPanel NewLabelPanel(MouseButtonEventHandler click)
    {
        var panel = new StackPanel();
        // MouseLeftButtonUp bubbles, so a release on any child of the panel reaches this handler,
        // with the panel as sender and the child as OriginalSource.
        panel.MouseLeftButtonUp += click;
        return panel;
    }

    /// <summary>
    /// Sort headers react on button release, the same as the label panels. Four headers share one
    /// handler in InitializeComponent, so the handler must identify the column from the sender.
    /// </summary>
    private static Border NewSortHeader(MouseButtonEventHandler click)
    {
        var header = new Border();
        // A Border is hit-tested only where it or its children paint. If its Background is null, a
        // click in an empty part of the header raises nothing.
        header.MouseLeftButtonUp += click;
        return header;
    }
}
