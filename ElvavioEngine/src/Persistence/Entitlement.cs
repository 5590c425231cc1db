/*
 * Parses a compact three-part token into a membership record and answers whether membership is
 * active on this machine. Parse checks the header algorithm, verifies the signature over the first
 * two parts with a PEM public key, then reads expiry, level, id and device list from the payload.
 * Any failure during parsing yields null. IsVip rechecks level and expiry on each read and, when
 * Parse was given a device hash callback, matches its result against the token's device list,
 * whose entries are in the form HashDeviceCode produces.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Elvavio.Engine.Persistence;

/// <summary>
/// 会员凭证：JWS 紧凑格式 header.payload.signature（base64url），ES256 签名。
/// 载荷字段：vip（等级）、exp（到期，Unix 秒）、jti（凭证号）、dev（允许的设备哈希列表）。
/// 验签公钥由发证方提供，本工程不带公钥：无法验签的凭证一律拒绝（Parse 返回 null）。
/// </summary>
public sealed class Entitlement
{
    /// <summary>发证方 P-256 公钥（SubjectPublicKeyInfo PEM）。未配置。</summary>
    private const string VerifyKeyPem = "";

    public int VipLevel { get; private init; }
    public DateTime ExpireLocal { get; private init; }
    public string? Jti { get; private init; }
    private string[] _devices = Array.Empty<string>();
    /// <summary>
    /// Invoked on every IsVip read, so the device check uses the current hash; null skips the
    /// device check.
    /// </summary>
    private Func<string>? _deviceHash;

    /// <summary>等级 ≥2、未过期、且（给了设备哈希时）本机在允许列表内。</summary>
    public bool IsVip
    {
        get
        {
            // Expiry is checked again here because an Entitlement can outlive the moment Parse
            // accepted it.
            if (VipLevel < 2 || DateTime.Now > ExpireLocal) return false;
            return _deviceHash == null || IsDeviceAllowed(_deviceHash());
        }
    }

    /// <summary>列表为空表示不限设备。</summary>
    public bool IsDeviceAllowed(string hash)
    {
        if (_devices.Length == 0) return true;
        if (string.IsNullOrEmpty(hash)) return false;
        foreach (var d in _devices)
            if (string.Equals(d, hash, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    public static string HashDeviceCode(string code)
    {
        // Trimming and upper-casing first make " ab12 " and "AB12" hash the same, and a null code
        // is hashed like an empty one.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes((code ?? "").Trim().ToUpperInvariant()));
        return Convert.ToHexString(bytes);
    }

    /// <summary>验签并解析；格式错误、验签失败或已过期返回 null。</summary>
    public static Entitlement? Parse(string token, Func<string>? deviceHash = null)
    {
        try
        {
            var parts = (token ?? "").Trim().Split('.');
            if (parts.Length != 3) return null;

            using (var header = JsonDocument.Parse(FromBase64Url(parts[0])))
            {
                // Only ES256 is accepted, and the algorithm is checked before the signature, so
                // other algorithms are rejected without verification.
                if (!header.RootElement.TryGetProperty("alg", out var alg) || alg.GetString() != "ES256")
                    return null;
            }

            // The signature covers the ASCII text header.payload exactly as received, not
            // re-encoded JSON.
            if (!VerifySignature(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), FromBase64Url(parts[2])))
                return null;

            using var payload = JsonDocument.Parse(FromBase64Url(parts[1]));
            var root = payload.RootElement;
            // A missing or non-numeric exp throws, which the catch below turns into null.
            var exp = DateTimeOffset.FromUnixTimeSeconds(root.GetProperty("exp").GetInt64()).LocalDateTime;
            if (DateTime.Now > exp) return null;

            var devices = new List<string>();
            if (root.TryGetProperty("dev", out var dev) && dev.ValueKind == JsonValueKind.Array)
                foreach (var d in dev.EnumerateArray())
                    if (d.GetString() is { Length: > 0 } s) devices.Add(s);

            return new Entitlement
            {
                VipLevel = root.TryGetProperty("vip", out var vip) ? vip.GetInt32() : 0,
                ExpireLocal = exp,
                Jti = root.TryGetProperty("jti", out var jti) ? jti.GetString() : null,
                _devices = devices.ToArray(),
                _deviceHash = deviceHash,
            };
        }
        catch
        {
            return null;
        }
    }

    private static bool VerifySignature(byte[] signedData, byte[] signature)
    {
        if (string.IsNullOrEmpty(VerifyKeyPem)) return false;
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(VerifyKeyPem);
        // VerifyData hashes with SHA-256 and by default expects the fixed-length r||s signature
        // format, which is what ES256 tokens carry.
        return ecdsa.VerifyData(signedData, signature, HashAlgorithmName.SHA256);
    }

    private static byte[] FromBase64Url(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // Base64url is mapped to standard Base64 and padded to a multiple of 4. For example,
        // length 6 gets (4 − 2) % 4 = 2 '=' signs and length 8 gets none.
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }
}
