/*
 * Keeps the locally stored membership credential in step with a remote JSON manifest that maps
 * user IDs to signed tokens. RefreshAsync reads the shared AppConfig.Settings and asks ShouldFetch
 * whether the throttle window allows a request. It then sends a conditional GET through the one
 * static HttpClient and lets ExtractToken pick this user's token and check it against the
 * revocation list. It verifies the token with Entitlement.Parse and writes token, level and expiry
 * back through AppConfig before stamping the fetch time and ETag and saving.
 * TryRefreshOnStartupAsync puts login checks in front of the same path, and Diag appends failures
 * to a log file in the temp folder.
 */
using System;
using System.Buffers;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using Elvavio.Engine.Persistence;

namespace telveTia
{
    /// <summary>
    /// 权益清单同步（应用内全局共享一份）。
    ///
    /// 拉取逻辑：
    /// - 凭证（凭证+等级+权益期）随 VID 间接绑定——本地存的就是当前 VID 对应的值；清单
    ///   里若无该 VID，仅在本地凭证已不算会员时才清空；换账号登录后会按新 VID 重新拉取。
    /// - ETag 永远保持为仓库上一次拉到的值，绝不传 `If-None-Match: "*"`：
    ///   `"*"` 在 HTTP 标准里的语义是"任何版本都匹配"，哪怕服务器返回的是陈旧的 CDN
    ///   缓存副本，也会得到 304。
    /// - 同进程内所有调用走同一个 HttpClient（同一 Host 的连接池会复用底层 TCP 连接）。
    ///
    /// 行为：
    ///   RefreshAsync(force=false) 节流到 ≥8 小时一次（见 ShouldFetch）。
    ///   RefreshAsync(force=true) 强制拉取并回写，给"检测会员"按钮使用。
    ///                            仍然发带 ETag 的请求——304 时直接续期。
    /// 终端凭证解析完全复用 <see cref="Entitlement.Parse"/>，不重复写解析逻辑。
    /// </summary>
    public static class EntitlementService
    {
        private const string FeedUrl = "http://feed.example/other/elvavioBorad/entitlements.json";
        private const string FromApp = "telveTia";

        // 关键：复用同一 HttpClient，保证底层 TCP 连接也来自同一连接池。
        private static readonly HttpClient Http = CreateHttpClient();

        // 主动刷新节流：最快 8 小时查一次。
        // RefreshAsync 和 TryRefreshOnStartupAsync 都走 ShouldFetch 这一处判断。
        // 手工点「检测会员」走 RefreshAsync(true) 绕过节流。
        private static readonly TimeSpan MinRefreshInterval = TimeSpan.FromHours(8);

        /// <summary>
        /// 判断当前是否需要向远端拉取权益清单（同进程内节流）。
        ///
        /// 返回 true 当且仅当：
        /// ① 从未拉取过（<c>EntitlementFetchedUtc</c> 为 <see cref="DateTime.MinValue"/>）；或
        /// ② 本地凭证已被清掉（<c>EntitlementToken</c> 为空）；或
        /// ③ 距上一次拉取或尝试（取两者较晚者）≥ <see cref="MinRefreshInterval"/>。
        /// </summary>
        private static bool ShouldFetch(AppSettings s)
        {
            // A never-fetched state or a cleared token skips the throttle, so a freshly logged-in
            // or just-cleared account is checked at once.
            if (s.EntitlementFetchedUtc == DateTime.MinValue) return true;
            if (string.IsNullOrEmpty(s.EntitlementToken)) return true;
            var last = s.EntitlementFetchedUtc;
            // The window runs from whichever stamp is later. Example: fetched 10 h ago but
            // attempted 4 h ago gives last = the attempt, and 4 h < 8 h, so no request is made.
            if (s.EntitlementAttemptUtc > last) last = s.EntitlementAttemptUtc;
            return (DateTime.UtcNow - last) >= MinRefreshInterval;
        }

        private static HttpClient CreateHttpClient()
        {
            // A request through the shared client that takes longer than 10 seconds throws, lands
            // in RefreshAsync's catch and returns false.
            var h = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            h.DefaultRequestHeaders.UserAgent.ParseAdd("telveTia/1.0");
            return h;
        }

