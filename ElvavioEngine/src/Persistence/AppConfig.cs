/*
 * Holds the process-wide settings object and the rules that decide whether the user counts as
 * logged in and entitled to VIP features. Settings is loaded once from the JSON config file when
 * the class initializes. The login, entitlement and teaching-usage methods change it in place, and
 * Save writes it back under a lock. GetLoginDenyReason checks four things in order: that a login
 * record exists, that the stored device anchor matches the current one, that a parsed entitlement
 * still allows this device, and then the expiry fields. The parsed entitlement is cached per token
 * string, and ApplyEntitlement and both clear methods reset that cache when the token changes.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Elvavio.Engine.Persistence;

public static class AppConfig
{
    /// <summary>
    /// CheckDeviceAllowed skips the entitlement device check for this account name, compared
    /// ignoring case.
    /// </summary>
    public const string DemoAccount = "test";
    public const string DemoPassword = "test";

    /// <summary>
    /// Expiry used for a stored account that has no token. It is converted to UTC once, with the
    /// machine's time zone at type initialization.
    /// </summary>
    public static readonly DateTime ExpiryLocal = new(2026, 10, 31, 23, 59, 59);
    public static readonly DateTime ExpiryUtc = ExpiryLocal.ToUniversalTime();

    public const string UserCenterUrl =
        "http://www.vendor.example/SySapp/usercenter/userset/index.aspx";

    public const string UserTicketApiUrl =
        "http://www.vendor.example/SySapp/usercenter/userset/userticket.aspx";

    public const string UpdateFeedUrl =
        "http://updates.vendor.example/other/elvavioBorad/latest.json";

    public const string UpdatePackageBaseUrl =
        "http://updates.vendor.example/other/elvavioBorad";

    /// <summary>旧版 VIP 离线宽限天数上限</summary>
    public const int LegacyGraceDays = 30;

    /// <summary>
    /// _entCache holds the last parsed entitlement and _entCacheToken the token it came from.
    /// GetEntitlement reuses them only while the stored token still matches ordinally.
    /// </summary>
    private static Entitlement? _entCache;
    private static string? _entCacheToken;

    /// <summary>
    /// Supplied by the host and read through CurrentDeviceAnchor, which turns a missing provider or
    /// a thrown exception into an empty string.
    /// </summary>
    public static Func<string>? DeviceAnchorProvider { get; set; }

    /// <summary>机器码提供者；为空时退回设备锚点。</summary>
    public static Func<string>? MachineCodeProvider { get; set; }

    public static string CurrentDeviceAnchor
    {
        get
        {
            try
            {
                return DeviceAnchorProvider?.Invoke() ?? "";
            }
            catch
            {
                return "";
            }
        }
    }

    /// <summary>
    /// Returns false only when both the saved anchor and the current anchor are non-empty and
    /// differ ignoring case. An empty value on either side, or any exception, counts as the same
    /// device.
    /// </summary>
    public static bool IsSameDevice()
    {
        try
        {
            var cur = Settings.LastLoginDeviceAnchor;
            if (string.IsNullOrEmpty(cur))
                return true;
            var anchor = CurrentDeviceAnchor;
            if (string.IsNullOrEmpty(anchor))
                return true;
            return string.Equals(cur, anchor, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// True when either a token or an account is stored. Unlike GetLoginDenyReason, it ignores
    /// device and expiry.
    /// </summary>
    public static bool HasLocalLoginRecord()
    {
        try
        {
            var s = Settings;
            return !string.IsNullOrEmpty(s.LoginToken)
                || !string.IsNullOrEmpty(s.LoginAccount);
        }
        catch
        {
            return false;
        }
    }

    public static bool IsLoginValid()
        => GetLoginDenyReason() == LoginDenyReason.None;

    /// <summary>
    /// A device mismatch is reported before any expiry. Once the device checks pass, an unexpired
    /// AutoLoginUntilUtc allows login outright. Otherwise a token is judged by LoginExpiryUtc,
    /// where MinValue means no expiry, and an account without a token is judged by ExpiryUtc.
    /// Example: a token whose LoginExpiryUtc passed an hour ago, with AutoLoginUntilUtc still in
    /// the future, gives None.
    /// </summary>
    public static LoginDenyReason GetLoginDenyReason()
    {
        try
        {
            var s = Settings;
            if (string.IsNullOrEmpty(s.LoginAccount)
                && string.IsNullOrEmpty(s.LoginToken))
            {
                return LoginDenyReason.NotLoggedIn;
            }

            if (!IsSameDevice())
                return LoginDenyReason.DeviceNotRegistered;

            var devCheck = CheckDeviceAllowed();
            if (devCheck != LoginDenyReason.None)
                return devCheck;

            if (s.AutoLoginUntilUtc != DateTime.MinValue
                && DateTime.UtcNow <= s.AutoLoginUntilUtc)
            {
                return LoginDenyReason.None;
            }

            if (!string.IsNullOrEmpty(s.LoginToken))
            {
                if (s.LoginExpiryUtc == DateTime.MinValue)
                {
                    return LoginDenyReason.None;
                }

                return DateTime.UtcNow <= s.LoginExpiryUtc
                    ? LoginDenyReason.None
                    : LoginDenyReason.Expired;
            }

            if (!string.IsNullOrEmpty(s.LoginAccount))
            {
                return DateTime.UtcNow <= ExpiryUtc
                    ? LoginDenyReason.None
                    : LoginDenyReason.Expired;
            }

            return LoginDenyReason.NotLoggedIn;
        }
        catch
        {
            // An exception anywhere in the checks yields None.
            return LoginDenyReason.None;
        }
    }

    /// <summary>
    /// Denies only when a non-demo user holding a token has an entitlement that excludes this
    /// device's hash. The first denial stamps EntitlementLoginRevokedUtc and saves. The denial is
    /// returned only if that stamp is earlier than SessionStartUtc, so a revocation first noticed
    /// during the current session takes effect in a later session. A later allowed check clears the
    /// stamp.
    /// </summary>
    private static LoginDenyReason CheckDeviceAllowed()
    {
        try
        {
            var s = Settings;

            if (string.Equals(s.LoginAccount, DemoAccount, StringComparison.OrdinalIgnoreCase))
                return LoginDenyReason.None;

            if (string.IsNullOrEmpty(s.LoginToken))
                return LoginDenyReason.None;

            var ent = GetEntitlement();
            if (ent == null)
                return LoginDenyReason.None;

            var hash = GetDeviceHash();
            if (ent.IsDeviceAllowed(hash))
            {
                if (s.EntitlementLoginRevokedUtc != DateTime.MinValue)
                {
                    s.EntitlementLoginRevokedUtc = DateTime.MinValue;
                    Save();
                }
                return LoginDenyReason.None;
            }

            var reason = LoginDenyReason.DeviceDisabled;

            if (s.EntitlementLoginRevokedUtc == DateTime.MinValue)
            {
                s.EntitlementLoginRevokedUtc = DateTime.UtcNow;
                Save();
            }

            // When SessionStartUtc was never set, this condition is false and the method returns
            // None.
            if (SessionStartUtc != DateTime.MinValue
                && s.EntitlementLoginRevokedUtc < SessionStartUtc)
                return reason;

            return LoginDenyReason.None;
        }
        catch
        {
            return LoginDenyReason.None;
        }
    }

    /// <summary>
    /// Sends a blocking HEAD request with a 3-second timeout, routed through ServiceUrl so a
    /// configured ServiceBaseUrl redirects the probe too. Only a 2xx status counts as up.
    /// </summary>
    public static bool IsNetworkUp()
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
            using var req = new HttpRequestMessage(HttpMethod.Head, ServiceUrl("https://www.baidu.com"));
            using var resp = http.SendAsync(req).GetAwaiter().GetResult();
            return resp.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>探测服务器是否可达：收到任何 HTTP 响应即视为可达，
    /// 仅连接失败或超时才算不可达。</summary>
    public static bool IsServerReachable()
    {
        try
        {
            using var handler = new HttpClientHandler { AllowAutoRedirect = true };
            using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(5) };
            // The status code is never inspected. The calling thread blocks for up to the 5-second
            // timeout.
            using var resp = http.GetAsync(ServiceUrl("http://www.vendor.example/")).GetAwaiter().GetResult();
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static bool HasNetwork()
        => IsNetworkUp();

    /// <summary>按 Settings.ServiceBaseUrl 改写服务地址：保留路径与查询，换用其协议与主机（含端口）；未设置时原样返回。</summary>
    public static string ServiceUrl(string url)
    {
        var b = Settings.ServiceBaseUrl;
        if (string.IsNullOrWhiteSpace(b)
            || !Uri.TryCreate(b, UriKind.Absolute, out var baseUri)
            || !Uri.TryCreate(url, UriKind.Absolute, out var u))
            return url;
        return baseUri.GetLeftPart(UriPartial.Authority) + u.PathAndQuery;
    }

    private static readonly string ConfigPath = AppPaths.ConfigPath;

    /// <summary>
    /// Set by the host. CheckDeviceAllowed compares revocation stamps against it, and while it
    /// stays MinValue the device check never denies.
    /// </summary>
    public static DateTime SessionStartUtc { get; set; } = DateTime.MinValue;

    /// <summary>
    /// The enum converter writes enums such as PenStyle as names rather than numbers.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// Static initializers run in textual order, so ConfigPath and JsonOptions, which Load reads,
    /// must stay declared above this line.
    /// </summary>
    public static AppSettings Settings { get; private set; } = Load();

    /// <summary>
    /// Serializes only the file write. Changes to Settings properties are not guarded by this lock.
    /// </summary>
    private static readonly object SaveLock = new();

    /// <summary>
    /// A missing file, a null deserialization result, or any read or parse error yields a fresh
    /// AppSettings with its defaults, and errors go to the diagnostic log.
    /// </summary>
    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(ConfigPath))
            {
                var json = File.ReadAllText(ConfigPath);
                var settings = JsonSerializer.Deserialize<AppSettings>(json, JsonOptions);
                if (settings is not null)
                {
                    // Deserialized dictionaries use the default case-sensitive comparer, so each
                    // is copied into a case-insensitive one, and a null dictionary becomes empty
                    // first. Keys that differ only by case make the copy throw, which falls
                    // through to the defaults.
                    settings.RecentOpenCounts = new Dictionary<string, int>(
                        settings.RecentOpenCounts ??= new(),
                        StringComparer.OrdinalIgnoreCase);
                    settings.RecentLastOpened = new Dictionary<string, DateTime>(
                        settings.RecentLastOpened ??= new(),
                        StringComparer.OrdinalIgnoreCase);
                    settings.RecentFileStars = new Dictionary<string, int>(
                        settings.RecentFileStars ??= new(),
                        StringComparer.OrdinalIgnoreCase);

                    return settings;
                }
            }
        }
        catch (Exception ex)
        {
            LogConfigFailure("Load", ex);
        }

        return new AppSettings();
    }

    public static void Save()
    {
        lock (SaveLock)
        {
            try
            {
                // The data directory is created before writing, because WriteAllText fails when
                // the directory is absent.
                Directory.CreateDirectory(AppPaths.DataDir);
                File.WriteAllText(ConfigPath, JsonSerializer.Serialize(Settings, JsonOptions));
            }
            catch (Exception ex)
            {
                // Preference persistence is non-fatal.
                LogConfigFailure("Save", ex);
            }
        }
    }

    /// <summary>诊断落盘：追加到临时目录下的诊断日志；写失败静默忽略，不影响主流程。</summary>
    private static void LogConfigFailure(string stage, Exception ex)
    {
        try
        {
            File.AppendAllText(
                Path.Combine(Path.GetTempPath(), "telveTia_diag.log"),
                $"[DIAG][CONFIG] {DateTime.Now:HH:mm:ss.fff} {stage} 失败：{ConfigPath}\n    {ex.GetType().Name}: {ex.Message}\n");
        }
        catch
        {
        }
    }

    /// <summary>
    /// There are two paths. With an entitlement token, VIP depends only on the parsed entitlement
    /// and the clock-rollback check. Without a token, the legacy VipLevel and VipExpireTime fields
    /// grant VIP for a limited grace window.
    /// </summary>
    public static bool IsVip()
    {
        var s = Settings;
        if (!string.IsNullOrEmpty(s.EntitlementToken))
        {
            var ent = GetEntitlement();
            if (ent == null)
                return false;
            if (!ent.IsVip)
                return false;

            // 时钟回拨防护：本地时间早于上次确认时间一天以上，视为回拨。
            if (s.EntitlementSeenUtc != DateTime.MinValue)
            {
                // The MinValue guard above also keeps AddDays(-1) from throwing. Example: seen at
                // noon on one day, a clock now reading 11:00 on the previous day is more than a
                // day back and returns false.
                if (DateTime.UtcNow < s.EntitlementSeenUtc.AddDays(-1))
                    return false;
            }

            // The timestamp is refreshed at most once an hour to limit writes. From MinValue the
            // first successful check always records it.
            if (DateTime.UtcNow > s.EntitlementSeenUtc.AddHours(1))
            {
                s.EntitlementSeenUtc = DateTime.UtcNow;
                Save();
            }
            return true;
        }

        // 旧版会员字段：首次判定时记下宽限截止（最多 LegacyGraceDays 天，且不超过到期时间）。
        if (s.VipLevel >= 2
            && s.VipExpireTime != DateTime.MinValue
            && DateTime.Now <= s.VipExpireTime)
        {
            // The limit is the earlier of VipExpireTime and thirty days from now. Example: an
            // expiry ten days ahead is used as is, while one ninety days ahead is cut to thirty
            // days. The first call stores the deadline, and later calls take the earlier of the
            // stored and current limits, so the deadline never moves past the first one recorded.
            var limitLocal = DateTime.Now.AddDays(LegacyGraceDays);
            if (s.VipExpireTime < limitLocal)
                limitLocal = s.VipExpireTime;
            var limitUtc = limitLocal.ToUniversalTime();

            if (s.EntitlementGraceUntilUtc == DateTime.MinValue)
            {
                s.EntitlementGraceUntilUtc = limitUtc;
                Save();
            }

            var graceUntil = s.EntitlementGraceUntilUtc;
            if (graceUntil > limitUtc)
                graceUntil = limitUtc;
            return DateTime.UtcNow <= graceUntil;
        }

        return false;
    }

    /// <summary>
    /// Returns null when no token is stored. Parse receives GetDeviceHash as a delegate rather than
    /// a computed hash. A null parse result fails the non-null cache check, so the token is parsed
    /// again on each call.
    /// </summary>
    public static Entitlement? GetEntitlement()
    {
        var s = Settings;
        if (string.IsNullOrEmpty(s.EntitlementToken))
            return null;

        if (_entCache != null
            && string.Equals(_entCacheToken, s.EntitlementToken, StringComparison.Ordinal))
        {
            return _entCache;
        }

        var ent = Entitlement.Parse(s.EntitlementToken, GetDeviceHash);
        _entCacheToken = s.EntitlementToken;
        _entCache = ent;
        return ent;
    }

    /// <summary>
    /// Prefers the machine code and falls back to the device anchor when that code is empty or its
    /// provider throws, then hashes the result. An exception while hashing yields an empty string.
    /// </summary>
    private static string GetDeviceHash()
    {
        try
        {
            string code;
            try
            {
                code = MachineCodeProvider?.Invoke() ?? "";
            }
            catch
            {
                code = "";
            }

            if (code.Length == 0) code = CurrentDeviceAnchor;
            return Entitlement.HashDeviceCode(code);
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// A null token is stored as empty. The legacy grace deadline and any revocation stamp are
    /// reset so the new token is judged afresh. EntitlementSeenUtc moves forward but never back,
    /// and the parse cache is dropped so the next GetEntitlement parses the new token.
    /// </summary>
    public static void ApplyEntitlement(string token, int vipLevel, DateTime expireLocal)
    {
        var s = Settings;
        s.EntitlementToken = token ?? "";
        s.VipLevel = vipLevel;
        s.VipExpireTime = expireLocal;
        s.EntitlementGraceUntilUtc = DateTime.MinValue;
        s.EntitlementFetchedUtc = DateTime.UtcNow;
        s.EntitlementLoginRevokedUtc = DateTime.MinValue;
        if (DateTime.UtcNow > s.EntitlementSeenUtc)
            s.EntitlementSeenUtc = DateTime.UtcNow;

        _entCacheToken = null;
        _entCache = null;
        Save();
    }

    /// <summary>
    /// Zeroes VipLevel, so the legacy path cannot grant VIP afterwards. It keeps the fetch,
    /// attempt, etag and revocation fields and leaves the login token and account as they are.
    /// </summary>
    public static void ClearEntitlementKeepLogin()
    {
        var s = Settings;
        s.EntitlementToken = string.Empty;
        s.VipLevel = 0;
        s.EntitlementSeenUtc = DateTime.MinValue;
        _entCacheToken = null;
        _entCache = null;
        Save();
    }

    /// <summary>
    /// Keeps VipLevel, VipExpireTime and the grace deadline, so afterwards IsVip falls back to the
    /// legacy fields and can still return true within the grace window.
    /// </summary>
    public static void ClearEntitlement()
    {
        var s = Settings;
        s.EntitlementToken = string.Empty;
        s.EntitlementSeenUtc = DateTime.MinValue;
        s.EntitlementFetchedUtc = DateTime.MinValue;
        s.EntitlementAttemptUtc = DateTime.MinValue;
        s.EntitlementEtag = string.Empty;
        s.EntitlementLoginRevokedUtc = DateTime.MinValue;
        _entCacheToken = null;
        _entCache = null;
        Save();
    }

    /// <summary>
    /// Usage is keyed by the local date string. A stored date other than today reads as zero
    /// without resetting the stored value.
    /// </summary>
    public static double GetTodayTeachingSeconds()
    {
        var s = Settings;
        var today = DateTime.Now.ToString("yyyy-MM-dd");
        return s.TeachingUsageDate != today ? 0d : s.TeachingUsageSeconds;
    }

    /// <summary>
    /// Non-positive amounts are ignored. The first add on a new local day resets the counter before
    /// adding, and each add rewrites the whole settings file.
    /// </summary>
    public static void AddTeachingSeconds(double seconds)
    {
        if (seconds <= 0) return;
        var s = Settings;
        var today = DateTime.Now.ToString("yyyy-MM-dd");
        if (s.TeachingUsageDate != today)
        {
            s.TeachingUsageDate = today;
            s.TeachingUsageSeconds = 0;
        }
        s.TeachingUsageSeconds += seconds;
        Save();
    }

    /// <summary>
    /// 30 * 60 = 1800 seconds, that is 30 minutes.
    /// </summary>
    public const double TeachingFreeLimitSeconds = 30 * 60;
    public const int TeachingCountdownSeconds = 30;
}
