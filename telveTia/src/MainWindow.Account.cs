/*
 * Handles the main window's account side: the user panel text, timer-driven login-expiry and
 * network-recovery checks, opening the user center in an embedded browser, and updates. Both
 * checks stop their own timer once the window is no longer loaded and skip while a login window is
 * open. When the session is no longer usable they show a message and call App.Logout. At startup a
 * downloaded pending update is offered first, otherwise an automatic check runs on schedule. A
 * confirmed download ends in InstallUpdate, which sets the install flag and closes the window.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Elvavio.Engine.Persistence;

namespace telveTia;

/// <summary>账号、用户中心、登录到期 / 网络恢复检测与检查更新。</summary>
public partial class MainWindow
{
    /// <summary>为安装更新而关闭：跳过保存提示（见 Window_Closing）。</summary>
    private bool _updatingForInstall;
    /// <summary>
    /// Drops update checks started while another is running, whether from clicks or startup.
    /// </summary>
    private bool _updateBusy;
    /// <summary>
    /// This async void handler can tick again during its awaits; the flag drops overlapping runs.
    /// </summary>
    private bool _networkCheckBusy;

    // ── 用户信息 ──

    private void RefreshUserInfo()
    {
        var s = AppConfig.Settings;
        // Offline login counts as logged in even when IsLoginValid is false.
        bool loggedIn = s.OfflineLogin || AppConfig.IsLoginValid();
        var name = string.IsNullOrEmpty(s.Nickname) ? s.LoginAccount : s.Nickname;
        // Nickname wins, then account name; with both empty a logged-in user shows 游客.
        UserAccountText.Text = !loggedIn ? "未登录" : string.IsNullOrEmpty(name) ? "游客" : name;
        UserIdText.Text = loggedIn && s.VipId > 0 ? $"ID：{s.VipId}" : string.Empty;
        UserHintText.Text = !loggedIn ? "登录后可开通会员、同步会员权益"
            : s.OfflineLogin ? "离线使用上次登录的信息，服务器恢复后需重新登录"
            : "开通会员可解锁高清导出等更多功能";
        LoginRegisterBtn.Content = "登录 / 注册";
        LoginRegisterBtn.Visibility = loggedIn ? Visibility.Collapsed : Visibility.Visible;
        RefreshVipBadge();
    }

    /// <summary>每 10 秒：非离线模式下登录已失效 → 停止检测，经 App.Logout 回到登录页。</summary>
    private void CheckLoginExpiry()
    {
        // The pause check runs first because it also stops the timer for an unloaded window.
        if (AccountChecksPaused(_loginExpiryTimer)) return;
        if (AppConfig.Settings.OfflineLogin || AppConfig.IsLoginValid()) return;
        // Stopped before the dialog so no later tick repeats this prompt.
        _loginExpiryTimer.Stop();
        FriendlyDialog.ShowMessage("需要重新登录",
            LoginDenyText.Short(AppConfig.GetLoginDenyReason()) + "\n\n请重新登录后继续使用。",
            FriendlyDialogKind.Info, owner: this);
        (Application.Current as App)?.Logout();
    }

    /// <summary>每 10 分钟（及课堂结束后）：服务器可达时刷新权益与用户信息；离线模式按提示要求重新登录一次。</summary>
    private async void CheckNetworkRecovery()
    {
        if (_networkCheckBusy || AccountChecksPaused(_networkCheckTimer)) return;
        _networkCheckBusy = true;
        try
        {
            // Reachability is checked on the thread pool; when unreachable it returns and finally
            // clears the busy flag.
            if (!await Task.Run(() => AppConfig.IsServerReachable())) return;
            await EntitlementService.RefreshAsync();
            RefreshUserInfo();

            var s = AppConfig.Settings;
            if (!s.OfflineLogin) return;
            // The offline flag is cleared and saved before validity is checked, so either outcome
            // leaves the app in online mode.
            s.OfflineLogin = false;
            AppConfig.Save();
            if (AppConfig.IsLoginValid())
            {
                RefreshUserInfo();
                return;
            }
            _loginExpiryTimer.Stop();
            _networkCheckTimer.Stop();
            FriendlyDialog.ShowMessage("服务器已恢复",
                "登录服务器已恢复连接，需要重新登录一次。", FriendlyDialogKind.Info, owner: this);
            (Application.Current as App)?.Logout();
        }
        catch { }
        finally { _networkCheckBusy = false; }
    }

    /// <summary>已关闭的窗口停掉检测（计时器不随窗口关闭而停）；登录页打开期间不打扰。</summary>
    private bool AccountChecksPaused(DispatcherTimer timer)
    {
        // DispatcherTimers keep running after the window closes, so an unloaded window stops the
        // timer itself.
        if (!IsLoaded) { timer.Stop(); return true; }
        return Application.Current?.Windows.OfType<LoginWindow>().Any() == true;
    }

    // ── 用户中心 ──

    /// <summary>带登录令牌在内置浏览器打开用户中心；WebView2 不可用时由浏览器面板改用系统浏览器。</summary>
    internal Task OpenUserCenterAsync()
    {
        var token = AppConfig.Settings.LoginToken;
        if (string.IsNullOrEmpty(token))
        {
            OpenLoginWindow();
            return Task.CompletedTask;
        }
        // The token is escaped for the query string: "a+b" becomes "a%2Bb".
        var url = AppConfig.ServiceUrl(AppConfig.UserCenterUrl) + "?token=" + Uri.EscapeDataString(token);
        var browser = new ElvavioBrowser();
        var win = new Window
        {
            Title = "用户中心",
            Width = 1000,
            Height = 700,
            Content = browser,
            Owner = IsVisible ? this : null,
            WindowStartupLocation = IsVisible ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
        };
        browser.CloseRequested += win.Close;
        browser.OpenExternalRequested += u =>
        {
            // A failed external launch is ignored; the window closes either way.
            try { Process.Start(new ProcessStartInfo { FileName = u, UseShellExecute = true }); } catch { }
            win.Close();
        };
        // Disposes the browser when the window closes.
        win.Closed += (_, _) => browser.Dispose();
        win.Show();
        browser.NavigateTo(url);
        return Task.CompletedTask;
    }

    internal void ShowUserCenter() => _ = OpenUserCenterAsync();

    public void OpenUserCenterFromLoginPage() => _ = OpenUserCenterAsync();

    private void OpenUserCenterBtn_Click(object sender, MouseButtonEventArgs e) => _ = OpenUserCenterAsync();

    // ── 检查更新 ──

    /// <summary>显示版本号、清理更新残留；窗口就绪后续装已下载的更新，或按调度自动检查。</summary>
    private void InitializeUpdateUi()
    {
        ToolBarVersionText.Text = "v" + UpdateService.CurrentVersionText;
        VersionText.Text = "当前版本 " + UpdateService.CurrentVersionText;
        UpdateService.CleanupStale();
        // Deferred to ApplicationIdle so the startup check runs after the window has finished
        // loading.
        Dispatcher.BeginInvoke(RunStartupUpdateCheck, DispatcherPriority.ApplicationIdle);
    }

    private async void RunStartupUpdateCheck()
    {
        var s = AppConfig.Settings;
        // 登录页尚未关闭（登录守卫仍在等待）时本次不打扰。
        if (!IsVisible || !(s.OfflineLogin || AppConfig.IsLoginValid())) return;

        // A pending download takes precedence: install or decline, no online check runs this time.
        var pending = UpdateService.ReadPending();
        if (pending != null)
        {
            if (FriendlyDialog.Confirm("安装更新",
                    $"新版本 {pending.Version} 已下载完成，是否现在安装？\n\n安装时软件会自动关闭并重新打开。",
                    FriendlyDialogKind.Info, "立即安装", "以后再说", this))
            {
                // Rebuilds a minimal UpdateInfo from the pending record for the updater.
                InstallUpdate(new UpdateInfo
                {
                    AppVersion = pending.Version,
                    Package = new UpdaterPackageInfo { Size = pending.Size, Sha256 = pending.Sha256 },
                }, pending.ZipPath);
            }
            return;
        }

        if (!s.AutoCheckUpdate) return;
        if (!UpdateSchedule.ShouldCheckNow(s.VipId, s.LastUpdateCheckUtc, DateTime.Now, out _)) return;
        await CheckForUpdateAsync(silent: true);
    }

    private void CheckUpdateBtn_Click(object sender, MouseButtonEventArgs e) => _ = CheckForUpdateAsync(silent: false);

    private void ToolBarVersionText_Click(object sender, MouseButtonEventArgs e) => _ = CheckForUpdateAsync(silent: false);

    /// <summary>检查 → 确认 → 下载（续传、校验）→ 启动更新器并关闭本程序。silent 时只在有新版本时提示。</summary>
    private async Task CheckForUpdateAsync(bool silent)
    {
        if (_updateBusy) return;
        _updateBusy = true;
        try
        {
            var result = await UpdateService.CheckAsync();
            // Failed checks don't record a time, so the schedule still treats a check as due.
            if (result.Status != UpdateCheckStatus.Failed)
            {
                AppConfig.Settings.LastUpdateCheckUtc = DateTime.UtcNow;
                AppConfig.Save();
            }
            if (result.Info is not { } info
                || result.Status is not (UpdateCheckStatus.UpdateAvailable or UpdateCheckStatus.MandatoryUpdate))
            {
                if (!silent)
                {
                    bool failed = result.Status == UpdateCheckStatus.Failed;
                    FriendlyDialog.ShowMessage("检查更新",
                        failed ? "检查更新失败：" + result.Message : $"当前已是最新版本（{UpdateService.CurrentVersionText}）。",
                        failed ? FriendlyDialogKind.Warning : FriendlyDialogKind.Info, owner: this);
                }
                return;
            }

            bool mandatory = result.Status == UpdateCheckStatus.MandatoryUpdate;
            if (!FriendlyDialog.Confirm(mandatory ? "需要更新" : "发现新版本",
                    $"{result.Message}：{info.AppVersion}（当前 {UpdateService.CurrentVersionText}）。\n\n是否现在下载并安装？安装时软件会自动关闭并重新打开。",
                    mandatory ? FriendlyDialogKind.Warning : FriendlyDialogKind.Info, "立即更新", "以后再说", this))
                return;

            // Default message, replaced by the download's status callback.
            string lastStatus = "下载失败，请稍后重试";
            StatusText.Text = "正在下载更新…";
            var zip = await UpdateService.DownloadAsync(info,
                p => Dispatcher.BeginInvoke(() => StatusText.Text = $"正在下载更新 {p}%"),
                m => lastStatus = m);
            // A null path means the download or its verification failed; the last reported status
            // is shown.
            if (zip == null)
            {
                StatusText.Text = lastStatus;
                FriendlyDialog.ShowMessage("更新失败", lastStatus, FriendlyDialogKind.Warning, owner: this);
                return;
            }
            InstallUpdate(info, zip);
        }
        finally { _updateBusy = false; }
    }

    private void InstallUpdate(UpdateInfo info, string zipPath)
    {
        if (!UpdateService.LaunchUpdater(info, zipPath, out var error))
        {
            FriendlyDialog.ShowMessage("无法安装更新", error, FriendlyDialogKind.Warning, owner: this);
            return;
        }
        // 更新器等待本进程退出后再替换文件。
        _updatingForInstall = true;
        // Close runs after the flag is set so Window_Closing skips the save prompt.
        Close();
    }
}
