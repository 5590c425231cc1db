/*
 * Plain data object that AppConfig serializes to and from the JSON config file, so property names
 * become JSON keys and enums are written as names. Property initializers supply the defaults for a
 * fresh install and for any key missing from an existing file. Date fields use DateTime.MinValue
 * to mean unset, which AppConfig checks explicitly before comparing or doing date arithmetic.
 */
using Elvavio.Engine.Core;

namespace Elvavio.Engine.Persistence;

public sealed class AppSettings
{
    public PenStyle PenStyle { get; set; }

    public float PenColorR { get; set; } = 1;
    public float PenColorG { get; set; }
    public float PenColorB { get; set; }
    public float PenColorA { get; set; } = 1;

    public float PenStrokeWidth { get; set; } = 3f;

    public int EraserSize { get; set; }

    public int TeachingLayout { get; set; }

    public int RenderQuality { get; set; }

    public bool DoodleAtCenter { get; set; } = true;

    public bool OfflineLogin { get; set; }

    public string LoginAccount { get; set; } = string.Empty;

    public string LoginToken { get; set; } = string.Empty;

    /// <summary>
    /// At MinValue, GetLoginDenyReason treats a stored token as never expiring.
    /// </summary>
    public DateTime LoginExpiryUtc { get; set; } = DateTime.MinValue;

    public DateTime AutoLoginUntilUtc { get; set; } = DateTime.MinValue;

    /// <summary>
    /// Compared ignoring case with the current device anchor. While empty, IsSameDevice always
    /// passes.
    /// </summary>
    public string LastLoginDeviceAnchor { get; set; } = string.Empty;

    public int VipLevel { get; set; }

    public long VipId { get; set; }

    public DateTime VipExpireTime { get; set; } = DateTime.MinValue;

    public string Nickname { get; set; } = string.Empty;

    public string AvatarUrl { get; set; } = string.Empty;

    public string EntitlementToken { get; set; } = string.Empty;
    /// <summary>
    /// GraceUntil is the legacy VIP deadline; Seen is the last time VIP was confirmed, used to
    /// detect clock rollback; LoginRevoked is the first time this device was found excluded.
    /// </summary>
    public DateTime EntitlementGraceUntilUtc { get; set; } = DateTime.MinValue;
    public DateTime EntitlementSeenUtc { get; set; } = DateTime.MinValue;
    public DateTime EntitlementFetchedUtc { get; set; } = DateTime.MinValue;
    public DateTime EntitlementAttemptUtc { get; set; } = DateTime.MinValue;
    public DateTime EntitlementLoginRevokedUtc { get; set; } = DateTime.MinValue;

    public string EntitlementEtag { get; set; } = string.Empty;

    /// <summary>
    /// Local date in yyyy-MM-dd form written by AddTeachingSeconds. TeachingUsageSeconds counts
    /// only while this equals today.
    /// </summary>
    public string TeachingUsageDate { get; set; } = string.Empty;

    public double TeachingUsageSeconds { get; set; }

    public double FloatingEraserX { get; set; } = -1;

    public double FloatingEraserY { get; set; } = -1;

    public string DrawShapeFillColor { get; set; } = "#FF649BE7";

    public bool DrawShapeHasFill { get; set; } = true;

    public string DrawShapeStrokeColor { get; set; } = "#FF333333";

    public float DrawShapeStrokeWidth { get; set; } = 4f;

    public int DrawShapeStrokeStyle { get; set; }

    public string DrawLineColor { get; set; } = "#FF333333";

    public float DrawLineWidth { get; set; } = 4f;

    public int DrawLineStyle { get; set; }

    public int DrawLineKind { get; set; } = -1;

    public int DrawShapeKind { get; set; } = -1;

    public bool AutoCheckUpdate { get; set; } = true;
    public int ExportImageDpi { get; set; }
    public DateTime LastUpdateCheckUtc { get; set; } = DateTime.MinValue;

    /// <summary>服务地址（如 http://127.0.0.1:5080）：非空时所有服务请求改用它的协议与主机（含端口），路径与查询不变。</summary>
    public string ServiceBaseUrl { get; set; } = string.Empty;

    public List<string> RecentOpenedFiles { get; set; } = [];
    public List<string> RecentFilesHidden { get; set; } = [];
    /// <summary>
    /// The deserializer replaces these dictionaries with default-comparer ones, which is why
    /// AppConfig.Load rebuilds them case-insensitively.
    /// </summary>
    public Dictionary<string, int> RecentOpenCounts { get; set; }
        = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, DateTime> RecentLastOpened { get; set; }
        = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, int> RecentFileStars { get; set; }
        = new(StringComparer.OrdinalIgnoreCase);

    public bool ClearScreenOnThreeFingerSwipe { get; set; } = true;
}
