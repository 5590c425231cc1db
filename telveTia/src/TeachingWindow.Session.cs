/*
 * Ends and restarts teaching sessions and enforces the free version's daily time limit. The user
 * never really closes a live window: OnClosing turns the close into ExitTeaching, which stops the
 * timers, records elapsed usage, undoes the engine changes and hides the window. BeginLiveSession
 * resets the window when it is shown again. Usage is recorded by AccumulateUsage from a tick
 * stamp. Once today's total reaches the limit, StartCountdown runs, and OnCountdownTick calls
 * ExitTeaching when the count reaches zero.
 */
using System;
using System.ComponentModel;
using System.Windows;
using Elvavio.Engine.Core;
using Elvavio.Engine.Persistence;

namespace telveTia;

// 教学会话的开始与结束、直播窗口复用、免费版每日时长限制
public partial class TeachingWindow
{
    /// <summary>
    /// Only ClosePermanently sets this. While it is false, a close request on a live window becomes
    /// ExitTeaching instead.
    /// </summary>
    private bool _allowClose;
    private long _usageLastTick;      // 0 = 当前不计时
    /// <summary>
    /// Seconds left on the auto-exit countdown. It stops at 0 and stays there while the exit waits
    /// for a stroke or the doodle window.
    /// </summary>
    private int _countdownRemaining;

    /// <summary>结束本次教学：汇报窗口关闭；直播窗口隐藏留待复用，并交回主窗口。</summary>
    private void ExitTeaching()
    {
        // A window not in live mode is closed outright. Everything below applies only to the
        // reused live window.
        if (!LiveMode)
        {
            Close();
            return;
        }
        LiveExitMenu.IsOpen = false;
        ClearLiveMediaOverlay();
        if (_pageThumbPanelOpen) ClosePageThumbPanel();
        _usageTimer?.Stop();
        _gifTimer.Stop();
        // Records the time since the last stamp before the stamp is cleared, so this session's
        // usage is not lost.
        AccumulateUsage();
        // Stopped after AccumulateUsage, which starts a countdown when the timer is off and the limit is used up.
        _countdownTimer?.Stop();
        // Zero means "not timing", so AccumulateUsage adds nothing until InitTeachingTimeLimit
        // sets a new start stamp.
        _usageLastTick = 0;
        RestoreEngineAfterTeaching();
        // 全屏时先恢复标题栏与非置顶（隐藏后 RestoreLiveWindowChrome 不再处理）
        RestoreLiveWindowChrome();
        // The window is hidden, not closed, so BeginLiveSession can reuse it.
        Hide();
        if (Owner is MainWindow main)
        {
            main.Show();
            main.AfterTeachingSession();
        }
        else
        {
            Owner?.Show();
        }
    }

    /// <summary>主窗口退出时真正关闭复用的直播窗口。</summary>
    public void ClosePermanently()
    {
        _allowClose = true;
        Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // 用户关闭直播窗口只结束本次直播（窗口隐藏后由主窗口再次使用）。
        if (LiveMode && !_allowClose && !((Owner as MainWindow)?.IsClosingNow ?? false))
        {
            // Cancelling keeps the window object alive, and the close takes the same
            // hide-and-return path as the exit menu. When the main window is closing, or after
            // ClosePermanently, the close goes through.
            e.Cancel = true;
            ExitTeaching();
            return;
        }
        base.OnClosing(e);
    }

    /// <summary>隐藏过的直播窗口再次显示：按新会话重置工具、页面与计时。</summary>
    private void BeginLiveSession()
    {
        // SetCanvasSize 重算适配（窗口尺寸不变时 SetViewportSize 不会重算）
        _viewport.SetCanvasSize(_engine.Viewport.CanvasWidth, _engine.Viewport.CanvasHeight);
        // Every new session starts on the pen, whatever tool was left from the last one.
        _engine.CurrentTool = ToolType.Pen;
        ApplyRenderQuality();
        ApplySavedPenSettings();
        UpdatePageIndicator();
        RebuildVideoControls();
        RebuildHyperlinkBadges();
        SyncToolButtonHighlights();
        InvalidateBgCache();
        _gifTimer.Start();
        // Runs last, so the time-limit check restarts usage timing for the session that was just
        // reset.
        InitTeachingTimeLimit();
    }

    /// <summary>直播模式 Esc：弹出退出确认菜单。</summary>
    private void RequestLiveExit()
    {
        LiveExitMenu.IsOpen = true;
        LiveDiag("Esc → 弹出退出确认菜单");
    }

    private void LiveExitConfirm_Click(object sender, RoutedEventArgs e)
    {
        LiveExitMenu.IsOpen = false;
        ExitTeaching();
    }

    private void LiveExitCancel_Click(object sender, RoutedEventArgs e)
    {
        LiveExitMenu.IsOpen = false;
    }

    /// <summary>退出教学模式并撤销本窗口对引擎的改动（笔迹间距、视频渲染与截帧）。</summary>
    private void RestoreEngineAfterTeaching()
    {
        _engine.ExitTeachingMode();
        // 1.5 is the distance ApplyRenderQuality uses in automatic and picture-first modes, so
        // this undoes any adaptive downgrade.
        _engine.StrokeMinDistance = 1.5f;
        _engine.Renderer.RenderVideos = true;
        // The cached video frames are disposed before the dictionary is cleared, so their bitmaps
        // are released.
        foreach (var frame in _engine.Renderer.VideoFrames.Values)
            frame?.Dispose();
        _engine.Renderer.VideoFrames.Clear();
        foreach (var player in _videoPlayers.Values)
        {
            // A failure while disposing one player is swallowed, so the remaining players are
            // still disposed and the dictionary is cleared.
            try { player.Dispose(); } catch { }
        }
        _videoPlayers.Clear();
        MediaOverlay.Children.Clear();
    }

