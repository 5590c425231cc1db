/*
 * Shows an update's progress, error and done views. Without arguments it only shows a notice;
 * otherwise a background thread runs Program.RunCore with this window as its IUpdaterUi, and the
 * callbacks hop onto the UI thread. FailAsync returns a task that Retry, Close or closing the
 * window completes, and _working with _allowClose decides whether OnClosing cancels a close.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace QuaroTec;

/// <summary>
/// 更新进度 / 错误提示窗口。
/// 后台线程跑 Program.RunCore，通过 IUpdaterUi 把进度推到 UI 线程。
/// </summary>
public partial class UpdaterWindow : Window, IUpdaterUi
{
    private readonly string[] _args;

    /// <summary>
    /// Pending answer of the error view shown by FailAsync; whichever of Retry, Close or window
    /// closing comes first takes and clears it, so it is completed at most once.
    /// </summary>
    private TaskCompletionSource<UpdaterFailAction>? _failTcs;
    /// <summary>
    /// OnClosing cancels a close while _working is set unless _allowClose is also set; both flags
    /// are switched at each start, failure, finish and close.
    /// </summary>
    private bool _working;
    private bool _allowClose;

    /// <summary>
    /// Last positive track width and last clamped percent, kept so the fill can be redrawn when the
    /// track resizes or is not laid out yet.
    /// </summary>
    private double _barWidth;
    private double _percent;

    public UpdaterWindow(string[] args)
    {
        InitializeComponent();
        _args = args;

        string[] labels =
        {
            "校验更新包",
            "等待播客白板关闭",
            "解压更新文件",
            "写入新版本",
            "启动新版本",
        };
        foreach (var l in labels) _steps.Add(new StepItem(l));
        StepList.ItemsSource = _steps;

        Loaded += OnLoaded;
        Closing += OnClosing;
        // Redraws the fill on resize; for example, a track 400 wide at 25 percent gives a fill 100
        // wide.
        ProgressTrack.SizeChanged += (_, _) =>
        {
            if (ProgressTrack.ActualWidth > 0)
            {
                _barWidth = ProgressTrack.ActualWidth;
                ProgressFill.Width = Math.Max(0, _barWidth * _percent / 100.0);
            }
        };
    }

    private readonly ObservableCollection<StepItem> _steps = new();

    // ---- 启动 ----

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_args.Length == 0)
        {
            // 防呆:用户双击了 quaroTec.exe —— 不做更新,提示正确操作
            _working = false;
            _allowClose = true;
            ShowError(
                "这不是可以单独运行的程序",
                "更新程序由「播客白板」在需要更新时自动启动。\n\n" +
                "请关闭本窗口，打开播客白板，在左侧点击「检查更新」。");
            ErrorTitle.Text = "无需手动操作";
            ErrorSubtitle.Text = "";
            ErrorHint.Text = "";
            // The notice has no run to retry and no details, so only the close button stays
            // visible.
            RetryBtn.Visibility = Visibility.Collapsed;
            OpenLogBtn.Visibility = Visibility.Collapsed;
            CopyBtn.Visibility = Visibility.Collapsed;
            CloseBtn.Content = "知道了";
            return;
        }

        StartWork();
    }

    private void StartWork()
    {
        _working = true;
        _allowClose = false;
        RetryBtn.IsEnabled = true;

        var thread = new Thread(() =>
        {
            int code;
            try
            {
                // An exception from the run is logged and turned into an error view with code 3.
                code = Program.RunCore(_args, this);
            }
            catch (Exception ex)
            {
                Program.LogCrash(ex);
                code = 3;
                Dispatcher.BeginInvoke(new Action(() => ShowError(
                    "更新程序遇到问题，本次更新已取消。",
                    "请稍后重试。如果反复出现，请点「复制详情」把信息发给客服。")));
            }
            Dispatcher.BeginInvoke(new Action(() => OnWorkFinished(code)));
        })
        {
            IsBackground = true,
            Name = "update-worker",
        };
        thread.Start();
    }

    private void OnWorkFinished(int exitCode)
    {
        // A pending retry request resets the views and starts a fresh thread instead of finishing.
        if (Program.ConsumeRetryRequest())
        {
            ResetUi();
            StartWork();
            return;
        }

        _working = false;
        // A non-zero code without a retry leaves the current view, such as an error, on screen;
        // _working is now false, so the user can close it.
        if (exitCode == 0)
        {
            ShowDone();
            return; // 新版已启动，悄悄收掉本窗口
        }
    }

    // ---- IUpdaterUi（后台线程调用，均切 UI 线程） ----

    public void Step(int index)
    {
        OnUi(() =>
        {
            // Index 2 marks steps 0 and 1 done, step 2 running and steps 3 and 4 pending; an index
            // past the last step marks every step done.
            for (int i = 0; i < _steps.Count; i++)
            {
                if (i < index) _steps[i].SetState(StepState.Done);
                else if (i == index) _steps[i].SetState(StepState.Running);
                else _steps[i].SetState(StepState.Pending);
            }
        });
    }

    public void Status(string text)
    {
        OnUi(() => StatusText.Text = text ?? "");
    }

    public void Progress(double percent)
    {
        OnUi(() =>
        {
            // 42.7 on a track 300 wide gives a fill 128.1 wide and the text 42%, because the label
            // is truncated; a value of 150 is treated as 100.
            percent = Math.Clamp(percent, 0, 100);
            _percent = percent;
            // 窗口/栏尺寸自适应:ActualWidth 是设备无关像素,与 Width 同单位。
            double actual = ProgressTrack.ActualWidth;
            // Before layout ActualWidth is 0, so the cached width is used, or the fill waits for
            // the SizeChanged handler.
            if (actual > 0) _barWidth = actual;
            if (_barWidth > 0)
            {
                ProgressFill.Width = Math.Max(0, _barWidth * percent / 100.0);
            }
            PercentText.Text = $"{(int)percent}%";
        });
    }

    public void Log(string line) { /* 不在 UI 显示日志 */ }

    public Task<UpdaterFailAction> FailAsync(string message, string detail)
    {
        // InvokeAsync yields a task of a task; Unwrap makes the returned task finish only when the
        // user answers.
        return Dispatcher.InvokeAsync(() =>
        {
            // Continuations run asynchronously, so completing this from a button handler does not
            // run the waiting worker code on the UI thread.
            var tcs = new TaskCompletionSource<UpdaterFailAction>(TaskCreationOptions.RunContinuationsAsynchronously);
            _failTcs = tcs;
            // _working is cleared so the user may close the window while the prompt is open.
            _working = false;

            foreach (var s in _steps)
            {
                if (s.State == StepState.Running) s.SetState(StepState.Failed);
            }

            ShowError(message, detail);
            RetryBtn.IsEnabled = true;
            return tcs.Task;
        }).Task.Unwrap();
    }

    private void OnUi(Action action)
    {
        if (Dispatcher.CheckAccess()) action();
        else
        {
            try { Dispatcher.BeginInvoke(action); }
            catch (Exception) { /* 窗口关闭中 */ }
        }
    }

    // ---- 视图切换 ----

    private void ResetUi()
    {
        // Gives the retried run a clean view: no pending prompt, an empty bar and all steps
        // pending.
        _failTcs = null;
        ProgressPanel.Visibility = Visibility.Visible;
        ErrorPanel.Visibility = Visibility.Collapsed;
        DonePanel.Visibility = Visibility.Collapsed;
        ProgressFill.Width = 0;
        PercentText.Text = "";
        StatusText.Text = "正在开始…";
        foreach (var s in _steps) s.SetState(StepState.Pending);
    }

    private void ShowError(string message, string detail)
    {
        // The detail is kept in the panel's Tag for the copy button, and the hint appears only
        // when a detail is present.
        ErrorPanel.Tag = detail ?? "";
        ErrorBody.Text = message;
        ErrorHint.Text = string.IsNullOrWhiteSpace(detail)
            ? ""
            : "如果反复失败，请把「复制详情」得到的内容发给客服，可以帮助快速定位。";

        ProgressPanel.Visibility = Visibility.Collapsed;
        DonePanel.Visibility = Visibility.Collapsed;
        ErrorPanel.Visibility = Visibility.Visible;
    }

    private void ShowDone()
    {
        ProgressPanel.Visibility = Visibility.Collapsed;
        ErrorPanel.Visibility = Visibility.Collapsed;
        DonePanel.Visibility = Visibility.Visible;
        foreach (var s in _steps) s.SetState(StepState.Done);
        PercentText.Text = "100%";
        DoneTitle.Text = "更新完成";
        DoneSubtitle.Text = "正在启动新版本…";

        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1200) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            _working = false;
            _allowClose = true;
            Close();
        };
        timer.Start();
    }

    // ---- 按钮 ----

    private void RetryBtn_Click(object sender, RoutedEventArgs e)
    {
        var tcs = _failTcs;
        if (tcs == null) return;
        _failTcs = null;
        // Disabling the button and setting _working block a second click or a close while the
        // worker resumes.
        RetryBtn.IsEnabled = false;
        _working = true;
        tcs.TrySetResult(UpdaterFailAction.Retry);
    }

    private void CloseBtn_Click(object sender, RoutedEventArgs e)
    {
        var tcs = _failTcs;
        _failTcs = null;
        // _allowClose lets the close pass OnClosing even mid-run, and any open prompt is answered
        // Close first.
        _allowClose = true;
        tcs?.TrySetResult(UpdaterFailAction.Close);
        Close();
    }

    private void CopyBtn_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            string detail = ErrorPanel.Tag as string ?? "";
            string text = ErrorBody.Text;
            if (!string.IsNullOrWhiteSpace(detail))
            {
                // The copied text is the message, then a blank line, a separator and the detail,
                // when the detail is not blank.
                text += Environment.NewLine + Environment.NewLine
                     + "──────── 详细信息 ────────" + Environment.NewLine
                     + detail;
            }
            Clipboard.SetText(text);
            CopyBtn.Content = "已复制";
        }
        catch { /* 剪贴板被占用就算了 */ }
    }

    private void OpenLogBtn_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            string dir = Program.LogFolder;
            System.IO.Directory.CreateDirectory(dir);
            Process.Start(new ProcessStartInfo { FileName = dir, UseShellExecute = true });
        }
        catch { }
    }

    private void Header_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
        {
            try { DragMove(); } catch { }
        }
    }

    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // 更新进行中拒绝关闭，避免半初始化的文件留在安装目录
        if (_working && !_allowClose)
        {
            e.Cancel = true;
            StatusText.Text = "更新正在进行，请稍候…";
            return;
        }
        // When the close goes ahead, any open prompt is answered Close so the worker is not left
        // waiting.
        var tcs = _failTcs;
        _failTcs = null;
        tcs?.TrySetResult(UpdaterFailAction.Close);
    }
}
