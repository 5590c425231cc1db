/*
 * Collects a hyperlink's kind, target and badge position in a modal window, and exposes them
 * through Kind, Target, UseInternalTool and BadgePosition once OK closes it with DialogResult
 * true. The constructor builds numbered PageOption entries for the page combo and defers
 * LoadInitial to the Loaded event, which checks the radios and fills the fields from the initial
 * values. Checking a kind radio switches which input panel is visible, and checking a badge radio
 * recomputes BadgePosition and its hint text. Ok_Click validates the active kind's input and turns
 * it into Target before closing, while Cancel and Close report false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Ellipse = System.Windows.Shapes.Ellipse;
using Elvavio.Engine.Document;
using Elvavio.Engine.Media;
using Microsoft.Win32;

namespace telveTia;

/// <summary>
/// 超链接创建对话框。
/// - 前往页面：下拉选已有页面
/// - 打开网页：自定义网址
/// - 打开工具
/// - 打开文件：本地 / U 盘文件
/// </summary>
public partial class HyperlinkDialog : Window
{
    /// <summary>
    /// Constructor arguments are held here until Loaded fires, because the named controls are only
    /// safe to touch once the window is loaded.
    /// </summary>
    private readonly HyperlinkKind _initialKind;
    private readonly string? _initialTarget;
    private readonly bool _initialUseInternal;
    private readonly BadgePosition _initialBadgePosition;

    private readonly List<BoardPage> _pages;
    /// <summary>
    /// Parallel to _pages: the option at index i wraps page i, so an index found in _pages selects
    /// the matching option directly.
    /// </summary>
    private readonly List<PageOption> _pageOptions;

    public HyperlinkKind Kind { get; private set; }
    public string? Target { get; private set; }
    public bool UseInternalTool { get; private set; } = true;
    public BadgePosition BadgePosition { get; private set; } = BadgePosition.TopRight;

    public HyperlinkDialog(
        List<BoardPage> pages,
        HyperlinkKind initialKind = HyperlinkKind.None,
        string? initialTarget = null,
        bool initialUseInternal = true,
        BadgePosition initialBadgePosition = BadgePosition.TopRight)
    {
        InitializeComponent();

        _pages = pages;
        _initialKind = initialKind;
        _initialTarget = initialTarget;
        _initialUseInternal = initialUseInternal;
        _initialBadgePosition = initialBadgePosition;

        // Each option is numbered from its list position, so the page at index 2 is labelled with
        // number 3.
        _pageOptions = pages.Select((p, i) => new PageOption(p, i)).ToList();
        PageCombo.ItemsSource = _pageOptions;
        PageCombo.DisplayMemberPath = "Label";

        // Setting IsChecked in LoadInitial raises the Checked handlers, so panel visibility and
        // BadgePosition follow from these initial values.
        Loaded += (_, _) => LoadInitial();
    }

    private void LoadInitial()
    {
        // UseInternalTool only takes the caller's value here and is returned unchanged.
        UseInternalTool = _initialUseInternal;
        BadgePosition = _initialBadgePosition;
        switch (_initialBadgePosition)
        {
            case BadgePosition.TopLeft:
                BadgePosTopLeft.IsChecked = true;
                break;
            case BadgePosition.RightTop:
                BadgePosRightTop.IsChecked = true;
                break;
            case BadgePosition.LeftTop:
                BadgePosLeftTop.IsChecked = true;
                break;
            case BadgePosition.None:
                BadgePosNone.IsChecked = true;
                break;
            default:
                BadgePosTopRight.IsChecked = true;
                break;
        }

        switch (_initialKind)
        {
            case HyperlinkKind.Page:
                PageBtn.IsChecked = true;
                if (_initialTarget != null)
                {
                    // 目标可能是 id 或页面标题
                    int idx = _pages.FindIndex(p => p.Id.ToString() == _initialTarget);
                    if (idx < 0)
                    {
                        idx = _pages.FindIndex(p => p.Title == _initialTarget);
                    }
                    if (idx >= 0)
                    {
                        PageCombo.SelectedItem = _pageOptions[idx];
                    }
                }
                // Covers a null target or one that matches neither an id nor a title. With no
                // pages the combo stays empty, and OK then shows the choose-a-page prompt.
                if (PageCombo.SelectedItem == null && _pageOptions.Count > 0)
                {
                    PageCombo.SelectedItem = _pageOptions[0];
                }
                break;

            case HyperlinkKind.Web:
                WebBtn.IsChecked = true;
                // A null target shows as an empty box rather than failing.
                WebUrlBox.Text = _initialTarget ?? "";
                break;

            case HyperlinkKind.File:
                FileBtn.IsChecked = true;
                FilePathBox.Text = _initialTarget ?? "";
                break;

            case HyperlinkKind.Tool:
                ToolBtn.IsChecked = true;
                break;

            default:
                // 默认选"前往页面"
                PageBtn.IsChecked = true;
                if (_pageOptions.Count > 0)
                {
                    PageCombo.SelectedItem = _pageOptions[0];
                }
                break;
        }
    }

    private void Kind_Checked(object sender, RoutedEventArgs e)
    {
        // 防止初始化阶段控件尚未加载导致 NRE
        if (PagePanel == null) return;

        // All four panels are recomputed from the current radio states, so the result is the same
        // whichever radio raised the event.
        PagePanel.Visibility = PageBtn.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        WebPanel.Visibility = WebBtn.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        ToolPanel.Visibility = ToolBtn.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        FilePanel.Visibility = FileBtn.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }

    private void BadgePos_Checked(object sender, RoutedEventArgs e)
    {
        // Falls back to TopRight when none of the other four radios is checked, matching the
        // default in LoadInitial.
        if (BadgePosNone == null) return;

        if (BadgePosTopLeft.IsChecked == true) BadgePosition = BadgePosition.TopLeft;
        else if (BadgePosRightTop.IsChecked == true) BadgePosition = BadgePosition.RightTop;
        else if (BadgePosLeftTop.IsChecked == true) BadgePosition = BadgePosition.LeftTop;
        else if (BadgePosNone.IsChecked == true) BadgePosition = BadgePosition.None;
        else BadgePosition = BadgePosition.TopRight;

        // The hint changes with whether a badge will be shown.
        BadgePosHint.Text = BadgePosition == BadgePosition.None
            ? "不显示标记：直播/汇报模式下点击元素即可打开链接，编辑模式下可右键打开。"
            : "不设置时：直播/汇报模式下点击元素也能打开链接，编辑模式下可右键打开。";
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = "选择本地文件（或U盘文件）",
            Filter = "所有文件 (*.*)|*.*",
            CheckFileExists = true,
        };
        // Only a confirmed pick replaces the box's text; cancelling keeps whatever path was there.
        if (dlg.ShowDialog(this) == true)
        {
            FilePathBox.Text = dlg.FileName;
        }
    }

    private void WebUrlBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // 如果用户输入了完整 URL 且尚未加协议，自动补齐 https://
        // 这里不强制，在 OK_Click 时再处理
    }

    private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
        {
            // Any exception from DragMove is swallowed, so a failed drag leaves the window where
            // it is.
            try { DragMove(); } catch { }
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Each validation failure shows a message and returns without closing, leaving Kind and Target
    /// unchanged.
    /// </summary>
    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (PageBtn.IsChecked == true)
        {
            if (PageCombo.SelectedItem is not PageOption opt)
            {
                FriendlyDialog.ShowMessage("提示", "请选择要前往的页面。",
                    FriendlyDialogKind.Info, null, false, null);
                return;
            }
            Kind = HyperlinkKind.Page;
            // 保存页面 id，最稳定
            Target = opt.Page.Id.ToString();
        }
        else if (WebBtn.IsChecked == true)
        {
            // Surrounding whitespace is trimmed before the empty check, so a box holding only
            // spaces counts as empty.
            string url = WebUrlBox.Text.Trim();
            if (string.IsNullOrEmpty(url))
            {
                FriendlyDialog.ShowMessage("提示", "请输入网址。",
                    FriendlyDialogKind.Info, null, false, null);
                return;
            }
            // 自动补协议
            if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                url = "https://" + url;
            }
            Kind = HyperlinkKind.Web;
            Target = url;
        }
        else if (FileBtn.IsChecked == true)
        {
            // Only emptiness is checked here; CheckFileExists applies to paths picked through
            // Browse, but a typed path is taken as entered.
            string path = FilePathBox.Text.Trim();
            if (string.IsNullOrEmpty(path))
            {
                FriendlyDialog.ShowMessage("提示", "请选择本地文件。",
                    FriendlyDialogKind.Info, null, false, null);
                return;
            }
            Kind = HyperlinkKind.File;
            Target = path;
        }
        else if (ToolBtn.IsChecked == true)
        {
            Kind = HyperlinkKind.Tool;
            // A tool link carries no target.
            Target = null;
        }

        // Setting DialogResult to true is what makes the caller's ShowDialog return true, the
        // signal to read Kind, Target and BadgePosition.
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Wraps a page for the combo box, which shows Label through DisplayMemberPath, and keeps the
    /// page so Ok_Click can read its Id.
    /// </summary>
    private sealed class PageOption
    {
        public PageOption(BoardPage page, int index)
        {
            Page = page;
            Label = $"第{index + 1}页";
        }
        public BoardPage Page { get; }
        public string Label { get; }
    }
}