        /// <summary>
        /// 拉取一次权益清单并把对应 VID 的凭证写回本地。
        ///
        /// 「检测会员」按钮应传 force=true（立即请求）；启动自检走 TryRefreshOnStartupAsync。
        /// 返回 true = 本次确认/更新了本地权益（或仍在节流窗口内）；false = 网络异常、验签失败或 VID 不在清单里。
        /// </summary>
        public static async Task<bool> RefreshAsync(bool force = false)
        {
            try
            {
                var s = AppConfig.Settings;
                if (!force && !ShouldFetch(s)) return true; // 节流内且本地仍有效：不发请求

                int vid = (int)s.VipId;
                if (vid <= 0) return false; // 未登录：没有要查的身份

                // 记录尝试时间——反复失败/空回也统一进窗口，避免网络抖动把请求量顶上。
                s.EntitlementAttemptUtc = DateTime.UtcNow;

                // 注意 ETag 只能设为远端返回过的真实值，命中时返回 304。
                // 绝不传 `"*"`——那会"匹配任何 CDN 缓存副本"。
                using (var req = new HttpRequestMessage(HttpMethod.Get, AppConfig.ServiceUrl(FeedUrl)))
                {
                    // The stored ETag is sent back exactly as it was received, quotes included. An
                    // empty one (first fetch, or a server that sent no ETag) means an
                    // unconditional GET, which cannot come back as 304.
                    if (!string.IsNullOrEmpty(s.EntitlementEtag))
                    {
                        // TryAddWithoutValidation skips header format checks, so an odd stored
                        // value does not block the request, and the empty catch keeps header
                        // trouble from aborting the refresh.
                        try { req.Headers.TryAddWithoutValidation("If-None-Match", s.EntitlementEtag); }
                        catch { }
                    }

                    using (var resp = await Http.SendAsync(req).ConfigureAwait(false))
                    {
                        if (resp.StatusCode == HttpStatusCode.NotModified)
                        {
                            // 304：内容与上次一致——直接续期。
                            s.EntitlementFetchedUtc = DateTime.UtcNow;
                            // A 304 renews only the timestamp; the stored token and ETag stay as
                            // they are because they still describe the current manifest.
                            AppConfig.Save();
                            return true;
                        }
                        // Any other non-2xx status returns before the fetch stamp or ETag change;
                        // only the in-memory attempt stamp has moved.
                        if (!resp.IsSuccessStatusCode)
                        {
                            Diag($"下载清单失败：HTTP {(int)resp.StatusCode}");
                            return false;
                        }

                        var bytes   = await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                        // A response without an ETag header stores an empty string, which makes
                        // the next request unconditional.
                        var etagStr = resp.Headers.ETag?.Tag ?? string.Empty;
                        var token   = ExtractToken(bytes, vid);

                        if (string.IsNullOrEmpty(token))
                        {
                            // 清单里没有本 VID / 该用户无凭证。一次远端空回不能把一个还在期内的会员
                            // 打回试用：只在「此刻本地凭证本就不算会员」时才清；凭证仍有效则原样保留。
                            var mine = AppConfig.GetEntitlement();
                            if (mine == null || !mine.IsVip)
                            {
                                Diag($"清单中没有 VID={vid}，且本地凭证已失效，清除凭证");
                                AppConfig.ClearEntitlementKeepLogin();
                            }
                            else Diag($"清单中没有 VID={vid}，但本地凭证仍有效，保留（清单可能是旧快照）");
                            // Both branches stamp the fetch time and store the new ETag. If the
                            // manifest then stays the same, the next request gets a 304, which
                            // only renews the stamp and returns true.
                            s.EntitlementFetchedUtc = DateTime.UtcNow;
                            s.EntitlementEtag = etagStr;
                            AppConfig.Save();
                            return false;
                        }

                        // 验签并解析凭证。
                        var ent = Entitlement.Parse(token);
                        // A verification failure returns before the fetch stamp and ETag are
                        // updated. The next request therefore still sends the older ETag and gets
                        // this manifest in full again.
                        if (ent == null)
                        {
                            Diag("清单里的凭证验签失败（检查两端密钥是否配对）");
                            return false;
                        }
                        // The ETag is stored only after the token has been applied, so a later 304
                        // renews exactly the content that was written locally.
                        AppConfig.ApplyEntitlement(token, ent.VipLevel, ent.ExpireLocal);
                        s.EntitlementFetchedUtc = DateTime.UtcNow;
                        s.EntitlementEtag       = etagStr;
                        AppConfig.Save();
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Network errors, timeouts, malformed JSON and any failure inside AppConfig all
                // end here; only the exception type name and message are logged.
                Diag(ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// 取本 VID 的凭证并核对吊销名单。
        /// 命中返回凭证串（交给上层 Parse，由它做验签与过期判断）；null = 该 VID 无凭证或已被吊销。
        /// </summary>
        private static string ExtractToken(byte[] utf8Json, int vid)
        {
            // JsonDocument.Parse throws on invalid JSON; the exception reaches RefreshAsync's
            // catch and yields false there.
            using (var doc = JsonDocument.Parse(utf8Json))
            {
                // The app check below rejects only a string app field that differs
                // case-insensitively from FromApp; a missing or non-string app field is accepted.
                var root = doc.RootElement;

                // 出货校验：只认 app=telveTia 的清单，防错拿其他产品的清单。
                if (root.TryGetProperty("app", out var appProp)
                    && appProp.ValueKind == JsonValueKind.String
                    && !string.Equals(appProp.GetString(), FromApp, StringComparison.OrdinalIgnoreCase))
                    return null;

                // users must be a JSON object keyed by user ID; a missing users field or one of
                // any other kind is treated like an absent user.
                if (!root.TryGetProperty("users", out var usersArr) || usersArr.ValueKind != JsonValueKind.Object)
                    return null; // {"error":"nokey"} 之类：清单为空

                // Keys are matched as vid.ToString(), e.g. VID 123 looks up users["123"]; a number
                // or null stored under that key counts as no token.
                if (!usersArr.TryGetProperty(vid.ToString(), out var authProp)
                    || authProp.ValueKind != JsonValueKind.String)
                    return null; // 该用户无凭证

                var auth = authProp.GetString();
                if (string.IsNullOrEmpty(auth)) return null;

                // 吊销名单：凭证的 jti 出现在 revoked[] 中即视为已吊销。
                if (root.TryGetProperty("revoked", out var revokedArr) && revokedArr.ValueKind == JsonValueKind.Array)
                {
                    // The token is parsed here only to read its jti. If parsing fails or jti is
                    // empty, the revocation list is skipped and the raw token is returned, leaving
                    // the signature verdict to the caller's own Parse.
                    var ent = Entitlement.Parse(auth);
                    if (ent != null && !string.IsNullOrEmpty(ent.Jti))
                    {
                        foreach (var item in revokedArr.EnumerateArray())
                        {
                            // Entries that are not strings are ignored, and matching ignores case.
                            if (item.ValueKind == JsonValueKind.String
                                && string.Equals(item.GetString(), ent.Jti, StringComparison.OrdinalIgnoreCase))
                            {
                                Diag("凭证已被吊销 jti=" + ent.Jti);
                                return null;
                            }
                        }
                    }
                }

                return auth;
            }
        }

        /// <summary>
        /// 启动自检：有有效登录且超过节流窗口才查一次。
        ///
        /// 失败/不在清单都静默（写诊断日志）——不弹打扰用户的对话框。
        /// </summary>
        public static async Task TryRefreshOnStartupAsync()
        {
            try
            {
                var settings = AppConfig.Settings;
                // These checks come before RefreshAsync, which repeats the VID and throttle checks
                // itself; leaving early here also means no attempt time is recorded.
                if (!AppConfig.IsLoginValid()) return;       // 未登录：不发请求
                if (settings.VipId <= 0) return;             // 没有 VID：无法匹配清单
                if (!ShouldFetch(settings)) return;          // 节流内且本地仍有效：不发请求
                // The bool result is discarded; on this path failures surface only through Diag.
                await RefreshAsync(false).ConfigureAwait(false);
            }
            catch { }
        }

        private static void Diag(string message)
        {
            try
            {
                // Each line starts with local time to the millisecond. Every call opens, appends
                // to and closes the temp-folder log, and any IO error is swallowed so logging
                // cannot break a refresh.
                var line = $"[ENTITLEMENT] {DateTime.Now:HH:mm:ss.fff} {message}";
                System.IO.File.AppendAllText(
                    System.IO.Path.Combine(System.IO.Path.GetTempPath(), "telveTia_diag.log"),
                    line + "\n");
            }
            catch { }
        }
    }
}
