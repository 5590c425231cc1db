/*
 * Types for the outcome of an update check: a four-way status, a result record that pairs the
 * status with the server's update details and a message, and the latest.json model, in which the
 * main package and the standalone updater each carry a download URL, a SHA-256, a size and an
 * optional version.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;

namespace telveTia
{
    internal enum UpdateCheckStatus
    {
        UpToDate,
        UpdateAvailable,
        MandatoryUpdate,
        Failed,
    }

    /// <summary>检查更新的结果。</summary>
    internal sealed record UpdateCheckResult(UpdateCheckStatus Status, UpdateInfo? Info, string Message);

    /// <summary>服务端 latest.json（键名即属性名）。</summary>
    internal sealed class UpdateInfo
    {
        /// <summary>
        /// Defaults to empty rather than null when the key is absent.
        /// </summary>
        public string AppVersion { get; set; } = string.Empty;
        public string? MinAppVersion { get; set; }
        public bool Mandatory { get; set; }
        public UpdaterPackageInfo? Package { get; set; }
        public UpdaterPackageInfo? Updater { get; set; }
    }

    /// <summary>可下载文件：更新包或独立更新器。</summary>
    internal sealed class UpdaterPackageInfo
    {
        public string Url { get; set; } = string.Empty;
        public string? Version { get; set; }
        public string Sha256 { get; set; } = string.Empty;
        public long Size { get; set; }
    }
}
