/*
 * Runs a two-step QR-code login against a remote VIP service. GetQrCodeAsync returns a QR image
 * URL and an event key, and DownloadQrImageAsync fetches the image bytes. PollLoginAsync posts
 * that key together with this device's identity. It returns null while the login is still pending
 * and returns account details once it succeeds. All requests share one HttpClient with a 25-second
 * timeout. Responses are read as raw bytes and decoded as UTF-8 before JsonSafe parses them.
 * Transport and parse failures surface as LoginException, whose message comes from its
 * LoginFailureKind. Business errors reported while fetching the code become
 * InvalidOperationException instead.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Elvavio.Engine.Persistence;

namespace telveTia;

public static class QrLoginService
{
    public sealed class QrResult
    {
        public string QrCodeUrl { get; set; } = string.Empty;
        public string EventKey { get; set; } = string.Empty;
    }

    public sealed class LoginInfo
    {
        public int Vip { get; set; }
        public string VipExpireTime { get; set; } = string.Empty;
        public string Nickname { get; set; } = string.Empty;
        public string AvatarUrl { get; set; } = string.Empty;
        public string Token { get; set; } = string.Empty;
        public long VipId { get; set; }
        public string LoginTime { get; set; } = string.Empty;
        public int LoginLimit { get; set; }
        public int LiveLimit { get; set; }
        public int LoginDevices { get; set; }
    }

    private const string GetQrUrl = "http://vip-login.example/SySapp/VipManager/Aboutlogin/step001getcode.aspx?Z=YOUR_REFER_ID&fromApp=telveTia";
    private const string PollUrl = "http://vip-login.example/SySapp/VipManager/Aboutlogin/step002checkcode.aspx";
    private const string FromApp = "telveTia";

    /// <summary>
    /// One static client serves every request here; it is built by CreateHttpClient the first time
    /// the class is used.
    /// </summary>
    private static readonly HttpClient Http = CreateHttpClient();

    private static HttpClient CreateHttpClient()
    {
        // Registering the code-pages provider happens as a side effect of building the client, so
        // it runs once per process along with the static initializer.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(25) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("telveTia/1.0");
        return client;
    }

    // 先取原始字节再按 UTF-8 解码（兼容 API 把中文当 Latin-1 编码返回的情况）
    private static async Task<string> ReadContentAsStringAsync(HttpResponseMessage resp)
    {
        var bytes = await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
        return Encoding.UTF8.GetString(bytes);
    }

    public static async Task<QrResult> GetQrCodeAsync()
    {
        HttpResponseMessage resp;
        try
        {
            // Only sending the request is wrapped: any exception here becomes an Unknown
            // LoginException with the original kept as the inner exception.
            resp = await Http.GetAsync(AppConfig.ServiceUrl(GetQrUrl)).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            throw Fail(ex);
        }
        var json = await ReadContentAsStringAsync(resp).ConfigureAwait(false);
        using var doc = JsonSafe.Parse(json);
        // An unparsable body counts as a failure when fetching the code, whereas PollLoginAsync
        // treats the same case as "keep waiting".
        if (doc == null) throw Fail();

        var root = doc.RootElement;
        if (!JsonSafe.IsOk(root))
        {
            // 服务器主动返回的业务错误——携带真实原因，便于定位（网络/超时之类真异常照常抛出不被吞）
            var msg = JsonSafe.GetString(root, "msg");
            var text = JsonSafe.GetString(root, "text");
            // Builds the reason from the server's msg, with text appended in brackets. For
            // example, msg "A" and text "B" give "获取二维码失败：A（B）", and an empty msg uses the generic
            // fallback.
            var reason = string.IsNullOrEmpty(msg) ? "接口返回异常" : msg;
            if (!string.IsNullOrEmpty(text)) reason += $"（{text}）";
            throw new InvalidOperationException("获取二维码失败：" + reason);
        }
        var data = JsonSafe.GetObject(root, "data");
        if (data == null) throw new InvalidOperationException("获取二维码失败：返回数据不完整");
        var d = data.Value;

        var qrUrl = JsonSafe.GetString(d, "qrcode_url");
        var evKey = JsonSafe.GetString(d, "event_key");
        // Both values are required, because the caller needs the URL to show the code and the key
        // to poll.
        if (string.IsNullOrEmpty(qrUrl) || string.IsNullOrEmpty(evKey)) throw new InvalidOperationException("获取二维码失败：返回数据不完整");

        return new QrResult { QrCodeUrl = qrUrl, EventKey = evKey };
    }

    /// <summary>
    /// Categories a login failure can carry; the code in this class raises only Unknown (transport
    /// or parse problems) and Expired (code 403 while polling).
    /// </summary>
    public enum LoginFailureKind
    {
        Unknown,
        Network,
        ServerError,
        Rejected,
        Expired
    }

    /// <summary>
    /// Maps each kind to its user-facing text; Unknown and any unlisted value fall back to
    /// FailMessage.
    /// </summary>
    public static string MessageOf(LoginFailureKind kind) => kind switch
    {
        LoginFailureKind.Network => "无法连接登录服务器，请检查网络后重试",
        LoginFailureKind.ServerError => "登录服务器繁忙或正在维护，请稍后重试",
        LoginFailureKind.Rejected => "登录未通过，请重新扫码",
        LoginFailureKind.Expired => "二维码已过期，请点击刷新",
        _ => FailMessage
    };

    public const string FailMessage = "登录失败，请重试";

    public sealed class LoginException : Exception
    {
        public LoginFailureKind Kind { get; }

        /// <summary>
        /// The exception message is taken from the kind, so callers can display ex.Message directly
        /// and branch on Kind.
        /// </summary>
        public LoginException(LoginFailureKind kind, Exception? inner = null)
            : base(MessageOf(kind), inner)
        {
            Kind = kind;
        }
    }

    /// <summary>
    /// Produces an Unknown failure, attaching the inner exception only when one is given.
    /// </summary>
    private static Exception Fail(Exception? inner = null) =>
        inner != null ? new LoginException(LoginFailureKind.Unknown, inner) : new LoginException(LoginFailureKind.Unknown);

    private static Exception Fail(LoginFailureKind kind, Exception? inner = null) =>
        new LoginException(kind, inner);

    public static async Task<byte[]> DownloadQrImageAsync(string qrCodeUrl)
    {
        // Errors from this download are not wrapped: they propagate as the HttpClient exceptions
        // themselves, not as LoginException.
        return await Http.GetByteArrayAsync(qrCodeUrl).ConfigureAwait(false);
    }

    public static async Task<LoginInfo?> PollLoginAsync(string eventKey)
    {
        // The form identifies the pending QR session by event_key and describes this machine
        // through DeviceIdentity, alongside the app name and referral field.
        using var content = new FormUrlEncodedContent(new[]
        {
            new KeyValuePair<string, string>("event_key", eventKey),
            new KeyValuePair<string, string>("referZ", "YOUR_REFER_ID"),
            new KeyValuePair<string, string>("fromApp", FromApp),
            new KeyValuePair<string, string>("machinecode", DeviceIdentity.MachineCode),
            new KeyValuePair<string, string>("devicename", DeviceIdentity.DeviceName),
            new KeyValuePair<string, string>("devicetype", DeviceIdentity.DeviceType)
        });

        HttpResponseMessage resp;
        try
        {
            resp = await Http.PostAsync(AppConfig.ServiceUrl(PollUrl), content).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // As in GetQrCodeAsync, a failed send ends polling with an Unknown LoginException.
            throw Fail(ex);
        }
        var json = await ReadContentAsStringAsync(resp).ConfigureAwait(false);
        using var doc = JsonSafe.Parse(json);
        // PollLoginAsync has three outcomes: null means poll again, a LoginInfo means the login
        // finished, and an Expired LoginException means a new QR code must be fetched.
        if (doc == null) return null; // 解析失败 → 继续轮询

        var root = doc.RootElement;
        // This check comes before IsOk, so code 403 ends polling whatever IsOk would report for
        // that response.
        if (JsonSafe.GetInt(root, "code") == 403) throw Fail(LoginFailureKind.Expired); // 二维码过期 → 外层刷新

        if (!JsonSafe.IsOk(root)) return null; // 未扫码等正常等待态 → 继续轮询

        var data = JsonSafe.GetObject(root, "data");
        if (data == null) return null;
        var d = data.Value;

        // The fields are copied as JsonSafe reads them; this method does not check that the token
        // or any other field is present.
        return new LoginInfo
        {
            Vip = JsonSafe.GetInt(d, "vip"),
            VipExpireTime = JsonSafe.GetString(d, "vip_expire_time"),
            Nickname = JsonSafe.GetString(d, "nickname"),
            AvatarUrl = JsonSafe.GetString(d, "avatar_url"),
            Token = JsonSafe.GetString(d, "token"),
            VipId = JsonSafe.GetLong(d, "vip_id"),
            LoginTime = JsonSafe.GetString(d, "login_time"),
            LoginLimit = JsonSafe.GetInt(d, "login_limit"),
            LiveLimit = JsonSafe.GetInt(d, "live_limit"),
            LoginDevices = JsonSafe.GetInt(d, "login_devices")
        };
    }
}