    // ── 免费版每日教学时长 ──

    /// <summary>非会员：显示今日剩余免费分钟并开始计时；今日额度已用完则直接开始倒计时。</summary>
    private void InitTeachingTimeLimit()
    {
        FreeTipBanner.Visibility = Visibility.Collapsed;
        // Members get no limit, so all timing stops and the countdown banner is hidden.
        if (AppConfig.IsVip())
        {
            _usageLastTick = 0;
            _usageTimer?.Stop();
            _countdownTimer?.Stop();
            CountdownBanner.Visibility = Visibility.Collapsed;
            return;
        }
        // A nonzero stamp means timing is already running, so the earlier start is kept and the
        // time in between still counts.
        if (_usageLastTick == 0) _usageLastTick = Environment.TickCount64;
        _usageTimer?.Start();
        // 倒计时进行中（如从桌面涂鸦返回）不重新开始。
        if (_countdownTimer?.IsEnabled == true) return;
        if (AppConfig.GetTodayTeachingSeconds() >= AppConfig.TeachingFreeLimitSeconds)
            StartCountdown();
        else
            ShowFreeTip();
    }

    /// <summary>把上次计时以来的秒数计入今日用量；越过免费额度时开始倒计时。</summary>
    private void AccumulateUsage()
    {
        if (_usageLastTick == 0) return;
        long now = Environment.TickCount64;
        // Elapsed milliseconds become seconds. For example, a stamp 90,000 ms old adds 90.0
        // seconds.
        AppConfig.AddTeachingSeconds((now - _usageLastTick) / 1000.0);
        // Moving the stamp to now means each call records only the span since the previous call,
        // so time is never counted twice.
        _usageLastTick = now;
        // Banners are left alone after the window has closed, when there is no countdown timer, or
        // while a countdown is already running.
        if (_closed || _countdownTimer == null || _countdownTimer.IsEnabled) return;
        if (AppConfig.GetTodayTeachingSeconds() >= AppConfig.TeachingFreeLimitSeconds)
            StartCountdown();
        else
            ShowFreeTip();
    }

    private void ShowFreeTip()
    {
        // Example: with a 1800-second limit and 1750 seconds used, left is 50 and the banner shows
        // ceil(50/60) = 1 minute. A negative value is shown as 0.
        double left = AppConfig.TeachingFreeLimitSeconds - AppConfig.GetTodayTeachingSeconds();
        FreeTipText.Text = $"免费版每天可使用 {AppConfig.TeachingFreeLimitSeconds / 60:F0} 分钟，" +
                           $"今日剩余 {Math.Ceiling(Math.Max(0, left) / 60):F0} 分钟";
        FreeTipBanner.Visibility = Visibility.Visible;
    }

    private void StartCountdown()
    {
        // Each call restarts the countdown from the full configured length.
        _countdownRemaining = AppConfig.TeachingCountdownSeconds;
        FreeTipBanner.Visibility = Visibility.Collapsed;
        CountdownText.Text = $"今日免费时长已用完，{_countdownRemaining} 秒后自动退出";
        CountdownBanner.Visibility = Visibility.Visible;
        _countdownTimer?.Start();
    }

    /// <summary>每秒扣减；到 0 时结束会话（正在书写则等其结束；桌面涂鸦先结束，下一拍退出）。</summary>
    private void OnCountdownTick()
    {
        // The count does not go below 0, so later ticks keep it at 0 while the exit is deferred.
        if (_countdownRemaining > 0) _countdownRemaining--;
        CountdownText.Text = $"今日免费时长已用完，{_countdownRemaining} 秒后自动退出";
        if (_countdownRemaining > 0) return;
        if (_inDoodleMode) _doodleWindow?.Close();
        // While a stroke is in progress or doodle mode is still on, the timer keeps ticking with
        // the count at 0, and each tick retries. TryAutoExitAfterStroke exits sooner when the
        // stroke ends.
        if (_engine.ActiveStroke != null || _inDoodleMode) return;
        _countdownTimer?.Stop();
        CountdownBanner.Visibility = Visibility.Collapsed;
        ExitTeaching();
    }

    /// <summary>笔画结束后：倒计时已到 0 而在等本笔时，立即退出。</summary>
    private void TryAutoExitAfterStroke()
    {
        // The count is already 0, so OnCountdownTick skips the decrement and goes straight to its
        // exit checks.
        if (_countdownTimer?.IsEnabled == true && _countdownRemaining <= 0)
            OnCountdownTick();
    }

    private void FreeTipUpgradeBtn_Click(object sender, RoutedEventArgs e)
    {
        // Called before the user center opens, as OpenUrlInSystemBrowser also does before it
        // starts a browser. If the owner is not a MainWindow, the application's main window is
        // used.
        LowerTopmostForExternalWindow();
        (Owner as MainWindow ?? Application.Current?.MainWindow as MainWindow)?.ShowUserCenter();
    }
}
