/*
 * Fetches membership plans, creates payment orders, checks their payment status, and opens or
 * closes a second QR payment for an existing order, all over one shared static HttpClient.
 * GetProductsAsync reads a static JSON plan list and falls back to a token-based server query when
 * that read fails. It turns the JSON into a ProductInfo whose Products drop entries of Type Juans.
 * A Product from that list feeds CreateOrderAsync, and the OrderNumber it returns is the key for
 * CheckPaymentAsync, CreateAlipayQrAsync and CloseAlipayOrderAsync. Every response body goes
 * through ReadAsUtf8Async, and logging writes to a temp file only while DebugLog is true.
 */
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Elvavio.Engine.Persistence;

namespace telveTia;

/// <summary>会员套餐与支付服务。</summary>
public static class VipService
{
    // ── 接口地址 ──
    private const string ProductsUrl = "http://www.prineza.com/SySapp/VipManager/Aboutotherapp/ANew01_VipManager_001forbuyCtrol.aspx";
    /// <summary>
    /// Receives the hand-built form from CreateOrderAsync; its reply must pass JsonSafe.IsOk and
    /// carry data with an order number and QR code, or the order fails.
    /// </summary>
    private const string OrderUrl = "http://www.prineza.com/SySapp/VipManager/Aboutotherapp/ANew01_VipManager_002dingdancreate.aspx";
    /// <summary>
    /// Sent as fromApp both on the fallback plan query and in the order form.
    /// </summary>
    private const string FromApp = "telveTia";   // 应用标识：决定哪些套餐可购买
    private const string CheckUrl = "http://www.prineza.com/SySapp/VipManager/Aboutotherapp/ANew01_VipManager_005_wxqrode_cheack.aspx";

    // ── 支付宝②接口 ──
    private const string AlipayCreateUrl = "http://api.prineza.com/SySapp/AliKaiFa/AliPay/RealPayforallapp/CreateOrCode.aspx";
    /// <summary>
    /// Takes the same out_trade_no query and ACtest body as the create endpoint; its reply is never
    /// read.
    /// </summary>
    private const string AlipayCloseUrl = "http://api.prineza.com/SySapp/AliKaiFa/AliPay/RealPayforallapp/AlipayTradeClose.aspx";

    // ── 套餐 + 活动折扣（一次性静态 JSON，版本迭代只改此文件）──
    private const string ProductsStaticUrl = "http://QQzr.prineza.com/other/elvavioBorad/products-telveTia.json";

    /// <summary>共享 HttpClient —— 官方建议长生命周期复用，避免高并发下端口耗尽。</summary>
    private static readonly HttpClient Http = CreateHttpClient();

    /// <summary>
    /// Runs once through the static field initializer, so the code-page provider is registered
    /// before this class sends any request.
    /// </summary>
    private static HttpClient CreateHttpClient()
    {
        // 显式注册 .NET Core 默认未携带的 legacy code page（GB2312 等），
        // 避免 HttpClient 内部 GetEncoding(charset) 抛
        // NotSupportedException: 'GB2312' is not a supported encoding name.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

        // A timeout surfaces as an exception: GetProductsAsync and both Alipay methods catch it,
        // while CreateOrderAsync and CheckPaymentAsync let it reach their caller.
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        // The request logs print this same agent text as a literal, so a change here must be
        // mirrored there.
        http.DefaultRequestHeaders.UserAgent.ParseAdd("telveTia/1.0");
        return http;
    }

    // ── 日志：单行 + ASCII 分隔线 ──

    /// <summary>调试开关。仅当为 true 时输出到 <c>%TEMP%\telveTia_vip.log</c>，
    /// 正常运行零文件写入。联调时将此值改为 <c>true</c> 即可开启。</summary>
    public static bool DebugLog { get; set; } = false;
    /// <summary>
    /// Every enabled Log call appends to this one file in the user temp folder, so it keeps growing
    /// across runs.
    /// </summary>
    private static readonly string LogFilePath = Path.Combine(Path.GetTempPath(), "telveTia_vip.log");

    /// <summary>
    /// Stamps each message with local time to the millisecond and appends one line; a failed write
    /// is swallowed so a payment call is not interrupted by logging.
    /// </summary>
    private static void Log(string message)
    {
        if (!DebugLog) return;
        var line = $"[VipService] {DateTime.Now:HH:mm:ss.fff} {message}";
        try { File.AppendAllText(LogFilePath, line + "\n"); } catch { /* 日志写入失败不影响主流程 */ }
    }

