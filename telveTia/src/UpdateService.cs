/*
 * Checks a JSON update manifest over HTTP, downloads the application package into a per-user cache
 * with resume support and SHA-256 checking, and hands the actual install to a separate
 * quaroTec.exe process. CheckAsync compares the manifest version with the running assembly and
 * picks up-to-date, available or mandatory. DownloadAsync then produces a verified
 * app-<version>.zip, resuming a .part file only when a HEAD probe's fingerprint equals the one
 * saved beside it. LaunchUpdater gathers up to three updater copies in a fresh temp folder, writes
 * pending.json and starts the first copy that launches. All state shared between calls and runs
 * lives in files under the cache folder (etag.txt, pending.json, attempts-<version>.txt,
 * .part/.tag pairs, the updater subfolder, launch.log), which ReadPending and CleanupStale prune
 * later.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace telveTia;

/// <summary>
/// 样式 B：一键更新 + 可选重启。
/// 下载/校验可在主程序进行；落盘与进程替换全部交给独立的 quaroTec.exe。
/// </summary>
internal static class UpdateService
{
    /// <summary>
    /// 探测服务端更新包的三态结果。
    /// </summary>
    private const int ProbeExists = 1;
    private const int ProbeMissing = 0;
    private const int ProbeUnknown = -1;

    /// <summary>
    /// One client with a 30-second timeout is shared by every request in this class, including the
    /// synchronous updater download.
    /// </summary>
    private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>主程序当前常驻目录。</summary>
    public static string InstallDir =>
        AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);

    /// <summary>本地更新缓存目录。</summary>
    private static string CacheDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "telveTia", "update");

    /// <summary>服务端 ETag 缓存。</summary>
    private static string EtagPath => Path.Combine(CacheDir, "etag.txt");

    /// <summary>
    /// 已下载更新的持久记录。
    /// 用户下载完成并同意安装后，若因磁盘占用等原因安装没走通，
    /// 下次启动仍能自动完成；也避免重复检查时重新下载。
    /// </summary>
    private static string PendingPath => Path.Combine(CacheDir, "pending.json");

    /// <summary>当前版本号。</summary>
    public static Version CurrentVersion
    {
        // Falls back to 0.0.0 when the assembly has no version or reflection throws, so every
        // comparison below still has a value; at 0.0.0 any manifest version above zero counts as
        // newer.
        get
        {
            try
            {
                Version? v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                if (v is not null) return v;
            }
            catch { /* 退回常量 */ }
            return new Version(0, 0, 0);
        }
    }

    /// <summary>当前版本号（x.y.z 文本形式）。</summary>
    public static string CurrentVersionText
    {
        get
        {
            try
            {
                string? info = System.Reflection.CustomAttributeExtensions
                    .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>(
                        System.Reflection.Assembly.GetExecutingAssembly())?.InformationalVersion;
                string text = info ?? CurrentVersion.ToString(3);
                // Uses the informational version when present, else the three-part assembly
                // version, then cuts any build suffix after '+'; for example '1.4.2+abc123'
                // becomes '1.4.2'. A '+' in the first position is kept, because the cut needs plus
                // > 0.
                int plus = text.IndexOf('+');
                return plus > 0 ? text[..plus] : text;
            }
            catch { return CurrentVersion.ToString(3); }
        }
    }

    // ================================================================
    // 检查更新
    // ================================================================

    /// <summary>
    /// 检查服务端是否有新版本。
    /// </summary>
    public static async Task<UpdateCheckResult> CheckAsync(bool forceFullFetch = false)
    {
        // A blank address from the configuration call ends the check with Failed before any
        // request is made.
        string feed = Elvavio.Engine.Persistence.AppConfig.ServiceUrl("http://updates.example/other/elvavioBorad/latest.json");
        if (string.IsNullOrWhiteSpace(feed))
            return new UpdateCheckResult(UpdateCheckStatus.Failed, null, "未配置更新服务器地址");

        try
        {
            // The first fetch sends the stored ETag unless a full fetch is forced. A 304 carries
            // no manifest, so the stored ETag is deleted and the feed is fetched again without
            // If-None-Match. The caller therefore gets a result built from a fresh manifest body,
            // or a failure.
            var (notModified, result) = await FetchAsync(feed, useEtag: !forceFullFetch);
            if (notModified)
            {
                ClearEtag();
                (_, result) = await FetchAsync(feed, useEtag: false);
            }
            return result;
        }
        catch (Exception ex)
        {
            // Network errors, timeouts and JSON syntax errors all end here as a Failed result with
            // the exception message, so this method does not throw for them.
            return new UpdateCheckResult(UpdateCheckStatus.Failed, null, ex.Message);
        }
    }

    /// <summary>
    /// The flag in the returned pair is true only for HTTP 304, which tells CheckAsync to retry
    /// without the ETag; the second item is the result to report in every other case.
    /// </summary>
    private static async Task<(bool, UpdateCheckResult)> FetchAsync(string feed, bool useEtag)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, feed);
        if (useEtag)
        {
            string? etag = ReadEtag();
            if (!string.IsNullOrEmpty(etag)) req.Headers.TryAddWithoutValidation("If-None-Match", etag);
        }
        // no-cache asks caches along the way to revalidate, so a stored copy of the manifest is
        // not served instead of the current one.
        req.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };

        using HttpResponseMessage resp = await Http.SendAsync(req, HttpCompletionOption.ResponseContentRead);

        if (resp.StatusCode == HttpStatusCode.NotModified)
            return (true, new UpdateCheckResult(UpdateCheckStatus.UpToDate, null, "已是最新版本"));
        if (!resp.IsSuccessStatusCode)
            return (false, new UpdateCheckResult(UpdateCheckStatus.Failed, null, $"服务器返回 {(int)resp.StatusCode}"));

        // The ETag is stored as soon as a 2xx response arrives. SaveEtag returns early when the
        // header is missing, which leaves any earlier etag.txt in place.
        SaveEtag(resp.Headers.ETag?.Tag);

        UpdateInfo? info = JsonSerializer.Deserialize<UpdateInfo>(await resp.Content.ReadAsStringAsync());
        // A null result, a blank AppVersion or a missing Package all count as a malformed
        // manifest.
        if (info == null || string.IsNullOrWhiteSpace(info.AppVersion) || info.Package is null)
            return (false, new UpdateCheckResult(UpdateCheckStatus.Failed, null, "更新信息格式不正确"));

        if (ParseVersion(info.AppVersion) <= CurrentVersion)
            return (false, new UpdateCheckResult(UpdateCheckStatus.UpToDate, info, "已是最新版本"));

        // 低于明确写明的最低版本门槛时强制更新。
        bool mandatory = false;
        if (!string.IsNullOrWhiteSpace(info.MinAppVersion))
        {
            Version minVer = ParseVersion(info.MinAppVersion);
            mandatory = CurrentVersion < minVer;
        }

        // 服务端显式标记强制更新时同样强制。
        mandatory |= info.Mandatory;

        // Package is non-null here, but with a blank URL the package can never be downloaded, so
        // the mandatory flag is dropped and the result becomes UpdateAvailable.
        if (string.IsNullOrWhiteSpace(info.Package?.Url)) mandatory = false;

        return (false, new UpdateCheckResult(
            mandatory ? UpdateCheckStatus.MandatoryUpdate : UpdateCheckStatus.UpdateAvailable,
            info,
            mandatory ? "当前版本过低，需要更新后才能继续使用在线功能" : "发现新版本"));
    }

    /// <summary>宽松解析版本号文本（支持 x.y / x.y.z / v 前缀）。</summary>
    private static Version ParseVersion(string text)
    {
        string t = (text ?? "").Trim().TrimStart('v', 'V');
        string[] parts = t.Split('.', StringSplitOptions.RemoveEmptyEntries);
        int At(int i) => parts.Length > i && int.TryParse(parts[i], out int n) ? n : 0;
        return new Version(At(0), At(1), At(2), At(3));
    }

    // ================================================================
    // 下载更新包
    // ================================================================

    /// <summary>
    /// 下载更新包到本地缓存，支持断点续传与 SHA256 校验。
    /// 成功返回 zip 路径；失败返回 null，并通过 status 给出提示。
    /// </summary>
    public static async Task<string?> DownloadAsync(UpdateInfo info, Action<int>? progress = null, Action<string>? status = null)
    {
        // Every failure path returns null and sends the user-facing reason through status instead
        // of throwing.
        if (info.Package == null || string.IsNullOrWhiteSpace(info.Package.Url))
        {
            status?.Invoke("更新包地址无效");
            return null;
        }

        try
        {
            Directory.CreateDirectory(CacheDir);
            // Free space is checked only when the manifest gives a size. With size 0 this check is
            // skipped and progress falls back to Content-Length.
            if (info.Package.Size > 0 && !EnsureFreeSpace(CacheDir, info.Package.Size, out string spaceError))
            {
                status?.Invoke("磁盘空间不足：" + spaceError);
                return null;
            }

            // All three paths are keyed by the manifest version text, used as is: the final zip,
            // the .part file being written, and a .part.tag file holding the server fingerprint
            // that decides whether the part may be resumed.
            string zipPath = Path.Combine(CacheDir, "app-" + info.AppVersion + ".zip");
            string partPath = zipPath + ".part";
            string tagPath = partPath + ".tag";

            // 本地已有完整且校验通过的包，直接复用。
            if (File.Exists(zipPath) && MatchesSize(zipPath, info.Package.Size) && VerifyFile(zipPath, info.Package.Sha256))
            {
                status?.Invoke("更新包已在本地，无需重复下载");
                progress?.Invoke(100);
                return zipPath;
            }

            // After three recorded hash failures of non-resumed downloads for this version,
            // downloading is refused. Only those failures bump the counter, and every successful
            // verification resets it to zero.
            int attempts = GetDownloadAttempts(info.AppVersion);
            if (attempts >= 3)
            {
                Log($"版本 {info.AppVersion} 已连续失败 {attempts} 次，判定服务端包异常");
                status?.Invoke("更新包反复下载失败，请到官网下载完整安装包安装");
                return null;
            }

            // A zip that exists but failed the size or hash check above is removed, so the zip is
            // only ever produced by promoting a verified part file.
            if (File.Exists(zipPath)) TryDelete(zipPath);

            // 分片已完整且校验通过时直接转正，无需重新下载。
            if (File.Exists(partPath) && info.Package.Size > 0 && SafeLength(partPath) == info.Package.Size
                && VerifyFile(partPath, info.Package.Sha256))
            {
                Log("发现完整的分片文件，直接转为正式更新包（无需重新下载）");
                // If promotion fails, the verified part stays where it is, so the next call can
                // promote it again without downloading.
                if (PromotePart(partPath, zipPath))
                {
                    SetDownloadAttempts(info.AppVersion, 0);
                    status?.Invoke("更新包已在本地，无需重复下载");
                    progress?.Invoke(100);
                    return zipPath;
                }
                Log("完整分片无法转为正式包（目标被占用）");
                status?.Invoke("更新包无法写入，请关闭其它程序后重试");
                return null;
            }

            // Only a 404 from the HEAD probe stops the download here. The Unknown state (any other
            // status, or an exception) still goes on to the GET, and the probe's tag and
            // Accept-Ranges feed the resume decision below.
            RemoteProbe probe = await ProbeRemoteAsync(info.Package.Url);
            if (probe.State == ProbeMissing)
            {
                Log("服务端没有这个更新包：" + info.Package.Url);
                status?.Invoke("服务器上找不到更新包，请稍后再试，或到官网下载完整安装包");
                return null;
            }

            // have is the byte count already in the part file (0 if it is absent or unreadable). A
            // part larger than the manifest size cannot be a prefix of the package, so it and its
            // tag are discarded.
            long have = SafeLength(partPath);
            if (info.Package.Size > 0 && have > info.Package.Size)
            {
                Log($"残留分片比整包还大（{have} > {info.Package.Size}），删除后重新下载");
                TryDelete(partPath);
                TryDelete(tagPath);
                have = 0;
            }

            // 仅当服务端支持分片且文件指纹与本地记录一致时才续传。
            bool resume = false;
            // Resuming needs the server to advertise byte ranges, the probe to produce a
            // fingerprint, and the stored tag to equal it exactly. A changed ETag or
            // Last-Modified, or a probe in the Unknown state (empty tag), discards the part and
            // forces a fresh download.
            if (have > 0)
            {
                string localTag = ReadText(tagPath);
                if (probe.AcceptRanges && !string.IsNullOrEmpty(probe.Tag) && !string.IsNullOrEmpty(localTag)
                    && string.Equals(localTag, probe.Tag, StringComparison.Ordinal))
                {
                    resume = true;
                }
                else
                {
                    Log($"分片不可续传（AcceptRanges={probe.AcceptRanges}，" + $"服务端标识「{probe.Tag}」，本地标识「{localTag}」），整包重下");
                    TryDelete(partPath);
                    TryDelete(tagPath);
                    have = 0;
                }
            }

            if (have > 0)
                status?.Invoke($"继续下载（已完成 {have / 1024} KB）");

            using var req = new HttpRequestMessage(HttpMethod.Get, info.Package.Url);
            // The Range header 'bytes=have-' asks only for the missing tail; a request that is not
            // resuming carries no Range header.
            if (resume) req.Headers.Range = new RangeHeaderValue(have, null);

            using HttpResponseMessage resp = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead);
            // A server that ignores the range may answer 200 with the whole file. The part is then
            // deleted and have is set to 0, so the body below is written from the start with
            // FileMode.Create. Any other status goes to DownloadWholeAsync, which sends a new GET
            // without Range.
            if (resume && resp.StatusCode != HttpStatusCode.PartialContent)
            {
                Log($"服务端未按 Range 返回（HTTP {(int)resp.StatusCode}），改为整包下载");
                have = 0;
                resume = false;
                TryDelete(partPath);
                TryDelete(tagPath);
                if (resp.StatusCode != HttpStatusCode.OK)
                    return await DownloadWholeAsync(info, zipPath, partPath, tagPath, progress, status);
            }

            // Any non-success status that was not handled above ends the download; StatusCodeHint
            // turns the code into the user message.
            if (!resp.IsSuccessStatusCode)
            {
                Log($"下载响应异常：HTTP {(int)resp.StatusCode}");
                status?.Invoke(StatusCodeHint((int)resp.StatusCode));
                return null;
            }

            // The fingerprint comes from this GET response and is stored before the body is
            // written, so an interrupted download leaves a part file paired with the tag of the
            // response that produced it.
            string tag = BuildFileTag(resp);
            if (!string.IsNullOrEmpty(tag))
            {
                try { File.WriteAllText(tagPath, tag); } catch { }
            }

            // The manifest size wins over Content-Length, because a resumed response's
            // Content-Length covers only the tail. done starts at have so percentages count the
            // whole file. With neither size known, total is 0 and no progress is reported.
            long total = info.Package.Size > 0 ? info.Package.Size : resp.Content.Headers.ContentLength ?? 0;
            long done = have;
            await using (Stream src = await resp.Content.ReadAsStreamAsync())
            await using (var dst = new FileStream(partPath, have > 0 ? FileMode.Append : FileMode.Create,
                FileAccess.Write, FileShare.None, 81920, true))
            {
                // Progress fires only when the integer percent changes, clamped to 0–100. For
                // example, total 1,000,000 with done 12,345 reports 1.
                byte[] buffer = new byte[81920];
                int lastReport = -1;
                int read;
                while ((read = await src.ReadAsync(buffer)) > 0)
                {
                    await dst.WriteAsync(buffer.AsMemory(0, read));
                    done += read;
                    if (total > 0)
                    {
                        int percent = (int)(done * 100 / total);
                        if (percent != lastReport)
                        {
                            lastReport = percent;
                            progress?.Invoke(Math.Clamp(percent, 0, 100));
                        }
                    }
                }
                // FlushAsync empties the stream's buffer and Flush(true) also asks the OS to write
                // through to disk, so the length and hash checks below read the complete data.
                await dst.FlushAsync();
                dst.Flush(true);
            }

            // A short body leaves the part and its tag in place so the next call can resume. This
            // check is skipped when total is 0, which leaves only the hash check.
            if (total > 0 && done < total)
            {
                Log($"下载未完成：{done}/{total} 字节，保留断点供下次续传");
                status?.Invoke($"下载中断（{done / 1024} KB / {total / 1024} KB），请重试");
                return null;
            }

            // After a resumed download, a bad hash discards the part and tag without counting a
            // failure. A bad hash after a whole download counts toward the three-attempt limit.
            bool resumed = have > 0;
            if (!VerifyFile(partPath, info.Package.Sha256))
            {
                TryDelete(partPath);
                TryDelete(tagPath);
                if (resumed)
                {
                    Log("续传拼接后的包校验失败，已清除分片；下次将整包下载");
                    status?.Invoke("更新包校验失败，已重置，请重试");
                    return null;
                }
                Log("更新包 SHA256 校验失败（整包直下），删除重下");
                BumpDownloadAttempts(info.AppVersion);
                status?.Invoke("更新包校验失败，已删除，请重试");
                return null;
            }

            // The counter is cleared as soon as the hash passes, before promotion, so a locked
            // target is not counted as a bad package.
            SetDownloadAttempts(info.AppVersion, 0);
            if (!PromotePart(partPath, zipPath))
            {
                Log("更新包转正失败（目标被占用），分片已保留");
                status?.Invoke("更新包无法写入，请关闭其它程序后重试");
                return null;
            }
            progress?.Invoke(100);
            return zipPath;
        }
        catch (Exception ex)
        {
            // The log gets the innermost exception's type and message from Describe, while the
            // user sees a generic network message.
            Log("下载失败：" + Describe(ex));
            status?.Invoke("下载失败，请检查网络连接后重试");
            return null;
        }
    }

    /// <summary>服务端未按续传返回时，整包重新下载。</summary>
    private static async Task<string?> DownloadWholeAsync(UpdateInfo info, string zipPath, string partPath, string tagPath,
        Action<int>? progress, Action<string>? status)
    {
        try
        {
            // Follows the same stream, verify and promote steps as DownloadAsync, but always from
            // byte 0 with no Range header; the part is deleted first and reopened with
            // FileMode.Create.
            TryDelete(partPath);
            // Package is non-null here, because DownloadAsync checked it before calling this
            // method.
            using var req = new HttpRequestMessage(HttpMethod.Get, info.Package!.Url);
            using HttpResponseMessage resp = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead);
            if (!resp.IsSuccessStatusCode)
            {
                Log($"整包下载响应异常：HTTP {(int)resp.StatusCode}");
                status?.Invoke(StatusCodeHint((int)resp.StatusCode));
                return null;
            }

            string tag = BuildFileTag(resp);
            if (!string.IsNullOrEmpty(tag))
            {
                try { File.WriteAllText(tagPath, tag); } catch { }
            }

            long total = info.Package.Size > 0 ? info.Package.Size : resp.Content.Headers.ContentLength ?? 0;
            long done = 0;
            await using (Stream src = await resp.Content.ReadAsStreamAsync())
            await using (var dst = new FileStream(partPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true))
            {
                byte[] buffer = new byte[81920];
                int lastReport = -1;
                int read;
                while ((read = await src.ReadAsync(buffer)) > 0)
                {
                    await dst.WriteAsync(buffer.AsMemory(0, read));
                    done += read;
                    if (total > 0)
                    {
                        int percent = (int)(done * 100 / total);
                        if (percent != lastReport)
                        {
                            lastReport = percent;
                            progress?.Invoke(Math.Clamp(percent, 0, 100));
                        }
                    }
                }
                await dst.FlushAsync();
                dst.Flush(true);
            }

            // An interrupted whole download keeps its part and tag, so a later DownloadAsync can
            // resume from them if the probe fingerprint still matches.
            if (total > 0 && done < total)
            {
                Log($"整包下载未完成：{done}/{total} 字节");
                status?.Invoke($"下载中断（{done / 1024} KB / {total / 1024} KB），请重试");
                return null;
            }

            // A hash failure here always bumps the per-version counter, as for a non-resumed
            // download in DownloadAsync.
            if (!VerifyFile(partPath, info.Package.Sha256))
            {
                Log("整包 SHA256 校验失败，删除重下");
                BumpDownloadAttempts(info.AppVersion);
                TryDelete(partPath);
                TryDelete(tagPath);
                status?.Invoke("更新包校验失败，已删除，请重试");
                return null;
            }

            SetDownloadAttempts(info.AppVersion, 0);
            if (!PromotePart(partPath, zipPath))
            {
                Log("整包转正失败（目标被占用），分片已保留");
                status?.Invoke("更新包无法写入，请关闭其它程序后重试");
                return null;
            }
            progress?.Invoke(100);
            return zipPath;
        }
        catch (Exception ex)
        {
            Log("整包下载失败：" + Describe(ex));
            status?.Invoke("下载失败，请检查网络连接后重试");
            return null;
        }
    }

    /// <summary>同一版本的下载失败次数加一。</summary>
    private static void BumpDownloadAttempts(string version)
    {
        // GetDownloadAttempts reads a missing or unparsable file as 0, so the first bump writes 1.
        try { SetDownloadAttempts(version, GetDownloadAttempts(version) + 1); }
        catch { }
    }

    /// <summary>
    /// HEAD 探测结果：状态（ProbeExists / ProbeMissing / ProbeUnknown）、大小与校验标识，以及服务端是否支持分片。
    /// </summary>
    private sealed record RemoteProbe(int State, long Size, string Tag, bool AcceptRanges);

    /// <summary>
    /// HEAD 探测更新包状态。
    /// 仅「明确 2xx」才当作存在，避免 HTML 错误页 / CDN 占位体被当作安装包。
    /// </summary>
    private static async Task<RemoteProbe> ProbeRemoteAsync(string url)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Head, url);
            using HttpResponseMessage h = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead);
            // Any 2xx counts as Exists. Size comes from Content-Length (0 when absent), and
            // AcceptRanges is true only when that header lists 'bytes'.
            if (h.IsSuccessStatusCode)
            {
                long length = h.Content.Headers.ContentLength ?? 0;
                string tag = BuildFileTag(h);
                bool acceptRanges = h.Headers.AcceptRanges.Contains("bytes");
                return new RemoteProbe(ProbeExists, length, tag, acceptRanges);
            }
            // Only 404 is taken as definitely missing. Other statuses such as 403 or 5xx, and
            // exceptions, become Unknown, so the download still gets tried.
            if (h.StatusCode == HttpStatusCode.NotFound)
                return new RemoteProbe(ProbeMissing, 0, string.Empty, false);
            Log($"HEAD 预检返回 HTTP {(int)h.StatusCode}，按未知处理");
            return new RemoteProbe(ProbeUnknown, 0, string.Empty, false);
        }
        catch (Exception ex)
        {
            Log("HEAD 预检失败，按未知处理：" + Describe(ex));
            return new RemoteProbe(ProbeUnknown, 0, string.Empty, false);
        }
    }

    /// <summary>
    /// 由响应头拼出「文件指纹」用作续传身份校验。
    /// ETag 是主路径（文件变化即变），Last-Modified 作兜底。
    /// </summary>
    private static string BuildFileTag(HttpResponseMessage resp)
    {
        string etag = resp.Headers.ETag?.Tag ?? string.Empty;
        string lastModified = resp.Content.Headers.LastModified?.ToUniversalTime().ToString("O") ?? string.Empty;
        if (etag.Length == 0 && lastModified.Length == 0) return string.Empty;
        // The tag is 'ETag|Last-Modified', with Last-Modified in UTC round-trip ('O') form, so a
        // change in either header changes the tag. For example, ETag "x1" with no Last-Modified
        // gives '"x1"|'. With neither header the tag is empty, which turns off resuming.
        return etag + "|" + lastModified;
    }

    /// <summary>将下载完成的分片原子地重命名为正式更新包（同路径目标直接覆盖）。</summary>
    private static bool PromotePart(string partPath, string zipPath)
    {
        try
        {
            // Overwrites any existing zip. On success the tag file is removed because there is no
            // part left to resume; on failure the part and tag stay in place.
            File.Move(partPath, zipPath, true);
            TryDelete(partPath + ".tag");
            return true;
        }
        catch (Exception ex)
        {
            Log("分片转正失败：" + Describe(ex));
            return false;
        }
    }

    /// <summary>安全地读取文件长度；文件不存在或被占用时返回 0。</summary>
    private static long SafeLength(string path)
    {
        try { return File.Exists(path) ? new FileInfo(path).Length : 0; }
        catch { return 0; }
    }

    /// <summary>文件长度是否等于预期（预期未知时恒为真）。</summary>
    private static bool MatchesSize(string path, long expectedSize)
    {
        // An unknown size (0 or less) never rejects a file, which leaves the hash as the only
        // check.
        if (expectedSize <= 0) return true;
        return SafeLength(path) == expectedSize;
    }

    /// <summary>读取文本文件并去首尾空白；文件不存在或被占用时返回空串。</summary>
    private static string ReadText(string path)
    {
        try { return File.Exists(path) ? File.ReadAllText(path).Trim() : string.Empty; }
        catch { return string.Empty; }
    }

    /// <summary>把 HTTP 状态码翻译成面向孩子/非技术用户的话。</summary>
    private static string StatusCodeHint(int code) => code switch
    {
        403 => "服务器拒绝了下载请求，请稍后重试",
        404 => "服务器上找不到更新包，请到官网下载完整安装包",
        416 => "更新包下载出现异常，已自动重置，请重试",
        >= 500 => "服务器暂时不可用，请稍后重试",
        _ => "下载失败（网络异常），请稍后重试",
    };

    /// <summary>
    /// 把异常转成「实际异常类型 + 完整消息」，供日志定位根因。
    /// </summary>
    private static string Describe(Exception ex)
    {
        Exception root = ex;
        while (root.InnerException != null) root = root.InnerException; // 最里层的才是根因
        // Line breaks are turned into spaces so each log entry stays on one line.
        string msg = (root.Message ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();
        return root.GetType().Name + "：" + (msg.Length == 0 ? "（无错误消息）" : msg);
    }

    /// <summary>
    /// 校验 SHA256。
    /// <para>注意：这里用的是流式读取，大包不会整文件进内存。</para>
    /// </summary>
    private static bool VerifyFile(string path, string expectedSha256)
    {
        if (string.IsNullOrWhiteSpace(expectedSha256)) return true; // 旧清单无校验值时不卡短流程
        if (!File.Exists(path)) return false;
        try
        {
            using FileStream fs = File.OpenRead(path);
            using var sha = System.Security.Cryptography.SHA256.Create();
            // Both sides are compared as lowercase hex with the expected value trimmed, so the
            // manifest may use either case. Any read error counts as a mismatch.
            string actual = Convert.ToHexString(sha.ComputeHash(fs)).ToLowerInvariant();
            return string.Equals(actual, expectedSha256.Trim().ToLowerInvariant(), StringComparison.Ordinal);
        }
        catch { return false; }
    }

    // ================================================================
    // 一键安装（样式 B）
    // ================================================================

    /// <summary>
    /// 启动独立更新器。
    /// <para>依次准备三份更新器：①服务端独立分发并校验过的更新器；②更新包 ZIP 内携带的更新器；
    /// ③安装目录里常驻的本地更新器。按此顺序逐个尝试启动，任一成功即返回。</para>
    /// </summary>
    public static bool LaunchUpdater(UpdateInfo info, string zipPath, out string error)
    {
        // Returns true as soon as one updater process starts, without waiting for its outcome;
        // every false return sets error to a user-facing message.
        error = string.Empty;
        if (!File.Exists(zipPath))
        {
            error = "更新包已丢失，本次更新已取消。\n\n请重新检查更新。";
            return false;
        }

        try
        {
            // Each launch gets a new temp folder named elvavioUpd_ plus 8 hex characters of a
            // GUID, so copies from earlier runs that may still be running are never overwritten.
            // CleanupStale removes these folders later, once they are old and unlocked.
            string workDir = Path.Combine(Path.GetTempPath(), "elvavioUpd_" + Guid.NewGuid().ToString("N")[..8]);
            Directory.CreateDirectory(workDir);

            var updaters = new List<string>();

            // 方案零（首选）：服务端独立分发、并经校验的更新器。
            string? standalone = PrepareStandaloneUpdater(info, workDir, out string _);
            // The order of the adds fixes the launch order: standalone updater first, then the
            // copy from the zip, then the install-folder copy.
            if (standalone != null) updaters.Add(standalone);
            else Log("未能准备独立分发的更新器，改用包内/本地那份");

            // 方案一：更新包里可能携带新版更新器（包里不保证有）。
            if (ExtractUpdaterFromPackage(zipPath, workDir) is { } pkgExe) updaters.Add(pkgExe);
            else Log("更新包里没有更新器");

            // 方案二（兜底）：借用安装目录里常驻的本地更新器，复制到工作目录后再启动。
            if (CopyLocalUpdater(workDir, out string localError) is { } localExe) updaters.Add(localExe);
            else Log("准备本地更新器失败：" + localError);

            // CopyLocalUpdater sets localError on each null return, so when no candidate exists
            // the message usually comes from it; the fixed text covers a blank value.
            if (updaters.Count == 0)
            {
                string msg = string.IsNullOrWhiteSpace(localError)
                    ? "安装目录里没有更新程序 quaroTec.exe，更新包里也没有。\n\n" +
                      "请下载完整安装包覆盖安装一次，之后的更新就能自动完成。"
                    : localError;
                error = msg;
                return false;
            }

            // pending.json is written before any launch attempt, and its path is passed to the
            // updater with --pending. ReadPending later keeps or drops the record by version and
            // by whether the zip still exists.
            WritePending(new PendingUpdate
            {
                Version = info.AppVersion,
                ZipPath = zipPath,
                Sha256 = info.Package?.Sha256 ?? string.Empty,
                Size = info.Package?.Size ?? 0
            });

            Exception? lastLaunchError = null;
            foreach (string updaterExe in updaters)
            {
                // With UseShellExecute off and ArgumentList, each argument is passed separately,
                // so paths with spaces need no manual quoting. The working directory is the
                // updater's own folder.
                var psi = new ProcessStartInfo
                {
                    FileName = updaterExe,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = Path.GetDirectoryName(updaterExe) ?? workDir
                };
                // The updater receives this process id after --wait, plus the zip path, its
                // expected hash and size, the install directory, the target version, the
                // pending.json path and the --restart flag.
                foreach (string arg in new[]
                {
                    "--wait", Environment.ProcessId.ToString(),
                    "--zip", zipPath,
                    "--sha256", info.Package?.Sha256 ?? string.Empty,
                    "--size", (info.Package?.Size ?? 0).ToString(),
                    "--target", InstallDir,
                    "--version", info.AppVersion,
                    "--pending", PendingPath,
                    "--restart"
                })
                    psi.ArgumentList.Add(arg);

                // 首次即失败再重试 1 次（覆盖被系统瞬时短暂占用/尚未落盘的情况）。
                for (int attempt = 1; attempt <= 2; attempt++)
                {
                    try
                    {
                        Process.Start(psi); // 更新器自己弹进度条与完成提示
                        return true;
                    }
                    catch (Exception ex)
                    {
                        lastLaunchError = ex;
                        Log($"启动更新器失败（第 {attempt}/2 次，{updaterExe}）：{ex.Message}");
                        // Each candidate gets two tries 600 ms apart, and Thread.Sleep blocks the
                        // calling thread during the pause.
                        if (attempt < 2) System.Threading.Thread.Sleep(600);
                    }
                }
            }

            // lastLaunchError holds the exception from the most recent failed try, which is the
            // second try of the last candidate.
            error = "无法启动更新程序，本次更新已取消。\n\n" +
                    "可能是安全软件拦截，请把播客白板加入信任后重试。\n\n" +
                    lastLaunchError?.Message;
            return false;
        }
        catch (Exception ex)
        {
            // Failures before any launch attempt, such as creating the temp folder, end here.
            error = "准备更新失败：" + ex.Message;
            return false;
        }
    }

    // ================================================================
    // 独立分发的更新器
    // ================================================================

    /// <summary>独立分发更新器的缓存目录。</summary>
    private static string UpdaterCacheDir => Path.Combine(CacheDir, "updater");

    /// <summary>
    /// 准备服务端独立分发的更新器。原则：**先复用已缓存的匹配副本，没有再下载**，
    /// 杜绝「每次更新都重下更新器」的无意义流量。
    /// <para>命中判定：清单有哈希时用 <c>.sha</c> 指纹比对；
    /// 清单没有哈希时，再按清单版本或文件大小判定。</para>
    /// </summary>
    /// <returns>
    /// 已校验的更新器绝对路径（已复制到本次工作目录，可启动）；
    /// 通道不可用/下载或校验失败时返回 null（调用方会回退到包内/本地方案）。
    /// </returns>
    private static string? PrepareStandaloneUpdater(UpdateInfo info, string workDir, out string resolvedVersion)
    {
        resolvedVersion = string.Empty;
        UpdaterPackageInfo? pkg = info.Updater;
        // Without an updater entry with a URL in the manifest, this source is skipped and null is
        // returned at once.
        if (pkg == null || string.IsNullOrWhiteSpace(pkg.Url)) return null;

        try
        {
            Directory.CreateDirectory(UpdaterCacheDir);

            // 1) 优先复用本地已存在的匹配副本，完全不发起更新器下载。
            string? sourcePath = FindCachedUpdater(pkg, out string sourceVersion);
            if (sourcePath is not null)
            {
                resolvedVersion = sourceVersion;
                Log("本地已有匹配的更新器（" + sourceVersion + "），无需下载：" + sourcePath);
            }
            else
            {
                Log("本地更新器缺失或版本不一致，开始下载");
                // DownloadUpdater waits on its HTTP request synchronously, so this step blocks the
                // calling thread while the updater downloads.
                sourcePath = DownloadUpdater(pkg, out string newVersion);
                if (sourcePath is null)
                {
                    Log("更新器下载失败，改用包内/本地那份");
                    return null;
                }
                resolvedVersion = newVersion;
                Log($"更新器已下载：{sourcePath}（{resolvedVersion}）");
            }

            // 2) 复制到本次工作目录后再启动。
            // 命名带上版本号，避免不同版本反复覆盖同一文件导致被杀软锁死。
            string safe = SanitizeFileName(string.IsNullOrWhiteSpace(resolvedVersion) ? "new" : resolvedVersion);
            string dest = Path.Combine(workDir, "quaroTec-" + safe + ".exe");

            // The copy is tried up to three times. If it still fails, this source is dropped and
            // LaunchUpdater falls back to its other candidates; the cached file itself is never
            // launched.
            Exception? copyError = CopyWithRetryForService(sourcePath, dest);

            if (copyError is not null)
            {
                Log("复制更新器到工作目录失败：" + copyError.Message);
                return null;
            }
            return File.Exists(dest) ? dest : null;
        }
        catch (Exception ex)
        {
            Log("准备独立更新器异常：" + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// 在本地更新缓存目录里查找与清单匹配的独立更新器。
    /// <para>三级命中策略：</para>
    /// <list type="number">
    /// <item>指纹比对：清单有哈希时，读取 .exe.sha 中的 SHA256 与清单比对；</item>
    /// <item>版本号比对：清单无哈希时，exe 自身 FileVersion 与清单版本一致；</item>
    /// <item>大小兜底：清单无哈希时，文件大小与清单一致。</item>
    /// </list>
    /// </summary>
    private static string? FindCachedUpdater(UpdaterPackageInfo pkg, out string version)
    {
        version = string.Empty;
        try
        {
            if (!Directory.Exists(UpdaterCacheDir)) return null;
            // Candidates are quaroTec*.exe files, and the extra EndsWith filters keep only names
            // that really end in .exe. Names containing the manifest version text come first, then
            // newer write times, and the first match wins; with manifest version '2.1',
            // quaroTec-2.1-abcdef12.exe is tried before a newer quaroTec.exe.
            var candidates = Directory.GetFiles(UpdaterCacheDir, "quaroTec*.exe")
                .Where(f => f.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                .Where(f => !f.EndsWith(".part", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(f => !string.IsNullOrEmpty(pkg.Version) && f.Contains(pkg.Version)) // 优先与清单版本匹配的命名
                .ThenByDescending(f => SafeLastWrite(f))
                .ToList();

            // With a manifest hash, a candidate matches only when its .sha sidecar text equals
            // that hash, and the exe is not rehashed here. Without a hash, a candidate matches
            // when its FileVersion equals the manifest version under ParseVersion, or else when
            // its length equals the manifest size.
            bool hasHash = !string.IsNullOrWhiteSpace(pkg.Sha256);
            foreach (string c in candidates)
            {
                string fileVer = ReadExeVersion(c);

                // 指纹命中：一致即判定可用。
                if (hasHash && FingerprintMatches(c, pkg.Sha256!))
                {
                    version = PickVersion(fileVer, pkg.Version);
                    return c;
                }

                // 清单未给哈希时，按版本号或文件大小判定。
                if (!hasHash)
                {
                    if (!string.IsNullOrWhiteSpace(pkg.Version)
                        && !string.IsNullOrWhiteSpace(fileVer)
                        && ParseVersionForCompare(fileVer).CompareTo(ParseVersionForCompare(pkg.Version)) == 0)
                    {
                        version = fileVer;
                        return c;
                    }
                    if (pkg.Size > 0)
                    {
                        try { if (new FileInfo(c).Length == pkg.Size) { version = PickVersion(fileVer, pkg.Version); return c; } }
                        catch { }
                    }
                }
            }
            return null;
        }
        catch (Exception ex)
        {
            Log("查找缓存更新器异常：" + ex.Message);
            return null;
        }
    }

    /// <summary>判断缓存 exe 的指纹是否与清单哈希一致（忽略大小写）。</summary>
    private static bool FingerprintMatches(string exePath, string expectedSha)
    {
        try
        {
            string fpPath = FingerprintPath(exePath);
            if (!File.Exists(fpPath)) return false;
            // The sidecar is written by DownloadUpdater after a verified download, and the
            // comparison ignores case and outer whitespace.
            string stored = File.ReadAllText(fpPath).Trim();
            return string.Equals(stored, expectedSha.Trim(), StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>选择文件自带版本号优先（可能手动替换过）；为空时退回清单版本。</summary>
    private static string PickVersion(string fileVersion, string? manifestVersion)
        => string.IsNullOrWhiteSpace(fileVersion) ? manifestVersion ?? string.Empty : fileVersion;

    /// <summary>下载独立更新器到本地缓存；返回校验通过的本地绝对路径（下载失败返回 null）。</summary>
    private static string? DownloadUpdater(UpdaterPackageInfo pkg, out string version)
    {
        version = pkg.Version ?? string.Empty;
        try
        {
            // 用「版本号」+「内容指纹（SHA256 前 8 位）」命名：内容不同就不会撞同一个路径被杀软锁死。
            string safeVer = SanitizeFileName(string.IsNullOrWhiteSpace(pkg.Version) ? "new" : pkg.Version);
            string shaTag = (pkg.Sha256 ?? string.Empty).Trim().ToLowerInvariant();
            if (shaTag.Length > 8) shaTag = shaTag[..8];
            // For example, version '2.1' with a hash starting 'ABCDEF1234' gives
            // quaroTec-2.1-abcdef12.exe; without a hash the name is quaroTec-2.1.exe.
            string stem = string.IsNullOrEmpty(shaTag) ? "quaroTec-" + safeVer : "quaroTec-" + safeVer + "-" + shaTag;
            string dest = Path.Combine(UpdaterCacheDir, stem + ".exe");
            string part = dest + ".part";

            // A leftover .part that already verifies is reused without a request; otherwise it is
            // deleted and fetched again. With no manifest hash VerifyFile returns true, so any
            // existing part is reused.
            if (!File.Exists(part) || !VerifyFile(part, pkg.Sha256))
            {
                TryDelete(part);
                using HttpResponseMessage resp = Http.GetAsync(pkg.Url, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult();
                if (!resp.IsSuccessStatusCode)
                {
                    Log($"更新器下载失败：HTTP {(int)resp.StatusCode}");
                    return null;
                }
                using Stream src = resp.Content.ReadAsStream();
                using var dst = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 81920);
                src.CopyTo(dst);
                dst.Flush(true); // 进程结束前强制落盘
            }

            // 3) 大小与校验双重确认。
            if (pkg.Size > 0 && new FileInfo(part).Length != pkg.Size)
            {
                Log($"更新器大小不符（清单 {pkg.Size}，实际 {new FileInfo(part).Length}）");
                TryDelete(part);
                return null;
            }
            // Size is checked before the hash, and either failure deletes the part so the next
            // call downloads it again.
            if (!VerifyFile(part, pkg.Sha256))
            {
                Log("更新器校验失败（SHA256 不匹配）");
                TryDelete(part);
                return null;
            }

            // 4) 落盘：目标若被占用（旧文件仍被进程/杀软定住）则改用带时间戳的备用名，不让主流程中断。
            if (!TryMoveTo(part, dest, out string finalPath))
                Log("目标更新器被占用，改用新文件：" + finalPath);

            // 5) 固化内容指纹，供下次跳过重复下载；并顺带刷新一份固定名的兜底更新器。
            try { File.WriteAllText(FingerprintPath(finalPath), pkg.Sha256 ?? string.Empty); } catch { }
            // The sidecar stores the manifest hash text for FindCachedUpdater. The fixed-name copy
            // is refreshed next, and then every other quaroTec* file is deleted except the new
            // file, the fixed copy and their sidecars.
            TryRefreshFixedUpdater(finalPath);
            CleanupOldUpdaters(finalPath);

            // version stays the manifest version, or falls back to the sanitized text (at least
            // 'new') when that is blank.
            version = string.IsNullOrWhiteSpace(version) ? safeVer : version;
            return finalPath;
        }
        catch (Exception ex)
        {
            Log("下载更新器异常：" + ex.Message);
            return null;
        }
    }

    /// <summary>尽量把文件移动到目标位置；目标被占用则改用带时间戳的备用名（返回终态路径）。</summary>
    private static bool TryMoveTo(string source, string preferred, out string finalPath)
    {
        // Returns true when the preferred name was used. Only IOException and
        // UnauthorizedAccessException lead to the fallback; any other exception goes straight to
        // the caller.
        finalPath = preferred;
        try { File.Move(source, preferred, overwrite: true); return true; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            string dir = Path.GetDirectoryName(preferred) ?? UpdaterCacheDir;
            string baseName = Path.GetFileNameWithoutExtension(preferred);
            string ext = Path.GetExtension(preferred);
            // The fallback name appends the local time, for example
            // quaroTec-2.1-abcdef12-143005.exe, and finalPath reports it with a false return. If
            // this move also fails, the exception reaches DownloadUpdater, which returns null.
            string alt = Path.Combine(dir, $"{baseName}-{DateTime.Now:HHmmss}{ext}");
            try { File.Move(source, alt, overwrite: true); finalPath = alt; return false; }
            catch { throw; }
        }
    }

    /// <summary>清理除当前新文件、固定名兜底文件及其指纹外的旧版独立更新器。</summary>
    private static void CleanupOldUpdaters(string keep)
    {
        try
        {
            if (!Directory.Exists(UpdaterCacheDir)) return;
            string fallback = Path.Combine(UpdaterCacheDir, "quaroTec.exe");
            // Matches every quaroTec* entry in the updater cache, including .part and .sha files;
            // each delete goes through TryDelete, so a locked file is simply left behind.
            foreach (string f in Directory.GetFiles(UpdaterCacheDir, "quaroTec*"))
            {
                bool isKeep = string.Equals(f, keep, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(f, FingerprintPath(keep), StringComparison.OrdinalIgnoreCase);
                bool isFallback = string.Equals(f, fallback, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(f, FingerprintPath(fallback), StringComparison.OrdinalIgnoreCase);
                if (isKeep || isFallback) continue;
                TryDelete(f);
            }
        }
        catch { }
    }

    /// <summary>指纹文件路径：与 exe 同名，后缀追加 .sha（记录更新器的 SHA256）。</summary>
    private static string FingerprintPath(string exePath) => exePath + ".sha";

    /// <summary>获取文件的最后写入时间（UTC）；文件不存在或被占用时返回 DateTime.MinValue。</summary>
    private static DateTime SafeLastWrite(string path)
    {
        try { return File.GetLastWriteTimeUtc(path); }
        catch { return DateTime.MinValue; }
    }

    /// <summary>刷新缓存目录里固定名的兜底更新器 quaroTec.exe。</summary>
    private static void TryRefreshFixedUpdater(string source)
    {
        try
        {
            string fixedPath = Path.Combine(UpdaterCacheDir, "quaroTec.exe");
            // When the new file already has the fixed name, nothing is copied, since copying a
            // file onto itself would fail.
            if (string.Equals(source, fixedPath, StringComparison.OrdinalIgnoreCase)) return;

            // 重试复制；失败只记日志，不中断主流程。
            Exception? err = CopyWithRetryForService(source, fixedPath);
            if (err == null) Log("已更新固定名兜底更新器：quaroTec.exe");
            else Log("固定名兜底更新器更新失败（忽略）：" + err!.Message);
        }
        catch { /* 固定名兜底刷新失败也不影响本次更新，下次仍会再试 */ }
    }

    /// <summary>清理文件名中的非法字符，保证版本号可安全用作文件名后缀。</summary>
    private static string SanitizeFileName(string text)
    {
        // Each invalid file-name character becomes '_', and an empty or blank result becomes
        // 'new'; for example, '2.1/beta' gives '2.1_beta'.
        var sb = new StringBuilder(text.Length);
        foreach (char c in text)
            sb.Append(Path.GetInvalidFileNameChars().Contains(c) ? '_' : c);
        string cleaned = sb.ToString().Trim();
        return cleaned.Length == 0 ? "new" : cleaned;
    }

    /// <summary>读取缓存更新器 exe 的文件级版本号；读取失败返回空串。</summary>
    private static string ReadExeVersion(string path)
    {
        // FileVersion comes from the exe's version resource. A file without one yields an empty
        // string, which FindCachedUpdater treats as having no version.
        try { return System.Diagnostics.FileVersionInfo.GetVersionInfo(path).FileVersion ?? ""; }
        catch { return string.Empty; }
    }

    /// <summary>宽松解析版本号文本，复用现有 ParseVersion 逻辑（兼容 v 前缀 / x.y / x.y.z）。</summary>
    private static Version ParseVersionForCompare(string text) => ParseVersion(text);

    /// <summary>复制文件（最多尝试 3 次）；目标存在时先去除只读属性再覆盖。返回 null 表示成功。</summary>
    private static Exception? CopyWithRetryForService(string source, string dest)
    {
        // Makes up to three tries, sleeping 500 ms between them but not after the last. A
        // read-only target has that attribute cleared first, because File.Copy cannot overwrite a
        // read-only file. Returns null on success or the last exception.
        Exception? lastErr = null;
        for (int attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                if (File.Exists(dest))
                {
                    var attrs = File.GetAttributes(dest);
                    if ((attrs & FileAttributes.ReadOnly) != 0)
                        File.SetAttributes(dest, attrs & ~FileAttributes.ReadOnly);
                }
                File.Copy(source, dest, overwrite: true);
                return null;
            }
            catch (Exception ex)
            {
                lastErr = ex;
                if (attempt < 2) System.Threading.Thread.Sleep(500);
            }
        }
        return lastErr;
    }

    /// <summary>从更新包 ZIP 内提取 quaroTec.exe 到工作目录（不解压整包）。</summary>
    private static string? ExtractUpdaterFromPackage(string zipPath, string workDir)
    {
        try
        {
            using var archive = System.IO.Compression.ZipFile.OpenRead(zipPath);
            // Takes the first entry whose last path segment is quaroTec.exe in any case, in any
            // folder, with either slash style; entries ending in '/' are folders and are skipped.
            // For example, 'bin\Tools/quaroTec.EXE' matches.
            var entry = archive.Entries.FirstOrDefault(e =>
            {
                string normalized = e.FullName.Replace('\\', '/');
                if (normalized.EndsWith("/", StringComparison.Ordinal)) return false;
                int slash = normalized.LastIndexOf('/');
                string name = slash >= 0 ? normalized[(slash + 1)..] : normalized;
                return string.Equals(name, "quaroTec.exe", StringComparison.OrdinalIgnoreCase);
            });
            if (entry == null) return null;

            // The 'fromzip' subfolder keeps this copy apart from the standalone copy in the work
            // folder root and from the 'local' folder.
            string fromZip = Path.Combine(workDir, "fromzip");
            Directory.CreateDirectory(fromZip);
            string destPath = Path.Combine(fromZip, "quaroTec.exe");
            // 只取 quaroTec.exe，避免把整包全部解压进更新器工作目录导致磁盘/句柄压力
            System.IO.Compression.ZipFileExtensions.ExtractToFile(entry, destPath, true);
            // A missing, corrupt or unreadable zip makes this source return null instead of
            // throwing.
            return File.Exists(destPath) ? destPath : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// 把安装目录已有的更新器复制到更新器工作目录（兼作兜底来源）。
    /// 复制后再启动，避免安装目录里的文件在更新过程中被占用。
    /// </summary>
    private static string? CopyLocalUpdater(string workDir, out string error)
    {
        error = string.Empty;
        // 路径一：安装目录下的 updater 子目录（优先）。
        string subDir = Path.Combine(InstallDir, "updater");
        bool subExists = File.Exists(Path.Combine(subDir, "quaroTec.exe"));
        // 路径二：安装目录内直接放置的 quaroTec.exe。
        string rootFile = Path.Combine(InstallDir, "quaroTec.exe");
        bool rootExists = File.Exists(rootFile);

        if (!subExists && !rootExists)
        {
            error = "安装目录里没有更新程序 quaroTec.exe，更新包里也没有。\n\n" +
                    "请下载完整安装包覆盖安装一次，之后的更新就能自动完成。";
            return null;
        }

        try
        {
            string localDir = Path.Combine(workDir, "local");
            Directory.CreateDirectory(localDir);
            // When the updater subfolder contains quaroTec.exe, the whole subfolder tree is copied
            // with relative paths kept, and the root-level exe is not used.
            if (subExists)
            {
                foreach (string f in Directory.EnumerateFiles(subDir, "*", SearchOption.AllDirectories))
                {
                    string rel = Path.GetRelativePath(subDir, f);
                    string dest = Path.Combine(localDir, rel);
                    string? parent = Path.GetDirectoryName(dest);
                    if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
                    File.Copy(f, dest, overwrite: true);
                }
            }
            else
            {
                // 仅复制更新器主体，不带入旧日志等无关文件
                File.Copy(rootFile, Path.Combine(localDir, "quaroTec.exe"), overwrite: true);
            }
            // Both branches are checked at the same path, local/quaroTec.exe.
            string exePath = Path.Combine(localDir, "quaroTec.exe");
            if (!File.Exists(exePath))
            {
                error = "更新程序准备失败，请下载完整安装包覆盖安装一次。";
                return null;
            }
            return exePath;
        }
        catch (Exception ex)
        {
            error = "无法准备更新程序：" + ex.Message;
            return null;
        }
    }

    // ================================================================
    // 待安装记录与清理
    // ================================================================

    /// <summary>写入待安装记录。</summary>
    private static void WritePending(PendingUpdate p)
    {
        try
        {
            Directory.CreateDirectory(CacheDir);
            // Write errors are swallowed, so a launch can go ahead with no record on disk.
            File.WriteAllText(PendingPath, JsonSerializer.Serialize(p));
        }
        catch { }
    }

    /// <summary>读取并返回仍需安装的更新记录（无效或已过期返回 null）。</summary>
    public static PendingUpdate? ReadPending()
    {
        try
        {
            if (!File.Exists(PendingPath)) return null;
            PendingUpdate? p = JsonSerializer.Deserialize<PendingUpdate>(File.ReadAllText(PendingPath));
            if (p is null || string.IsNullOrWhiteSpace(p.Version)) return null;
            // The record is deleted when its version is no longer newer than the running one or
            // when its zip is gone. A record without a version is ignored but left on disk.
            if (ParseVersion(p.Version) <= CurrentVersion) { TryDelete(PendingPath); return null; }
            if (!File.Exists(p.ZipPath)) { TryDelete(PendingPath); return null; }
            return p;
        }
        catch { return null; }
    }

    /// <summary>清除待安装记录。</summary>
    public static void ClearPending() => TryDelete(PendingPath);

    /// <summary>
    /// 清理过期临时目录与更新残留，避免下载空间持续膨胀。
    /// <para>更新器工作目录除了按创建时间判断外，还会探测目录内文件是否仍被占用；
    /// 无法确认不在使用则跳过，绝不删除正在工作的目录。</para>
    /// </summary>
    public static void CleanupStale()
    {
        try
        {
            // ① 更新器工作目录：10 分钟阈值；仍在使用的目录一律保留。
            foreach (string d in Directory.EnumerateDirectories(Path.GetTempPath(), "elvavioUpd_*"))
            {
                try
                {
                    // A folder is deleted only when it is at least 10 minutes old by creation time
                    // and no .exe inside is locked. An error on one folder skips only that folder.
                    if (DateTime.Now - Directory.GetCreationTime(d) < TimeSpan.FromMinutes(10)) continue;
                    if (IsDirectoryInUse(d)) { Log("临时目录仍在使用中，跳过清理：" + d); continue; }
                    Directory.Delete(d, true);
                }
                catch { }
            }

            // ② 旧版本更新包 app-*.zip：等待安装的那份保留，版本低于当前版本的删除。
            if (Directory.Exists(CacheDir))
            {
                // keepZip is a full path, so each candidate is normalized with GetFullPath before
                // the case-insensitive comparison.
                string? keepZip = ReadPendingZipPathOnly();
                foreach (string f in Directory.EnumerateFiles(CacheDir, "app-*.zip"))
                {
                    try
                    {
                        // 以完整路径比对，等待安装的更新包绝不删。
                        if (keepZip != null && string.Equals(Path.GetFullPath(f), keepZip, StringComparison.OrdinalIgnoreCase))
                            continue;

                        // 文件名就是版本号（app-<版本>.zip），版本低于当前版本即为旧残留。
                        string baseName = Path.GetFileNameWithoutExtension(f);
                        string versionText = baseName.StartsWith("app-", StringComparison.Ordinal)
                                ? baseName[4..] : baseName;
                        if (ParseVersion(versionText) < CurrentVersion) File.Delete(f);
                    }
                    catch { }
                }
            }

            // ③ 下载失败计数（attempts-*.txt）：其中的版本若已低于当前版本，就是残留，顺带清掉。
            try
            {
                // Failure counters follow the same rule: attempts-1.2.txt goes once the running
                // version is above 1.2.0.0. A missing cache folder makes the enumeration throw,
                // and that error is swallowed.
                foreach (string f in Directory.EnumerateFiles(CacheDir, "attempts-*.txt"))
                {
                    string sv = Path.GetFileNameWithoutExtension(f);
                    sv = sv.StartsWith("attempts-", StringComparison.Ordinal) ? sv[9..] : sv;
                    if (ParseVersion(sv) < CurrentVersion) TryDelete(f);
                }
            }
            catch { }
        }
        catch { }
    }

    /// <summary>
    /// 读取 pending.json 指向的安装包绝对路径（不删文件）。
    /// CleanupStale 用它保护尚未安装的更新包，避免误删后再也装不上。
    /// </summary>
    private static string? ReadPendingZipPathOnly()
    {
        try
        {
            if (!File.Exists(PendingPath)) return null;
            PendingUpdate? p = JsonSerializer.Deserialize<PendingUpdate>(File.ReadAllText(PendingPath));
            // Unlike ReadPending, this makes no version check and never deletes pending.json, so a
            // cleanup pass cannot remove the record.
            if (p is null || string.IsNullOrWhiteSpace(p.ZipPath)) return null;
            if (!File.Exists(p.ZipPath)) return null;
            return Path.GetFullPath(p.ZipPath);
        }
        catch { return null; }
    }

    /// <summary>目录内任一可执行文件被锁定即视为在用。</summary>
    private static bool IsDirectoryInUse(string dir)
    {
        try
        {
            foreach (string f in Directory.EnumerateFiles(dir, "*.exe", SearchOption.AllDirectories))
            {
                // Opening with FileShare.None fails while any other handle holds the file, and
                // that failure marks the folder as in use.
                try { using var fs = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.None); }
                catch { return true; } // 仍被锁 → 在用
            }
            return false;
        }
        catch
        {
            return true; // 无法确认不在用时保守保留，绝不误删
        }
    }

    // ================================================================
    // 杂项：ETag
    // ================================================================

    private static string? ReadEtag()
    {
        // Returns null, not an empty string, when the file is absent or unreadable, so FetchAsync
        // then sends no If-None-Match.
        try { return File.Exists(EtagPath) ? File.ReadAllText(EtagPath).Trim() : null; }
        catch { return null; }
    }

    private static void ClearEtag()
    {
        TryDelete(EtagPath);
    }

    private static void SaveEtag(string? etag)
    {
        try
        {
            if (string.IsNullOrEmpty(etag)) return;
            Directory.CreateDirectory(CacheDir);
            File.WriteAllText(EtagPath, etag);
        }
        catch { }
    }

    /// <summary>
    /// A best-effort delete used throughout the class: a missing file or a failed delete is silent
    /// and is not logged.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch { }
    }

    // ================================================================
    // 版本/格式化
    // ================================================================
    /// <summary>防无限重试：记录同一版本下载失败次数的文件。</summary>
    private static string AttemptsPath(string version)
        => Path.Combine(CacheDir, "attempts-" + version + ".txt");

    private static int GetDownloadAttempts(string version)
    {
        try
        {
            string p = AttemptsPath(version);
            if (!File.Exists(p)) return 0;
            // A missing, unreadable or non-numeric counter reads as 0.
            return int.TryParse(File.ReadAllText(p).Trim(), out int n) ? n : 0;
        }
        catch { return 0; }
    }

    private static void SetDownloadAttempts(string version, int count)
    {
        try
        {
            string p = AttemptsPath(version);
            // A count of zero or less removes the file instead of writing '0', so having no
            // attempts file means a clean state.
            if (count <= 0) { if (File.Exists(p)) File.Delete(p); return; }
            Directory.CreateDirectory(CacheDir);
            File.WriteAllText(p, count.ToString());
        }
        catch { }
    }

    /// <summary>
    /// 判断可用空间是否足够下载：需要容纳整包，再留 64 MB 余量。
    /// </summary>
    private static bool EnsureFreeSpace(string dir, long needBytes, out string error)
    {
        error = string.Empty;
        try
        {
            string? root = Path.GetPathRoot(Path.GetFullPath(dir));
            if (string.IsNullOrEmpty(root)) return true;
            var di = new DriveInfo(root);
            if (!di.IsReady) { error = "磁盘未就绪"; return false; }
            long free = di.AvailableFreeSpace;
            // Adds a 64 MB margin. For example, a 200 MB package needs 264 MB free, and with 150
            // MB free the message reports 150 MB available and about 200 MB needed. A drive that
            // is not ready fails the check, while any exception lets the download go ahead.
            long required = needBytes + 64L * 1024 * 1024;
            if (free < required)
            {
                long needMb = needBytes / 1048576;
                long freeMb = free / 1048576;
                error = $"磁盘 {di.Name} 可用 {freeMb} MB，" +
                        $"需要约 {needMb} MB";
                return false;
            }
            return true;
        }
        catch { return true; } // 获取不到卷信息时放行，不因探测失败阻断更新
    }

    /// <summary>写轻量诊断日志到更新缓存目录，供排查更新启动异常。</summary>
    private static void Log(string message)
    {
        try
        {
            Directory.CreateDirectory(CacheDir);
            string logPath = Path.Combine(CacheDir, "launch.log");
            // Once the log passes 256 KB it is deleted and starts over empty, with entries stamped
            // in local time.
            if (File.Exists(logPath) && new FileInfo(logPath).Length > 256 * 1024)
                File.Delete(logPath);
            File.AppendAllText(logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}");
        }
        catch { /* 日志失败不影响用户流程 */ }
    }

    /// <summary>把版本号格式化为简短文本。</summary>
    public static string FormatVersion(Version v) => $"{v.Major}.{v.Minor}.{v.Build}";

    /// <summary>待安装更新的持久记录。</summary>
    internal sealed class PendingUpdate
    {
        /// <summary>
        /// Serialized to pending.json with default System.Text.Json settings, so these property
        /// names are the JSON keys that ReadPending and ReadPendingZipPathOnly read back.
        /// </summary>
        public long Size { get; set; }
        public string Version { get; set; } = "";
        public string ZipPath { get; set; } = "";
        public string Sha256 { get; set; } = "";
    }
}
