/*
 * A WPF panel for choosing an icon: the full icon list is read once, then a source tab, a category
 * tab and a delayed keyword search each narrow it through RefreshIconList. Matches are cut into
 * rows of seven and shown through a row template whose host rebuilds its buttons whenever its
 * DataContext changes. Each button's preview comes from one of several paths: SVG rendered with
 * Skia, a drawn crescent, a shape fallback, or decoded image bytes. Bitmaps are kept in a
 * per-instance cache. Clicking an icon raises IconSelected and then RequestClose, and _isClosing
 * stops RequestClose from firing a second time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Elvavio.Engine.Core;
using Elvavio.Engine.Document;
using Elvavio.Engine.Persistence;

namespace telveTia;

/// <summary>
/// 图标插入面板：顶部来源切换 + 分类标签 + 搜索，下方按行虚拟化的图标网格。
/// 支持「形状库」（手绘矢量图标）与「图标库」（材质图标）两个来源标签。
/// </summary>
public partial class IconInsertDialog : UserControl
{
    /// <summary>
    /// Raised with the clicked icon before RequestClose, so subscribers get the icon before the
    /// panel asks to be closed.
    /// </summary>
    public event Action<IconInfo>? IconSelected;
    /// <summary>
    /// Raised at most once per instance, because CloseDialog sets _isClosing and nothing resets it.
    /// </summary>
    public event Action? RequestClose;

    /// <summary>
    /// Queried only once, in the constructor; later filtering works on the stored list and does not
    /// query the store again.
    /// </summary>
    private readonly IconStore _store = new();
    /// <summary>完整图标列表（启动时加载一次）。</summary>
    private readonly List<IconInfo> _allIcons;
    /// <summary>防止关闭后重复触发。</summary>
    private bool _isClosing;

    /// <summary>来源标记：内置形状库（手绘矢量）。</summary>
    private const string SourceBuiltin = "builtin";
    /// <summary>来源标记：材质图标库（MDI 图片）。</summary>
    private const string SourceMaterial = "material";
    /// <summary>来源标记：常用（在每个来源下都显示）。</summary>
    private const string SourceCommon = "common";
    /// <summary>「常用」分类名（与 IconSceneClassifier 的展示名一致）。</summary>
    private const string CommonCategory = "常用";

    /// <summary>视图顶部的来源切换标签（形状 / 图标）。</summary>
    private static readonly (string Label, string Key)[] Sources = new[]
    {
        ("形状", SourceBuiltin),
        ("图标", SourceMaterial),
    };

    /// <summary>
    /// An empty string selects the 全部 tab, whose Tag is also "", and is passed as-is to
    /// IconSceneClassifier.MatchesCategory.
    /// </summary>
    private string _currentCategory = "";
    private string _currentKeyword = "";
    /// <summary>
    /// BuildSourceButtons compares each button's key with this value to decide which one starts
    /// highlighted.
    /// </summary>
    private string _currentSource = SourceMaterial;   // 默认材质图标库
    /// <summary>
    /// Created lazily on the first keystroke and reused afterwards; the Unloaded handler stops it.
    /// </summary>
    private DispatcherTimer? _searchDebounce;

    public IconInsertDialog()
    {
        // The template is set before RefreshIconList assigns ItemsSource, so the first rows are
        // already built with BuildRowPanel.
        InitializeComponent();

        // 行模板：每个列表项是一行图标，复用容器时只切换 DataContext
        IconList.ItemTemplate = BuildRowTemplate();

        // The result of this empty query is the only data every later filter and count reads, so
        // it must be loaded before the two builders and the refresh below.
        _allIcons = _store.QueryIcons("", "");

        BuildSourceButtons();
        BuildCategoryButtons();
        RefreshIconList();

        // Stops a pending debounce tick so it cannot refresh the list after the control leaves the
        // tree.
        Unloaded += (_, _) => { _searchDebounce?.Stop(); };
    }

    /// <summary>
    /// 构建顶部来源切换按钮（形状 / 图标）。
    /// </summary>
    private void BuildSourceButtons()
    {
        // Clearing first means a second call replaces the buttons instead of adding duplicates.
        SourcePanel.Children.Clear();
        foreach (var (label, key) in Sources)
        {
            // Tag carries the source key so SwitchSource can find and restyle each button by
            // comparing tags.
            var btn = new Button
            {
                Content = label,
                Margin = new Thickness(0, 0, 6, 0),
                Padding = new Thickness(14, 5, 14, 5),
                FontSize = 13,
                Cursor = Cursors.Hand,
                BorderThickness = new Thickness(0),
                Tag = key,
            };
            ApplySourceButtonStyle(btn, key == _currentSource);
            btn.Click += (_, _) =>
            {
                // Clicking the source that is already active does nothing, so the current category
                // and search are kept.
                if (_currentSource == key) return;
                _currentSource = key;
                SwitchSource();
            };
            SourcePanel.Children.Add(btn);
        }
    }

    /// <summary>
    /// 设置来源切换按钮选中态视觉效果（深蓝底白字 / 灰底深字）。
    /// </summary>
    private static void ApplySourceButtonStyle(Button btn, bool selected)
    {
        // Each call creates new brushes; selected buttons get a dark blue background, unselected
        // ones a light grey one.
        btn.Background = selected
            ? new SolidColorBrush(Color.FromRgb(0x2b, 0x5b, 0x9e))
            : new SolidColorBrush(Color.FromRgb(0xf0, 0xf2, 0xf5));
        btn.Foreground = selected
            ? Brushes.White
            : new SolidColorBrush(Color.FromRgb(0x37, 0x41, 0x51));
        btn.FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal;
    }

    /// <summary>
    /// 切换来源：高亮按钮 / 重置分类与搜索 / 刷新列表。
    /// </summary>
    private void SwitchSource()
    {
        // 更新来源按钮的选中态
        foreach (var child in SourcePanel.Children)
        {
            // Only Button children with a string Tag are restyled; any other child is left as it
            // is.
            if (child is Button b && b.Tag is string key)
                ApplySourceButtonStyle(b, key == _currentSource);
        }

        // Category and keyword are cleared because the next source has its own category set, and
        // the old category may not exist there.
        _currentCategory = "";
        _currentKeyword = "";
        SearchBox.Text = "";

        // Tabs are rebuilt before the refresh, so the 全部 tab (category "") comes out selected and
        // shows counts for the new source.
        BuildCategoryButtons();
        RefreshIconList();
    }

    /// <summary>
    /// 构建当前来源的分类标签栏：[全部] + 按当前来源统计的场景分类。
    /// </summary>
    private void BuildCategoryButtons()
    {
        CategoryPanel.Children.Clear();

        // 统计当前来源下各分类的图标数
        var sourceIcons = _allIcons.Where(i => i.Source == _currentSource || i.Source == SourceCommon);
        // sourceIcons is a lazy query, so this Count and the foreach below each enumerate
        // _allIcons again; common-source icons are counted under every source, matching
        // RefreshIconList.
        int allCount = sourceIcons.Count();

        CategoryPanel.Children.Add(MakeCategoryTab("全部", "", allCount));
        // Counts per category name, for example icons with [常用, 交通] and [交通] give 常用 = 1 and 交通 =
        // 2.
        var catCounts = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var icon in sourceIcons)
        {
            foreach (var cat in icon.Categories)
                catCounts[cat] = catCounts.TryGetValue(cat, out var c) ? c + 1 : 1;
        }

        // 材质图标库按场景分类的登记顺序展示，未登记的分类按名称排在末尾；
        // 形状库的分类直接按名称排序。
        IEnumerable<string> sortedKeys;
        if (_currentSource == SourceMaterial)
        {
            // Registered names come first in DisplayOrder order, but only those with at least one
            // icon; unregistered names follow, sorted by current culture.
            sortedKeys = IconSceneClassifier.DisplayOrder.Where(catCounts.ContainsKey)
                .Concat(catCounts.Keys.Where(k => !IconSceneClassifier.DisplayOrder.Contains(k))
                                 .OrderBy(k => k, StringComparer.CurrentCulture));
        }
        else
        {
            // Shape-library categories have no registered order, so they are sorted by name only.
            sortedKeys = catCounts.Keys.OrderBy(k => k, StringComparer.CurrentCulture);
        }

        // 「常用」置顶
        if (catCounts.ContainsKey(CommonCategory))
            sortedKeys = new[] { CommonCategory }.Concat(sortedKeys.Where(c => c != CommonCategory));

        // If 常用 is present it is moved first, so keys [A, 常用, B] produce tabs 常用, A, B; each tab
        // shows its count from catCounts.
        foreach (string cat in sortedKeys)
            CategoryPanel.Children.Add(MakeCategoryTab(cat, cat, catCounts[cat]));
    }

    /// <summary>
    /// Tag holds the category, which RefreshCategoryTabs compares with _currentCategory; the 全部 tab
    /// passes "" as its category.
    /// </summary>
    private Button MakeCategoryTab(string text, string category, int count)
    {
        var btn = new Button
        {
            Content = BuildTabContent(text, count),
            Style = (Style)FindResource("CategoryTabStyle"),
            Tag = category,
        };
        // Styled at creation so a rebuilt tab bar already marks the current category.
        ApplyCategoryTabStyle(btn, category == _currentCategory);
        btn.Click += (_, _) =>
        {
            // Clicking the active tab does nothing, so the list is not refreshed without a change.
            if (_currentCategory == category) return;
            _currentCategory = category;
            // Existing tabs are only restyled, not rebuilt, so their counts and order stay as they
            // are.
            RefreshCategoryTabs();
            RefreshIconList();
        };
        return btn;
    }

    /// <summary>构建标签按钮内容：文字 + 数量（数量稍淡）。</summary>
    private static StackPanel BuildTabContent(string text, int count)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        // A zero count adds no number, so an empty source shows a bare 全部 label.
        if (count > 0)
        {
            panel.Children.Add(new TextBlock
            {
                Text = count.ToString(),
                FontSize = 11,
                Opacity = 0.55,
                Margin = new Thickness(4, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
            });
        }
        return panel;
    }

    private static void ApplyCategoryTabStyle(Button btn, bool selected)
    {
        // 选中态蓝字粗体 + 底部蓝色下划线；未选中态灰字细体。
        // 下划线通过模板内的 Underline Border 控制（见 CategoryTabStyle）。
        var selectedBrush = new SolidColorBrush(Color.FromRgb(0x2b, 0x5b, 0x9e));
        // Unselected tabs use a grey foreground; the same selected blue is used for both the text
        // and the underline.
        var normalBrush = new SolidColorBrush(Color.FromRgb(107, 114, 128));
        btn.Foreground = selected ? selectedBrush : normalBrush;
        btn.FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal;

        // 控制模板里的下划线可见性
        btn.ApplyTemplate();
        // ApplyTemplate is called first so FindName can find the Underline Border before the
        // button is shown; if the style has no such element, only the text style changes.
        if (btn.Template.FindName("Underline", btn) is Border underline)
        {
            underline.Background = selected ? selectedBrush : System.Windows.Media.Brushes.Transparent;
        }
    }

    /// <summary>
    /// Restyles tabs in place without touching their content.
    /// </summary>
    private void RefreshCategoryTabs()
    {
        foreach (var child in CategoryPanel.Children)
        {
            if (child is Button btn && btn.Tag is string cat)
                ApplyCategoryTabStyle(btn, cat == _currentCategory);
        }
    }

    private void RefreshIconList()
    {
        // The old buttons are about to be replaced and will get no MouseLeave, so any badge still
        // showing is hidden first.
        ResetHoverBadges();
        // Keyword matching is a case-insensitive substring test on four fields. During dedup, an
        // icon with an empty Id gets a fresh Guid key, so every Id-less icon stays; icons sharing
        // an Id collapse to the first one in _allIcons order.
        var filtered = _allIcons
            .Where(icon =>
                // 来源过滤：当前来源的项 + 「常用」来源的项
                (icon.Source == _currentSource || icon.Source == SourceCommon) &&
                // 分类过滤
                IconSceneClassifier.MatchesCategory(icon.Category, _currentCategory) &&
                // 关键词过滤（匹配名称、关键词、显示名、分类）
                (string.IsNullOrEmpty(_currentKeyword) ||
                 icon.Name.Contains(_currentKeyword, StringComparison.OrdinalIgnoreCase) ||
                 icon.Keywords.Contains(_currentKeyword, StringComparison.OrdinalIgnoreCase) ||
                 icon.DisplayName.Contains(_currentKeyword, StringComparison.OrdinalIgnoreCase) ||
                 icon.Category.Contains(_currentKeyword, StringComparison.OrdinalIgnoreCase)))
            // 跨来源「常用」引用的是同一 Id，去重（保留先出现者）
            .GroupBy(i => string.IsNullOrEmpty(i.Id) ? Guid.NewGuid().ToString() : i.Id)
            .Select(g => g.First())
            .ToList();

        // The empty hint shows only when no icon passes the filters.
        EmptyHint.Visibility = filtered.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        string label = string.IsNullOrEmpty(_currentCategory) ? "全部" : _currentCategory;
        // With a keyword the count line also shows the search text, for example "交通 · 搜索「car」· 3
        // 个".
        CountHint.Text = string.IsNullOrEmpty(_currentKeyword)
            ? $"{label} · {filtered.Count} 个图标"
            : $"{label} · 搜索「{_currentKeyword}」· {filtered.Count} 个";

        // 将一维列表切分成「每行 ColumnsPerRow 个」的行列表，交给行模板展示
        var rows = new List<IconRow>((filtered.Count + ColumnsPerRow - 1) / ColumnsPerRow);
        // Chunking example: 16 icons give a capacity of (16 + 6) / 7 = 2 rows by integer division,
        // and the loop fills rows of 7, 7 and 2 icons.
        for (int i = 0; i < filtered.Count; i += ColumnsPerRow)
        {
            // Only the last row can be shorter than ColumnsPerRow.
            int count = Math.Min(ColumnsPerRow, filtered.Count - i);
            var arr = new IconInfo[count];
            filtered.CopyTo(i, arr, 0, count);
            rows.Add(new IconRow(arr));
        }
        // A new list is assigned on every refresh, so the ItemsControl regenerates rows and each
        // host rebuilds through its DataContext change.
        IconList.ItemsSource = rows;
    }

    /// <summary>
    /// 每行图标列数。
    /// </summary>
    private const int ColumnsPerRow = 7;

    /// <summary>
    /// 行模板用到的"行对象"：把一行的图标绑成一条数据。
    /// </summary>
    private sealed class IconRow
    {
        /// <summary>
        /// The array is held as given and is exactly one row long.
        /// </summary>
        public IconRow(IconInfo[] icons) { Icons = icons; }
        public IconInfo[] Icons { get; }
    }

    /// <summary>
    /// 行模板的根节点：继承 ContentControl，并通过依赖属性 BuildContent
    /// 接收"根据行数据构建内容"的委托。
    /// </summary>
    private sealed class IconRowHost : ContentControl
    {
        /// <summary>
        /// Holds the content builder; the template sets it once on the factory, so every generated
        /// host gets BuildRowPanel.
        /// </summary>
        public static readonly DependencyProperty BuildContentProperty =
            DependencyProperty.Register(nameof(BuildContent), typeof(Func<IconRow, FrameworkElement>),
                typeof(IconRowHost), new PropertyMetadata(null));

        public Func<IconRow, FrameworkElement>? BuildContent
        {
            get => (Func<IconRow, FrameworkElement>?)GetValue(BuildContentProperty);
            set => SetValue(BuildContentProperty, value);
        }

        protected override void OnContentChanged(object oldContent, object newContent) => base.OnContentChanged(oldContent, newContent);

        /// <summary>
        /// Containers can be reused for other rows, so a change of DataContext must rebuild the
        /// buttons for the new row.
        /// </summary>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            // DataContext 改变（容器复用、加载新行）时重新构建本行内容
            if (e.Property == DataContextProperty)
                Rebuild();
        }

        /// <summary>
        /// A second rebuild trigger; if BuildContent or DataContext is not set yet, Rebuild just
        /// returns or clears, and the later property change fills it in.
        /// </summary>
        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            Rebuild();
        }

        /// <summary>
        /// Content is cleared when DataContext is not an IconRow, so a host never shows another
        /// row's buttons.
        /// </summary>
        private void Rebuild()
        {
            if (BuildContent == null) return;
            var row = DataContext as IconRow;
            Content = row != null ? BuildContent(row) : null;
        }
    }

    /// <summary>
    /// 构建行模板：VisualTree 为 IconRowHost，并把 BuildRowPanel 作为构建委托传入。
    /// </summary>
    private DataTemplate BuildRowTemplate()
    {
        // The template builds no bindings; the host builds all row content in code.
        var root = new FrameworkElementFactory(typeof(IconRowHost));
        root.SetValue(IconRowHost.BuildContentProperty, new Func<IconRow, FrameworkElement>(BuildRowPanel));
        return new DataTemplate { VisualTree = root };
    }

    /// <summary>
    /// 用当前 IconRow 的图标拼成一个水平 WrapPanel。
    /// </summary>
    private FrameworkElement BuildRowPanel(IconRow row)
    {
        // 使用 WrapPanel 横排一行图标
        var panel = new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(8, 4, 8, 4),
        };

        // One button per icon, left to right in the order of the filtered list.
        foreach (var icon in row.Icons)
            panel.Children.Add(CreateIconButton(icon));

        return panel;
    }

    /// <summary>
    /// 创建图标按钮。
    /// </summary>
    private Button CreateIconButton(IconInfo icon)
    {
        // Every row button is created here through MakeIconButton.
        return MakeIconButton(icon);
    }

    /// <summary>
    /// 构建图标悬浮提示（ToolTip）：显示菜单名称 + 分类。
    /// </summary>
    private static object? BuildIconToolTip(IconInfo icon)
    {
        // An icon with a blank display name gets a null tooltip, so no tooltip is shown at all.
        string title = icon.DisplayName;
        if (string.IsNullOrWhiteSpace(title))
            return null;

        var panel = new StackPanel { MaxWidth = 260 };

        // 第一行：菜单名称
        panel.Children.Add(new TextBlock
        {
            Text = title,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        });

        // 第二行：分类
        var cats = icon.Categories;
        // The category line appears only when the icon has at least one category.
        if (cats.Count > 0)
        {
            var catPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
            catPanel.Children.Add(new TextBlock
            {
                Text = "分类：",
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(0x9c, 0xa3, 0xaf)),
            });
            // For categories [交通, 出行] this adds "分类：", "交通" in dark grey, then " · 出行" in lighter
            // grey, so only the first name stands out.
            for (int i = 0; i < cats.Count; i++)
            {
                catPanel.Children.Add(new TextBlock
                {
                    Text = (i > 0 ? " · " : "") + cats[i],
                    FontSize = 11,
                    Foreground = new SolidColorBrush(
                        i == 0 ? Color.FromRgb(0x4b, 0x55, 0x63) : Color.FromRgb(0x9c, 0xa3, 0xaf)),
                });
            }
            panel.Children.Add(catPanel);
        }

        // 第三行：原始语义名（如 android_phone），方便按名查找；仅当与菜单名不同时显示
        if (!string.Equals(icon.Name, title, StringComparison.Ordinal) && !string.IsNullOrWhiteSpace(icon.Name))
        {
            // Added only when the raw name is non-blank and differs from the display name by
            // ordinal comparison.
            panel.Children.Add(new TextBlock
            {
                Text = icon.Name,
                FontSize = 10,
                Margin = new Thickness(0, 3, 0, 0),
                Foreground = new SolidColorBrush(Color.FromRgb(0xb0, 0xb7, 0xc0)),
            });
        }

        return panel;
    }

    /// <summary>
    /// The 72-pixel square button holds a 52-pixel preview, with a hover badge laid over its bottom
    /// edge.
    /// </summary>
    private Button MakeIconButton(IconInfo icon)
    {
        var btn = new Button
        {
            Width = 72,
            Height = 72,
            Margin = new Thickness(5),
            Background = System.Windows.Media.Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(0xe5, 0xe7, 0xeb)),
            BorderThickness = new Thickness(1),
            Cursor = Cursors.Hand,
            ToolTip = BuildIconToolTip(icon),
            Padding = new Thickness(0),
        };

        // 图标本体 + 悬浮遮罩（遮罩叠在按钮上层，悬浮时显示「立即使用」）
        var useBadge = new Border
        {
            Visibility = Visibility.Collapsed,
            Background = new LinearGradientBrush(
                Color.FromRgb(0x1a, 0x1f, 0x2e),
                Color.FromRgb(0x0a, 0x0d, 0x16),
                new Point(0, 0), new Point(0, 1)),
            CornerRadius = new CornerRadius(0),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0xc9, 0xa9, 0x5c)),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(0, 4, 0, 4),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0),
            Child = new TextBlock
            {
                Text = "立即使用",
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(0xf0, 0xde, 0xa8)),
                HorizontalAlignment = HorizontalAlignment.Center,
            }
        };

        // Both children share one Grid cell; the badge is added last, so it is drawn over the
        // preview and sits at the bottom.
        var stack = new Grid();
        var preview = MakeIconPreview(icon);
        preview.HorizontalAlignment = HorizontalAlignment.Center;
        preview.VerticalAlignment = VerticalAlignment.Center;
        stack.Children.Add(preview);
        stack.Children.Add(useBadge);

        btn.Content = stack;

        // 悬浮效果：只显示「立即使用」遮罩，不改变按钮背景色
        btn.MouseEnter += (_, _) =>
        {
            // The button is remembered so ResetHoverBadges can hide its badge if the list is
            // rebuilt while the mouse is over it.
            _lastHoveredButton = btn;
            useBadge.Visibility = Visibility.Visible;
        };
        btn.MouseLeave += (_, _) =>
        {
            useBadge.Visibility = Visibility.Collapsed;
            // Cleared only if no other button has taken over, so a late MouseLeave cannot erase a
            // newer hover.
            if (_lastHoveredButton == btn)
                _lastHoveredButton = null;
        };

        // Tag 存储 useBadge 引用，供重置高亮时隐藏
        btn.Tag = useBadge;

        // Raises selection and then asks to close; CloseDialog ignores every click after the
        // first.
        btn.Click += (_, _) =>
        {
            IconSelected?.Invoke(icon);
            CloseDialog();
        };

        return btn;
    }

    /// <summary>
    /// 鼠标最后悬浮的图标按钮引用；刷新列表时用于重置其残留的高亮。
    /// </summary>
    private Button? _lastHoveredButton;

    /// <summary>
    /// 隐藏最后悬浮按钮的 UseBadge，用于切换分类/搜索时重置高亮状态。
    /// </summary>
    private void ResetHoverBadges()
    {
        // 列表刷新后鼠标不会对旧按钮产生 MouseLeave，需要主动清除上一次残留的高亮
        if (_lastHoveredButton?.Tag is Border prevBadge)
            prevBadge.Visibility = Visibility.Collapsed;
        _lastHoveredButton = null;
    }

    /// <summary>
    /// Vector icons try, in order: the crescent drawing, a cached SVG bitmap, then a ShapeControl
    /// fallback; other kinds decode ImageData.
    /// </summary>
    private FrameworkElement MakeIconPreview(IconInfo icon)
    {
        if (icon.Kind == IconKind.Vector)
        {
            // The stored integer is cast straight to ShapeKind, and each fill component is cast to
            // a byte before the colour is built.
            var shapeKind = (ShapeKind)icon.ShapeKind;
            var fill = ColorRgba.FromArgb((byte)icon.FillA, (byte)icon.FillR, (byte)icon.FillG, (byte)icon.FillB);

            // 矢量新月在网格里有专用绘制（圆差集）
            if (!IconElement.CanExpressAccuratelyWithSvg(shapeKind))
            {
                const double previewSize = 52;
                // Shapes that SVG cannot express accurately bypass SvgData and are drawn as
                // geometry at the 52-pixel size.
                return DrawCrescentPreview(previewSize, fill, icon.HasFill);
            }

            // 直接用 SvgData 渲染：这是用户「新增图标 / 导入 SVG」时保存下来的原始代码，
            // 因此预览图 = 用户保存时的样子（与画布上画出的图标一致）。
            if (!string.IsNullOrWhiteSpace(icon.SvgData))
            {
                // A null bitmap, from a render failure or an SVG without a picture, falls through
                // to the fallback below.
                var bmp = GetOrRenderSvgPreview(icon, fill, 104); // 104 = 52 × 2 倍分辨率抗锯齿
                if (bmp != null)
                {
                    // 不放 Viewbox 里，直接用 Image 显式 Width/Height + Stretch=Uniform 保证尺寸为 52
                    return new Image
                    {
                        Width = 52,
                        Height = 52,
                        Stretch = Stretch.Uniform,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Source = bmp,
                    };
                }
            }

            // 兜底：SvgData 为空/解析失败时，用「顶点表 → ShapeControl」绘制，保证不会显示空白
            const float borderSize = 100;
            // Vertices are built in a 100 by 100 box, and the control is sized to 52, so the shape
            // is drawn at 52 pixels.
            var bounds = new Bounds(0, 0, borderSize, borderSize);
            var verts = IconElement.BuildVectorVertices(shapeKind, bounds);
            var tempElem = new ShapeElement
            {
                Kind = shapeKind,
                Vertices = verts,
                Color = ColorRgba.FromArgb(255, 0x33, 0x40, 0x55),
                StrokeWidth = 3,
                FillColor = fill,
                HasFill = icon.HasFill,
            };
            return new ShapeControl(tempElem) { Width = 52, Height = 52, HorizontalAlignment = HorizontalAlignment.Center };
        }
        else
        {
            // 材质图标：直接解码 ImageData，由 WPF 缩放到 52px
            var img = new Image
            {
                Width = 52,
                Height = 52,
                Stretch = Stretch.Uniform,
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            // On decode failure or empty data the Image keeps no Source, so the cell stays blank.
            var bmp = GetOrDecodeImagePreview(icon);
            if (bmp != null)
                img.Source = bmp;
            return img;
        }
    }

    /// <summary>
    /// 绘制新月预览：外圆减去向右偏移的内圆。
    /// </summary>
    private static FrameworkElement DrawCrescentPreview(double size, ColorRgba fill, bool hasFill)
    {
        // For size 52: r = 26, innerOffset = 10.92 and innerR = 21.32, so the removed circle is
        // centred at (36.92, 26) and leaves a crescent opening to the right.
        double cx = size / 2;
        double cy = size / 2;
        double r = size / 2;
        double innerOffset = r * 0.42;
        double innerR = r * 0.82;

        var outerGeo = new EllipseGeometry(new Point(cx, cy), r, r);
        var innerGeo = new EllipseGeometry(new Point(cx + innerOffset, cy), innerR, innerR);
        var combined = new CombinedGeometry(GeometryCombineMode.Exclude, outerGeo, innerGeo);
        // Freezing makes the geometry immutable, so WPF does not need to track it for changes.
        combined.Freeze();

        // Without fill the brush is null, and since Stroke is also null the path has no paint of
        // its own.
        var brush = hasFill ? ToBrush(fill) : null;
        var path = new System.Windows.Shapes.Path
        {
            Data = combined,
            Fill = brush,
            Stroke = null,
            Width = size,
            Height = size,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        return path;
    }

    /// <summary>
    /// Each component is multiplied by 255, clamped and truncated; a component of 0.5 gives 127.5,
    /// which becomes 127.
    /// </summary>
    private static SolidColorBrush ToBrush(ColorRgba c) => new(Color.FromArgb(
        (byte)Math.Clamp(c.A * 255, 0, 255),
        (byte)Math.Clamp(c.R * 255, 0, 255),
        (byte)Math.Clamp(c.G * 255, 0, 255),
        (byte)Math.Clamp(c.B * 255, 0, 255)));

    /// <summary>
    /// 取颜色的 RGB 字节分量（忽略 Alpha）。
    /// </summary>
    private static (byte R, byte G, byte B) ToRgbBytes(ColorRgba c) => (
        (byte)Math.Clamp(c.R * 255, 0, 255),
        (byte)Math.Clamp(c.G * 255, 0, 255),
        (byte)Math.Clamp(c.B * 255, 0, 255));

    /// <summary>
    /// 获取或渲染图标预览图（带缓存）。
    /// 图标的填充色参与缓存键：每个（图标 Id × 尺寸 × 颜色）组合各自独立缓存，
    /// 避免换色后命中旧颜色的预览图。
    /// </summary>
    private BitmapImage? GetOrRenderSvgPreview(IconInfo icon, ColorRgba fill, int pixelSize)
    {
        // Alpha is left out, so fills that differ only in alpha share one cache entry.
        var (r, g, b) = ToRgbBytes(fill);
        // Example key: Id "abc", size 104 and RGB 33 40 55 give "svg|abc|104|334055".
        string key = string.Concat("svg|", icon.Id, "|", pixelSize.ToString(), "|", r.ToString("X2"), g.ToString("X2"), b.ToString("X2"));
        if (_previewCache.TryGetValue(key, out var cached))
            return cached;
        // The caller has already checked that SvgData is not blank, which is what the
        // null-forgiving operator relies on.
        var bmp = RenderSvgToImage(icon.SvgData!, fill, pixelSize, icon.ViewBoxSize);
        // Failed renders are not cached, so the next refresh tries again.
        if (bmp != null)
            _previewCache[key] = bmp;
        return bmp;
    }

    /// <summary>
    /// 获取或解码图标预览图（带缓存）。
    /// ImageData 封装进 MemoryStream 后作为 StreamSource 解码；解码失败返回 null。
    /// </summary>
    private BitmapImage? GetOrDecodeImagePreview(IconInfo icon)
    {
        var data = icon.ImageData;
        // Null or empty image data returns null before any cache lookup.
        if (data == null || data.Length <= 0)
            return null;
        // Icons without an Id get an empty key and are decoded again on every call, never cached.
        string key = !string.IsNullOrEmpty(icon.Id) ? "img|" + icon.Id : "";
        if (key != "" && _previewCache.TryGetValue(key, out var cached))
            return cached;
        try
        {
            var bi = new BitmapImage();
            bi.BeginInit();
            // OnLoad reads the whole stream during EndInit, so the MemoryStream is not needed
            // afterwards; Freeze makes the bitmap immutable and usable across threads.
            bi.CacheOption = BitmapCacheOption.OnLoad;
            bi.StreamSource = new MemoryStream(data);
            bi.EndInit();
            bi.Freeze();
            if (key != "") _previewCache[key] = bi;
            return bi;
        }
        catch
        {
            // Any decode exception becomes null, which leaves the preview empty.
            return null;
        }
    }

    /// <summary>
    /// Lives for the whole dialog, so rows rebuilt by later refreshes reuse bitmaps instead of
    /// decoding or rendering them again.
    /// </summary>
    private readonly Dictionary<string, BitmapImage> _previewCache = new();

    /// <summary>
    /// 将 SVG 按默认 viewBox 尺寸（100）渲染为 BitmapImage。
    /// </summary>
    private static BitmapImage? RenderSvgToImage(string svgText, ColorRgba fillColor, int pixelSize)
    {
        // Calls the full overload with a viewBox size of 100.
        return RenderSvgToImage(svgText, fillColor, pixelSize, 100);
    }

    /// <summary>
    /// 将 SVG 渲染为 BitmapImage（用于列表缩略图）。
    /// 按原始 viewBoxSize 缩放（保留 SVG 在 viewBox 内的留白）。
    /// 用选定颜色替换 SVG 中所有 fill/stroke 颜色，与在画布上创建图标时的渲染逻辑一致。
    /// </summary>
    private static BitmapImage? RenderSvgToImage(string svgText, ColorRgba fillColor, int pixelSize,
        int viewBoxSize)
    {
        try
        {
            // 统一把 SVG 内置的 fill/stroke 替换为用户最终选定的色（与画布上渲染逻辑一致）
            string svgModified = IconSvgPalette.Apply(svgText, fillColor);
            // The recoloured SVG text is encoded as UTF-8 bytes and loaded from a stream; a null
            // Picture means nothing could be drawn.
            using var skSvg = new Svg.Skia.SKSvg();
            using var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(svgModified));
            skSvg.Load(stream);
            if (skSvg.Picture == null)
                return null;

            // 需要 pixelSize x pixelSize 的输出，但用 viewBoxSize 进行缩放
            // 用 SKCanvas 平移 + 等比缩放绘制 Picture，保留图标留白（不填满画布）
            using var surface = SkiaSharp.SKSurface.Create(new SkiaSharp.SKImageInfo(pixelSize, pixelSize));
            var canvas = surface.Canvas;
            canvas.Clear(SkiaSharp.SKColors.Transparent);
            // A zero or negative viewBox size is treated as 100, which avoids division by zero in
            // the scale.
            if (viewBoxSize <= 0) viewBoxSize = 100;
            float scale = pixelSize / (float)viewBoxSize;
            // Because scale is pixelSize / viewBoxSize, the offset comes out to zero apart from
            // rounding; for example, size 104 with a viewBox of 24 scales by about 4.33 and fills
            // the canvas exactly.
            canvas.Translate((pixelSize - viewBoxSize * scale) / 2f, (pixelSize - viewBoxSize * scale) / 2f);
            canvas.Scale(scale);
            canvas.DrawPicture(skSvg.Picture);
            using var snapshot = surface.Snapshot();
            // The snapshot is encoded as PNG bytes, and those bytes are decoded into a frozen WPF
            // bitmap in the same way as GetOrDecodeImagePreview.
            using var encoded = snapshot.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
            var data = encoded.ToArray();
            var bi = new BitmapImage();
            bi.BeginInit();
            bi.CacheOption = BitmapCacheOption.OnLoad;
            bi.StreamSource = new MemoryStream(data);
            bi.EndInit();
            bi.Freeze();
            return bi;
        }
        catch
        {
            // Parse, render and encode errors all return null, so callers use their fallback path.
            return null;
        }
    }

    private void CloseDialog()
    {
        // The first call sets the flag, so repeated clicks or the close button raise RequestClose
        // only once.
        if (_isClosing)
            return;
        _isClosing = true;
        RequestClose?.Invoke();
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // The trimmed keyword is stored at once, but the list refreshes only when the timer ticks.
        _currentKeyword = SearchBox.Text?.Trim() ?? "";

        // 用 DispatcherTimer 做单次防抖（200 ms 窗口内连续触发只执行最后一次）。
        _searchDebounce ??= new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(200),
        };
        _searchDebounce.Stop();
        // Removing the handler before adding it keeps exactly one subscription, however many
        // keystrokes arrive.
        _searchDebounce.Tick -= OnSearchDebounceTick;
        _searchDebounce.Tick += OnSearchDebounceTick;
        // Each keystroke restarts the 200 ms wait, so typing "car" quickly causes a single
        // refresh.
        _searchDebounce.Start();
    }

    private void OnSearchDebounceTick(object? sender, EventArgs e)
    {
        (sender as DispatcherTimer)?.Stop();
        // The timer is stopped first, so each pause in typing leads to exactly one refresh.
        RefreshIconList();
    }

    private void CloseBtn_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Goes through the same once-only guard as icon selection.
        CloseDialog();
    }
}