    private static void LogDivider(string title) => Log($"════════ {title} ════════");

    /// <summary>日志中隐去令牌。</summary>
    private static string Redact(string text, string token) =>
        string.IsNullOrEmpty(token) ? text : text.Replace(Uri.EscapeDataString(token), "***");

    /// <summary>获取套餐信息（单端口模式：<b>只读一次</b>静态 JSON
    /// <c>products-telveTia.json</c>，含套餐与活动折扣；取不到才回退主站）。
    /// 版本迭代只改 JSON。</summary>
    public static async Task<ProductInfo> GetProductsAsync(string token)
    {
        // ① 静态 JSON：套餐 + 活动折扣（一次性读取）
        string text;
        try
        {
            // GetStringAsync throws on a non-success status, so a 404 lands in the catch instead
            // of returning an error page as text; no token is sent on this read.
            text = await Http.GetStringAsync(AppConfig.ServiceUrl(ProductsStaticUrl)).ConfigureAwait(false);
            Log($"套餐静态文件：{text.Length} 字节");
        }
        catch (System.Exception ex)
        {
            // 静态 JSON 取不到（断网 / 404 / 超时），
            // 回退到主站接口，保证购买入口不中断。
            Log($"套餐静态文件读取失败（{ex.GetType().Name}），回退主站");
            text = string.Empty;
        }

        // ② 回退：主站接口（返回全量 details，并由下方过滤 Juans）
        if (string.IsNullOrWhiteSpace(text) || !text.TrimStart().StartsWith("{"))
        {
            // The fallback also runs when the static read succeeds but the text does not start
            // with '{' after leading whitespace, e.g. an HTML page served with status 200.
            text = await GetProductsFromServerAsync(token).ConfigureAwait(false);
        }

        // When both sources give nothing, the result has no products, empty rights text, zero fees
        // and AppExists false.
        if (string.IsNullOrWhiteSpace(text)) return new ProductInfo();

        using var doc = JsonSafe.Parse(text);
        if (doc is null) { Log("获取套餐：返回内容不是有效 JSON"); return new ProductInfo(); }
        var root = doc.RootElement;

        // The fee keys are the literal strings such as "OriginFee,VIP"; AppExists is true only
        // when its value reads as the text true in any letter case.
        var info = new ProductInfo
        {
            VipRights = JsonSafe.GetString(root, "VIP"),
            SvipRights = JsonSafe.GetString(root, "SVIP"),
            ZvipRights = JsonSafe.GetString(root, "ZVIP"),
            AppExists = string.Equals(JsonSafe.GetString(root, "AppExists"), "true", StringComparison.OrdinalIgnoreCase),
            VipOriginYearFee = JsonSafe.GetDouble(root, "OriginFee,VIP"),
            SvipOriginYearFee = JsonSafe.GetDouble(root, "OriginFee,SVIP"),
            ZvipOriginYearFee = JsonSafe.GetDouble(root, "OriginFee,ZVIP"),
        };
        Log($"AboutAppTY：登记={info.AppExists}　原始年费 VIP={info.VipOriginYearFee} SVIP={info.SvipOriginYearFee} ZVIP={info.ZvipOriginYearFee}");

        // A missing details array still returns the root-level rights and fees, just with an empty
        // product list.
        var details = JsonSafe.GetArray(root, "details");
        if (details is null) { Log("获取套餐：返回结构缺少 details 数组"); return info; }
        foreach (var item in details.Value.EnumerateArray())
        {
            // Server keys differ from property names: CreatID becomes ProductId, Promotion becomes
            // PromotionPrice, Buyfortype becomes BuyForType.
            var product = new Product
            {
                ProductId = JsonSafe.GetInt(item, "CreatID"),
                Type = JsonSafe.GetString(item, "Type"),
                Month = JsonSafe.GetInt(item, "Month"),
                Price = JsonSafe.GetDouble(item, "Price"),
                PromotionPrice = JsonSafe.GetDouble(item, "Promotion"),
                Introduce = JsonSafe.GetString(item, "Introduce"),
                Explain = JsonSafe.GetString(item, "Explain"),
                Index = JsonSafe.GetInt(item, "Index"),
                JuanLei = JsonSafe.GetString(item, "JuanLei"),
                InvalidDate = JsonSafe.GetString(item, "InvalidDate"),
                BuyForType = JsonSafe.GetInt(item, "Buyfortype"),
                Amount = JsonSafe.GetInt(item, "Amount"),
                Unit = JsonSafe.GetString(item, "Unit"),
            };

            // 滤掉卷（Juans）
            if (!string.Equals(product.Type, "Juans", StringComparison.OrdinalIgnoreCase))
                info.Products.Add(product);
        }

        // Products keep the order of the details array; nothing here sorts by Index.
        return info;
    }

