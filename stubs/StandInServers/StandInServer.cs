// Stand-in servers for telveTia, not the real services. One HttpListener on 127.0.0.1 answers the
// calls the client makes (telveTia/src: QrLoginService, VipService, EntitlementService,
// UpdateService, AppConfig's probes and user centre), written from those calls:
// - sign-in: QR code (a PNG rendered here) with an event key; "waiting" until Scan confirms it, as a
//   phone would; every user is a non-member (vip 0);
// - billing: products from its own file, orders checked against it; payment is always "unpaid"
//   (only a test's own MarkOrderPaid call can mark an order paid);
// - licence feed: always refuses (no token for any user);
// - update: latest.json built from a package folder, packages served with HEAD, Range (206),
//   their real size and SHA-256;
// - network and server probes answer as reachable.
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Web;
using QRCoder;

namespace StandInServers;

public sealed class StandInServer : IDisposable
{
    private sealed class QrSession
    {
        public DateTime Created = DateTime.UtcNow;
        public User? ScannedBy;
    }

    private sealed class User
    {
        public long VipId;
        public string Nickname = "";
        public readonly HashSet<string> Devices = new();
    }

    private sealed class Order
    {
        public string Token = "";
        public int TypeId;
        public string TimeParam = "";
        public int TimeAmount;
        public bool Paid, Closed;
        public DateTime PaidAt;
    }

    private readonly HttpListener _listener = new();
    private readonly object _gate = new();
    private readonly Dictionary<string, QrSession> _qr = new();
    private readonly Dictionary<string, User> _users = new();
    private readonly Dictionary<string, User> _tokens = new();
    private readonly Dictionary<string, Order> _orders = new();
    private readonly Dictionary<string, (long Size, DateTime Mtime, string Sha)> _shaCache = new();
    private long _nextVipId = 10001;
    private int _orderSeq;

    public string BaseUrl { get; }
    /// <summary>Products file served by the billing stand-in.</summary>
    public string ProductsFile { get; set; }
    /// <summary>Folder holding app-&lt;version&gt;.zip (and optionally quaroTec.exe) for the update stand-in.</summary>
    public string PackageDir { get; set; }
    public TimeSpan QrLifetime { get; set; } = TimeSpan.FromSeconds(120);
    /// <summary>The next package GET sends only this many bytes and then drops the connection (0 = off).</summary>
    public long CutNextDownloadAfter { get; set; }
    /// <summary>Access log: "METHOD /path STATUS".</summary>
    public ConcurrentQueue<string> Log { get; } = new();
    public Action<string>? OnLog { get; set; }

    public StandInServer(int port = 0, string? dataDir = null)
    {
        dataDir ??= Path.Combine(AppContext.BaseDirectory, "data");
        ProductsFile = Path.Combine(dataDir, "products-telveTia.json");
        PackageDir = Path.Combine(dataDir, "packages");
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        BaseUrl = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(BaseUrl + "/");
    }

