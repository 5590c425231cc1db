/*
 * Runs one update pass through numbered UI steps 0 to 4. It checks the zip's size and SHA-256,
 * waits for a given process to exit, extracts to a fresh temp folder, copies each file into
 * target, and then optionally starts the new executable. Every failure goes through Fail, which
 * logs it, waits for the user's choice and returns 1. A Retry choice sets a shared flag that
 * ConsumeRetryRequest reads and clears, so the caller can run RunCore again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Threading;

namespace QuaroTec;

/// <summary>
/// 更新核心（不依赖 WPF）：校验 → 等待主程序退出 → 解压 → 写入 → 启动。
/// 参数由 telveTia 的 UpdateService.LaunchUpdater 传入。
/// </summary>
public static partial class Program
{
    /// <summary>
    /// 1 after a Retry choice, otherwise 0.
    /// </summary>
    private static int _retryRequested;

    /// <summary>与 UpdateService 的 launch.log 同目录。</summary>
    public static string LogFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "telveTia", "update");

    /// <summary>
    /// Returns true at most once per Retry, because the exchange clears the flag while reading it.
    /// </summary>
    public static bool ConsumeRetryRequest() => Interlocked.Exchange(ref _retryRequested, 0) == 1;

    public static void LogCrash(Exception ex)
    {
        try
        {
            // Any failure while writing the log is swallowed.
            Directory.CreateDirectory(LogFolder);
            File.AppendAllText(Path.Combine(LogFolder, "quaroTec-crash.log"),
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {ex}{Environment.NewLine}");
        }
        catch { /* 日志失败不影响用户流程 */ }
    }

    internal static int RunCore(string[] args, IUpdaterUi ui)
    {
        // --restart 不带值，其余 --name value（--sha256 的值可以为空串）
        var opts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        bool restart = false;
        // An option takes the next argument as its value even if that argument starts with --. A
        // trailing option with no value is dropped, and a repeated name keeps its last value. For
        // example, --zip a.zip --restart --size 10 gives zip=a.zip, size=10 and restart=true.
        for (int i = 0; i < args.Length; i++)
        {
            if (string.Equals(args[i], "--restart", StringComparison.OrdinalIgnoreCase)) restart = true;
            else if (args[i].StartsWith("--", StringComparison.Ordinal) && i + 1 < args.Length) opts[args[i][2..]] = args[++i];
        }
        string zip = opts.GetValueOrDefault("zip", "");
        string target = opts.GetValueOrDefault("target", "");
        string sha256 = opts.GetValueOrDefault("sha256", "").Trim();
        // A missing or unparsable size leaves 0, which turns the size check off.
        long.TryParse(opts.GetValueOrDefault("size", "0"), out long size);
        ui.Log($"更新到 {opts.GetValueOrDefault("version", "?")}：{zip} → {target}");
        if (zip.Length == 0 || target.Length == 0)
            return Fail(ui, "更新参数不完整，本次更新已取消。", string.Join(" ", args));

        // 0. 校验更新包
        ui.Step(0);
        ui.Status("正在校验更新包…");
        ui.Progress(0);
        if (!File.Exists(zip))
            return Fail(ui, "更新包已丢失，本次更新已取消。\n\n请打开播客白板重新检查更新。", zip);
        long actualSize = new FileInfo(zip).Length;
        // Size is compared first, so a short file fails without being hashed.
        if (size > 0 && actualSize != size)
            return Fail(ui, "更新包不完整，本次更新已取消。\n\n请打开播客白板重新下载。", $"{zip}\n大小 {actualSize}，应为 {size}");
        if (sha256.Length > 0)
        {
            string actual;
            // ToHexString gives upper-case hex; the case-insensitive compare accepts --sha256 in
            // either case.
            using (var fs = File.OpenRead(zip)) actual = Convert.ToHexString(SHA256.HashData(fs));
            if (!string.Equals(actual, sha256, StringComparison.OrdinalIgnoreCase))
                return Fail(ui, "更新包校验失败，本次更新已取消。\n\n请打开播客白板重新下载。", $"{zip}\nSHA-256 {actual.ToLowerInvariant()}，应为 {sha256}");
        }

        // 1. 等待播客白板关闭
        ui.Step(1);
        ui.Status("正在等待播客白板关闭…");
        ui.Progress(20);
        // Without a numeric --wait, no process is awaited.
        if (int.TryParse(opts.GetValueOrDefault("wait", ""), out int pid))
        {
            try
            {
                // GetProcessById throws ArgumentException when no process has that id; this is
                // treated as already exited.
                using var p = Process.GetProcessById(pid);
                if (!p.WaitForExit(60_000))
                    return Fail(ui, "播客白板还没有关闭。\n\n请关闭播客白板后点「重试」。", $"进程 {pid} 60 秒内未退出");
            }
            catch (ArgumentException) { /* 已退出 */ }
        }

        // A fresh name per run from the first eight hex digits of a new GUID.
        string staging = Path.Combine(Path.GetTempPath(), "quaroTec_" + Guid.NewGuid().ToString("N")[..8]);
        // The finally deletes staging even when a Fail return leaves from inside this block.
        try
        {
            // 2. 解压到暂存目录
            ui.Step(2);
            ui.Status("正在解压更新文件…");
            ui.Progress(40);
            // Only archive and I/O errors become a Fail; other exceptions propagate after cleanup.
            try { ZipFile.ExtractToDirectory(zip, staging); }
            catch (Exception ex) when (ex is InvalidDataException or IOException)
            {
                return Fail(ui, "更新包无法解压，本次更新已取消。\n\n请打开播客白板重新下载。", ex.Message);
            }

            // 3. 覆盖安装目录
            ui.Step(3);
            ui.Status("正在写入新版本…");
            ui.Progress(60);
            // Files in target that are absent from the zip are left untouched.
            string[] files = Directory.GetFiles(staging, "*", SearchOption.AllDirectories);
            for (int i = 0; i < files.Length; i++)
            {
                string dest = Path.Combine(target, Path.GetRelativePath(staging, files[i]));
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                    File.Copy(files[i], dest, overwrite: true);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // The copy stops part way through, and earlier files stay replaced.
                    return Fail(ui, "写入新版本失败，可能有文件被占用。\n\n请关闭播客白板后点「重试」。", $"{dest}\n{ex.Message}");
                }
                // Spreads 60 to 80 across the files; for example, 4 files give 65, 70, 75 and 80.
                ui.Progress(60 + 20.0 * (i + 1) / files.Length);
            }
        }
        finally
        {
            // Cleanup errors are ignored so they cannot change the result.
            try { Directory.Delete(staging, recursive: true); } catch { }
        }

        // 4. 启动新版本
        ui.Step(4);
        ui.Progress(80);
        string pending = opts.GetValueOrDefault("pending", "");
        // The pending file is deleted only after every file has been copied.
        if (pending.Length > 0 && File.Exists(pending)) File.Delete(pending);
        if (restart)
        {
            ui.Status("正在启动新版本…");
            string exe = Path.Combine(target, "telveTia.exe");
            // The returned Process is disposed at once, so the new program is not tracked.
            try { Process.Start(new ProcessStartInfo { FileName = exe, WorkingDirectory = target, UseShellExecute = true })?.Dispose(); }
            catch (Exception ex)
            {
                // Returns 1 even though the new files are already in place.
                return Fail(ui, "新版本已写入，但没能自动启动。\n\n请手动打开播客白板。", $"{exe}\n{ex.Message}");
            }
        }
        ui.Progress(100);
        ui.Log("更新完成");
        return 0;
    }

    /// <summary>显示错误并等用户选择；选「重试」时记下，由窗口重新跑一遍。</summary>
    private static int Fail(IUpdaterUi ui, string message, string detail)
    {
        ui.Log(message + " | " + detail);
        // Blocks until the UI returns the user's choice.
        if (ui.FailAsync(message, detail).GetAwaiter().GetResult() == UpdaterFailAction.Retry)
            Interlocked.Exchange(ref _retryRequested, 1);
        // Returns 1 for every choice; only the flag records a Retry.
        return 1;
    }
}