    /// <summary>回退主站获取套餐：ANew01_VipManager_001forbuyCtrol.aspx（返回全量 details）。</summary>
    private static async Task<string> GetProductsFromServerAsync(string token)
    {
        // The token is escaped into the query, and Redact masks that same escaped form as *** in
        // the log.
        var url = $"{AppConfig.ServiceUrl(ProductsUrl)}?vid=1835&token={Uri.EscapeDataString(token)}&fromApp={FromApp}";
        LogDivider("获取套餐 回退主站");
        Log($"GET {Redact(url, token)}");
        try
        {
            // The status code is only logged; an error status still returns its body, and only an
            // exception yields an empty string.
            using var resp = await Http.GetAsync(url).ConfigureAwait(false);
            var text = await ReadAsUtf8Async(resp).ConfigureAwait(false);
            Log($"HTTP 状态码：{(int)resp.StatusCode} {resp.StatusCode}");
            Log($"返回内容（原始）：{text}");
            return text;
        }
        catch (System.Exception ex)
        {
            Log($"回退主站失败：{ex.GetType().Name} {ex.Message}");
            return string.Empty;
        }
    }

    /// <summary>创建支付订单。由客户端派生 type / Month / price / Buyfortype 与时间单位参数。</summary>
    public static async Task<OrderResult> CreateOrderAsync(string token, long vipId, Product product)
    {
        var typeId = GetVipTypeId(product.Type);
        // The cast truncates: a PromotionPrice of 19.9 is sent as ShowPay_price=19.
        var payPrice = (long)product.PromotionPrice;
        // Introduce falls back to Explain when blank, then loses every '&' and '=' before being
        // escaped into the form.
        var introduce = string.IsNullOrWhiteSpace(product.Introduce) ? product.Explain : product.Introduce;
        introduce = introduce.Replace("&", "").Replace("=", "");

        const string appName = FromApp;                       // "telveTia"
        var timeParam = TimeUnitParam(product.BuyForType);    // Qyear/QByear/Qquarter/Qten/Qweek/Qdate/Qmonth
        // Amount wins when positive; otherwise Month is used, e.g. Amount 0, Month 12 and
        // BuyForType 4 send Qmonth=12.
        var timeAmount = product.Amount > 0 ? product.Amount : product.Month;

        // The body is built by hand, so only introduce and token pass through
        // Uri.EscapeDataString; Appname is the fixed text Vipmanager, and thrtoken, JuansID and
        // Juansprice go out empty or zero.
        var formData =
            $"act=support" +
            $"&introduce={Uri.EscapeDataString(introduce)}&Appname=Vipmanager" +
            $"&token={Uri.EscapeDataString(token)}&thrtoken=" +
            $"&{timeParam}={timeAmount}&Juansprice=0" +
            $"&JuansID=" +
            $"&buyfortype={product.BuyForType}&VID={vipId}&TTypeID={typeId}&ShowPay_price={payPrice}&fromApp={appName}";

        // StringContent with this media type sends charset=utf-8 in Content-Type, matching the
        // logged header.
        using var content = new StringContent(formData, Encoding.UTF8, "application/x-www-form-urlencoded");

        LogDivider("创建订单 请求");
        Log($"POST {OrderUrl}");
        Log("Content-Type：application/x-www-form-urlencoded; charset=utf-8");
        Log("User-Agent：telveTia/1.0");
        Log($"POST 参数（原始串）：{Redact(formData, token)}");
        // Logs each pair of the redacted body; a pair without '=' is logged whole as the key with
        // an empty value.
        foreach (var pair in Redact(formData, token).Split('&'))
        {
            var eq = pair.IndexOf('=');
            var key = eq < 0 ? pair : pair[..eq];
            var value = eq < 0 ? "" : pair[(eq + 1)..];
            Log($"   · {key} = {value}");
        }
        Log($"上游派生值：TTypeID={typeId}（Type={product.Type}）ShowPay_price={payPrice} " +
            $"（PromotionPrice={product.PromotionPrice}）BuyForType={product.BuyForType} " +
            $"周期参数={timeParam} 数量={timeAmount} Amount={product.Amount} Month={product.Month} " +
            $"ProductId={product.ProductId} VID={vipId}");

        // The status code is not checked, so any body, error page included, goes on to
        // ParseOrderResult.
        var resp = await Http.PostAsync(AppConfig.ServiceUrl(OrderUrl), content).ConfigureAwait(false);
        var orderJson = await ReadAsUtf8Async(resp).ConfigureAwait(false);

        LogDivider("创建订单 响应");
        Log($"HTTP 状态码：{(int)resp.StatusCode} {resp.StatusCode}");
        Log($"Content-Type：{resp.Content.Headers.ContentType}");
        Log($"Content-Length：{orderJson.Length} 字符");
        Log($"返回内容（原始）：{orderJson}");

        var result = ParseOrderResult(orderJson);
        // Invalid JSON, a failed status, a missing data object, or an empty order number or QR
        // code all end in this one exception.
        if (result is null) { Log("✗ 解析失败：未取到 order_number / qr_code，抛『创建订单失败』"); throw new InvalidOperationException("创建订单失败，未获取到付款信息"); }
        Log($"✓ 解析成功：OrderNumber={result.OrderNumber}");
        Log($"✓ 解析成功：QrCode={result.QrCode}");
        return result;
    }

