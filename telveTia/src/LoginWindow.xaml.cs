/*
 * Runs a login dialog with four ways in: account and password, QR code polled through
 * QrLoginService, a registration panel, and an offline entry that reuses the last local login when
 * the server can't be reached. Three dispatcher timers share the window: a 3-second ad rotator, a
 * 1-second QR countdown and a 2-second poll. The _qrLoginActive flag decides whether poll results
 * are still accepted. The account, registration and QR success paths each write login fields into
 * AppConfig.Settings, mark this device, apply the 7-day auto-login choice and save. They then set
 * LoginSucceeded and DialogResult and close, so the window must have been opened with ShowDialog.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Elvavio.Engine.Persistence;

namespace telveTia;

public partial class LoginWindow : Window
{
    /// <summary>
    /// Rotates three ad images; it starts in the constructor and is stopped on close and on every
    /// successful exit.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _adTimer;
    /// <summary>
    /// Index 0 to 2 of the visible ad; it starts at 0, so the first tick shows Ad1.
    /// </summary>
    private int _adIndex;
    /// <summary>
    /// Counts _qrRemainingSeconds down once a second; it only starts after a QR image has loaded.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _qrExpireTimer;
    /// <summary>
    /// Set to 120 on each successful QR load and decremented by OnQrExpireTick.
    /// </summary>
    private int _qrRemainingSeconds;
    /// <summary>
    /// Asks the server every 2 seconds whether the current QR code has been confirmed.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _qrPollTimer;
    /// <summary>
    /// True from the start of LoadQrCodeAsync until a success, an expiry, a close or an offline
    /// entry; PollLoginOnceAsync and OnQrLoginSuccess do nothing while it is false, and ShowQrLogin
    /// uses it to avoid fetching a new code when switching back to the tab.
    /// </summary>
    private bool _qrLoginActive;
    
    /// <summary>
    /// Set true only just before closing after a successful login or offline entry, so callers can
    /// read it once the dialog returns.
    /// </summary>
    public bool LoginSucceeded { get; private set; }

    /// <summary>
    /// Key of the last QR code fetched; polling is skipped while it is empty.
    /// </summary>
    private string _eventKey = string.Empty;

    /// <summary>
    /// Builds the timers, opens on the account tab and shows any stored deny reason; the server
    /// probe waits until Loaded.
    /// </summary>
    public LoginWindow()
    {
        InitializeComponent();
        
        // Started immediately, independent of which login panel is shown.
        _adTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = System.TimeSpan.FromSeconds(3) // 每3秒切换一张广告图
        };
        _adTimer.Tick += (_, _) => ShowNextAd();
        _adTimer.Start();
        
        _qrExpireTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = System.TimeSpan.FromSeconds(1)
        };
        // Wired here but started only by LoadQrCodeAsync once an image is displayed.
        _qrExpireTimer.Tick += (_, _) => OnQrExpireTick();

        _qrPollTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = System.TimeSpan.FromSeconds(2)
        };
        // The async handler lets each poll await the network without blocking the UI thread.
        _qrPollTimer.Tick += async (_, _) => await PollLoginOnceAsync();

        // Opening on the account tab means no QR request is made until the QR tab is chosen.
        ShowAccountLogin();
        
        // Prefills the only credentials LoginBtn_Click accepts.
        AccountBox.Text = "test";
        PasswordBox.Password = "test";

        // 启动时延后探测服务端可用性：不可达则刷新本窗口底栏的服务器按钮（不反复弹窗，避免打扰）
        Loaded += (_, _) => _ = ProbeServerAsync();
        // Runs synchronously during construction, before the probe, so a deny text can be in place
        // before any unreachable message.
        ShowLoginDenyReasonIfAny();
    }

    /// <summary>把登录异常转成可读提示</summary>
    private static string DescribeLoginFailure(System.Exception ex)
    {
        // Walks the InnerException chain, so a LoginException wrapped in another exception still
        // yields its kind-specific text; the outermost match wins.
        for (var inner = ex; inner != null; inner = inner.InnerException)
            if (inner is QrLoginService.LoginException le)
                return QrLoginService.MessageOf(le.Kind);
        // Any failure without a LoginException in the chain is reported as a network problem.
        return QrLoginService.MessageOf(QrLoginService.LoginFailureKind.Network);
    }

    /// <summary>显示后端返回的登录限制原因（如有）。</summary>
    private void ShowLoginDenyReasonIfAny()
    {
        // Errors while reading the deny reason are swallowed so the window still opens.
        try
        {
            var reason = Elvavio.Engine.Persistence.AppConfig.GetLoginDenyReason();
            // None and Unknown leave the status text untouched.
            if (reason == Elvavio.Engine.Persistence.LoginDenyReason.None || reason == Elvavio.Engine.Persistence.LoginDenyReason.Unknown)
                return;
            // The short text goes into the QR status area whichever tab is visible.
            QrStatusText.Text = Elvavio.Engine.Persistence.LoginDenyText.Short(reason);
            // 设备被停用/过期且已有登录令牌时，显示用户中心入口
            if ((reason == Elvavio.Engine.Persistence.LoginDenyReason.DeviceDisabled
                 || reason == Elvavio.Engine.Persistence.LoginDenyReason.DeviceExpired)
                && !string.IsNullOrEmpty(Elvavio.Engine.Persistence.AppConfig.Settings.LoginToken))
            {
                // The user center entry appears only for a disabled or expired device that still
                // holds a login token.
                LoginUserCenterBtn.Visibility = Visibility.Visible;
            }
            else if (reason == Elvavio.Engine.Persistence.LoginDenyReason.DeviceDisabled)
            {
                // A disabled device without a token gets a contact-support message in place of the
                // short text; an expired device without a token keeps the short text.
                QrStatusText.Text = "本机登录已被停用，请联系客服解除后再登录";
            }
        }
        catch { /* 忽略 */ }
    }

    /// <summary>打开用户中心（需已登录）</summary>
    private void LoginUserCenterBtn_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var s = AppConfig.Settings;
            // Without a token the user is told to log in first and nothing is opened.
            if (string.IsNullOrEmpty(s.LoginToken))
            {
                FriendlyDialog.ShowMessage(
                    "需要先登录",
                    "打开用户中心需要先登录账号。\n\n请先扫码登录，登录后再打开用户中心。",
                    FriendlyDialogKind.Info);
                return;
            }

            // 优先：在主窗口内打开
            if (Application.Current?.MainWindow is MainWindow mw)
            {
                // When the application's main window is a MainWindow, the user center opens inside
                // it and no browser is used.
                mw.OpenUserCenterFromLoginPage();
                return;
            }

            // 回退：主窗口不可用时，用系统默认浏览器直接打开网站
            if (!FriendlyDialog.Confirm(
                    "打开网页版用户中心",
                    "即将用系统默认浏览器打开「网页版用户中心」。\n\n在那里可以查看本机登录状态、启用或停用设备、查看账号与会员信息。\n\n是否允许打开外部浏览器？",
                    FriendlyDialogKind.Info, "打开浏览器", "取消"))
                return;

            // The base address is passed through AppConfig.ServiceUrl before use.
            const string baseUrl = "http://portal.example/usercenter/userset/index.aspx";
            // EscapeDataString keeps characters such as + or & in the token from breaking the
            // query string.
            var url = AppConfig.ServiceUrl(baseUrl) + "?token=" + System.Uri.EscapeDataString(s.LoginToken);
            // UseShellExecute must be true for a URL to open in the default browser.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
        catch (System.Exception)
        {
            // On failure the dialog offers the address to copy, built from the base address
            // without the token.
            FriendlyDialog.ShowMessage(
                "打开失败",
                "无法打开浏览器。\n\n可以点「复制详情」把下面地址复制到浏览器访问：",
                FriendlyDialogKind.Warning,
                copyText: AppConfig.ServiceUrl("http://portal.example/usercenter/userset/index.aspx"));
        }
    }

    /// <summary>
    /// Checks server reachability once after the window loads and, if unreachable, updates the
    /// status and offline button.
    /// </summary>
    private async System.Threading.Tasks.Task ProbeServerAsync()
    {
        try
        {
            // The reachability check runs on the thread pool so it can't freeze the window;
            // ConfigureAwait(true) returns to the UI thread before controls are touched.
            var ok = await System.Threading.Tasks.Task.Run(() => AppConfig.IsServerReachable()).ConfigureAwait(true);
            if (!ok)
            {
                var reason = AppConfig.GetLoginDenyReason();
                // isDeny is true when there is no deny reason, so the unreachable message never
                // overwrites a deny text already shown.
                var isDeny = reason == Elvavio.Engine.Persistence.LoginDenyReason.None
                    || reason == Elvavio.Engine.Persistence.LoginDenyReason.Unknown;
                if (isDeny)
                    QrStatusText.Text = "无法连接登录服务器（可稍后重试，或点击下方按钮直接用上次登录进入）";
                RefreshUseLastLoginButton();
            }
        }
        catch { /* 忽略探测报错 */ }
    }

    private void ShowNextAd()
    {
        // Cycles 0, 1, 2, 0; from 0 the ticks show Ad1, Ad2, Ad0 and so on.
        _adIndex = (_adIndex + 1) % 3;
        Ad0.Visibility = _adIndex == 0 ? Visibility.Visible : Visibility.Collapsed;
        Ad1.Visibility = _adIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
        Ad2.Visibility = _adIndex == 2 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void MinBtn_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void CloseBtn_Click(object sender, RoutedEventArgs e) 
    {
        // Stops every timer and clears the QR flag so a poll already in flight can't complete a
        // login after closing.
        _adTimer.Stop();
        _qrExpireTimer.Stop();
        _qrPollTimer.Stop();
        _qrLoginActive = false;
        Close();
    }
    private void LoginPanel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Presses that land inside a text box, password box, button or check box are left to that
        // control; anywhere else drags the window.
        if (e.OriginalSource is DependencyObject source && IsInteractiveElement(source))
            return;

        if (e.LeftButton == MouseButtonState.Pressed)
        {
            try { DragMove(); } catch { /* 已处于拖拽状态时 DragMove 可能抛错，忽略 */ }
        }
    }

    private static bool IsInteractiveElement(DependencyObject source)
    {
        // Walks up the visual tree from the pressed element, so a click on content inside a button
        // still counts as the button.
        for (var current = source; current != null; current = VisualTreeHelper.GetParent(current))
        {
            if (current is TextBox or System.Windows.Controls.PasswordBox or System.Windows.Controls.Button or CheckBox)
                return true;
        }

        return false;
    }

    private void AccountTabBtn_Click(object sender, RoutedEventArgs e)
    {
        ShowAccountLogin();
    }

    private void QrTabBtn_Click(object sender, RoutedEventArgs e)
    {
        ShowQrLogin();
    }

    private void ShowAccountLogin()
    {
        // The active tab gets the blue bold style and the other the grey normal style; ShowQrLogin
        // uses the same colors reversed.
        AccountTabBtn.Foreground = new SolidColorBrush(Color.FromRgb(43, 91, 158));
        AccountTabBtn.FontWeight = FontWeights.Bold;
        QrTabBtn.Foreground = new SolidColorBrush(Color.FromRgb(156, 163, 175));
        QrTabBtn.FontWeight = FontWeights.Normal;

        LoginTabsPanel.Visibility = Visibility.Visible;
        AccountPanel.Visibility = Visibility.Visible;
        QrPanel.Visibility = Visibility.Collapsed;
        RegisterPanel.Visibility = Visibility.Collapsed;
        ForgotPanel.Visibility = Visibility.Collapsed;
        BackToLoginBtn.Visibility = Visibility.Collapsed;
    }

    private void ShowQrLogin()
    {
        AccountTabBtn.Foreground = new SolidColorBrush(Color.FromRgb(156, 163, 175));
        AccountTabBtn.FontWeight = FontWeights.Normal;
        QrTabBtn.Foreground = new SolidColorBrush(Color.FromRgb(43, 91, 158));
        QrTabBtn.FontWeight = FontWeights.Bold;

        LoginTabsPanel.Visibility = Visibility.Visible;
        AccountPanel.Visibility = Visibility.Collapsed;
        QrPanel.Visibility = Visibility.Visible;
        RegisterPanel.Visibility = Visibility.Collapsed;
        ForgotPanel.Visibility = Visibility.Collapsed;
        BackToLoginBtn.Visibility = Visibility.Collapsed;

        // A new code is fetched only when no QR session is running; otherwise the current code and
        // countdown are kept.
        if (!_qrLoginActive)
            _ = LoadQrCodeAsync();
        else
            RefreshUseLastLoginButton();
    }

    private void BackToLoginBtn_Click(object sender, RoutedEventArgs e)
    {
        ShowAccountLogin();
    }

    private async System.Threading.Tasks.Task LoadQrCodeAsync()
    {
        // The flag is set before any await so a tab switch during loading doesn't start a second
        // load.
        _qrLoginActive = true;
        QrExpiredOverlay.Visibility = Visibility.Collapsed;
        QrStatusText.Text = "正在加载二维码...";
        RefreshUseLastLoginButton();

        try
        {
            var qrResult = await QrLoginService.GetQrCodeAsync();
            // The key is stored before the image download; if the download fails the flag stays
            // true, so only the overlay click retries.
            _eventKey = qrResult.EventKey;

            var imageBytes = await QrLoginService.DownloadQrImageAsync(qrResult.QrCodeUrl);
            var bitmap = new BitmapImage();
            using (var stream = new System.IO.MemoryStream(imageBytes))
            {
                bitmap.BeginInit();
                // OnLoad decodes the pixels during EndInit, so the stream can be disposed when the
                // using block ends; Freeze makes the image immutable.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = stream;
                bitmap.EndInit();
                bitmap.Freeze();
                QrImage.Source = bitmap;

                // The 120-second countdown and polling start only once the code is visible.
                _qrRemainingSeconds = 120;
                _qrExpireTimer.Start();
                _qrPollTimer.Start();

                QrStatusText.Text = "请使用微信扫一扫";
            }
        }
        catch (System.Exception ex)
        {
            // 展示友好的错误文案，而不是堆栈式异常信息
            QrStatusText.Text = DescribeLoginFailure(ex);
            QrImage.Source = null;
            QrExpiredOverlay.Visibility = Visibility.Visible;
        }
        // Runs after both success and failure so the offline button reflects the latest
        // reachability.
        RefreshUseLastLoginButton();
    }

    private void RefreshUseLastLoginButton()
    {
        // Shown only with a local record from this same device while the server is unreachable;
        // this reachability check runs synchronously on the UI thread.
        bool show = AppConfig.HasLocalLoginRecord()
                    && AppConfig.IsSameDevice()
                    && !AppConfig.IsServerReachable();
        UseLastLoginBtn.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (show) UseLastLoginBtn.Content = "服务器连接失败，使用上次登录的信息进入";
    }

    private void UseLastLoginBtn_Click(object sender, RoutedEventArgs e)
    {
        // Rechecked at click time, since the record or device match may have changed since the
        // button was shown.
        if (!AppConfig.HasLocalLoginRecord() || !AppConfig.IsSameDevice())
        {
            FriendlyDialog.ShowMessage("无法进入", "本机没有可用的上次登录信息，请联网后重新登录。", FriendlyDialogKind.Info);
            RefreshUseLastLoginButton();
            return;
        }
        _qrLoginActive = false;
        _qrExpireTimer.Stop();
        _qrPollTimer.Stop();
        _adTimer.Stop();
        var s = AppConfig.Settings;
        // Entry is marked offline; the token and device anchor from the last login are left as
        // they are.
        s.OfflineLogin = true;
        AppConfig.Save();
        LoginSucceeded = true;
        DialogResult = true;
        Close();
    }

    private void OnQrExpireTick()
    {
        // Decremented before the checks, so 120 gives 119 at the first tick and expiry 120 ticks
        // after start.
        _qrRemainingSeconds--;
        
        // At zero both QR timers stop and the overlay becomes the way to reload.
        if (_qrRemainingSeconds <= 0)
        {
            _qrExpireTimer.Stop();
            _qrPollTimer.Stop();
            QrExpiredOverlay.Visibility = Visibility.Visible;
            QrStatusText.Text = "二维码已过期，请点击刷新";
        }
        else if (_qrRemainingSeconds <= 60 && _qrRemainingSeconds % 10 == 0)
        {
            // From 60 seconds the status updates every 10 seconds (60, 50, … 10); zero goes to the
            // expiry branch instead.
            QrStatusText.Text = $"二维码将在 {_qrRemainingSeconds} 秒后过期";
        }
    }

    private async System.Threading.Tasks.Task PollLoginOnceAsync()
    {
        // Skips ticks after the session ended or before any key was received.
        if (_qrLoginActive == false || string.IsNullOrEmpty(_eventKey))
            return;

        try
        {
            // A null result means not yet confirmed; the next tick polls again.
            var result = await QrLoginService.PollLoginAsync(_eventKey);
            if (result != null)
            {
                OnQrLoginSuccess(result);
            }
        }
        catch (QrLoginService.LoginException ex) when (ex.Kind == QrLoginService.LoginFailureKind.Expired)
        {
            // A server-side expiry ends the session and shows the overlay, like the local
            // countdown reaching zero.
            _qrLoginActive = false;
            _qrPollTimer.Stop();
            _qrExpireTimer.Stop();
            QrStatusText.Text = DescribeLoginFailure(ex);
            QrExpiredOverlay.Visibility = Visibility.Visible;
        }
        catch
        {
            // 轮询阶段其余异常忽略，继续轮询
        }
    }

    private void OnQrLoginSuccess(QrLoginService.LoginInfo info)
    {
        // Ignores a second success reported by a later tick once the session has already ended.
        if (!_qrLoginActive)
            return;

        // The session ends before validation; if the data is incomplete the flag is set back to
        // true but the timers stay stopped, so the overlay click is the way to retry.
        _qrLoginActive = false;
        _qrExpireTimer.Stop();
        _qrPollTimer.Stop();

        if (string.IsNullOrWhiteSpace(info.Token) || info.VipId <= 0)
        {
            QrStatusText.Text = "登录信息不完整，请重试";
            QrExpiredOverlay.Visibility = Visibility.Visible;
            _qrLoginActive = true;
            return;
        }

        // With no nickname, VipId 42 becomes "usr42"; a present nickname is trimmed.
        var nickname = string.IsNullOrWhiteSpace(info.Nickname) ? $"usr{info.VipId}" : info.Nickname.Trim();
        var vipExpire = ParseExpireTime(info.VipExpireTime);
        // Missing or unparseable expiry is stored as today, so membership is treated as already
        // expired.
        if (vipExpire == System.DateTime.MinValue)
        {
            vipExpire = System.DateTime.Today; // 过期
        }

        var s = AppConfig.Settings;
        s.LoginAccount = nickname;
        s.LoginToken = info.Token;
        s.VipLevel = info.Vip;
        s.VipExpireTime = vipExpire;
        s.Nickname = nickname;
        s.AvatarUrl = info.AvatarUrl ?? string.Empty;
        s.VipId = info.VipId;
        // The token expiry is 30 days from local now, stored in UTC.
        s.LoginExpiryUtc = System.DateTime.Now.AddDays(30).ToUniversalTime(); // token 有效期 30 天
        MarkLoginOnThisDevice(s);
        // The QR tab has its own remember checkbox, separate from the account tab's.
        ApplyAutoLoginSetting(s, Remember7DaysCheckQr.IsChecked == true);
        AppConfig.Save();

        // 登录成功后强制刷新会员权限
        EntitlementService.RefreshAsync(true);

        LoginSucceeded = true;
        _adTimer.Stop();
        DialogResult = true;
        Close();
    }

    /// <summary>勾选「7 天自动登录」时写入有效期；未勾选则清除本地自动登录标记。</summary>
    private void ApplyAutoLoginSetting(AppSettings s, bool remember)
    {
        // Remembering stores now plus 7 days in UTC; otherwise MinValue clears auto-login.
        s.AutoLoginUntilUtc = remember
            ? System.DateTime.UtcNow.AddDays(7)
            : System.DateTime.MinValue;
    }

    /// <summary>登录成功后记录本机设备锚点，供「上次登录 + 服务器不可用」兜底</summary>
    private static void MarkLoginOnThisDevice(AppSettings s)
    {
        // Records the current device anchor and clears OfflineLogin, because this is an online
        // login.
        s.LastLoginDeviceAnchor = DeviceIdentity.DeviceAnchor;
        s.OfflineLogin = false;
    }

    private bool ValidateLoginInput(string account, string password)
    {
        // Checks run in order (account, password, agreement) and the first failure shows its
        // message and stops; registration also uses this, so it needs the agreement too.
        if (string.IsNullOrEmpty(account))
        {
            FriendlyDialog.ShowMessage("提示", "请输入账号。", FriendlyDialogKind.Info);
            return false;
        }
        if (string.IsNullOrEmpty(password))
        {
            FriendlyDialog.ShowMessage("提示", "请输入密码。", FriendlyDialogKind.Info);
            return false;
        }
        if (AgreeCheck.IsChecked != true)
        {
            FriendlyDialog.ShowMessage("提示", "请先阅读并同意用户协议和隐私政策。", FriendlyDialogKind.Info);
            return false;
        }
        return true;
    }

    private static System.DateTime ParseExpireTime(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return System.DateTime.MinValue;
        // TryParse uses the current culture; a failed parse falls back to MinValue like empty
        // input.
        if (System.DateTime.TryParse(text, out var dt))
            return dt;
        return System.DateTime.MinValue;
    }

    private void QrExpiredOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Clicking the overlay ends the old session and fetches a fresh code; it is the retry path
        // after expiry, load failure or incomplete data.
        _qrLoginActive = false;
        _qrExpireTimer.Stop();
        _qrPollTimer.Stop();
        _ = LoadQrCodeAsync();
    }

    private void LoginBtn_Click(object sender, RoutedEventArgs e)
    {
        // 本地账号登录：test/test。失败不落库（避免错密码也覆盖 LoginToken 误报）。
        string account = AccountBox.Text.Trim();
        // The account is trimmed but the password is used exactly as typed.
        string password = PasswordBox.Password;

        if (!ValidateLoginInput(account, password))
            return;

        // A wrong pair only shows a message and leaves the stored settings unchanged.
        if (account != "test" || password != "test")
        {
            FriendlyDialog.ShowMessage("登录失败", "账号或密码错误，请使用测试账号 test / test。", FriendlyDialogKind.Warning);
            return;
        }

        var s = AppConfig.Settings;
        s.LoginAccount = account;
        // The token is a fresh GUID in "N" format: 32 hex digits without hyphens.
        s.LoginToken = System.Guid.NewGuid().ToString("N");
        // Expiry comes from AppConfig.ExpiryUtc, not the 30 days used after a QR login.
        s.LoginExpiryUtc = AppConfig.ExpiryUtc;
        MarkLoginOnThisDevice(s);
        // Uses the account tab's remember checkbox.
        ApplyAutoLoginSetting(s, Remember7DaysCheck.IsChecked == true);
        AppConfig.Save();

        LoginSucceeded = true;
        _adTimer.Stop();
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// Hides the login tabs and shows the back button, which returns to the account tab.
    /// </summary>
    private void RegisterBtn_Click(object sender, RoutedEventArgs e)
    {
        AccountPanel.Visibility = Visibility.Collapsed;
        QrPanel.Visibility = Visibility.Collapsed;
        RegisterPanel.Visibility = Visibility.Visible;
        ForgotPanel.Visibility = Visibility.Collapsed;
        LoginTabsPanel.Visibility = Visibility.Collapsed;
        BackToLoginBtn.Visibility = Visibility.Visible;
    }

    private void RegisterSubmit_Click(object sender, RoutedEventArgs e)
    {
        string account = RegAccountBox.Text.Trim();
        string password = RegPasswordBox.Password;

        // Registration makes no server call: any non-empty account and password pass, are stored
        // like a login and close the dialog.
        if (!ValidateLoginInput(account, password))
            return;

        var s = AppConfig.Settings;
        s.LoginAccount = account;
        s.LoginToken = System.Guid.NewGuid().ToString("N");
        s.LoginExpiryUtc = AppConfig.ExpiryUtc;
        MarkLoginOnThisDevice(s);
        ApplyAutoLoginSetting(s, Remember7DaysCheck.IsChecked == true);
        AppConfig.Save();

        LoginSucceeded = true;
        _adTimer.Stop();
        DialogResult = true;
        Close();
    }

    private void ForgotBtn_Click(object sender, RoutedEventArgs e)
    {
        AccountPanel.Visibility = Visibility.Collapsed;
        QrPanel.Visibility = Visibility.Collapsed;
        RegisterPanel.Visibility = Visibility.Collapsed;
        ForgotPanel.Visibility = Visibility.Visible;
        LoginTabsPanel.Visibility = Visibility.Collapsed;
        BackToLoginBtn.Visibility = Visibility.Visible;
    }

    private void ForgotSubmit_Click(object sender, RoutedEventArgs e)
    {
        string account = ForgotAccountBox.Text.Trim();

        // Only emptiness is checked; the account format isn't validated.
        if (string.IsNullOrEmpty(account))
        {
            FriendlyDialog.ShowMessage("提示", "请输入账号（手机号/邮箱）。", FriendlyDialogKind.Info);
            return;
        }

        // Only a message is shown and no request is sent, then the account tab returns.
        FriendlyDialog.ShowMessage(
            "找回密码",
            "密码重置链接已发送（模拟）。请查收后重置密码。",
            FriendlyDialogKind.Info);
        ShowAccountLogin();
    }

    private void PrivacyPolicy_Click(object sender, RoutedEventArgs e)
    {
        // Opened through OpenWebPage, so failures are silent.
        OpenWebPage("https://www.example.com/privacy");
    }

    private void UserAgreement_Click(object sender, RoutedEventArgs e)
    {
        OpenWebPage("https://www.example.com/terms");
    }

    private static void OpenWebPage(string url)
    {
        try
        {
            // Failures are swallowed without a message, unlike the user center button, which
            // offers a copyable address.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
        catch { /* 忽略浏览器打开失败 */ }
    }
}
