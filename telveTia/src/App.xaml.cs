/*
 * Runs the WPF application: it keeps one running instance per executable path, forwards .zrboke
 * file arguments from later launches to that instance, registers the file association, and decides
 * at startup whether to show the login window, enter offline login mode or quit before opening the
 * main window. Global exception handlers are installed first, then the file argument is read, the
 * named mutex is claimed, and only then are login state and the main window handled. The mutex is
 * held for the whole process, while the named pipe server is created with each new main window and
 * recreated after every connection. Logout sets _isLoggingOut around closing the window so its
 * Closed handler skips Shutdown, then reopens the main window after a new login.
 */
using System.Text;
using Elvavio.Player;
using Microsoft.Win32;
using Elvavio.Engine.Persistence;
using Elvavio.Engine.Core;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;

namespace telveTia;

/// <summary>
/// App.xaml 的交互逻辑
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// 进程内互斥，防止打开软件的时候多次打开。
    /// <para>
    /// 命名用【本副本的绝对路径哈希】，而不是一个写死的全局名：不同目录下的副本
    /// （例如 book/ 旁的开箱即用版 vs .\bin 下的开发版）是两个独立的应用、不会互相
    /// 影响；同一目录再开才是“重复开” —— 改为“把文件转给已开的实例”而不是再开（见
    /// OnStartup / OnPipeConnected）。
    /// </para>
    /// </summary>
    private static readonly string MutexName = BuildPerPathName("telveTia_SingleInstance_Mutex");

    /// <summary>用于接收第二个实例转发的 "启动参数"（要打开的文件路径）（同样按路径区分，理由见 MutexName）。</summary>
    private static readonly string PipeName = BuildPerPathName("telveTia_SingleInstance_Pipe");

    /// <summary>
    /// 生成“按程序所在路径区分”的单实例名：前缀 + 本副本绝对路径哈希前 8 字节的 hex。
    /// <para>
    /// 这样打开的副本只和【同一目录下的副本】互斥，而不同目录下的副本彼此互不影响 ——
    /// 比如 book/telveTia.exe（开箱即用）和 .\bin\net10.0-windows\telveTia.exe（开发）
    /// 是两份独立软件：各自能开、互不干扰。
    /// 哈希失败时退回为路径中的字母数字拼接。
    /// </para>
    /// </summary>
    private static string BuildPerPathName(string prefix)
    {
        // ProcessPath can be null; every such process then hashes the empty string and shares one
        // name.
        var path = System.Environment.ProcessPath ?? string.Empty;
        try
        {
            var bytes = System.Text.Encoding.UTF8.GetBytes(path);
            using var sha = System.Security.Cryptography.SHA256.Create();
            var hash = sha.ComputeHash(bytes);
            // 8 of the 32 hash bytes become 16 hex characters, so one exe path always maps to the
            // same name, for example "telveTia_SingleInstance_Mutex_" followed by 16 hex digits.
            // The mutex and the pipe share one path hash, so they always pair up.
            return prefix + "_" + Convert.ToHexString(hash, 0, 8);
        }
        catch
        {
            // Fallback keeps only letters and digits of the path, e.g. C:\a\b.exe becomes
            // "Cabexe", so the name grows with the path length.
            var safe = new string(path.Where(char.IsLetterOrDigit).ToArray());
            return prefix + "_" + safe;
        }
    }

    /// <summary>进程级互斥句柄：保证“打开软件”时最多只开一个实例（进程存活时持有）。</summary>
    private System.Threading.Mutex? _mutex;
    /// <summary>管道读取缓冲区（接收第二个实例转发的文件路径）。</summary>
    private byte[] _pipeBuffer = new byte[4096];
    /// <summary>管道监听器。</summary>
    private NamedPipeServerStream? _pipeServer;
    /// <summary>白板 WPF 主窗口。</summary>
    private MainWindow? _mainWindow;
    /// <summary>正在退出登录：关闭主窗口时不要连带终止整个进程。</summary>
    private bool _isLoggingOut;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // 捕获未处理异常，避免闪退：同步写入 %LocalAppData%\telveTia\error.log，再弹窗提示。
        DispatcherUnhandledException += (s, args) =>
        {
            // The log is written synchronously before any dialog; the dialog shown then depends on
            // the kind of exception.
            WriteErrorLog("DispatcherUnhandledException", args.Exception);
            var dev = IsDevEnvironment();
            // 提示文案统一走 FriendlyDialog
            if (args.Exception is System.IO.IOException && args.Exception.Message.StartsWith("无法保存白板数据", StringComparison.Ordinal))
            {
                // Only an IOException whose message starts with this exact prefix (ordinal
                // comparison) gets a warning that shows its own message.
                FriendlyDialog.ShowMessage("保存失败", args.Exception.Message, FriendlyDialogKind.Warning);
            }
            else if (dev)
            {
                // On the development machine the full exception text is passed as details in
                // addition to the message.
                FriendlyDialog.ShowMessage("出错了",
                    "软件遇到一个错误：\n\n" +
                    args.Exception.Message + "\n\n" +
                    "详细信息已记录到错误日志，如需帮助请联系客服。",
                    FriendlyDialogKind.Error, args.Exception.ToString(), true);
            }
            else
            {
                // 发布版：只给使用人能看懂的提示，堆栈细节已写入 error.log，可一键发日志。
                FriendlyDialog.ShowMessage("提示",
                    "刚才的操作没有完成，请再试一次。\n\n" +
                    "如果多次出现，可点下方按钮把日志发给客服。", FriendlyDialogKind.Info, null, true);
            }
            // Marking every dispatcher exception handled keeps the application running; otherwise
            // WPF would end the process.
            args.Handled = true;
        };
        // Exceptions from other threads cannot be handled here, only logged; non-Exception objects
        // are skipped.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            if (args.ExceptionObject is Exception ex)
                WriteErrorLog("AppDomainUnhandledException", ex);
        };
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            WriteErrorLog("UnobservedTaskException", args.Exception);
            // SetObserved stops the unobserved task exception from being escalated further.
            args.SetObserved();
        };

        // Read before the mutex check so a second launch has the path ready to forward.
        var fileToOpen = ExtractFileArgument(e.Args);

        // 进程级单实例：拿不到互斥 = 同目录下已有实例在运行 → 把要打开的文件转发给它，然后自己退出。
        // 转发失败（管道无响应，多半旧实例正在退出）时，等它释放互斥（最多约 5 秒）后再抢一次；仍拿不到就退出。
        if (!TryAcquireSingleInstance(out _mutex))
        {
            // Mutex 被第一实例占着
            var forwarded = TryForwardToExistingInstance(fileToOpen);
            // The existing instance now opens the file, so this process only has to quit.
            if (forwarded)
            {
                Shutdown();
                return;
            }
            // Forwarding failed, so wait up to about 5 seconds (50 × 100 ms) for the holder to
            // leave, then try the mutex once more.
            WaitForExistingInstanceExit();
            if (!TryAcquireSingleInstance(out _mutex))
            {
                Shutdown();
                return;
            }
        }

        // 每次启动都写入 .zrboke 文件关联（HKCU），双击文件时以命令行参数传入路径。
        RegisterFileAssociation();

        // 将“设备锚点”注入引擎层设置，供登录 / 自动登录判定读取
        Elvavio.Engine.Persistence.AppConfig.DeviceAnchorProvider = () => DeviceIdentity.DeviceAnchor;
        // 机器指纹注入 AppConfig
        Elvavio.Engine.Persistence.AppConfig.MachineCodeProvider = () => DeviceIdentity.MachineCode;
        // The session start time is set before any login check reads AppConfig.
        Elvavio.Engine.Persistence.AppConfig.SessionStartUtc = DateTime.UtcNow;

        LogLoginDiag("启动-登录态判定");

        // 没有有效登录态，走登录页（登录成功后才打开主界面）。
        if (!IsLoggedIn())
        {
            // Computed once and reused by every branch below.
            var sameDevice = Elvavio.Engine.Persistence.AppConfig.IsSameDevice();
            bool serverDown = false;
            // serverDown is true only when the network is up but the server cannot be reached;
            // with no network it stays false and the next block decides.
            if (Elvavio.Engine.Persistence.AppConfig.IsNetworkUp() &&
                !Elvavio.Engine.Persistence.AppConfig.IsServerReachable())
            {
                serverDown = true;
            }
            // A local login record counts only on the same device.
            bool hasLocalLogin = Elvavio.Engine.Persistence.AppConfig.HasLocalLoginRecord() && sameDevice;
            if (serverDown && hasLocalLogin)
            {
                // 软件功能不该受云端登录验证影响：服务器不可达时，本机有上次登录记录
                // 且同机 → 按本地登录信息直接放行，不阻断既有功能
                LogLoginDiag("分支→【服务器故障沿用旧登录态】服务器不可达，本机有登录记录且同机，直接进主界面");
                EnterOfflineLoginMode();
                ShowMainWindow(fileToOpen);
                // The notice is queued at ApplicationIdle so it appears once the dispatcher is
                // idle after the main window shows; the return skips the final ShowMainWindow.
                this.Dispatcher.BeginInvoke(() => FriendlyDialog.ShowMessage(
                    "已离线使用上次登录信息",
                    "暂时无法连接登录服务器（服务器可能正在维护），\n已使用上次登录的信息进入软件，功能可正常使用。\n\n服务器恢复后需要重新登录一次，届时会再次提示。",
                    FriendlyDialogKind.Info), DispatcherPriority.ApplicationIdle);
                return;
            }
            if (!Elvavio.Engine.Persistence.AppConfig.IsNetworkUp())
            {
                if (!sameDevice)
                {
                    // 换电脑且没网：没法重新登录，退出
                    LogLoginDiag("分支→【换电脑+无网络】无法重新登录，退出");
                    FriendlyDialog.ShowMessage("需要重新登录",
                        "检测到本次运行不在上次登录的电脑上，需要重新登录。\n\n当前网络不可用，无法完成登录，请联网后重试。",
                        FriendlyDialogKind.Warning);
                    // Shutdown does not stop OnStartup, so the return is needed to avoid showing
                    // the main window.
                    Shutdown();
                    return;
                }
                // 同机无网（比如 WiFi 暂时没连上）：不弹登录页，进入离线登录模式直接放行
                LogLoginDiag("分支→【离线放行】无网络且同机，跳过登录页直接进主界面");
                EnterOfflineLoginMode();
                ShowMainWindow(fileToOpen);
                return;
            }
            // Device changed but network available: warn, then fall through to the login window.
            if (!sameDevice)
            {
                // 换电脑必须重登：以警示形式明确告知"设备变更"
                LogLoginDiag("分支→【换电脑】设备锚点不一致，强制弹出登录页");
                FriendlyDialog.ShowMessage("需要重新登录",
                    "检测到本次运行不在上次登录的电脑上，需要重新登录。\n\n（“7 天内免登录”只对上次登录的那台电脑有效。）",
                    FriendlyDialogKind.Warning);
            }
            LogLoginDiag("分支→【弹出登录页】免登录无效且有网络，需重新登录");
            var loginWindow = new LoginWindow();
            // Both a true dialog result and LoginSucceeded == true are required; null counts as
            // failure.
            if (loginWindow.ShowDialog() != true || loginWindow.LoginSucceeded != true)
            {
                LogLoginDiag("分支→【退出应用】用户关闭登录页或未登录成功");
                Shutdown();
                return;
            }
            LogLoginDiag("分支→【登录成功】进入主界面");
        }
        else
        {
            LogLoginDiag("分支→【免登录放行】登录态有效，直接进主界面");
        }

        // Reached only with a valid login state or after a successful login.
        ShowMainWindow(fileToOpen);
    }

    internal static bool IsDevEnvironment()
    {
        // 开发环境 = 开发机机器码 + 运行目录位于开发目录下（同一台机子上可能还有安装版副本）。
        string code, dir;
        try
        {
            // Any exception while reading the machine code or base directory makes the result
            // false.
            code = DeviceIdentity.MachineCode ?? string.Empty;
            dir = AppContext.BaseDirectory ?? string.Empty;
        }
        catch { return false; }
        // 开发机机器码
        if (!string.Equals(code, "b10029ed3bec350a16e30182b3bd70d5", StringComparison.OrdinalIgnoreCase)) return false;
        // Both the fixed machine code and a case-insensitive match of the directory fragment are
        // needed.
        return dir.Contains(@"D:\01abc", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>日志目录（供弹窗"复制日志/一键发送"取用）。</summary>
    internal static string LogDirectory
    {
        get
        {
            // The directory is created on every read; a failure is ignored and the path is still
            // returned.
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "telveTia");
            try { Directory.CreateDirectory(dir); } catch { }
            return dir;
        }
    }

    /// <summary>用资源管理器打开日志目录（"查看日志文件夹"按钮）。</summary>
    internal static void OpenLogFolder()
    {
        // UseShellExecute lets the shell open the folder path; errors are ignored.
        try { Process.Start(new ProcessStartInfo { FileName = LogDirectory, UseShellExecute = true }); }
        catch { }
    }

    /// <summary>将异常诊断信息写入 %LocalAppData%\telveTia\error.log（同步写，避免闪退前丢失）。</summary>
    private static void WriteErrorLog(string source, Exception ex)
    {
        try
        {
            // Each entry is appended to the same file and starts with a timestamp line.
            var path = Path.Combine(LogDirectory, "error.log");
            var sb = new StringBuilder();
            sb.AppendLine("==================== " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " ====================");
            sb.AppendLine("Source: " + source);
            sb.AppendLine("Version: " + GetAppVersionText());
            sb.AppendLine("MachineCode: " + SafeMachineCode());
            sb.AppendLine("OS: " + Environment.OSVersion.VersionString + " (" + (Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit") + ")");
            sb.AppendLine("CLR: " + Environment.Version);
            sb.AppendLine("InstallDir: " + AppContext.BaseDirectory);
            // Follows only the InnerException links, printing type, message and stack for each
            // level with a separator between them.
            for (var e = ex; e != null; e = e.InnerException)
            {
                sb.AppendLine($"Type: {e.GetType().FullName}");
                sb.AppendLine($"Message: {e.Message}");
                sb.AppendLine($"StackTrace: {e.StackTrace}");
                if (e.InnerException != null) sb.AppendLine("--- InnerException ---");
            }
            sb.AppendLine();
            File.AppendAllText(path, sb.ToString(), System.Text.Encoding.UTF8);
        }
        catch { /* 写日志失败不能影响主流程 */ }
    }

    private static string GetAppVersionText()
    {
        // Falls back to "unknown" when no version is available or reading it fails.
        try { return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "unknown"; }
        catch { return "unknown"; }
    }

    private static string SafeMachineCode()
    {
        // Same "unknown" fallback so logging never throws because of the machine code.
        try { return DeviceIdentity.MachineCode ?? "unknown"; }
        catch { return "unknown"; }
    }

    private void ShowMainWindow(string? fileToOpen)
    {
        // An existing window is only shown and brought to the front.
        if (_mainWindow != null)
        {
            _mainWindow.Show();
            _mainWindow.Activate();
            return;
        }
        _mainWindow = new MainWindow();
        // Closing the window disposes the pipe server and clears _mainWindow, so the next
        // ShowMainWindow builds a fresh window and pipe.
        _mainWindow.Closed += (_, _) =>
        {
            _pipeServer?.Dispose();
            _pipeServer = null;
            _mainWindow = null;
            // 退出登录时只关主窗口，不终止整个进程（登录成功后会重开主窗口）。
            if (!_isLoggingOut)
                Shutdown();
        };
        // The pipe server starts before Show, so forwarded paths can arrive as soon as the window
        // exists.
        StartPipeServer();
        _mainWindow.Show();
        // The startup file is opened only after the window has been shown.
        if (!string.IsNullOrEmpty(fileToOpen))
            _mainWindow.OpenFileTab(fileToOpen);
        // 打开主界面后，静默刷新一次线上权限（失败不弹窗）。
        EntitlementService.TryRefreshOnStartupAsync();
    }

    /// <summary>本地是否持有有效登录态。</summary>
    private static bool IsLoggedIn() => AppConfig.IsLoginValid();

    /// <summary>启动登录态判定的分支诊断埋点。</summary>
    private static void LogLoginDiag(string stage)
    {
    }

    /// <summary>进入离线登录模式：沿用本地登录信息，标记 OfflineLogin=true 让 IsLoginValid 豁免</summary>
    private static void EnterOfflineLoginMode()
    {
        // Settings are changed in place and persisted by AppConfig.Save below.
        var s = Elvavio.Engine.Persistence.AppConfig.Settings;
        s.OfflineLogin = true;
        // 没有任何本地登录记录时（首次启动就断网）兜底游客身份，软件照常可用
        if (string.IsNullOrEmpty(s.LoginAccount) && string.IsNullOrEmpty(s.LoginToken))
        {
            // Guest values are set only when both account and token are empty, e.g. the first
            // start without network.
            s.VipLevel = 0; s.VipExpireTime = DateTime.MinValue;
            s.Nickname = string.Empty; s.AvatarUrl = string.Empty; s.VipId = 0;
        }
        AppConfig.Save();
    }

    /// <summary>退出登录：清空本地登录态 → 关闭主界面（保留单实例互斥）→ 弹登录页 → 成功后重开主界面；取消则退出整个应用</summary>
    public void Logout()
    {
        // Clearing happens inside try so a failure still lets the window close and the login
        // window appear.
        try
        {
            var s = AppConfig.Settings;
            s.LoginAccount = string.Empty;
            s.LoginToken = string.Empty;
            s.LoginExpiryUtc = DateTime.MinValue;
            s.AutoLoginUntilUtc = DateTime.MinValue;        // 清除"短时免登录到期时间"
            s.LastLoginDeviceAnchor = string.Empty;          // 清除上次登录的设备锚点
            s.OfflineLogin = false;
            s.VipLevel = 0;
            s.VipExpireTime = DateTime.MinValue;
            s.Nickname = string.Empty;
            s.AvatarUrl = string.Empty;
            s.VipId = 0;
            AppConfig.ClearEntitlement();
            AppConfig.Save();
        }
        catch { }

        // The flag is true only during Close, so the Closed handler must run within that call to
        // see it and skip Shutdown.
        _isLoggingOut = true;
        _mainWindow?.Close();   // Closed 事件见 _isLoggingOut 而不 Shutdown
        _mainWindow = null;
        _isLoggingOut = false;

        // The mutex stays held while the login window is modal, so new launches still find this
        // instance.
        var loginWindow = new LoginWindow();
        var result = loginWindow.ShowDialog();
        if (result == true && loginWindow.LoginSucceeded == true)
        {
            ShowMainWindow(null);
        }
        else
        {
            // Cancelling or failing the login quits the whole application.
            Shutdown();
        }
    }

    /// <summary>程序退出时无条件保存（覆盖所有关闭路径）。退出前强制落盘。</summary>
    protected override void OnExit(ExitEventArgs e)
    {
        // Settings are saved first on every exit path; failures are ignored so the cleanup below
        // still runs.
        try { AppConfig.Save(); }
        catch { }
        // 关闭管道监听
        _pipeServer?.Dispose();
        _pipeServer = null;
        // 进程结束时 OS 会自动释放命名 Mutex；显式释放更干净
        _mutex?.ReleaseMutex();
        _mutex?.Dispose();
        _mutex = null;
        base.OnExit(e);
    }

    /// <summary>
    /// 抢进程级互斥：
    /// <list type="bullet">
    /// <item><description>新创建的，或在 100ms 内等到释放（含上一持有者未释放就退出）→ 返回 true，<paramref name="mutex"/> 为持有的句柄。</description></item>
    /// <item><description>仍被其他实例占着 → 释放句柄并返回 false。</description></item>
    /// </list>
    /// </summary>
    private static bool TryAcquireSingleInstance(out System.Threading.Mutex? mutex)
    {
        // 命名 Mutex 同名存在时 createdNew = false，不报错。
        mutex = new System.Threading.Mutex(true, MutexName, out var createdNew);
        // With initiallyOwned true and a new mutex, this process already owns it.
        if (createdNew)
            return true;   // 本来就是第一实例：我们刚创建的，占着

        // 已有持有者：短暂等待 100ms，覆盖"刚关闭又立刻重开"时互斥尚未释放的情况。
        try
        {
            // A 100 ms wait covers an instance that has just closed but not yet released the
            // mutex.
            if (mutex.WaitOne(TimeSpan.FromMilliseconds(100)))
                return true;   // 等到释放并获取 → 继续作第一实例
        }
        catch (AbandonedMutexException)
        {
            // 上一持有者未释放就退出：互斥已归本进程所有
            return true;
        }

        // The handle is disposed when another instance keeps the mutex, so this process holds no
        // reference to it.
        mutex.Dispose();
        mutex = null;
        return false;
    }

    /// <summary>
    /// 抢 Mutex 失败且转发也失败时的兜底等待：轮询最多 50 次，每次等待 100ms（最坏约 5 秒）。
    /// 一拿到（或发现已无持有者）即释放并结束等待。
    /// </summary>
    private static void WaitForExistingInstanceExit()
    {
        // At most 50 rounds of up to 100 ms each; every round opens a fresh handle that the using
        // disposes.
        for (var i = 0; i < 50; i++)
        {
            using var check = new System.Threading.Mutex(true, MutexName, out var createdNew);
            if (createdNew)
            {
                // Nobody held the mutex, so it is released right away, leaving it free for the
                // next TryAcquireSingleInstance.
                check.ReleaseMutex();
                break;
            }
            var acquired = false;
            try { acquired = check.WaitOne(TimeSpan.FromMilliseconds(100)); }
            catch (AbandonedMutexException) { acquired = true; }
            if (acquired)
            {
                // Acquired from the old holder, then released at once; this method only waits and
                // never keeps ownership.
                check.ReleaseMutex();
                break;
            }
        }
    }

    /// <summary>启动管道监听，接收后续实例带来的启动参数。</summary>
    private void StartPipeServer()
    {
        try
        {
            // One server instance, inbound only, byte mode, asynchronous so BeginWaitForConnection
            // can be used.
            _pipeServer = new NamedPipeServerStream(PipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            // OnPipeConnected runs on a thread pool thread when a client connects.
            _pipeServer.BeginWaitForConnection(OnPipeConnected, null);
        }
        catch
        {
            _pipeServer = null;
        }
    }

    /// <summary>管道连接回调：读取文件路径后切回主线程打开，然后重新监听。</summary>
    private void OnPipeConnected(IAsyncResult ar)
    {
        try
        {
            // Completes the pending connection before reading.
            _pipeServer?.EndWaitForConnection(ar);
            var pipeToRead = _pipeServer;
            if (pipeToRead is null) return;
            // A single Read of at most 4096 bytes takes the whole message.
            var read = pipeToRead.Read(_pipeBuffer, 0, _pipeBuffer.Length);
            if (read > 0)
            {
                // Zero bytes and spaces are trimmed, so the 1-byte ping sent without a file, a
                // single zero byte, becomes empty and opens nothing.
                var path = Encoding.UTF8.GetString(_pipeBuffer, 0, read).Trim('\0', ' ');
                if (!string.IsNullOrEmpty(path))
                {
                    // The callback runs off the UI thread, so window calls are marshalled to the
                    // dispatcher.
                    Dispatcher.BeginInvoke(() =>
                    {
                        _mainWindow?.OpenFileTab(path);
                        _mainWindow?.ActivateAndRestore();
                    });
                }
            }
            // With only one server instance allowed, each connection is served once; the server is
            // then disposed and recreated for the next launch.
            pipeToRead.Dispose();
            _pipeServer = null;
            StartPipeServer();
        }
        catch
        {
            // On any failure the server is reset the same way so listening continues.
            _pipeServer?.Dispose();
            _pipeServer = null;
            StartPipeServer();
        }
    }

    /// <summary>尝试连接已启动的实例并转发“启动参数”（文件路径；无文件时发送 1 个空字节）。
    /// 连接并写入成功返回 true，不等待应答。
    /// </summary>
    private bool TryForwardToExistingInstance(string? fileToOpen)
    {
        try
        {
            // "." connects to the pipe on the local machine.
            using (var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out))
            {
                // Connect throws if no server answers within 500 ms, which leads to false below.
                client.Connect(500);

                Dispatcher.BeginInvoke(() => { });

                // Sends the UTF-8 path, or a single zero byte when there is no file, so the
                // receiver still gets a connection with data.
                if (!string.IsNullOrEmpty(fileToOpen))
                {
                    var bytes = Encoding.UTF8.GetBytes(fileToOpen);
                    client.Write(bytes, 0, bytes.Length);
                }
                else
                {
                    var ping = new byte[1];
                    client.Write(ping, 0, 1);
                }
                // True as soon as the write returns; no reply from the receiver is awaited.
                return true;
            }
        }
        catch
        {
            // 管道连不上 / 未响应：视为没有现成实例
            return false;
        }
    }

    /// <summary>从命令行参数中提取第一个文件路径（按 .zrboke 扩展名判断）。</summary>
    private static string? ExtractFileArgument(string[] args)
    {
        // Returns the first argument that passes every check; later ones are ignored.
        foreach (var arg in args)
        {
            if (string.IsNullOrWhiteSpace(arg)) continue;
            // Arguments starting with "-" or "/" are treated as switches and skipped.
            if (arg.StartsWith("-", StringComparison.Ordinal) || arg.StartsWith("/", StringComparison.Ordinal)) continue;
            var path = arg.Trim('"');
            // The file must end in .zrboke and exist; GetFullPath gives an absolute path so a
            // receiving instance with another working directory can open it.
            if (path.EndsWith(".zrboke", StringComparison.OrdinalIgnoreCase) && File.Exists(path))
                return Path.GetFullPath(path);
        }
        return null;
    }

    /// <summary>注册 .zrboke 文件类型关联（HKCU，无需管理员权限）。双击文件时以命令行参数传入路径。</summary>
    private static void RegisterFileAssociation()
    {
        try
        {
            var exePath = Environment.ProcessPath ?? string.Empty;
            if (string.IsNullOrEmpty(exePath)) return;

            // CreateSubKey opens or creates the key, so each start overwrites the values with the
            // current executable path.
            using var ext = Registry.CurrentUser.CreateSubKey(@"Software\Classes\.zrboke");
            ext.SetValue("", "telveTia.Document");

            using var progId = Registry.CurrentUser.CreateSubKey(@"Software\Classes\telveTia.Document");
            progId.SetValue("", "TelveTia 白板文件");
            using var icon = progId.CreateSubKey(@"DefaultIcon");
            // Icon index 0 of the executable.
            icon.SetValue("", $"{exePath},0");
            using var command = progId.CreateSubKey(@"shell\open\command");
            // "%1" is quoted so a path with spaces arrives as one argument for
            // ExtractFileArgument.
            command.SetValue("", $"\"{exePath}\" \"%1\"");
        }
        catch
        {
            // 注册表写入失败（极少数环境）不影响程序正常运行
        }
    }
}