    /// <summary>TTypeID 取值；SVIP=2 / ZVIP=3 / 其余一律归 VIP=1。</summary>
    private static int GetVipTypeId(string type) => type.ToUpperInvariant() switch
    {
        "SVIP" => 2,
        "ZVIP" => 3,
        _ => 1
    };

    /// <summary>计费周期 → 上游 buyfortype 参数名（决定后台按哪个时间维度开通）。</summary>
    private static string TimeUnitParam(int buyForType) => buyForType switch
    {
        1 => "Qyear",     // 年
        2 => "QByear",
        3 => "Qquarter",  // 季度
        5 => "Qten",      // 十年
        6 => "Qweek",     // 周
        7 => "Qdate",     // 天
        _ => "Qmonth",    // 缺省 / 月
    };

    /// <summary>检查支付状态。服务端期望 action01=soft。</summary>
    public static async Task<CheckResult> CheckPaymentAsync(string token, string orderNumber)
    {
        // FormUrlEncodedContent escapes each value itself, unlike the hand-built order form.
        var payload = new Dictionary<string, string>
        {
            ["token"] = token,
            ["order_number"] = orderNumber,
            ["action01"] = "soft",
        };
        using var content = new FormUrlEncodedContent(payload);

        LogDivider("检查支付 请求");
        Log($"POST {CheckUrl}");
        Log("Content-Type：application/x-www-form-urlencoded; charset=utf-8");
        Log("User-Agent：telveTia/1.0");
        // The logged copy shows *** for the token and the other values unescaped.
        Log($"POST 参数（原始串）：{string.Join("&", payload.Select(kv => $"{kv.Key}={(kv.Key == "token" ? "***" : kv.Value)}"))}");
        // Network errors and timeouts propagate from here; the HTTP status is only logged.
        using var resp = await Http.PostAsync(AppConfig.ServiceUrl(CheckUrl), content).ConfigureAwait(false);
        var json = await ReadAsUtf8Async(resp).ConfigureAwait(false);

        LogDivider("检查支付 响应");
        Log($"HTTP 状态码：{(int)resp.StatusCode} {resp.StatusCode}");
        Log($"Content-Type：{resp.Content.Headers.ContentType}");
        Log($"返回内容（原始）：{json}");

        // RawJson is set before parsing, so a non-JSON or unsuccessful reply still reaches the
        // caller with Success false and level 0.
        var result = new CheckResult { RawJson = json };
        using var doc = JsonSafe.Parse(json);
        if (doc is null) { Log("检查支付：返回内容不是有效 JSON"); return result; }

        // 支付成功时从 data 同步会员等级与到期信息
        if (JsonSafe.IsOk(doc.RootElement))
        {
            result.Success = true;
            Log("检查支付：支付成功");
            // Without a data object, a successful reply gives Success true with NewVipLevel 0 and
            // an empty VipExpireTime.
            if (JsonSafe.GetObject(doc.RootElement, "data") is { } data)
            {
                // Read from TTypeID, the same key the order form uses for the level from
                // GetVipTypeId.
                result.NewVipLevel = JsonSafe.GetInt(data, "TTypeID");
                result.VipExpireTime = JsonSafe.GetString(data, "Keydata");
            }
        }
        return result;
    }

