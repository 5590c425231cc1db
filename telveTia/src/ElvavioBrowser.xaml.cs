/*
 * Hosts a WebView2 page inside the control and creates the browser engine only when the first URL
 * is requested. NavigateTo normalizes the address, awaits EnsureInitializedAsync on first use,
 * then navigates or shows the failure panel. The initialization-completed handler applies
 * settings, sends new-window requests into the current view and reports renderer crashes. The
 * fields _initDone, _initError and _pendingUrl are shared by these steps, and initialization is
 * attempted only once. Closing and opening a page externally are raised as events for the host,
 * and the floating toolbar popup is repositioned at the top-right after every layout or navigation
 * change.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Web.WebView2.Core;

namespace telveTia;

/// <summary>
/// 把网页嵌进程序自己的画布窗口里显示的内置浏览器（WebView2 控件）。
///
/// 设计要点（按用户需求）：
/// 1. **嵌入画布窗口，不另开无边框窗口**：控件本身就是浮动便签窗口的一部分。
/// 2. **地址栏默认不显示**；后退 / 关闭 / 菜单按钮放在浮于右上角的工具弹层里，
///    菜单按钮可切换显示地址栏（含前进、刷新）。
/// 3. **标题栏的 × 就是"关闭"本浏览器（销毁）**，没有单独的"恢复便签"按钮。
/// 4. **所有"安装类消息"拦掉**：禁用 WebView2 的右键菜单、开发者工具、状态栏，把页面里任何
///    target=_blank 链接改写到**当前页加载**。
/// 5. **WebView2 运行时缺失**时显示友好提示并允许一键改为系统浏览器外部打开。
///
/// 为什么不用系统默认浏览器？你不想在本应用里"套壳"外的东西，要的是页面直接出现在画布里。
/// WebView2 是唯一能在窗口内嵌入网页、并把所有事件控制住的技术。
/// </summary>
public partial class ElvavioBrowser : UserControl
{
    /// <summary>
    /// Once _initDone is set, initialization is not tried again; a stored _initError makes every
    /// later NavigateTo show the same failure.
    /// </summary>
    private bool _initDone;
    private string? _initError;
    private string _pendingUrl = "";

    public event Action? CloseRequested;
    public event Action<string>? OpenExternalRequested;

    public ElvavioBrowser()
    {
        InitializeComponent();

        // Subscribed before any EnsureCoreWebView2Async call, so the completion event that applies
        // settings cannot be missed.
        Web.CoreWebView2InitializationCompleted += OnCoreWebView2Initialized;

        // 顺便同步一次地址栏显示
        Web.NavigationStarting += (_, e) =>
        {
            // Shows the target URI as soon as navigation starts, including redirects and links
            // clicked inside the page.
            if (!string.IsNullOrEmpty(e.Uri)) AddressBox.Text = e.Uri;
        };
        Web.NavigationCompleted += (_, _) =>
        {
            // Falls back to the current text when Source is null.
            try { AddressBox.Text = Web.Source?.ToString() ?? AddressBox.Text; } catch { }
            PositionToolPopup();
        };

        SizeChanged += (_, _) => PositionToolPopup();
        Loaded += (_, _) =>
        {
            PositionToolPopup();
            // 首次渲染未稳定时布局可能尚未完成；下一轮布局循环再试一次。
            Dispatcher.BeginInvoke(new Action(PositionToolPopup));
        };
        Unloaded += (_, _) =>
        {
            try { ToolPopup.IsOpen = false; } catch { }
        };
        // The toolbar's own width feeds the position calculation, so a change in it, such as
        // showing the address bar, needs a new placement.
        ToolRoot.SizeChanged += (_, _) => PositionToolPopup();
    }

    // ================= 工具弹层定位 =================

    /// <summary>把工具栏 Popup 挪到嵌入元素的右上角；未加载、尺寸太小或出错时关闭弹层。</summary>
    private void PositionToolPopup()
    {
        if (ToolPopup is null) return;
        // Below 40×40 there is no room for the toolbar, so the popup is hidden instead of being
        // placed outside the control.
        if (!IsLoaded || ActualWidth < 40 || ActualHeight < 40)
        {
            ToolPopup.IsOpen = false;
            return;
        }
        try
        {
            // Before the toolbar has been measured, a width of 112 is assumed.
            double toolW = ToolRoot.ActualWidth > 0 ? ToolRoot.ActualWidth : 112;
            // Example: with a control width of 400 and a toolbar width of 112, relX = 400 − 10 −
            // 112 = 278, leaving a 10-unit margin on the right; Math.Max keeps it from going
            // negative.
            double relX = Math.Max(0, ActualWidth - 10 - toolW);
            double relY = 10;
            var screen = PointToScreen(new Point(relX, relY));
            // Offsets are set to screen coordinates from PointToScreen and are changed only when
            // they move by more than half a unit, which avoids redundant updates on repeated
            // layout passes.
            if (Math.Abs(ToolPopup.HorizontalOffset - screen.X) > 0.5 ||
                Math.Abs(ToolPopup.VerticalOffset - screen.Y) > 0.5)
            {
                ToolPopup.HorizontalOffset = screen.X;
                ToolPopup.VerticalOffset = screen.Y;
            }
            if (!ToolPopup.IsOpen)
                ToolPopup.IsOpen = true;
        }
        catch
        {
            try { ToolPopup.IsOpen = false; } catch { }
        }
    }

    // ================= 导航 & URL 处理 =================

    /// <summary>外部请求打开一个 URL。</summary>
    public async void NavigateTo(string url)
    {
        // _pendingUrl is stored before the early return, so a blank request also clears it and the
        // external button then falls back to the address text.
        _pendingUrl = NormalizeUrl(url);
        if (string.IsNullOrEmpty(_pendingUrl)) return;

        AddressBox.Text = _pendingUrl;

        // The first call shows the loading panel while the engine starts; later calls skip this
        // step.
        if (!_initDone)
        {
            ShowLoading("正在启动内置浏览器…");
            await EnsureInitializedAsync();
        }

        // The error can come from the exception caught in EnsureInitializedAsync or from the
        // failure branch of OnCoreWebView2Initialized.
        if (_initError is not null)
        {
            ShowFailure(_initError);
            return;
        }

        // 成功：把状态面板收起，让页面显示出来
        try
        {
            StatusPanel.Visibility = Visibility.Collapsed;
            // The null-conditional means nothing navigates if the core is still absent after
            // initialization, yet the status panel is still collapsed.
            Web.CoreWebView2?.Navigate(_pendingUrl);
        }
        catch (Exception ex)
        {
            ShowFailure($"打开网页失败：{ex.Message}");
        }
        PositionToolPopup();
    }

    private async Task EnsureInitializedAsync()
    {
        try
        {
            // WebView2 的用户数据目录必须可写；用应用自己的一个目录，这样和"安装 WebView2 运行时"
            // 那份数据隔离，也不会因为权限问题把自己弄坏。
            var userDataFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "telveTia", "WebView2");
            // The data folder lives under the user's local application data and is created if it
            // does not exist, because the engine needs a writable folder.
            Directory.CreateDirectory(userDataFolder);

            var env = await CoreWebView2Environment.CreateAsync(null, userDataFolder, null);
            // OnCoreWebView2Initialized 已在构造函数里绑定好，所以初始化完成后会自动做设置并关闭状态面板
            await Web.EnsureCoreWebView2Async(env);
        }
        catch (Exception e)
        {
            _initError = DescribeInitError(e);
        }
        finally
        {
            // Runs on success and failure alike, so a failed start is never retried within this
            // control.
            _initDone = true;
        }
    }

    /// <summary>把异常翻译成用户能看懂的一句话（尤其识别"运行时缺失"和"访问被拒绝"）。</summary>
    private static string DescribeInitError(Exception ex)
    {
        // Walks down to the innermost exception, because the useful type name and message are
        // often wrapped.
        var root = ex;
        while (root.InnerException is not null) root = root.InnerException;
        var type = root.GetType().Name;
        var msg = root.Message ?? "";
        // The checks run in order, and the first match wins. For example, an IOException whose
        // message says "not installed" gets the missing-runtime text, not the access text.
        if (type.Contains("RuntimeNotFound", StringComparison.OrdinalIgnoreCase) ||
            msg.Contains("RuntimeNotFound", StringComparison.OrdinalIgnoreCase) ||
            msg.Contains("WebView2 Runtime", StringComparison.OrdinalIgnoreCase) ||
            msg.Contains("not installed", StringComparison.OrdinalIgnoreCase))
        {
            return "这台电脑没有安装「Microsoft Edge WebView2 运行时」，所以无法在软件内显示网页。\n\n" +
                   "解决办法：安装 Microsoft Edge WebView2 Runtime（微软官网免费下载，约 100MB），" +
                   "或安装/升级到新版 Microsoft Edge 浏览器（自带该运行时），完成后重新打开本网页即可。\n\n" +
                   "本次可以点下面按钮改用系统浏览器查看。";
        }
        if (msg.Contains("version", StringComparison.OrdinalIgnoreCase) &&
            msg.Contains("older", StringComparison.OrdinalIgnoreCase))
        {
            return "这台电脑的 WebView2 运行时版本太旧，不支持软件内显示网页。\n\n" +
                   "解决办法：升级 Microsoft Edge WebView2 Runtime 到最新版本后重试。";
        }
        if (type.Contains("Unauthorized", StringComparison.OrdinalIgnoreCase) ||
            root is IOException ||
            msg.Contains("access", StringComparison.OrdinalIgnoreCase) ||
            msg.Contains("locked", StringComparison.OrdinalIgnoreCase))
        {
            return "内置浏览器的数据目录无法访问（可能被安全软件阻止或另一个窗口正占用）。\n\n" +
                   "解决办法：关闭其它已打开本软件的窗口后重试，或退出安全软件的拦截。";
        }
        // Any other error falls through with its raw message.
        return $"内置浏览器启动失败：{msg}";
    }

    private void OnCoreWebView2Initialized(object? sender, CoreWebView2InitializationCompletedEventArgs e)
    {
        // Also treats a reported success with a null CoreWebView2 as a failure, and records it so
        // NavigateTo shows it too.
        if (!e.IsSuccess || Web.CoreWebView2 is null)
        {
            _initError = e.InitializationException is null
                ? "内置浏览器初始化失败（未知原因）。"
                : DescribeInitError(e.InitializationException);
            _initDone = true;
            ShowFailure(_initError);
            return;
        }

        var s = Web.CoreWebView2.Settings;
        // Turns off developer tools, the default context menu and the status bar, but keeps
        // browser accelerator keys. The try block lets the event wiring below still run if a
        // setting throws.
        try
        {
            s.AreDevToolsEnabled = false;
            s.AreDefaultContextMenusEnabled = false;
            s.IsStatusBarEnabled = false;
            s.AreBrowserAcceleratorKeysEnabled = true;
        }
        catch { }

        // 完全接管"新开窗口"请求：一律改写到**当前窗口**里加载。
        // 这会把站内所有 target="_blank" 以及 window.open() 都变成站内常规跳转。
        Web.CoreWebView2.NewWindowRequested += (_, args) =>
        {
            // Marking the request handled stops a separate window; the URI is loaded in this view
            // instead, and an empty URI is ignored.
            args.Handled = true;
            var target = args.Uri;
            if (!string.IsNullOrEmpty(target))
                Web.CoreWebView2.Navigate(target);
        };

        // 进程崩溃时给个提示而不是一片空白
        Web.CoreWebView2.ProcessFailed += (_, _) =>
        {
            // Reuses the failure panel, so the external-browser button appears after a renderer
            // crash as well.
            ShowFailure("网页渲染进程异常退出。\n\n" +
                        "可刷新重试；若反复出现，请改用系统浏览器打开。");
        };

        // 初始化成功：收起状态面板
        StatusPanel.Visibility = Visibility.Collapsed;
        PositionToolPopup();
    }

    // ================= 状态面板 =================

    private void ShowLoading(string message)
    {
        // The loading panel hides the external button, because that button is meant only for
        // failures.
        StatusTitle.Text = "正在启动内置浏览器";
        StatusText.Text = message;
        ExternalBtn.Visibility = Visibility.Collapsed;
        StatusPanel.Visibility = Visibility.Visible;
    }

    private void ShowFailure(string message)
    {
        StatusTitle.Text = "无法在软件内显示网页";
        StatusText.Text = message;
        ExternalBtn.Visibility = Visibility.Visible;   // 只在出错时才给"改用系统浏览器"的出口
        StatusPanel.Visibility = Visibility.Visible;
    }

    // ================= URL 工具 =================

    private static string NormalizeUrl(string url)
    {
        // A null or whitespace-only URL becomes "", which NavigateTo treats as nothing to do.
        url = (url ?? "").Trim();
        if (url.Length == 0) return "";
        if (url.Contains("://", StringComparison.Ordinal)) return url;
        return "https://" + url;
    }

    // ================= 工具栏交互 =================

    /// <summary>点击「菜单」按钮：在工具栏下面展开/收起地址栏，默认隐藏。</summary>
    private void MenuBtn_Click(object sender, RoutedEventArgs e)
    {
        AddressBarPanel.Visibility = AddressBarPanel.Visibility == Visibility.Visible
            ? Visibility.Collapsed
            : Visibility.Visible;
        // Deferred to the dispatcher because the toolbar's new size is only known after layout has
        // run.
        Dispatcher.BeginInvoke(new Action(PositionToolPopup));
        if (AddressBarPanel.Visibility == Visibility.Visible)
        {
            AddressBox.Focus();
            AddressBox.SelectAll();
        }
    }

    private void BackBtn_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // With no history to go back to, the button asks the host to close this browser.
            if (Web.CoreWebView2?.CanGoBack == true)
                Web.CoreWebView2.GoBack();
            else
                // 没有历史可退 → 等同于关闭本浏览器
                CloseRequested?.Invoke();
        }
        catch { }
    }

    private void ForwardBtn_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing when there is no forward history or the core is not yet created.
        try { if (Web.CoreWebView2?.CanGoForward == true) Web.CoreWebView2.GoForward(); }
        catch { }
    }

    private void ReloadBtn_Click(object sender, RoutedEventArgs e)
    {
        try { Web.CoreWebView2?.Reload(); }
        catch { }
    }

    /// <summary>地址栏回车 = 前往这个地址。</summary>
    private void AddressBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Only Enter triggers navigation, and marking it handled keeps the key from bubbling
        // further.
        if (e.Key != Key.Enter) return;
        NavigateTo(AddressBox.Text);
        e.Handled = true;
    }

    /// <summary>× 按钮 = **直接关闭**这个浏览器（销毁）。</summary>
    private void CloseBtn_Click(object sender, RoutedEventArgs e)
    {
        CloseRequested?.Invoke();
    }

    /// <summary>留一个按钮：在系统默认浏览器里打开（出错时作为"兜底"退路暴露）。</summary>
    private void ExternalBtn_Click(object sender, RoutedEventArgs e)
    {
        // Prefers the last normalized request and falls back to the raw address text when none has
        // been made.
        OpenExternalRequested?.Invoke(string.IsNullOrEmpty(_pendingUrl) ? AddressBox.Text : _pendingUrl);
    }

    // ================= Dispose =================

    public void Dispose()
    {
        // Closes the popup first, because it is placed by screen coordinates and would otherwise
        // stay visible.
        try { ToolPopup.IsOpen = false; } catch { }
        try
        {
            // Navigation is stopped only when a core exists; the control itself is disposed either
            // way.
            if (Web.CoreWebView2 is not null)
            {
                // 即便没完全初始化也不抛异常
                try { Web.CoreWebView2.Stop(); } catch { }
            }
            Web.Dispose();
        }
        catch { }
    }
}