    public StandInServer Start()
    {
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); }
                catch { break; }
                _ = Task.Run(() => Handle(ctx));
            }
        });
        return this;
    }

    public void Dispose()
    {
        try { _listener.Close(); } catch { }
    }

    /// <summary>Confirms a QR login as the phone that scanned it would; false when unknown or expired.</summary>
    public bool Scan(string eventKey, string nickname = "用户")
    {
        lock (_gate)
        {
            if (!_qr.TryGetValue(eventKey, out var s) || DateTime.UtcNow - s.Created > QrLifetime) return false;
            if (!_users.TryGetValue(nickname, out var u))
                _users[nickname] = u = new User { VipId = _nextVipId++, Nickname = nickname };
            s.ScannedBy = u;
            return true;
        }
    }

    /// <summary>Marks an order paid. Only a test calls this; no HTTP request can.</summary>
    public bool MarkOrderPaid(string orderNumber)
    {
        lock (_gate)
        {
            if (!_orders.TryGetValue(orderNumber, out var o) || o.Closed) return false;
            o.Paid = true;
            o.PaidAt = DateTime.Now;
            return true;
        }
    }

    private void Handle(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        var resp = ctx.Response;
        var path = req.Url!.AbsolutePath;
        try
        {
            var form = req.HasEntityBody
                ? HttpUtility.ParseQueryString(new StreamReader(req.InputStream, Encoding.UTF8).ReadToEnd())
                : new System.Collections.Specialized.NameValueCollection();
            var query = HttpUtility.ParseQueryString(req.Url.Query, Encoding.UTF8);
            if (path == "/") Text(resp, 200, "ok", "text/plain");
            else if (path.EndsWith("/Aboutlogin/step001getcode.aspx")) GetQrCode(resp);
            else if (path.StartsWith("/qr/") && path.EndsWith(".png")) QrImage(resp, path[4..^4]);
            else if (path == "/scan") Text(resp, 200, Scan(query["event_key"] ?? "", query["nickname"] ?? "用户") ? "已确认登录" : "二维码无效或已过期", "text/plain; charset=utf-8");
            else if (path.EndsWith("/Aboutlogin/step002checkcode.aspx")) PollLogin(resp, form);
            else if (path.EndsWith("/products-telveTia.json") || path.EndsWith("/ANew01_VipManager_001forbuyCtrol.aspx")) Products(resp);
            else if (path.EndsWith("/ANew01_VipManager_002dingdancreate.aspx")) CreateOrder(resp, form);
            else if (path.EndsWith("/ANew01_VipManager_005_wxqrode_cheack.aspx")) CheckPayment(resp, form);
            else if (path.EndsWith("/RealPayforallapp/CreateOrCode.aspx")) AlipayQr(resp, query["out_trade_no"] ?? "");
            else if (path.EndsWith("/RealPayforallapp/AlipayTradeClose.aspx")) AlipayClose(resp, query["out_trade_no"] ?? "");
            else if (path == "/pay") Text(resp, 200, "演示服务器：无法付款，订单保持未支付", "text/plain; charset=utf-8");
            else if (path.EndsWith("/entitlements.json")) Tagged(req, resp, Json(new { app = "telveTia", users = new { }, revoked = Array.Empty<string>() }));
            else if (path.EndsWith("/latest.json")) LatestJson(req, resp);
            else if (path.StartsWith("/packages/")) Package(req, resp, path["/packages/".Length..]);
            else if (path.EndsWith("/usercenter/userset/index.aspx")) UserCenter(resp, query["token"] ?? "");
            else Text(resp, 404, "not found", "text/plain");
        }
        catch
        {
            try { resp.Abort(); } catch { }
        }
        Write($"{req.HttpMethod} {path} {resp.StatusCode}");
    }

    private void Write(string line)
    {
        Log.Enqueue(line);
        OnLog?.Invoke(line);
    }

    // ── sign-in ──

    private void GetQrCode(HttpListenerResponse resp)
    {
        var key = RandomHex(16);
        lock (_gate) _qr[key] = new QrSession();
        Text(resp, 200, Json(new { code = 200, msg = "ok", data = new { qrcode_url = $"{BaseUrl}/qr/{key}.png", event_key = key } }));
    }

    private void QrImage(HttpListenerResponse resp, string key)
    {
        lock (_gate)
            if (!_qr.ContainsKey(key)) { Text(resp, 404, "not found", "text/plain"); return; }
        using var gen = new QRCodeGenerator();
        using var data = gen.CreateQrCode($"{BaseUrl}/scan?event_key={key}", QRCodeGenerator.ECCLevel.M);
        Bytes(resp, 200, new PngByteQRCode(data).GetGraphic(6), "image/png");
    }

    private void PollLogin(HttpListenerResponse resp, System.Collections.Specialized.NameValueCollection form)
    {
        var key = form["event_key"] ?? "";
        object answer;
        lock (_gate)
        {
            if (!_qr.TryGetValue(key, out var s)) answer = new { code = 404, msg = "二维码不存在" };
            else if (DateTime.UtcNow - s.Created > QrLifetime) { _qr.Remove(key); answer = new { code = 403, msg = "二维码已过期" }; }
            else if (s.ScannedBy is not { } u) answer = new { code = 201, msg = "等待扫码" };
            else
            {
                _qr.Remove(key);
                var token = RandomHex(32);
                _tokens[token] = u;
                if (!string.IsNullOrEmpty(form["machinecode"])) u.Devices.Add(form["machinecode"]!);
                answer = new
                {
                    code = 200,
                    msg = "登录成功",
                    data = new
                    {
                        vip = 0, vip_expire_time = "", nickname = u.Nickname, avatar_url = "", token, vip_id = u.VipId,
                        login_time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), login_limit = 3, live_limit = 0,
                        login_devices = u.Devices.Count,
                    },
                };
            }
        }
        Text(resp, 200, Json(answer));
    }

    private void UserCenter(HttpListenerResponse resp, string token)
    {
        string body;
        lock (_gate)
            body = _tokens.TryGetValue(token, out var u)
                ? $"<p>{WebUtility.HtmlEncode(u.Nickname)}（ID {u.VipId}）</p><p>会员：无</p><p>已登录设备：{u.Devices.Count}</p>"
                : "<p>未登录或登录已失效</p>";
        Text(resp, 200, $"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>用户中心</title></head><body><h3>用户中心（演示服务器）</h3>{body}</body></html>", "text/html; charset=utf-8");
    }

    // ── billing ──

    private void Products(HttpListenerResponse resp) => Text(resp, 200, File.ReadAllText(ProductsFile));

    private static readonly string[] TimeParams = { "Qyear", "QByear", "Qquarter", "Qten", "Qweek", "Qdate", "Qmonth" };

    private void CreateOrder(HttpListenerResponse resp, System.Collections.Specialized.NameValueCollection form)
    {
        var token = form["token"] ?? "";
        var timeParam = TimeParams.FirstOrDefault(p => form[p] != null) ?? "";
        int.TryParse(form["TTypeID"], out var typeId);
        int.TryParse(form["buyfortype"], out var buyForType);
        long.TryParse(form["VID"], out var vid);
        long.TryParse(form["ShowPay_price"], out var price);
        int.TryParse(timeParam.Length > 0 ? form[timeParam] : null, out var amount);

        lock (_gate)
        {
            if (!_tokens.TryGetValue(token, out var user)) { Text(resp, 200, Json(new { code = 401, msg = "登录已失效，请重新登录" })); return; }
            if (user.VipId != vid) { Text(resp, 200, Json(new { code = 403, msg = "账号与订单不符" })); return; }
            if (!MatchesProduct(typeId, buyForType, amount, price)) { Text(resp, 200, Json(new { code = 400, msg = "套餐或价格不符" })); return; }
            var number = $"SO{DateTime.Now:yyyyMMddHHmmss}{++_orderSeq:D4}";
            _orders[number] = new Order { Token = token, TypeId = typeId, TimeParam = timeParam, TimeAmount = amount };
            Text(resp, 200, Json(new { code = 200, msg = "ok", data = new { order_number = number, qr_code = $"{BaseUrl}/pay?order={number}&via=wx" } }));
        }
    }

    /// <summary>The order must name a product of the list at its listed (promotion) price.</summary>
    private bool MatchesProduct(int typeId, int buyForType, int amount, long price)
    {
        using var doc = JsonDocument.Parse(File.ReadAllText(ProductsFile));
        if (!doc.RootElement.TryGetProperty("details", out var details)) return false;
        foreach (var p in details.EnumerateArray())
        {
            var type = p.GetProperty("Type").GetString() ?? "";
            int pType = type.ToUpperInvariant() switch { "VIP" => 1, "SVIP" => 2, "ZVIP" => 3, _ => 0 };
            int pAmount = p.GetProperty("Amount").GetInt32() > 0 ? p.GetProperty("Amount").GetInt32() : p.GetProperty("Month").GetInt32();
            if (pType == typeId && p.GetProperty("Buyfortype").GetInt32() == buyForType && pAmount == amount
                && (long)p.GetProperty("Promotion").GetDouble() == price)
                return true;
        }
        return false;
    }

    private void CheckPayment(HttpListenerResponse resp, System.Collections.Specialized.NameValueCollection form)
    {
        object answer;
        lock (_gate)
        {
            if (!_orders.TryGetValue(form["order_number"] ?? "", out var o) || o.Token != (form["token"] ?? ""))
                answer = new { code = 404, msg = "订单不存在" };
            else if (o.Closed) answer = new { code = 410, msg = "订单已关闭" };
            else if (!o.Paid) answer = new { code = 202, msg = "未支付" };
            else answer = new { code = 200, msg = "已支付", data = new { TTypeID = o.TypeId, Keydata = Expiry(o).ToString("yyyy-MM-dd HH:mm:ss") } };
        }
        Text(resp, 200, Json(answer));
    }

    private static DateTime Expiry(Order o) => o.TimeParam switch
    {
        "Qyear" => o.PaidAt.AddYears(o.TimeAmount),
        "QByear" => o.PaidAt.AddMonths(6 * o.TimeAmount),
        "Qquarter" => o.PaidAt.AddMonths(3 * o.TimeAmount),
        "Qten" => o.PaidAt.AddYears(10 * o.TimeAmount),
        "Qweek" => o.PaidAt.AddDays(7 * o.TimeAmount),
        "Qdate" => o.PaidAt.AddDays(o.TimeAmount),
        _ => o.PaidAt.AddMonths(o.TimeAmount),
    };

    private void AlipayQr(HttpListenerResponse resp, string number)
    {
        bool open;
        lock (_gate) open = _orders.TryGetValue(number, out var o) && !o.Paid && !o.Closed;
        Text(resp, 200, open
            ? Json(new { code = 200, msg = "ok", data = new { Keydata = $"{BaseUrl}/pay?order={number}&via=ali" } })
            : Json(new { code = 404, msg = "订单不存在或已结束" }));
    }

    private void AlipayClose(HttpListenerResponse resp, string number)
    {
        lock (_gate)
            if (_orders.TryGetValue(number, out var o) && !o.Paid) o.Closed = true;
        Text(resp, 200, Json(new { code = 200, msg = "ok" }));
    }

    // ── update ──

    private void LatestJson(HttpListenerRequest req, HttpListenerResponse resp)
    {
        var zips = Directory.Exists(PackageDir) ? Directory.GetFiles(PackageDir, "app-*.zip") : Array.Empty<string>();
        var newest = zips
            .Select(f => (File: f, Version: Version.TryParse(Path.GetFileNameWithoutExtension(f)[4..], out var v) ? v : null))
            .Where(x => x.Version != null)
            .OrderByDescending(x => x.Version)
            .FirstOrDefault();
        if (newest.File == null) { Text(resp, 404, "no package", "text/plain"); return; }

        var updater = Path.Combine(PackageDir, "quaroTec.exe");
        Tagged(req, resp, Json(new
        {
            AppVersion = Path.GetFileNameWithoutExtension(newest.File)[4..],
            Mandatory = false,
            Package = FileInfoOf(newest.File, null),
            Updater = File.Exists(updater) ? FileInfoOf(updater, Path.GetFileNameWithoutExtension(newest.File)[4..]) : null,
        }));
    }

    private object FileInfoOf(string file, string? version) => new
    {
        Url = $"{BaseUrl}/packages/{Uri.EscapeDataString(Path.GetFileName(file))}",
        Version = version,
        Size = new FileInfo(file).Length,
        Sha256 = Sha256Of(file),
    };

    private string Sha256Of(string file)
    {
        var fi = new FileInfo(file);
        lock (_gate)
            if (_shaCache.TryGetValue(file, out var c) && c.Size == fi.Length && c.Mtime == fi.LastWriteTimeUtc) return c.Sha;
        using var fs = File.OpenRead(file);
        var sha = Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
        lock (_gate) _shaCache[file] = (fi.Length, fi.LastWriteTimeUtc, sha);
        return sha;
    }

    private void Package(HttpListenerRequest req, HttpListenerResponse resp, string name)
    {
        name = Uri.UnescapeDataString(name);
        var file = Path.Combine(PackageDir, name);
        if (name != Path.GetFileName(name) || !File.Exists(file)) { Text(resp, 404, "not found", "text/plain"); return; }

        var fi = new FileInfo(file);
        long size = fi.Length, from = 0, to = size - 1;
        resp.AddHeader("Accept-Ranges", "bytes");
        resp.AddHeader("ETag", $"\"{Sha256Of(file)[..16]}\"");
        resp.AddHeader("Last-Modified", fi.LastWriteTimeUtc.ToString("R", CultureInfo.InvariantCulture));
        resp.ContentType = "application/octet-stream";

        // If-Range is never read, so a Range is served even when the client's validator no longer
        // matches the file, unlike HTTP, where a mismatched If-Range makes the server ignore Range
        // and send the whole file with 200.
        var range = req.Headers["Range"];
        if (range != null)
        {
            // Only a single "bytes=first-" or "bytes=first-last" range is accepted. A suffix range
            // such as "bytes=-500", or a list of ranges, fails the match and gets 416. An HTTP
            // server that honours Range would instead serve the last 500 bytes of a satisfiable
            // suffix, and would answer a list with a multipart 206 or a plain 200.
            var m = System.Text.RegularExpressions.Regex.Match(range, @"^bytes=(\d+)-(\d*)$");
            if (!m.Success || (from = long.Parse(m.Groups[1].Value)) >= size)
            {
                resp.StatusCode = 416;
                resp.AddHeader("Content-Range", $"bytes */{size}");
                resp.Close();
                return;
            }
            if (m.Groups[2].Value.Length > 0) to = Math.Min(to, long.Parse(m.Groups[2].Value));
            resp.StatusCode = 206;
            resp.AddHeader("Content-Range", $"bytes {from}-{to}/{size}");
        }
        resp.ContentLength64 = to - from + 1;
        if (req.HttpMethod == "HEAD") { resp.Close(); return; }

        long cut;
        lock (_gate) { cut = CutNextDownloadAfter; CutNextDownloadAfter = 0; }
        using var fs = File.OpenRead(file);
        fs.Position = from;
        var buffer = new byte[81920];
        long left = cut > 0 ? Math.Min(cut, to - from + 1) : to - from + 1;
        while (left > 0)
        {
            int n = fs.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
            if (n <= 0) break;
            resp.OutputStream.Write(buffer, 0, n);
            left -= n;
        }
        if (cut > 0) { resp.OutputStream.Flush(); resp.Abort(); return; }
        resp.Close();
    }

    // ── helpers ──

    /// <summary>Serves a body with an ETag and answers 304 to a matching If-None-Match.</summary>
    private static void Tagged(HttpListenerRequest req, HttpListenerResponse resp, string body)
    {
        var etag = $"\"{Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(body)))[..16].ToLowerInvariant()}\"";
        resp.AddHeader("ETag", etag);
        // If-None-Match is compared as one exact string, so a weak tag (W/"…"), a list of tags or
        // "*" never gives 304 here. HTTP instead checks each listed tag by weak comparison and
        // counts "*" as a match whenever the resource exists.
        if (req.Headers["If-None-Match"] == etag) { resp.StatusCode = 304; resp.Close(); return; }
        Text(resp, 200, body);
    }

    private static string Json(object value) => JsonSerializer.Serialize(value, new JsonSerializerOptions
    {
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    });

    private static void Text(HttpListenerResponse resp, int status, string body, string type = "application/json; charset=utf-8") =>
        Bytes(resp, status, Encoding.UTF8.GetBytes(body), type);

    private static void Bytes(HttpListenerResponse resp, int status, byte[] body, string type)
    {
        resp.StatusCode = status;
        resp.ContentType = type;
        resp.ContentLength64 = body.Length;
        resp.OutputStream.Write(body);
        resp.Close();
    }

    private static string RandomHex(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();
}