    /// <summary>创建支付宝二维码（②接口：CreateOrCode.aspx）。</summary>
    /// <param name="orderNumber">微信下单返回的 order_number。</param>
    /// <returns>二维码内容（Keydata）；失败返回 null。</returns>
    public static async Task<string?> CreateAlipayQrAsync(string orderNumber)
    {
        // Network errors, timeouts, bad JSON and missing fields all end as a logged null, so the
        // caller needs only a null check.
        try
        {
            // The order number travels in the query as out_trade_no, while the body is the fixed
            // pair ACtest=Zfb.
            var url = $"{AppConfig.ServiceUrl(AlipayCreateUrl)}?out_trade_no={Uri.EscapeDataString(orderNumber)}";
            var payload = new Dictionary<string, string> { ["ACtest"] = "Zfb" };
            using var content = new FormUrlEncodedContent(payload);

            LogDivider("创建支付宝二维码 请求");
            Log($"POST {url.Split('?')[0]}");
            Log($"请求链接（含查询串）：{url}");
            Log($"out_trade_no = {orderNumber}");
            Log("Content-Type：application/x-www-form-urlencoded; charset=utf-8");
            Log("User-Agent：telveTia/1.0");
            Log("POST 参数（原始串）：ACtest=Zfb");
            Log("   · ACtest = Zfb");

            using var resp = await Http.PostAsync(url, content).ConfigureAwait(false);
            var json = await ReadAsUtf8Async(resp).ConfigureAwait(false);

            LogDivider("创建支付宝二维码 响应");
            Log($"HTTP 状态码：{(int)resp.StatusCode} {resp.StatusCode}");
            Log($"Content-Type：{resp.Content.Headers.ContentType}");
            Log($"Content-Length：{json.Length} 字符");
            Log($"返回内容（原始）：{json}");

            using var doc = JsonSafe.Parse(json);
            if (doc is null) { Log("✗ 创建支付宝二维码：返回内容不是有效 JSON，返回 null"); return null; }

            // Success here is judged only by a data object holding a non-empty Keydata; no status
            // field is read.
            if (JsonSafe.GetObject(doc.RootElement, "data") is not { } data)
            {
                Log("✗ 创建支付宝二维码：返回结构缺少 data 对象，返回 null");
                return null;
            }
            var keydata = JsonSafe.GetString(data, "Keydata");
            if (string.IsNullOrEmpty(keydata)) { Log("✗ 创建支付宝二维码：data.Keydata 为空，返回 null"); return null; }

            Log($"✓ 创建支付宝二维码成功：Keydata={keydata}");
            return keydata;
        }
        catch (System.Exception ex)
        {
            Log($"✗ 创建支付宝二维码异常：{ex.GetType().Name} {ex.Message}");
            return null;
        }
    }

    /// <summary>关闭支付宝订单（②接口：AlipayTradeClose.aspx）。忽略结果。</summary>
    public static async Task CloseAlipayOrderAsync(string orderNumber)
    {
        // The response is disposed unread and every exception is logged and dropped, so the caller
        // never learns whether the close took effect.
        try
        {
            var url = $"{AppConfig.ServiceUrl(AlipayCloseUrl)}?out_trade_no={Uri.EscapeDataString(orderNumber)}";
            var payload = new Dictionary<string, string> { ["ACtest"] = "Zfb" };
            using var content = new FormUrlEncodedContent(payload);
            Log($"关闭支付宝订单 请求链接：{url}");
            using var resp = await Http.PostAsync(url, content).ConfigureAwait(false);
        }
        catch (System.Exception ex)
        {
            Log($"关闭支付宝订单失败：{ex.Message}");
        }
    }

    /// <summary>从服务端 data 对象中解析出订单号与二维码，并兼容多种字段命名。</summary>
    private static OrderResult? ParseOrderResult(string json)
    {
        // Exceptions while reading fields also map to null, giving CreateOrderAsync a single
        // failure path.
        try
        {
            using var doc = JsonSafe.Parse(json);
            if (doc is null) return null;
            var root = doc.RootElement;
            if (!JsonSafe.IsOk(root)) return null;
            if (JsonSafe.GetObject(root, "data") is not { } data) return null;
            // Several spellings are accepted per field; both values must come out non-empty, or
            // the result is null.
            var orderNumber = JsonSafe.GetStringAny(data, "order_number", "orderNumber");
            var qrCode = JsonSafe.GetStringAny(data, "qr_code", "qr_code_url", "qrcode", "qrcode_url");
            if (string.IsNullOrEmpty(orderNumber) || string.IsNullOrEmpty(qrCode)) return null;
            return new OrderResult { OrderNumber = orderNumber, QrCode = qrCode };
        }
        catch { return null; }
    }

