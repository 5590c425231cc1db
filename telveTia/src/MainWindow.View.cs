/*
 * Builds the main window's whole visual tree in code. Controls held in fields or passed in as
 * parameters get their text, tooltips, sizes, templates and slider ranges, then are placed into
 * grids, stacks and wrap panels. BuildRoot stacks the title bar, toolbar, home and edit views and
 * status bar in four rows, with the image preview and toast overlays laid over all of them.
 * BuildEditView calls BuildCanvasPane and BuildStylePanel, and BuildStylePanel calls several of
 * the per-panel builders. Small static Lay* helpers return their argument so calls can nest
 * inline, and the item templates are built with FrameworkElementFactory, which binds to item
 * properties and attaches the window's handlers to template parts.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace telveTia;

/// <summary>
/// 窗口布局：InitializeComponent 建好控件、挂好事件后，由这里的 Build* 把它们放进窗口，
/// 配上文字、Tag、模板与滑块范围。只摆放，不加行为。
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// Shared by every tab card. The IsDirty binding in CreateTabTemplate uses it to turn true into
    /// Visible and false into Collapsed, so the dot takes no space on a clean tab.
    /// </summary>
    private static readonly BooleanToVisibilityConverter LayBoolToVisibility = new();

    // 色块按钮的 "RRGGBB" 取值（ParseHexColor 读取 Tag）
    private static readonly string[] LaySwatchColors =
    {
        "000000", "7F7F7F", "FFFFFF", "C00000", "FF0000", "FFC000",
        "FFFF00", "92D050", "00B050", "00B0F0", "0070C0", "7030A0",
    };

    // 选项卡按钮：SetTabActive 把 Tag 置为 "1"，此样式据此高亮
    private static readonly Style LayTabStyle = CreateLayTabStyle();

    // ── 整体 ──

    private void BuildRoot()
    {
        Title = "telveTia";
        Width = 1280;
        Height = 800;
        MinWidth = 960;
        MinHeight = 600;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // Without a system caption the window has no built-in minimize, maximize or close buttons;
        // BuildTitleBar labels the title bar's own buttons for these.
        WindowStyle = WindowStyle.None;

        StatusText.Margin = new Thickness(8, 2, 8, 2);
        // StatusText is wrapped in a Border only to give it a background. The status bar has no
        // field of its own and is reachable only through this local.
        var statusBar = new Border { Background = new SolidColorBrush(Color.FromRgb(0xF3, 0xF4, 0xF6)), Child = StatusText };

        // Title bar and toolbar size to their content, the third row takes all remaining height,
        // and the status bar sizes to content at the bottom. At 800 px high, the star row gets 800
        // minus the three auto row heights.
        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition());
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        LayPlace(root, TitleBar, 0);
        LayPlace(root, ToolBar, 1);
        // HomeView and EditView share row 2 and therefore the same cell. EditView is added later,
        // so it draws on top whenever both are visible.
        LayPlace(root, HomeView, 2);
        LayPlace(root, EditView, 2);
        LayPlace(root, statusBar, 3);
        // 图片预览与提示卡覆盖整个窗口
        LayPlace(root, ImagePreviewOverlay, 0);
        // Starting at row 0 and spanning all four rows lets the overlay cover the title bar,
        // toolbar, content and status bar. Its dark backdrop is set in BuildImagePreview.
        Grid.SetRowSpan(ImagePreviewOverlay, 4);
        // ToastOverlay is filled here and then placed after ImagePreviewOverlay, so a toast draws
        // above an open image preview.
        BuildToast();
        LayPlace(root, ToastOverlay, 0);
        Grid.SetRowSpan(ToastOverlay, 4);
        // The root grid becomes the window content only after every child has been placed.
        Content = root;
    }

    /// <summary>
    /// The brand and minimize buttons arrive as parameters, while the maximize button, the close
    /// button and the tab bar are fields.
    /// </summary>
    private void BuildTitleBar(Button appBrandButton, Button minimizeButton)
    {
        LayLabel(appBrandButton, "telveTia", "首页");
        LayLabel(minimizeButton, "—", "最小化");
        LayLabel(MaximizeBtn, "□", "最大化");
        LayLabel(CloseBtn, "✕", "关闭");
        // The tabs use the factory-built template, and the horizontal items panel lays them left
        // to right instead of in the default vertical stack.
        TabBar.ItemTemplate = CreateTabTemplate();
        TabBar.ItemsPanel = LayHorizontalItemsPanel();
        TabBar.VerticalAlignment = VerticalAlignment.Bottom;
        TitleBar.Background = new SolidColorBrush(Color.FromRgb(0xE5, 0xE7, 0xEB));
        // A star index of 1 gives TabBar all the width left after the brand button and the three
        // caption buttons, which keep their natural widths.
        TitleBar.Child = LayColumns(1, appBrandButton, TabBar, minimizeButton, MaximizeBtn, CloseBtn);
    }

    private void BuildToolBar(MenuItem[] fileMenuItems, Button saveButton, Button mediaButton, Button textButton,
        Border graphArrow, Border lineArrow, MenuItem videoButtonMenuItem, MenuItem testShapesMenuItem,
        Button reportButton, MenuItem[] reportMenuItems, MenuItem[] liveQualityItems, Button teachingSettingsButton)
    {
        // 文件 / 汇报 / 直播：各自的 Click 打开按钮自身的 ContextMenu
        LayLabel(FileBtn, "文件 ▾");
        // LayMenu pairs menu items with labels by index, so fileMenuItems must hold no more than
        // the four labels given. The file entries get a null Tag.
        FileBtn.ContextMenu = LayMenu(new ContextMenu(), fileMenuItems,
            ("打开…", null), ("另存为…", null), ("导入 PPT…", null), ("画布尺寸…", null));
        LayLabel(reportButton, "汇报 ▾");
        // Each report entry carries a Tag string next to its Header, so items can be told apart by
        // Tag.
        reportButton.ContextMenu = LayMenu(new ContextMenu(), reportMenuItems,
            ("窗口汇报", "present"), ("全屏汇报", "live-fullscreen"));
        LayLabel(LiveBtn, "直播 ▾");
        // This menu reuses the existing LiveQualityMenu field instead of a new ContextMenu, so the
        // field and LiveBtn's context menu are the same object.
        LiveBtn.ContextMenu = LayMenu(LiveQualityMenu, liveQualityItems,
            ("铺满屏幕", "fill"), ("全屏", "fullscreen"), ("宽 480", "480"),
            ("宽 576", "576"), ("宽 720", "720"), ("宽 1080", "1080"));

        // 图形 / 线条：图标 + 文字 + 下拉箭头（箭头按下时不触发按钮本身）
        LayDrawButton(GraphBtn, GraphBtnIcon, "图形", graphArrow, "图形样式");
        // Both draw buttons get the same layout through LayDrawButton and differ only in icon,
        // caption, arrow border and arrow tooltip.
        LayDrawButton(LineBtn, LineBtnIcon, "线条", lineArrow, "线条样式");

        // 开发工具：ToolsBtn 本身没有 Click，菜单放在按钮里
        videoButtonMenuItem.Header = "插入视频按钮";
        testShapesMenuItem.Header = "插入测试图形";
        // ToolsBtn holds a whole Menu as its content, so the two items open as a submenu of the
        // inner header item. The transparent background lets the button's own look show behind it.
        ToolsBtn.Content = new Menu
        {
            Background = Brushes.Transparent,
            Items = { new MenuItem { Header = "工具 ▾", Items = { videoButtonMenuItem, testShapesMenuItem } } },
        };

        // The hand cursor and tooltip are the only cues that the version text reacts to clicks.
        ToolBarVersionText.Cursor = Cursors.Hand;
        ToolBarVersionText.ToolTip = "检查更新";
        ToolBarVersionText.VerticalAlignment = VerticalAlignment.Center;
        ToolBarVersionText.Margin = new Thickness(8, 0, 8, 0);

        // LayLabel returns its button, so labeling and placing happen in one expression. FileBtn,
        // GraphBtn, LineBtn and ToolsBtn were configured above and go in as they are.
        var tools = LayStack(Orientation.Horizontal,
            FileBtn, LayLabel(saveButton, "保存"), LayLabel(UndoBtn, "↶", "撤销"), LayLabel(RedoBtn, "↷", "重做"),
            LayLabel(mediaButton, "媒体"), LayLabel(textButton, "文本"), GraphBtn, LineBtn,
            LayLabel(IconBtn, "图标"), LayLabel(TableBtn, "表格"), LayLabel(MindMapBtn, "思维导图"), ToolsBtn);
        var session = LayStack(Orientation.Horizontal,
            reportButton, LiveBtn, LayLabel(teachingSettingsButton, "授课设置"), ToolBarVersionText);
        ToolBar.Padding = new Thickness(6, 4, 6, 4);
        ToolBar.Background = new SolidColorBrush(Color.FromRgb(0xF9, 0xFA, 0xFB));
        // Star index 0 lets the tool stack take the spare width, which pushes the session group to
        // the right edge at its natural width.
        ToolBar.Child = LayColumns(0, tools, session);
    }

    /// <summary>
    /// Builds a button's content as icon, caption and a separate arrow Border. Because the arrow is
    /// its own element inside the content, it can carry its own tooltip and mouse handlers.
    /// </summary>
    private void LayDrawButton(Button button, System.Windows.Shapes.Path icon, string text, Border arrow, string arrowTip)
    {
        icon.Width = 18;
        icon.Height = 18;
        // Uniform stretch scales the path geometry to fit the 18 by 18 box without distorting its
        // aspect ratio.
        icon.Stretch = Stretch.Uniform;
        icon.Margin = new Thickness(0, 0, 4, 0);
        // A transparent background, unlike a null one, makes the whole padded arrow area
        // hit-testable and not just the glyph.
        arrow.Background = Brushes.Transparent;
        arrow.Padding = new Thickness(4, 0, 0, 0);
        arrow.ToolTip = arrowTip;
        arrow.Child = new TextBlock { Text = "▾", VerticalAlignment = VerticalAlignment.Center };
        LayLabel(button, LayStack(Orientation.Horizontal, icon, LayText(text), arrow));
    }

    // ── 首页 ──

    private void BuildHomeView(Button userAvatarButton, Button homeNewFileButton, Button homeOpenButton, Border[] sortHeaders)
    {
        LayLabel(userAvatarButton, "头像", "账号");
        // A fixed 64 by 64 square. Left alignment stops the vertical stack's default stretch from
        // widening it to the card's width.
        userAvatarButton.Width = 64;
        userAvatarButton.Height = 64;
        userAvatarButton.HorizontalAlignment = HorizontalAlignment.Left;
        UserAccountText.FontWeight = FontWeights.SemiBold;
        VipBadgeText.Text = "VIP";
        VipBadge.Child = VipBadgeText;
        VipBadge.Background = new SolidColorBrush(Color.FromRgb(0xF5, 0x9E, 0x0B));
        VipBadge.Padding = new Thickness(6, 1, 6, 1);
        VipBadge.HorizontalAlignment = HorizontalAlignment.Left;
        UserHintText.TextWrapping = TextWrapping.Wrap;
        OpenUserCenterBtn.Text = "个人中心";
        CheckUpdateBtn.Text = "检查更新";
        // Both links are TextBlocks rather than buttons, so the hand cursor and underline are
        // their only clickable look.
        foreach (var link in new[] { OpenUserCenterBtn, CheckUpdateBtn })
        {
            link.Cursor = Cursors.Hand;
            link.TextDecorations = TextDecorations.Underline;
            link.Margin = new Thickness(0, 4, 0, 0);
        }
        // The card is an Auto column in LayColumns below, with a fixed width of 240. The recent
        // list beside it gets the remaining width.
        var card = new Border
        {
            Width = 240,
            Background = Brushes.White,
            Padding = new Thickness(16),
            Child = LayStack(Orientation.Vertical,
                userAvatarButton, UserAccountText, UserIdText, VipBadge, UserHintText,
                LayLabel(LoginRegisterBtn, "登录 / 注册"), LayLabel(OpenVipBtn, "开通会员"),
                OpenUserCenterBtn, CheckUpdateBtn, VersionText),
        };

        // 排序表头：Tag 为 RecentSortHeader_Click 读取的列名
        (TextBlock Text, string Caption, string Tag, double Width)[] columns =
        {
            (RecentSortStarHeader, "标记", "Star", 60),
            (RecentSortSizeHeader, "文件大小", "Size", 90),
            (RecentSortUpdatedHeader, "更新时间", "Updated", 140),
            (RecentSortNameHeader, "项目名", "Name", double.NaN),
        };
        // 表头与列表行都靠右停靠：标记、大小、时间，名称占余下宽度
        var headerRow = new DockPanel { Margin = new Thickness(6, 8, 6, 4) };
        // Pairs sortHeaders with columns by index, so at most four headers may be passed. Star
        // docks first and lands at the far right, with Size and Updated to its left. Name has a
        // NaN width, which WPF treats as auto, and as the last child it fills what remains: a 700
        // px row leaves 700 − 12 margin − 60 − 90 − 140 = 398 px.
        for (var i = 0; i < sortHeaders.Length; i++)
        {
            var header = sortHeaders[i];
            var (text, caption, tag, width) = columns[i];
            text.Text = caption;
            header.Tag = tag;
            header.Child = text;
            header.Width = width;
            header.Background = Brushes.Transparent;
            header.Cursor = Cursors.Hand;
            // Only the fixed-width columns dock right. The name header keeps the default dock, but
            // DockPanel's last child always takes the leftover space.
            if (!double.IsNaN(width)) DockPanel.SetDock(header, Dock.Right);
            headerRow.Children.Add(header);
        }

        // Stretch makes each row's DockPanel span the list width, so the right-docked cells line
        // up under the headers.
        RecentFilesList.ItemTemplate = CreateRecentFileTemplate();
        RecentFilesList.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        RecentSearchBox.Width = 240;
        RecentSearchBox.ToolTip = "搜索最近文件";
        var actions = LayStack(Orientation.Horizontal,
            LayLabel(homeNewFileButton, "新建"), LayLabel(homeOpenButton, "打开"), LayText("搜索"), RecentSearchBox);

        // The action bar and the header row size to content, and the file list takes the remaining
        // height.
        var recent = new Grid { Margin = new Thickness(16) };
        recent.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        recent.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        recent.RowDefinitions.Add(new RowDefinition());
        LayPlace(recent, actions, 0);
        LayPlace(recent, headerRow, 1);
        LayPlace(recent, RecentFilesList, 2);

        HomeView.Background = new SolidColorBrush(Color.FromRgb(0xF3, 0xF4, 0xF6));
        HomeView.Children.Add(LayColumns(1, card, recent));
    }

    /// <summary>
    /// Builds the row for a RecentFileItem. On the left are a page-shaped box, the name with an
    /// unavailable badge, and a grey meta line with size, folder hint and tags. On the right are
    /// the flag, size and update time. Every binding is relative to the item, and each part's
    /// Visibility comes straight from an item property.
    /// </summary>
    private static DataTemplate CreateRecentFileTemplate()
    {
        var page = new FrameworkElementFactory(typeof(Border));
        // The outline box takes its width and height from the item, so its shape is set per file.
        page.SetBinding(FrameworkElement.WidthProperty, new Binding(nameof(RecentFileItem.PageIconWidth)));
        page.SetBinding(FrameworkElement.HeightProperty, new Binding(nameof(RecentFileItem.PageIconHeight)));
        page.SetValue(Border.BorderBrushProperty, Brushes.Gray);
        page.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        page.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 8, 0));
        page.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);

        var name = LayBoundText(nameof(RecentFileItem.Name));
        name.SetBinding(TextBlock.ForegroundProperty, new Binding(nameof(RecentFileItem.NameForeground)));
        name.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
        var missing = new FrameworkElementFactory(typeof(TextBlock));
        missing.SetValue(TextBlock.TextProperty, "文件不可用");
        missing.SetValue(TextBlock.ForegroundProperty, Brushes.Red);
        missing.SetBinding(UIElement.VisibilityProperty, new Binding(nameof(RecentFileItem.MissingBadgeVisibility)));

        // Inner template for one tag. The path-less Binding binds Text to the tag object itself,
        // that is, to each element of the Tags collection.
        var tag = new FrameworkElementFactory(typeof(TextBlock));
        tag.SetBinding(TextBlock.TextProperty, new Binding());
        tag.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 6, 0));
        var tags = new FrameworkElementFactory(typeof(ItemsControl));
        // Tags show as a horizontal ItemsControl. Its tooltip and visibility are bound on the
        // group, so an item can hide all of its tags at once.
        tags.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(nameof(RecentFileItem.Tags)));
        tags.SetValue(ItemsControl.ItemsPanelProperty, LayHorizontalItemsPanel());
        tags.SetValue(ItemsControl.ItemTemplateProperty, new DataTemplate { VisualTree = tag });
        tags.SetBinding(FrameworkElement.ToolTipProperty, new Binding(nameof(RecentFileItem.TagsToolTip)));
        tags.SetBinding(UIElement.VisibilityProperty, new Binding(nameof(RecentFileItem.HasTagsVisibility)));

        var dir = LayBoundText(nameof(RecentFileItem.DirHint));
        dir.SetBinding(UIElement.VisibilityProperty, new Binding(nameof(RecentFileItem.DirHintVisibility)));
        var meta = LayFactoryStack(Orientation.Horizontal, LayBoundText(nameof(RecentFileItem.PageSizeText)), dir, tags);
        // A foreground set on the StackPanel is inherited by the text blocks inside that set none
        // of their own, which greys the size, folder and tag texts in one place.
        meta.SetValue(TextBlock.ForegroundProperty, Brushes.Gray);
        meta.SetBinding(UIElement.VisibilityProperty, new Binding(nameof(RecentFileItem.MetaVisibility)));

        // Nesting order: the page box, then a vertical stack with the name line (name plus missing
        // badge) over the meta line.
        var nameCell = LayFactoryStack(Orientation.Horizontal, page,
            LayFactoryStack(Orientation.Vertical, LayFactoryStack(Orientation.Horizontal, name, missing), meta));

        var flag = new FrameworkElementFactory(typeof(TextBlock));
        flag.SetValue(TextBlock.TextProperty, "⚑");
        flag.SetValue(TextBlock.FontSizeProperty, 16.0);
        flag.SetBinding(TextBlock.ForegroundProperty, new Binding(nameof(RecentFileItem.FlagBrush)));
        flag.SetBinding(FrameworkElement.ToolTipProperty, new Binding(nameof(RecentFileItem.StarToolTip)));

        // Cell widths 60, 90 and 140 match the header widths in BuildHomeView. The same dock-right
        // order of flag, size and time keeps each cell under its header. nameCell is appended last
        // so that it fills the rest.
        var row = new FrameworkElementFactory(typeof(DockPanel));
        foreach (var (cell, width) in new[]
        {
            (flag, 60.0),
            (LayBoundText(nameof(RecentFileItem.SizeText)), 90.0),
            (LayBoundText(nameof(RecentFileItem.UpdatedText)), 140.0),
        })
        {
            cell.SetValue(FrameworkElement.WidthProperty, width);
            cell.SetValue(DockPanel.DockProperty, Dock.Right);
            cell.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            row.AppendChild(cell);
        }
        row.AppendChild(nameCell);

        var card = new FrameworkElementFactory(typeof(Border));
        card.SetBinding(Border.BackgroundProperty, new Binding(nameof(RecentFileItem.RowBackground)));
        card.SetBinding(Border.BorderBrushProperty, new Binding(nameof(RecentFileItem.RowBorderBrush)));
        card.SetBinding(FrameworkElement.ToolTipProperty, new Binding(nameof(RecentFileItem.RowToolTip)));
        // The card has only a bottom border, so stacked rows show one separator line between them.
        card.SetValue(Border.BorderThicknessProperty, new Thickness(0, 0, 0, 1));
        card.SetValue(Border.PaddingProperty, new Thickness(6, 4, 6, 4));
        card.AppendChild(row);
        return new DataTemplate { VisualTree = card };
    }

    // ── 标签页 ──

    private DataTemplate CreateTabTemplate()
    {
        // The close and card handlers are instance methods of the window, which is why this
        // template builder is not static.
        var title = LayBoundText(nameof(TabItem.Title));
        var dirty = new FrameworkElementFactory(typeof(TextBlock));
        dirty.SetValue(TextBlock.TextProperty, "●");
        dirty.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        dirty.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 6, 0));
        // IsDirty passes through the shared converter, so true shows the dot and false collapses
        // it.
        dirty.SetBinding(UIElement.VisibilityProperty, new Binding(nameof(TabItem.IsDirty)) { Converter = LayBoolToVisibility });

        var close = new FrameworkElementFactory(typeof(Button));
        close.SetValue(ContentControl.ContentProperty, "✕");
        close.SetValue(FrameworkElement.ToolTipProperty, "关闭");
        // The button marks the mouse-down as handled, so pressing ✕ runs TabCloseBtn_Click without
        // also reaching the card's MouseLeftButtonDown handler.
        close.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(TabCloseBtn_Click));

        // 点卡片切换、点 ✕ 关闭：两个处理器都从 DataContext 取 TabItem
        var card = new FrameworkElementFactory(typeof(Border), "TabCard");
        // The factory was given the name "TabCard" so that the active trigger below can target
        // this Border by TargetName.
        card.SetValue(Border.PaddingProperty, new Thickness(10, 4, 4, 4));
        // A transparent background, not a null one, lets clicks in the padding hit the card. It is
        // also the value the active trigger replaces.
        card.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        card.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 2, 0));
        card.AddHandler(UIElement.MouseLeftButtonDownEvent, new MouseButtonEventHandler(TabItem_MouseLeftButtonDown));
        card.AppendChild(LayFactoryStack(Orientation.Horizontal, title, dirty, close));

        var template = new DataTemplate { VisualTree = card };
        // While IsActive is true, the trigger's white background outranks the template's
        // transparent one. When IsActive turns false, the trigger value drops away and Transparent
        // returns.
        var active = new DataTrigger { Binding = new Binding(nameof(TabItem.IsActive)), Value = true };
        active.Setters.Add(new Setter(Border.BackgroundProperty, Brushes.White, "TabCard"));
        template.Triggers.Add(active);
        return template;
    }

    // ── 编辑视图 ──

    private void BuildEditView(Button addPageButton)
    {
        LayLabel(addPageButton, "＋ 新建页面");
        addPageButton.Margin = new Thickness(4);
        // Extended selection lets the user select several pages with Shift and Ctrl.
        PageList.SelectionMode = SelectionMode.Extended;
        PageList.ItemTemplate = CreatePageThumbTemplate();
        // With the horizontal scrollbar disabled, items are measured at the list's width instead
        // of growing sideways.
        ScrollViewer.SetHorizontalScrollBarVisibility(PageList, ScrollBarVisibility.Disabled);
        // The page column has MinWidth 140 but is an Auto column in LayColumns, so it widens to
        // the widest thumbnail card.
        var pageColumn = new Grid { MinWidth = 140 };
        pageColumn.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        pageColumn.RowDefinitions.Add(new RowDefinition());
        LayPlace(pageColumn, addPageButton, 0);
        LayPlace(pageColumn, PageList, 1);

        // The canvas pane and style panel are filled before the columns are assembled. Index 1
        // makes CanvasPane stretch between the auto page column and the 300 px style panel.
        BuildCanvasPane();
        BuildStylePanel();
        StylePanel.Width = 300;
        EditView.Children.Add(LayColumns(1, pageColumn, CanvasPane, StylePanel));
    }

    /// <summary>
    /// Each page row shows its number on the left and a box bound to the item's thumbnail size. The
    /// box is overlaid by a ＋ button in its bottom-right corner.
    /// </summary>
    private DataTemplate CreatePageThumbTemplate()
    {
        var thumb = new FrameworkElementFactory(typeof(Image));
        thumb.SetBinding(Image.SourceProperty, new Binding(nameof(PageThumbItem.Thumb)));
        var box = new FrameworkElementFactory(typeof(Border));
        box.SetBinding(FrameworkElement.WidthProperty, new Binding(nameof(PageThumbItem.ThumbBoxWidth)));
        box.SetBinding(FrameworkElement.HeightProperty, new Binding(nameof(PageThumbItem.ThumbBoxHeight)));
        box.SetValue(Border.BackgroundProperty, Brushes.White);
        box.SetValue(Border.BorderBrushProperty, Brushes.LightGray);
        box.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        box.AppendChild(thumb);

        // 缩略图右下角的「＋」：Tag 即本页的 PageThumbItem（ThumbAddBtn_Click 读取）
        var add = new FrameworkElementFactory(typeof(Button));
        add.SetValue(ContentControl.ContentProperty, "＋");
        add.SetValue(FrameworkElement.ToolTipProperty, "在此页后新建页面");
        add.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Right);
        add.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Bottom);
        add.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 2, 2));
        add.SetBinding(FrameworkElement.TagProperty, new Binding());
        add.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(ThumbAddBtn_Click));
        // A Grid with two children in its only cell stacks them, so the add button lies over the
        // thumbnail box.
        var face = new FrameworkElementFactory(typeof(Grid));
        face.AppendChild(box);
        face.AppendChild(add);

        var number = LayBoundText(nameof(PageThumbItem.Number));
        number.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Top);

        // 卡片：按下记录起点、移动超过阈值开始拖动、放下时按 DataContext 调整页序
        var card = new FrameworkElementFactory(typeof(Border));
        // AllowDrop makes the card a drop target for ThumbCard_Drop. The transparent background
        // keeps its padding hit-testable for presses and drops.
        card.SetValue(UIElement.AllowDropProperty, true);
        card.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        card.SetValue(Border.PaddingProperty, new Thickness(2));
        // The preview (tunnelling) mouse-down fires before the inner ＋ button handles the press,
        // so the drag start point is recorded even when the press lands on that button.
        card.AddHandler(UIElement.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(ThumbCard_PreviewMouseLeftButtonDown));
        card.AddHandler(UIElement.MouseMoveEvent, new MouseEventHandler(ThumbCard_MouseMove));
        card.AddHandler(UIElement.DropEvent, new DragEventHandler(ThumbCard_Drop));
        card.AppendChild(LayFactoryStack(Orientation.Horizontal, number, face));
        return new DataTemplate { VisualTree = card };
    }

    /// <summary>
    /// Later children of a panel draw above earlier ones, so the fill order below puts the GPU
    /// canvas at the bottom and the scrollbars on top.
    /// </summary>
    private void BuildCanvasPane()
    {
        // 叠放次序：画布（GPU / CPU）、媒体控件层、预览、选区、参考线、调试、裁剪确认、提示、滚动条
        CanvasPane.ClipToBounds = true;
        // The CPU canvas starts collapsed, so only CanvasElement shows at first.
        CanvasElementCpu.Visibility = Visibility.Collapsed;
        // These overlays only draw. With hit testing off, mouse input passes through them to the
        // layers beneath.
        foreach (UIElement overlay in new UIElement[] { PreviewOverlay, SelectionOverlay, GuideOverlay, ClickDebugOverlay })
            overlay.IsHitTestVisible = false;
        LayLabel(CropFloatConfirmBtn, "✓ 确认裁剪");
        CropFloatConfirmBtn.Visibility = Visibility.Collapsed;
        // The confirm button is the layer's only child and starts collapsed, so CropFloatLayer
        // shows nothing until the button is made visible.
        CropFloatLayer.Children.Add(CropFloatConfirmBtn);
        GpuFallbackText.TextWrapping = TextWrapping.Wrap;
        GpuFallbackNotice.Child = GpuFallbackText;
        GpuFallbackNotice.Visibility = Visibility.Collapsed;
        GpuFallbackNotice.Background = new SolidColorBrush(Color.FromRgb(0xFF, 0xF8, 0xE1));
        GpuFallbackNotice.Padding = new Thickness(10, 6, 10, 6);
        GpuFallbackNotice.Margin = new Thickness(0, 8, 0, 0);
        GpuFallbackNotice.HorizontalAlignment = HorizontalAlignment.Center;
        GpuFallbackNotice.VerticalAlignment = VerticalAlignment.Top;
        CanvasVScrollBar.Orientation = Orientation.Vertical;
        CanvasVScrollBar.HorizontalAlignment = HorizontalAlignment.Right;
        CanvasHScrollBar.Orientation = Orientation.Horizontal;
        CanvasHScrollBar.VerticalAlignment = VerticalAlignment.Bottom;
        LayFill(CanvasPane, CanvasElement, CanvasElementCpu, MediaOverlay, PreviewOverlay, SelectionOverlay,
            GuideOverlay, ClickDebugOverlay, CropFloatLayer, GpuFallbackNotice, CanvasVScrollBar, CanvasHScrollBar);
    }

    // ── 样式面板 ──

    private void BuildStylePanel()
    {
        // Fills the line, table, video, mind-map and page-background panels. The image, text,
        // closed-shape and layout builders take parameters and are not called from this method.
        BuildLinePanel();
        BuildTablePanel();
        BuildVideoPanel();
        BuildMindMapPanel();
        BuildPageBackgroundPanel();
        // LayerGhostLayer sits above LayerListPanel inside LayerListHost. With hit testing off it
        // never blocks clicks on the list under it.
        LayFill(LayerPanel, LayHeader("图层"), LayFill(LayerListHost, LayerListPanel, LayerGhostLayer));
        LayerGhostLayer.IsHitTestVisible = false;

        // 各面板互为兄弟、一次只显示一个（UpdateStylePanelVisibility）；
        // TextSubPanel 紧随 ClosedShapePanel（MoveTextSubPanelAfterClosedShapePanel）
        var panels = LayFill(new StackPanel { Margin = new Thickness(8) },
            ImagePanel, TextPanel, ClosedShapePanel, TextSubPanel, LinePanel, TablePanel, VideoPanel,
            MindMapPanel, PageBackgroundPanel, LayoutPanel, LayerPanel);
        // Every panel starts collapsed, so the style column is empty until a panel is shown.
        foreach (UIElement panel in panels.Children)
            panel.Visibility = Visibility.Collapsed;
        StylePanel.Background = Brushes.White;
        StylePanel.BorderBrush = Brushes.LightGray;
        StylePanel.BorderThickness = new Thickness(1, 0, 0, 0);
        // Horizontal scrolling is disabled, so the stack is measured at the 300 px column width
        // less margins and border. Wrap panels inside then break into lines instead of widening.
        StylePanel.Child = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = panels,
        };
    }

    /// <summary>
    /// The three StackPanel parameters become clickable group titles through LayHeaderRow, one each
    /// for border, shadow and reflection.
    /// </summary>
    private void BuildImagePanel(StackPanel borderLabel, StackPanel shadowLabel, StackPanel reflectionLabel)
    {
        LayFill(ImageStylePresetPanel,
            LayLabel(ImageStyleNoneBtn, "无", "无样式"), LayLabel(ImageStyleBorderBtn, "边框"),
            LayLabel(ImageStyleShadowBtn, "阴影"), LayLabel(ImageStyleReflectBtn, "倒影"));
        // The border width row holds a 0 to 20 slider, and ImageBorderContent starts collapsed.
        LayFill(ImageBorderContent, LayRow("粗细", LaySlider(BorderWidthSlider, 0, 20), BorderWidthValue));
        ImageBorderContent.Visibility = Visibility.Collapsed;

        // Filling is split into several LayFill calls because helpers such as LayShadowRows return
        // arrays, and a params call cannot mix single elements with an array.
        LayFill(ImageSubPanel,
            LayHeader("快速样式"), ImageStylePresetPanel,
            LayHeaderRow(new Grid(), borderLabel, ImageBorderArrow, "边框", LayLabel(ImageBorderPresetBtn, "无", "边框外形")),
            LayPopup(ImageBorderPopup, ImageBorderPresetBtn, ImageBorderPresetPanel),
            ImageBorderContent,
            LayHeaderRow(new Grid(), shadowLabel, ImageShadowArrow, "阴影", LayLabel(ImageShadowBtn, "无", "阴影预设")),
            LayPopup(ImageShadowPopup, ImageShadowBtn, ImageShadowPresetPanel));
        // This call leaves collapsed at its default, so all four image shadow rows start hidden.
        LayFill(ImageSubPanel, LayShadowRows(
            ImageShadowAngleRow, ImageShadowAngleSlider, ImageShadowAngleValue,
            ImageShadowDistanceRow, ImageShadowDistanceSlider, ImageShadowDistanceValue,
            ImageShadowBlurRow, ImageShadowBlurSlider, ImageShadowBlurValue,
            ImageShadowOpacityRow, ImageShadowOpacitySlider, ImageShadowOpacityValue));
        LayFill(ImageSubPanel,
            LayDetail(LayRow(ImageShadowColorRow, "颜色", LayColorButton(ImageShadowColorBtn, "阴影颜色"))),
            LayHeaderRow(new Grid(), reflectionLabel, ImageReflectionArrow, "倒影", LayLabel(ImageReflectionBtn, "无", "倒影预设")),
            LayPopup(ImageReflectionPopup, ImageReflectionBtn, ImageReflectionPresetPanel),
            LayDetail(LayRow(ImageReflectionOpacityRow, "不透明度", LaySlider(ImageReflectionOpacitySlider, 0, 1), ImageReflectionOpacityValue)),
            LayDetail(LayRow(ImageReflectionDistanceRow, "距离", LaySlider(ImageReflectionDistanceSlider, 0, 50), ImageReflectionDistanceValue)),
            LayRow("不透明度", LaySlider(OpacitySlider, 0, 1), OpacityValue),
            LayWrap(LayLabel(CropBtn, "裁剪"), LayLabel(RemoveBgBtn, "抠除背景")),
            LayFill(CropConfirmPanel, LayLabel(CropShapeBtn, "圆形裁剪"), LayLabel(CropCancelBtn, "取消裁剪")),
            LayFill(RemoveBgConfirmPanel, LayLabel(RemoveBgConfirmBtn, "完成抠图"), LayLabel(RemoveBgCancelBtn, "取消")));
        // The crop and background-removal confirmation panels lay their buttons side by side and
        // start hidden.
        CropConfirmPanel.Orientation = Orientation.Horizontal;
        CropConfirmPanel.Visibility = Visibility.Collapsed;
        RemoveBgConfirmPanel.Orientation = Orientation.Horizontal;
        RemoveBgConfirmPanel.Visibility = Visibility.Collapsed;

        // ImagePanel holds its tab strip and then ImageSubPanel, in that order.
        LayFill(ImagePanel, LayTabs((ImageTabBtn, "图片"), (LayoutTabBtn, "布局"), (ImageLayerTabBtn, "图层")), ImageSubPanel);
    }

    private void BuildTextPanel(StackPanel reflectionLabel)
    {
        // TextPanel gets only its tab strip. TextSubPanel is filled below, but it is a sibling in
        // the style panel list, not a child of TextPanel.
        LayFill(TextPanel, LayTabs((TextTabBtn, "文字"), (TextLayoutTabBtn, "布局"), (TextLayerTabBtn, "图层")));
        TextShadowCheckBox.Content = "阴影";
        LayFill(TextSubPanel,
            LayHeader("艺术字"), TextWordArtPanel,
            LayHeader("字体"),
            LayWrap(LayLabel(FormatBrushBtn, "格式刷"), LayLabel(BoldBtn, "B", "加粗"), LayLabel(ItalicBtn, "I", "倾斜"),
                LayLabel(UnderlineBtn, "U", "下划线"), LayLabel(StrikeBtn, "S", "删除线"),
                LayLabel(TextFontSizeUpBtn, "A+", "增大字号"), LayLabel(TextFontSizeDownBtn, "A-", "减小字号")));
        // LayFontRows also makes the size and character-spacing combos editable.
        LayFill(TextSubPanel, LayFontRows(FontFamilyCombo, TextFontSizeCombo, TextFontSizeHint,
            TextLineSpacingModeCombo, TextLineSpacingInputBox, TextLineSpacingValue, TextCharSpacingCombo));
        LayFill(TextSubPanel, LayAlignButtons(AlignLeftBtn, AlignCenterBtn, AlignRightBtn, VAlignTopBtn, VAlignMiddleBtn, VAlignBottomBtn));
        LayFill(TextSubPanel, LayParagraphRows(TextParaBeforeSlider, TextParaBeforeValue, TextParaAfterSlider, TextParaAfterValue));
        LayFill(TextSubPanel,
            LayHeader("颜色"), LayRow("文字颜色", LayLabel(FontColorBtn, "A", "字体颜色")), LaySwatches(QuickColor_Click),
            LayRow("填充", LayItems(TextFillPatternCombo, "纯色")),
            LayRow("不透明度", LaySlider(TextFillOpacitySlider, 0, 1), TextFillOpacityValue));
        LayFill(TextSubPanel, LayOutlineRows(TextOutlineNoneBtn, TextOutlineColorBtn, TextOutlineStyleCombo,
            TextOutlineWidthSlider, TextOutlineWidthValue, TextOutlineOpacitySlider, TextOutlineOpacityValue));
        LayFill(TextSubPanel, LayHeader("阴影"), LayWrap(TextShadowCheckBox, LayColorButton(ShadowColorBtn, "阴影颜色")));
        // Text shadow rows use the non-collapsing overload, so they are visible after the build.
        LayFill(TextSubPanel, LayShadowRows(TextShadowAngleSlider, TextShadowAngleValue,
            TextShadowDistanceSlider, TextShadowDistanceValue, TextShadowBlurSlider, TextShadowBlurValue,
            TextShadowOpacitySlider, TextShadowOpacityValue));
        // The reflection header here is the named TextReflectionHeaderRow field rather than a
        // fresh Grid, so other code can reach the whole row.
        LayFill(TextSubPanel,
            LayHeaderRow(TextReflectionHeaderRow, reflectionLabel, TextReflectionArrow, "倒影", LayLabel(TextReflectionBtn, "无", "倒影预设")),
            LayPopup(TextReflectionPopup, TextReflectionBtn, TextReflectionPresetPanel),
            LayDetail(LayRow(TextReflectionOpacityRow, "不透明度", LaySlider(TextReflectionOpacitySlider, 0, 1), TextReflectionOpacityValue)),
            LayDetail(LayRow(TextReflectionDistanceRow, "距离", LaySlider(TextReflectionDistanceSlider, 0, 50), TextReflectionDistanceValue)),
            LayRow("不透明度", LaySlider(TextOpacitySlider, 0, 1), TextOpacityValue));
    }

    /// <summary>
    /// ClosedShapePanel holds the tab strip and two sub-panels: ShapeSubPanel for the shape and
    /// ShapeTextSubPanel for its text.
    /// </summary>
    private void BuildClosedShapePanel(StackPanel fillLabel, StackPanel borderLabel, StackPanel shadowLabel, StackPanel reflectionLabel)
    {
        LayFill(ClosedShapePanel,
            LayTabs((ShapeTabBtn, "形状"), (ShapeTextTabBtn, "文字"), (ShapeLayoutTabBtn, "布局"), (ShapeLayerTabBtn, "图层")),
            ShapeSubPanel, ShapeTextSubPanel);

        // 形状：填充、轮廓、阴影、倒影、不透明度、更换图标
        ShapeBorderStrokeDetail.Visibility = Visibility.Collapsed;
        // The inner stroke width and position form a block of their own, placed after the inner
        // stroke color row.
        LayFill(ShapeBorderStrokeDetail,
            LayRow("粗细", LaySlider(ShapeBorderStrokeWidthSlider, 0, 20), ShapeBorderStrokeWidthValue),
            LayRow("位置", LayStrokePositions(ShapeBorderStrokePositionCombo)));
        // The fill and outline header rows pass a swatch row as below, so the swatches sit in the
        // header's second row across both columns.
        LayFill(ShapeSubPanel,
            LayHeader("快速样式"), QuickColorPanel,
            LayHeaderRow(new Grid(), fillLabel, ShapeFillArrow, "填充", LayColorButton(ShapeFillColorBtn, "填充颜色"),
                LaySwatches(ShapeFillColor_Click)),
            LayDetail(LayRow(ShapeFillOpacityRow, "不透明度", LaySlider(ShapeFillOpacitySlider, 0, 1), ShapeFillOpacityValue)),
            ShapeFillBorderSeparator,
            LayHeaderRow(ShapeBorderHeaderRow, borderLabel, ShapeBorderArrow, "轮廓", LayColorButton(ShapeBorderColorBtn, "轮廓颜色"),
                LaySwatches(ShapeBorderColor_Click)),
            LayDetail(LayRow(ShapeBorderOpacityRow, "不透明度", LaySlider(ShapeBorderOpacitySlider, 0, 1), ShapeBorderOpacityValue)),
            LayDetail(LayRow(ShapeStrokeWidthRow, "粗细", LaySlider(ShapeStrokeWidthSlider, 0, 20), ShapeStrokeWidthValue)),
            LayDetail(LayRow(ShapeBorderStyleRow, "线型", ShapeBorderStyleCombo)),
            LayDetail(LayRow(ShapeBorderStrokeRow, "内描边", LayColorButton(ShapeBorderStrokeColorBtn, "内描边颜色"))),
            ShapeBorderStrokeDetail,
            ShapeBorderShadowSeparator,
            LayHeaderRow(ShapeShadowHeaderRow, shadowLabel, ShapeShadowArrow, "阴影", LayLabel(ShapeShadowBtn, "无", "阴影预设")),
            LayPopup(ShapeShadowPopup, ShapeShadowBtn, ShapeShadowPresetPanel),
            LayDetail(LayRow(ShapeShadowColorRow, "颜色", LayColorButton(ShapeShadowColorBtn, "阴影颜色"))));
        LayFill(ShapeSubPanel, LayShadowRows(
            ShapeShadowAngleRow, ShapeShadowAngleSlider, ShapeShadowAngleValue,
            ShapeShadowDistanceRow, ShapeShadowDistanceSlider, ShapeShadowDistanceValue,
            ShapeShadowBlurRow, ShapeShadowBlurSlider, ShapeShadowBlurValue,
            ShapeShadowOpacityRow, ShapeShadowOpacitySlider, ShapeShadowOpacityValue));
        // A fixed 300 px height stops the icon picker from growing with its content inside the
        // scrolling style column.
        IconChangePicker.Height = 300;
        LayFill(IconChangePanel, IconChangeSeparator, LayHeader("更换图标"), IconChangePicker);
        IconChangePanel.Visibility = Visibility.Collapsed;
        // IconChangePanel goes last and starts collapsed.
        LayFill(ShapeSubPanel,
            ShapeShadowReflectionSeparator,
            LayHeaderRow(ShapeReflectionHeaderRow, reflectionLabel, ShapeReflectionArrow, "倒影", LayLabel(ShapeReflectionBtn, "无", "倒影预设")),
            LayPopup(ShapeReflectionPopup, ShapeReflectionBtn, ShapeReflectionPresetPanel),
            LayDetail(LayRow(ShapeReflectionOpacityRow, "不透明度", LaySlider(ShapeReflectionOpacitySlider, 0, 1), ShapeReflectionOpacityValue)),
            LayDetail(LayRow(ShapeReflectionDistanceRow, "距离", LaySlider(ShapeReflectionDistanceSlider, 0, 50), ShapeReflectionDistanceValue)),
            ShapeReflectionOpacitySeparator,
            LayRow("不透明度", LaySlider(ShapeOpacitySlider, 0, 1), ShapeOpacityValue),
            IconChangePanel);

        // 形状文字
        LayFill(ShapeTextSubPanel,
            ShapeWordArtPanel,
            LayWrap(LayLabel(ShapeTextBoldBtn, "B", "加粗"), LayLabel(ShapeTextItalicBtn, "I", "倾斜"),
                LayLabel(ShapeTextUnderlineBtn, "U", "下划线"), LayLabel(ShapeTextStrikeBtn, "S", "删除线"),
                LayLabel(ShapeTextFontSizeUpBtn, "A+", "增大字号"), LayLabel(ShapeTextFontSizeDownBtn, "A-", "减小字号")));
        // Same font rows as the text panel, built from this panel's own combos.
        LayFill(ShapeTextSubPanel, LayFontRows(ShapeTextFontFamilyCombo, ShapeTextFontSizeCombo, ShapeTextFontSizeHint,
            ShapeTextLineSpacingModeCombo, ShapeTextLineSpacingInputBox, ShapeTextLineSpacingValue, ShapeTextCharSpacingCombo));
        LayFill(ShapeTextSubPanel, LayAlignButtons(ShapeTextAlignLeftBtn, ShapeTextAlignCenterBtn, ShapeTextAlignRightBtn,
            ShapeTextVAlignTopBtn, ShapeTextVAlignMiddleBtn, ShapeTextVAlignBottomBtn));
        LayFill(ShapeTextSubPanel, LayParagraphRows(ShapeTextParaBeforeSlider, ShapeTextParaBeforeValue,
            ShapeTextParaAfterSlider, ShapeTextParaAfterValue));
        LayFill(ShapeTextSubPanel,
            LayHeader("颜色"), LayRow("文字颜色", LayColorButton(ShapeTextColorBtn, "文字颜色")), LaySwatches(ShapeTextColor_Click),
            LayRow("填充", LayItems(ShapeTextFillPatternCombo, "纯色")),
            LayRow("不透明度", LaySlider(ShapeTextFillOpacitySlider, 0, 1), ShapeTextFillOpacityValue));
        LayFill(ShapeTextSubPanel, LayOutlineRows(ShapeTextOutlineNoneBtn, ShapeTextOutlineColorBtn, ShapeTextOutlineStyleCombo,
            ShapeTextOutlineWidthSlider, ShapeTextOutlineWidthValue, ShapeTextOutlineOpacitySlider, ShapeTextOutlineOpacityValue));
    }

    private void BuildLinePanel()
    {
        // The second width slider and the position combo live in LineStrokeDetail, which starts
        // hidden.
        LineStrokeDetail.Visibility = Visibility.Collapsed;
        LayFill(LineStrokeDetail,
            LayRow("粗细", LaySlider(LineStrokeWidthSlider2, 0, 20), LineStrokeWidthValue2),
            LayRow("位置", LayStrokePositions(LineStrokePositionCombo)));
        LineStartArrowCheckBox.Content = "起点箭头";
        LineEndArrowCheckBox.Content = "终点箭头";
        LineShadowCheckBox.Content = "阴影";
        LineReflectionCheckBox.Content = "倒影";
        // The main width slider runs from 0.5 to 20, so a line cannot be set thinner than 0.5
        // through it, and an unset Value of 0 is coerced to 0.5.
        LayFill(LineSubPanel,
            LayHeader("快速样式"), LineQuickColorPanel,
            LayRow("颜色", LayColorButton(LineColorBtn, "线条颜色")), LaySwatches(LineColor_Click),
            LayRow("粗细", LaySlider(LineStrokeWidthSlider, 0.5, 20), LineStrokeWidthValue),
            LayRow("线型", LineStyleCombo),
            LayRow("颜色浓度", LaySlider(LineColorOpacitySlider, 0, 1), LineColorOpacityValue),
            LayRow("内描边", LayColorButton(LineStrokeColorBtn, "内描边颜色")),
            LineStrokeDetail,
            LayWrap(LineStartArrowCheckBox, LineEndArrowCheckBox),
            LayHeader("阴影"), LayWrap(LineShadowCheckBox, LayColorButton(LineShadowColorBtn, "阴影颜色")),
            LaySwatches(ShadowColor_Click));
        LayFill(LineSubPanel, LayShadowRows(LineShadowAngleSlider, LineShadowAngleValue,
            LineShadowDistanceSlider, LineShadowDistanceValue, LineShadowBlurSlider, LineShadowBlurValue,
            LineShadowOpacitySlider, LineShadowOpacityValue));
        LayFill(LineSubPanel,
            LayHeader("倒影"), LineReflectionCheckBox,
            LayRow("不透明度", LaySlider(LineReflectionOpacitySlider, 0, 1), LineReflectionOpacityValue),
            LayRow("整体", LaySlider(LineOpacitySlider, 0, 1), LineOpacityValue));
        // The tab strip comes first, then LineSubPanel, as in the other element panels.
        LayFill(LinePanel, LayTabs((LineTabBtn, "线条"), (LineLayoutTabBtn, "布局"), (LineLayerTabBtn, "图层")), LineSubPanel);
    }

    private void BuildTablePanel()
    {
        // 边框样式 Tag 为 CellBorderStyle 的数值，粗细 Tag 为磅值（CellBorderStyleBtn_Click / CellBorderWidthBtn_Click 读取）
        (Button Button, string Text, string Tag)[] cellButtons =
        {
            (CellStyleSolidBtn, "实线", "0"), (CellStyleDashBtn, "虚线", "1"),
            (CellStyleDotBtn, "点线", "2"), (CellStyleDashDotBtn, "点划线", "3"),
            (CellWidthThinBtn, "0.5 磅", "0.5"), (CellWidthNormalBtn, "1 磅", "1"),
            (CellWidthThickBtn, "2 磅", "2"), (CellWidthThickerBtn, "4 磅", "4"),
        };
        // Each button is labeled and tagged in one pass, then placed by the two wrap rows below in
        // the order of this list.
        foreach (var (button, text, tag) in cellButtons)
        {
            LayLabel(button, text);
            button.Tag = tag;
        }
        // Editable, so a size that is not in the list can be typed.
        TableFontSizeCombo.IsEditable = true;
        LayFill(TableSubPanel,
            LayHeader("表格样式"), TableColorSchemePanel, TableRowCountText, TableSelectionText,
            LayRow("字号", TableFontSizeCombo),
            LayHeader("单元格底色"),
            LayWrap(LayColorButton(TableCellBgColorBtn, "底色"), LayLabel(TableCellBgClearBtn, "无填充"), LayLabel(TableCellBgResetBtn, "恢复默认")),
            LayHeader("文字颜色"),
            LayWrap(LayColorButton(TableCellTextColorBtn, "文字颜色"), LayLabel(TableCellTextClearBtn, "无颜色"), LayLabel(TableCellTextResetBtn, "恢复默认")),
            LayHeader("边框"),
            LayWrap(LayColorButton(TableCellBorderColorBtn, "边框颜色"), LayLabel(TableCellBorderClearBtn, "无边框")),
            LayWrap(CellStyleSolidBtn, CellStyleDashBtn, CellStyleDotBtn, CellStyleDashDotBtn),
            LayWrap(CellWidthThinBtn, CellWidthNormalBtn, CellWidthThickBtn, CellWidthThickerBtn),
            LayHeader("行与列"),
            LayWrap(LayLabel(TableInsertRowBtn, "插入行"), LayLabel(TableInsertColBtn, "插入列"), LayLabel(TableMergeBtn, "合并单元格"),
                LayLabel(TableDeleteRowBtn, "删除行"), LayLabel(TableDeleteColBtn, "删除列")));
        LayFill(TablePanel, LayTabs((TableTabBtn, "表格"), (TableLayoutTabBtn, "布局"), (TableLayerTabBtn, "图层")), TableSubPanel);
    }

    private void BuildVideoPanel()
    {
        VideoNameText.TextWrapping = TextWrapping.Wrap;
        LayFill(VideoSubPanel, VideoNameText,
            LayWrap(LayLabel(ReplaceVideoBtn, "替换视频"), LayLabel(PlayOnceBtn, "播放一次"), LayLabel(LoopPlayBtn, "循环播放")));
        LayFill(VideoPanel, LayTabs((VideoTabBtn, "视频"), (VideoLayoutTabBtn, "布局"), (VideoLayerTabBtn, "图层")), VideoSubPanel);
    }

    private void BuildMindMapPanel()
    {
        MindMapNodeStyleBtnText.Text = "节点";
        MindMapNodeStyleBtnPreview.Child = MindMapNodeStyleBtnText;
        MindMapNodeStyleBtnPreview.BorderThickness = new Thickness(1);
        MindMapNodeStyleBtnPreview.Padding = new Thickness(8, 2, 8, 2);
        MindMapNodeStyleBtn.ToolTip = "节点样式";
        MindMapConnectorBtnPreview.Width = 86;
        MindMapConnectorBtnPreview.Height = 22;
        MindMapConnectorBtn.ToolTip = "连线样式";
        // Setting Rows to 1 puts each grid's cells on a single line.
        foreach (var grid in new[] { MindMapInsertPanel, MindMapMovePanel, MindMapMediaPanel, MindMapExtrasPanel })
            grid.Rows = 1;
        MindMapExtrasHint.TextWrapping = TextWrapping.Wrap;
        MindMapExtrasHint.Visibility = Visibility.Collapsed;
        // Each Popup takes no space in the stack. Its child renders in a separate popup anchored
        // below its PlacementTarget.
        LayFill(MindMapStyleSubPanel,
            LayHeader("配色"), MindMapColorPanel,
            LayHeader("样式"),
            LayWrap(LayLabel(MindMapNodeStyleBtn, MindMapNodeStyleBtnPreview), LayLabel(MindMapConnectorBtn, MindMapConnectorBtnPreview),
                LayLabel(MindMapGrowBtn, "放大"), LayLabel(MindMapShrinkBtn, "缩小")),
            LayPopup(MindMapNodeStylePopup, MindMapNodeStyleBtn, MindMapNodeStylePanel),
            LayPopup(MindMapConnectorPopup, MindMapConnectorBtn, MindMapConnectorPanel),
            LayHeader("插入"), MindMapInsertPanel,
            LayHeader("移动"), MindMapMovePanel,
            LayHeader("附件"), MindMapMediaPanel, MindMapAttachmentList,
            LayHeader("更多"), MindMapExtrasPanel, MindMapExtrasHint);
        LayFill(MindMapPanel, LayTabs((MindMapStyleTabBtn, "样式"), (MindMapLayerTabBtn, "图层")), MindMapStyleSubPanel, MindMapLayerSubPanel);
    }

    private void BuildPageBackgroundPanel()
    {
        LayoutPreviewCanvas.Width = 120;
        LayoutPreviewCanvas.Height = 90;
        LayoutDescText.TextWrapping = TextWrapping.Wrap;
        BgStatusText.TextWrapping = TextWrapping.Wrap;
        SaveImageVipHint.TextWrapping = TextWrapping.Wrap;
        // The three style swatches become 22 px squares with a light border, plus a right and
        // bottom gap for the wrap row.
        foreach (var swatch in new[] { BgStyleSwatch1, BgStyleSwatch2, BgStyleSwatch3 })
        {
            swatch.Width = 22;
            swatch.Height = 22;
            swatch.Margin = new Thickness(0, 0, 4, 4);
            swatch.BorderBrush = Brushes.LightGray;
            swatch.BorderThickness = new Thickness(1);
        }
        LayFill(PageLayoutSubPanel,
            LayHeader("版式"),
            new Border
            {
                BorderBrush = Brushes.LightGray,
                BorderThickness = new Thickness(1),
                HorizontalAlignment = HorizontalAlignment.Left,
                Child = LayoutPreviewCanvas,
            },
            LayoutDescText, LayLabel(ChangeLayoutBtn, "更换版式"),
            LayHeader("背景"),
            LayWrap(LayColorButton(BgColorSwatchBtn, "背景颜色"), BgStyleSwatch1, BgStyleSwatch2, BgStyleSwatch3),
            LayWrap(LayLabel(MoreBackgroundBtn, "更多背景"), LayLabel(LocalImageBgBtn, "本地图片")),
            LayLabel(ApplyThemeBtn, "应用到全部页面"), BgStatusText,
            LayHeader("导出"), LayLabel(SavePageAsImageBtn, "本页另存为图片"), SaveImageVipHint);
        LayFill(PageBackgroundPanel, LayTabs((PageLayoutTabBtn, "页面"), (PageLayerTabBtn, "图层")), PageLayoutSubPanel);
    }

    /// <summary>
    /// Labels come from the string arrays by index, so alignButtons may hold at most six buttons
    /// and turnButtons at most four. Each set is then placed in its given order.
    /// </summary>
    private void BuildLayoutPanel(Button[] alignButtons, Button[] turnButtons)
    {
        string[] alignTexts = { "左对齐", "水平居中", "右对齐", "顶端对齐", "垂直居中", "底端对齐" };
        string[] turnTexts = { "向左旋转 90°", "向右旋转 90°", "水平翻转", "垂直翻转" };
        for (var i = 0; i < alignButtons.Length; i++) LayLabel(alignButtons[i], alignTexts[i]);
        for (var i = 0; i < turnButtons.Length; i++) LayLabel(turnButtons[i], turnTexts[i]);
        LayFill(LayoutPanel,
            LayHeader("层次"),
            LayWrap(LayLabel(BringToFrontBtn, "置于顶层"), LayLabel(BringForwardBtn, "上移一层"),
                LayLabel(SendBackwardBtn, "下移一层"), LayLabel(SendToBackBtn, "置于底层")),
            LayHeader("对齐与分布"), LayWrap(alignButtons),
            LayWrap(LayLabel(DistributeHorizontalBtn, "横向分布"), LayLabel(DistributeVerticalBtn, "纵向分布")),
            LayHeader("旋转与翻转"), LayWrap(turnButtons),
            LayHeader("组合与锁定"),
            LayWrap(LayLabel(GroupBtn, "组合"), LayLabel(UngroupBtn, "取消组合"), LayLabel(LockBtn, "锁定"), LayLabel(UnlockBtn, "解锁")));
    }

    // ── 图片预览与提示 ──

    private void BuildImagePreview(Button close, Button zoomOut, Button zoomIn, Button fit, Button actual)
    {
        // 平移量以预览层左上角为原点，图片置于画布左上角，先缩放再平移
        ImagePreviewPicture.RenderTransform = new TransformGroup { Children = { ImagePreviewScale, ImagePreviewTranslate } };
        // The picture sits at the top-left of a clipping Canvas, so scaled or panned parts beyond
        // the overlay's bounds are cut off.
        var stage = new Canvas { ClipToBounds = true, Children = { ImagePreviewPicture } };
        ImagePreviewTitle.Foreground = Brushes.White;
        ImagePreviewZoomText.Foreground = Brushes.White;
        ImagePreviewZoomText.Margin = new Thickness(12, 0, 12, 0);
        ImagePreviewTitle.VerticalAlignment = VerticalAlignment.Center;
        ImagePreviewZoomText.VerticalAlignment = VerticalAlignment.Center;
        var bar = LayStack(Orientation.Horizontal, ImagePreviewTitle, ImagePreviewZoomText,
            LayLabel(zoomOut, "－", "缩小"), LayLabel(zoomIn, "＋", "放大"), LayLabel(fit, "适应窗口"),
            LayLabel(actual, "1:1", "原始大小"), LayLabel(close, "✕", "关闭"));
        bar.HorizontalAlignment = HorizontalAlignment.Center;
        bar.VerticalAlignment = VerticalAlignment.Top;
        bar.Margin = new Thickness(0, 12, 0, 0);
        // Alpha 0xCC of 0xFF makes the black backdrop about 80% opaque.
        ImagePreviewOverlay.Background = new SolidColorBrush(Color.FromArgb(0xCC, 0, 0, 0));
        // IsManipulationEnabled lets the overlay receive touch manipulation events, and Focusable
        // lets it take keyboard focus.
        ImagePreviewOverlay.IsManipulationEnabled = true;
        ImagePreviewOverlay.Focusable = true;
        ImagePreviewOverlay.Visibility = Visibility.Collapsed;
        // The stage comes first and the bar second in the same grid cell, so the control bar draws
        // above the image.
        ImagePreviewOverlay.Child = new Grid { Children = { stage, bar } };
    }

    /// <summary>
    /// Places the card in the bottom-right corner, 16 px from the right and 40 px from the bottom.
    /// It is at most 360 px wide, and its message text wraps.
    /// </summary>
    private void BuildToast()
    {
        ToastTitle.FontWeight = FontWeights.SemiBold;
        ToastMessage.TextWrapping = TextWrapping.Wrap;
        ToastMessage.Margin = new Thickness(0, 4, 0, 8);
        ToastActionPanel.Orientation = Orientation.Horizontal;
        ToastActionPanel.HorizontalAlignment = HorizontalAlignment.Right;
        // The action panel starts with only the primary button, aligned right.
        LayFill(ToastActionPanel, LayLabel(ToastPrimaryBtn, "查看"));
        ToastCard.Background = Brushes.White;
        ToastCard.BorderBrush = Brushes.LightGray;
        ToastCard.BorderThickness = new Thickness(1);
        ToastCard.Padding = new Thickness(14);
        ToastCard.MaxWidth = 360;
        ToastCard.Margin = new Thickness(0, 0, 16, 40);
        ToastCard.HorizontalAlignment = HorizontalAlignment.Right;
        ToastCard.VerticalAlignment = VerticalAlignment.Bottom;
        ToastCard.Child = LayStack(Orientation.Vertical, ToastTitle, ToastMessage, ToastActionPanel);
        // 透明底色让点击卡片以外处也落到 ToastOverlay 上
        ToastOverlay.Background = Brushes.Transparent;
        ToastOverlay.Visibility = Visibility.Collapsed;
        ToastOverlay.Children.Add(ToastCard);
    }

    // ── 成组的行 ──

    private static UIElement[] LayFontRows(ComboBox family, ComboBox size, TextBlock sizeHint,
        ComboBox spacingMode, TextBox spacingInput, TextBlock spacingValue, ComboBox charSpacing)
    {
        // 字号与字间距可输入；行距下拉的次序即 LineSpacingMode（单/1.5/双/固定/倍）
        size.IsEditable = true;
        charSpacing.IsEditable = true;
        // The rows come back as an array, so the caller adds all five with one LayFill call.
        return new UIElement[]
        {
            LayRow("字体", family),
            LayRow("字号", size, sizeHint),
            LayRow("行距", LayItems(spacingMode, "单倍", "1.5 倍", "双倍", "固定值", "多倍")),
            LayRow("行距值", spacingInput, spacingValue),
            LayRow("字间距", charSpacing),
        };
    }

    /// <summary>
    /// Both center buttons show the same glyph. Only their tooltips tell horizontal from vertical
    /// centering.
    /// </summary>
    private static WrapPanel LayAlignButtons(Button left, Button center, Button right, Button top, Button middle, Button bottom)
        => LayWrap(LayLabel(left, "左", "左对齐"), LayLabel(center, "中", "居中"), LayLabel(right, "右", "右对齐"),
            LayLabel(top, "上", "顶端对齐"), LayLabel(middle, "中", "垂直居中"), LayLabel(bottom, "下", "底端对齐"));

    /// <summary>
    /// The space-before and space-after sliders both run from 0 to 100.
    /// </summary>
    private static UIElement[] LayParagraphRows(Slider before, TextBlock beforeValue, Slider after, TextBlock afterValue)
        => new UIElement[]
        {
            LayRow("段前", LaySlider(before, 0, 100), beforeValue),
            LayRow("段后", LaySlider(after, 0, 100), afterValue),
        };

    /// <summary>
    /// Items are appended on every call, so each style combo must pass through here only once or
    /// every style will be listed twice.
    /// </summary>
    private UIElement[] LayOutlineRows(Button none, Button color, ComboBox style, Slider width, TextBlock widthValue,
        Slider opacity, TextBlock opacityValue)
    {
        // 线型下拉的次序即 StrokeStyleKind
        foreach (var name in ShapeBorderStyleNames) style.Items.Add(name);
        return new UIElement[]
        {
            LayHeader("轮廓"),
            LayWrap(LayLabel(none, "无轮廓"), LayColorButton(color, "轮廓颜色")),
            LayRow("线型", style),
            LayRow("粗细", LaySlider(width, 0, 10), widthValue),
            LayRow("不透明度", LaySlider(opacity, 0, 1), opacityValue),
        };
    }

    private static UIElement[] LayShadowRows(Grid angleRow, Slider angle, TextBlock angleValue,
        Grid distanceRow, Slider distance, TextBlock distanceValue, Grid blurRow, Slider blur, TextBlock blurValue,
        Grid opacityRow, Slider opacity, TextBlock opacityValue, bool collapsed = true)
    {
        // Each named row Grid is filled in place by LayRow. The slider ranges are 0 to 360 for
        // angle, 0 to 50 for distance and blur, and 0 to 1 for opacity.
        var rows = new[]
        {
            LayRow(angleRow, "角度", LaySlider(angle, 0, 360), angleValue),
            LayRow(distanceRow, "距离", LaySlider(distance, 0, 50), distanceValue),
            LayRow(blurRow, "模糊", LaySlider(blur, 0, 50), blurValue),
            LayRow(opacityRow, "不透明度", LaySlider(opacity, 0, 1), opacityValue),
        };
        // 可折叠分组的明细行初始收起，由分组标题展开
        if (collapsed)
            foreach (var row in rows) LayDetail(row);
        // The same row objects are returned whether or not they were collapsed, ready for the
        // caller's LayFill.
        return rows;
    }

    // 不折叠的阴影行（文字、线条）
    private static UIElement[] LayShadowRows(Slider angle, TextBlock angleValue, Slider distance, TextBlock distanceValue,
        Slider blur, TextBlock blurValue, Slider opacity, TextBlock opacityValue)
        => LayShadowRows(new Grid(), angle, angleValue, new Grid(), distance, distanceValue,
            new Grid(), blur, blurValue, new Grid(), opacity, opacityValue, collapsed: false);

    /// <summary>
    /// The three positions are added in fixed order, so the selected index is 0, 1 or 2 in this
    /// order.
    /// </summary>
    private static ComboBox LayStrokePositions(ComboBox combo) => LayItems(combo, "外侧", "居中", "内侧");

    // ── 小工具 ──

    private static Style CreateLayTabStyle()
    {
        // A frozen brush can be shared by every button the style reaches and skips change
        // tracking.
        var activeBrush = new SolidColorBrush(Color.FromRgb(0x4A, 0x90, 0xE2));
        activeBrush.Freeze();
        var style = new Style(typeof(Button));
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(10, 3, 10, 3)));
        style.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(0, 0, 2, 0)));
        // Matches only when Tag equals the string "1"; an integer 1 would not match. As with any
        // style trigger, its Background loses to a Background set directly on the button.
        var active = new Trigger { Property = FrameworkElement.TagProperty, Value = "1" };
        active.Setters.Add(new Setter(Control.BackgroundProperty, activeBrush));
        active.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.White));
        style.Triggers.Add(active);
        return style;
    }

    private static WrapPanel LayTabs(params (Button Tab, string Text)[] tabs)
    {
        // The strip is a WrapPanel, so tabs move onto another line when the panel is narrow.
        var strip = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
        foreach (var (tab, text) in tabs)
        {
            tab.Content = text;
            tab.Style = LayTabStyle;
            strip.Children.Add(tab);
        }
        return strip;
    }

    /// <summary>
    /// Always overwrites Padding and Margin, so callers that need other spacing set it afterwards,
    /// as BuildEditView and LayHeaderRow do. A null tip leaves any existing ToolTip in place, and
    /// content may be a string or an element tree.
    /// </summary>
    private static Button LayLabel(Button button, object content, string? tip = null)
    {
        button.Content = content;
        if (tip != null) button.ToolTip = tip;
        button.Padding = new Thickness(6, 2, 6, 2);
        button.Margin = new Thickness(0, 0, 4, 4);
        return button;
    }

    // 颜色按钮：代码以 Background 显示当前颜色
    private static Button LayColorButton(Button button, string tip)
    {
        // The ▾ glyph is the only content. MinWidth 44 leaves room for the Background color to
        // show, and left alignment stops grid cells from stretching the button.
        LayLabel(button, "▾", tip);
        button.MinWidth = 44;
        button.HorizontalAlignment = HorizontalAlignment.Left;
        return button;
    }

    private static WrapPanel LaySwatches(RoutedEventHandler click)
    {
        // Each call builds new buttons, one per LaySwatchColors entry (12 in all), all wired to
        // the same click handler.
        var panel = new WrapPanel { Margin = new Thickness(0, 2, 0, 4) };
        foreach (var hex in LaySwatchColors)
        {
            var swatch = NewButton(click);
            // Tag keeps the bare six hex digits, while the tooltip and brush add "#". For example,
            // "7F7F7F" becomes "#7F7F7F", which parses as an opaque color with each channel at
            // 0x7F.
            swatch.Tag = hex;
            swatch.ToolTip = "#" + hex;
            swatch.Width = 18;
            swatch.Height = 18;
            swatch.Margin = new Thickness(1);
            swatch.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#" + hex));
            panel.Children.Add(swatch);
        }
        return panel;
    }

    private static ContextMenu LayMenu(ContextMenu menu, MenuItem[] items, params (string Header, string? Tag)[] labels)
    {
        // The loop runs over items, so labels must have at least as many entries, and extra labels
        // are ignored. Header and Tag are copied from labels[i] to items[i], and the items are
        // added in array order.
        for (var i = 0; i < items.Length; i++)
        {
            items[i].Header = labels[i].Header;
            items[i].Tag = labels[i].Tag;
            menu.Items.Add(items[i]);
        }
        return menu;
    }

    private static Popup LayPopup(Popup popup, UIElement target, Panel content)
    {
        // MaxWidth 240 makes wrap panels inside break into lines. StaysOpen false closes the popup
        // when a click lands outside it.
        content.MaxWidth = 240;
        popup.PlacementTarget = target;
        popup.Placement = PlacementMode.Bottom;
        popup.StaysOpen = false;
        popup.Child = new Border
        {
            Background = Brushes.White,
            BorderBrush = Brushes.Gray,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(6),
            Child = content,
        };
        return popup;
    }

    private static ComboBox LayItems(ComboBox combo, params string[] items)
    {
        // Appends in argument order, so each choice's index is its position among the arguments.
        foreach (var item in items) combo.Items.Add(item);
        return combo;
    }

    private static Slider LaySlider(Slider slider, double minimum, double maximum)
    {
        // Value is left alone, and WPF coerces the current Value into the new range: a Value of 0
        // with a range of 0.5 to 20 reads back as 0.5.
        slider.Maximum = maximum;
        slider.Minimum = minimum;
        slider.VerticalAlignment = VerticalAlignment.Center;
        return slider;
    }

    // 标签 | 控件 | 数值 三列一行；row 为已声明的行时就地填充
    private static Grid LayRow(Grid row, string label, UIElement control, TextBlock? value = null)
    {
        // Adds a 72 px label column, a star control column and a 56 px value column. Columns are
        // added rather than replaced, so a second call on the same Grid would give it six columns.
        row.Margin = new Thickness(0, 2, 0, 2);
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(72) });
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(56) });
        row.Children.Add(LayText(label));
        // The label stays in column 0 by default, so only the control and the value need explicit
        // columns.
        Grid.SetColumn(control, 1);
        row.Children.Add(control);
        if (value != null)
        {
            value.Margin = new Thickness(6, 0, 0, 0);
            value.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(value, 2);
            row.Children.Add(value);
        }
        return row;
    }

    /// <summary>
    /// Builds a fresh Grid for rows that no field needs to reach.
    /// </summary>
    private static Grid LayRow(string label, UIElement control, TextBlock? value = null) => LayRow(new Grid(), label, control, value);

    // 可折叠分组的标题：箭头与文字放进 NewLabelPanel 建好的面板，右侧为分组按钮，下方可附色块
    private static Grid LayHeaderRow(Grid row, StackPanel label, TextBlock arrow, string text, Button button, UIElement? below = null)
    {
        // The arrow starts as the right-pointing triangle. The title panel gets a transparent
        // background so the whole title, not just its glyphs, receives clicks.
        arrow.Text = "▸";
        arrow.Margin = new Thickness(0, 0, 4, 0);
        label.Orientation = Orientation.Horizontal;
        label.Background = Brushes.Transparent;
        label.Cursor = Cursors.Hand;
        label.VerticalAlignment = VerticalAlignment.Center;
        LayFill(label, arrow, new TextBlock { Text = text, FontWeight = FontWeights.SemiBold });
        row.Margin = new Thickness(0, 8, 0, 2);
        // Column 0 takes the free width and column 1 sizes to the button. The second row holds the
        // optional below element and stays empty without it.
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        row.Children.Add(label);
        Grid.SetColumn(button, 1);
        button.Margin = new Thickness(0);
        row.Children.Add(button);
        if (below != null)
        {
            Grid.SetRow(below, 1);
            Grid.SetColumnSpan(below, 2);
            row.Children.Add(below);
        }
        return row;
    }

    private static T LayDetail<T>(T row) where T : UIElement
    {
        // Generic, so the element comes back with its own type and can be placed or assigned
        // inline.
        row.Visibility = Visibility.Collapsed;
        return row;
    }

    /// <summary>
    /// Used for row labels and inline captions: centered vertically, with a 6 px gap on the right.
    /// </summary>
    private static TextBlock LayText(string text)
        => new() { Text = text, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };

    /// <summary>
    /// Section headers get 8 px above and 4 px below, which separates the groups in the style
    /// panels.
    /// </summary>
    private static TextBlock LayHeader(string text)
        => new() { Text = text, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 4) };

    private static T LayFill<T>(T panel, params UIElement[] children) where T : Panel
    {
        // Children are added in argument order, and panel is returned as its own type T. A WPF
        // element can have only one parent, so no child may already sit in another panel.
        foreach (var child in children) panel.Children.Add(child);
        return panel;
    }

    /// <summary>
    /// Wraps LayFill with a new StackPanel in the given orientation.
    /// </summary>
    private static StackPanel LayStack(Orientation orientation, params UIElement[] children)
        => LayFill(new StackPanel { Orientation = orientation }, children);

    private static WrapPanel LayWrap(params UIElement[] children) => LayFill(new WrapPanel(), children);

    // 各列自适应宽度，仅 starIndex 一列占满余下宽度
    private static Grid LayColumns(int starIndex, params UIElement[] children)
    {
        // One column per child, in order. Only starIndex is 1*, and the rest are Auto, so
        // LayColumns(1, a, b, c) gives Auto | * | Auto and b gets the width a and c leave. A
        // starIndex outside the range makes every column Auto.
        var grid = new Grid();
        for (var i = 0; i < children.Length; i++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = i == starIndex ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });
            Grid.SetColumn(children[i], i);
            grid.Children.Add(children[i]);
        }
        return grid;
    }

    private static void LayPlace(Grid grid, UIElement child, int row)
    {
        // Sets only the row, so the child stays in column 0.
        Grid.SetRow(child, row);
        grid.Children.Add(child);
    }

    private static ItemsPanelTemplate LayHorizontalItemsPanel()
    {
        // Each call returns a new template whose StackPanel lays generated items left to right.
        var panel = new FrameworkElementFactory(typeof(StackPanel));
        panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        return new ItemsPanelTemplate(panel);
    }

    private static FrameworkElementFactory LayBoundText(string path)
    {
        var text = new FrameworkElementFactory(typeof(TextBlock));
        // The path is relative to the templated item's DataContext, so the same helper serves the
        // recent-file, tab and page-thumbnail templates.
        text.SetBinding(TextBlock.TextProperty, new Binding(path));
        text.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        text.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 8, 0));
        return text;
    }

    private static FrameworkElementFactory LayFactoryStack(Orientation orientation, params FrameworkElementFactory[] children)
    {
        // Builds a StackPanel factory and appends the child factories in order, mirroring LayStack
        // for templates.
        var stack = new FrameworkElementFactory(typeof(StackPanel));
        stack.SetValue(StackPanel.OrientationProperty, orientation);
        foreach (var child in children) stack.AppendChild(child);
        return stack;
    }
}
