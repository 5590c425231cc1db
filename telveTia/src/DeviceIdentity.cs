/*
 * Derives machine-specific identifiers by hashing one raw machine id with SHA-256 and a purpose
 * label, so the anchor and machine code differ but stay fixed while that id does.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace telveTia;

/// <summary>本机身份：设备锚点、机器码（32 位 hex）、设备名与类型，均由本机自身标识派生，同一台机器恒定。</summary>
public static class DeviceIdentity
{
    /// <summary>
    /// Read lazily, once per process.
    /// </summary>
    private static readonly Lazy<string> RawId = new(ReadRawId);

    /// <summary>登录设备锚点（判定是否同一台电脑）。</summary>
    public static string DeviceAnchor => Hash("anchor");

    /// <summary>机器指纹：32 位小写 hex。</summary>
    public static string MachineCode => Hash("machine")[..32];

    public static string DeviceName => Environment.MachineName;

    public static string DeviceType => "Windows";

    /// <summary>
    /// Hashes UTF-8 of "telveTia|" + purpose + "|" + raw id into 64 lowercase hex characters;
    /// MachineCode keeps the first 32.
    /// </summary>
    private static string Hash(string purpose) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("telveTia|" + purpose + "|" + RawId.Value))).ToLowerInvariant();

    /// <summary>Windows 取 MachineGuid；读不到时退回 /etc/machine-id，再退回机器名。</summary>
    private static string ReadRawId()
    {
        try
        {
            // The registry is read only on Windows and an empty value falls through; any exception
            // skips to the machine-name fallback.
            if (OperatingSystem.IsWindows()
                && Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) is string guid
                && guid.Length > 0)
                return guid;
            if (File.Exists("/etc/machine-id"))
            {
                var id = File.ReadAllText("/etc/machine-id").Trim();
                if (id.Length > 0) return id;
            }
        }
        catch { }
        return Environment.MachineName;
    }
}