    /// <summary>以 UTF-8 解码响应体 —— 用 ReadAsByteArrayAsync 直接取原始字节，
    /// 绕开 ReadAsStringAsync 可能存在的编码自动探测偏差。</summary>
    private static async Task<string> ReadAsUtf8Async(HttpResponseMessage resp)
    {
        // Raw bytes ignore any charset in the response header, so a body labelled GB2312 is still
        // decoded as UTF-8.
        var bytes = await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
        // Only BOM and zero-width characters at either end are trimmed; ordinary whitespace stays,
        // which GetProductsAsync handles with TrimStart.
        var text = Encoding.UTF8.GetString(bytes);
        // 服务端可能返回 BOM 或不可见前缀（如 \u200B），trim 掉这些零宽字符。
        return text.Trim('\uFEFF', '\u200B', '\u200C', '\u200D', '\u200E', '\u200F');
    }

    /// <summary>
    /// One plan from the details array; Price, Index, JuanLei, InvalidDate and Unit are not read by
    /// this class.
    /// </summary>
    public sealed class Product
    {
        public int ProductId { get; set; }
        public string Type { get; set; } = string.Empty;            // 套餐类型：VIP/SVIP/ZVIP
        /// <summary>
        /// Used as the period count only when Amount is not positive.
        /// </summary>
        public int Month { get; set; }
        public double Price { get; set; }
        public double PromotionPrice { get; set; }
        public string Introduce { get; set; } = string.Empty;
        public string Explain { get; set; } = string.Empty;
        public int Index { get; set; }
        public string JuanLei { get; set; } = string.Empty;
        public string InvalidDate { get; set; } = string.Empty;
        /// <summary>
        /// Sent as buyfortype, and also picks the period parameter name through TimeUnitParam.
        /// </summary>
        public int BuyForType { get; set; }
        public int Amount { get; set; }
        public string Unit { get; set; } = string.Empty;
    }

    /// <summary>
    /// Built only by ParseOrderResult, and only with both fields non-empty.
    /// </summary>
    public sealed class OrderResult
    {
        /// <summary>服务端签发的订单号，后续「检查支付 / 关闭订单」凭此号查询。</summary>
        public string OrderNumber { get; set; } = string.Empty;
        /// <summary>支付二维码内容。</summary>
        public string QrCode { get; set; } = string.Empty;
    }

    /// <summary>套餐信息：套餐列表、各级会员权益与原始年费。</summary>
    public sealed class ProductInfo
    {
        /// <summary>
        /// Stays empty on fallback failure, bad JSON or a missing details array.
        /// </summary>
        public List<Product> Products { get; set; } = new();
        public string VipRights { get; set; } = string.Empty;
        public string SvipRights { get; set; } = string.Empty;
        public string ZvipRights { get; set; } = string.Empty;
        /// <summary>telveTia 是否已在服务端登记程序信息。</summary>
        public bool AppExists { get; set; }
        /// <summary>按会员级别的非促销原始年费。</summary>
        public double VipOriginYearFee { get; set; }
        public double SvipOriginYearFee { get; set; }
        public double ZvipOriginYearFee { get; set; }

        /// <summary>
        /// Null or unknown types fall back to the VIP fee, e.g. "svip" returns SvipOriginYearFee
        /// and "" returns VipOriginYearFee.
        /// </summary>
        public double GetOriginYearFee(string type) => (type ?? "").ToUpperInvariant() switch
        {
            "SVIP" => SvipOriginYearFee,
            "ZVIP" => ZvipOriginYearFee,
            _ => VipOriginYearFee,
        };
    }

    /// <summary>
    /// Result of one CheckPaymentAsync call; level and expiry are filled only on a successful reply
    /// with a data object.
    /// </summary>
    public sealed class CheckResult
    {
        public bool Success { get; set; }
        public int NewVipLevel { get; set; }
        public string VipExpireTime { get; set; } = string.Empty;
        public string RawJson { get; set; } = string.Empty;
    }
}
