/*
 * These tests drive the static AppConfig state directly, so every field and provider a test writes
 * is reset both before and after it. The class belongs to the AppConfig collection, so it does not
 * run alongside other classes in that collection. The cases cover login denial reasons, a
 * self-signed member token that must be rejected, the grace period for the older VIP fields, daily
 * teaching time and the timing of the monthly update check.
 */
using System.Security.Cryptography;
using System.Text;
using Elvavio.Engine.Persistence;
using Xunit;

namespace telveTia.Tests.Engine;

/// <summary>The login, member (VIP) and teaching-time rules of AppConfig, and the update schedule.</summary>
[Collection("AppConfig")]
public class AppConfigTests : IDisposable
{
    public AppConfigTests() => Reset();
    public void Dispose() => Reset();

    private static void Reset()
    {
        var s = AppConfig.Settings;
        s.LoginAccount = s.LoginToken = s.LastLoginDeviceAnchor = "";
        s.LoginExpiryUtc = s.AutoLoginUntilUtc = s.VipExpireTime = DateTime.MinValue;
        s.VipLevel = 0;
        s.TeachingUsageDate = "";
        s.TeachingUsageSeconds = 0;
        // Providers are cleared so one test's device anchor or machine code cannot leak into the
        // next.
        AppConfig.DeviceAnchorProvider = null;
        AppConfig.MachineCodeProvider = null;
        AppConfig.SessionStartUtc = DateTime.MinValue;
        AppConfig.ClearEntitlement();
        s.EntitlementGraceUntilUtc = DateTime.MinValue;
    }

    /// <summary>
    /// Base64url without padding, as JWT uses: '+' becomes '-', '/' becomes '_', and trailing '='
    /// is removed.
    /// </summary>
    private static string B64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>A well-formed ES256 member token for this device, signed with a key of our own.</summary>
    private static string SignedToken()
    {
        // A key generated on the spot, so the token is well formed but signed by a key the tests
        // expect the app to refuse.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var header = B64Url(Encoding.UTF8.GetBytes("{\"alg\":\"ES256\",\"typ\":\"JWT\"}"));
        var exp = DateTimeOffset.UtcNow.AddYears(1).ToUnixTimeSeconds();
        // The claims are member level 3, an expiry one year ahead, an id and an empty device list.
        var payload = B64Url(Encoding.UTF8.GetBytes($"{{\"vip\":3,\"exp\":{exp},\"jti\":\"t1\",\"dev\":[]}}"));
        // ES256 signs the ASCII of "header.payload" with SHA-256; by default ECDsa.SignData
        // returns the fixed-length r‖s form that JWT uses.
        var sig = key.SignData(Encoding.ASCII.GetBytes(header + "." + payload), HashAlgorithmName.SHA256);
        return header + "." + payload + "." + B64Url(sig);
    }

    [Fact]
    public void Login_is_allowed_only_while_the_account_or_token_is_in_date_on_the_same_device()
    {
        var s = AppConfig.Settings;
        Assert.Equal(LoginDenyReason.NotLoggedIn, AppConfig.GetLoginDenyReason());

        s.LoginAccount = AppConfig.DemoAccount;
        // The demo account's result depends on today's date against AppConfig.ExpiryUtc, so the
        // expected reason is computed rather than fixed.
        var demo = DateTime.UtcNow <= AppConfig.ExpiryUtc ? LoginDenyReason.None : LoginDenyReason.Expired;
        Assert.Equal(demo, AppConfig.GetLoginDenyReason());

        s.LoginAccount = "";
        s.LoginToken = "session";
        Assert.True(AppConfig.IsLoginValid());
        // A past LoginExpiryUtc on its own denies with Expired; a future AutoLoginUntilUtc then
        // makes the login valid again.
        s.LoginExpiryUtc = DateTime.UtcNow.AddMinutes(-1);
        Assert.Equal(LoginDenyReason.Expired, AppConfig.GetLoginDenyReason());
        s.AutoLoginUntilUtc = DateTime.UtcNow.AddDays(1);
        Assert.True(AppConfig.IsLoginValid());

        // Anchors compare without regard to case: device-B is refused, DEVICE-a matches device-A.
        s.LastLoginDeviceAnchor = "device-A";
        AppConfig.DeviceAnchorProvider = () => "device-B";
        Assert.Equal(LoginDenyReason.DeviceNotRegistered, AppConfig.GetLoginDenyReason());
        AppConfig.DeviceAnchorProvider = () => "DEVICE-a";
        Assert.True(AppConfig.IsLoginValid());
    }

    [Fact]
    public void No_member_token_passes_the_signature_check_so_none_makes_a_member()
    {
        var token = SignedToken();
        Assert.Null(Entitlement.Parse(token));
        Assert.Null(Entitlement.Parse("not.a.token"));
        Assert.Null(Entitlement.Parse(""));

        // Even applied with level 3 and a future expiry, the rejected token leaves no entitlement
        // and no membership.
        AppConfig.ApplyEntitlement(token, 3, DateTime.Now.AddYears(1));
        Assert.Null(AppConfig.GetEntitlement());
        Assert.False(AppConfig.IsVip());

        // A refused token does not lock the account out.
        AppConfig.Settings.LoginToken = "session";
        Assert.Equal(LoginDenyReason.None, AppConfig.GetLoginDenyReason());
    }

    [Fact]
    public void Old_member_fields_give_a_grace_capped_at_thirty_days_and_the_expiry()
    {
        var s = AppConfig.Settings;
        // Level 2 with an expiry 100 days out counts, and IsVip sets the grace end to about 30
        // days from now, the cap being shorter than the expiry.
        s.VipLevel = 2;
        s.VipExpireTime = DateTime.Now.AddDays(100);
        Assert.True(AppConfig.IsVip());
        Assert.InRange(s.EntitlementGraceUntilUtc, DateTime.UtcNow.AddDays(29.9), DateTime.UtcNow.AddDays(30.1));

        // Once the grace has ended, the stored level and expiry no longer make a member.
        s.EntitlementGraceUntilUtc = DateTime.UtcNow.AddMinutes(-1);
        Assert.False(AppConfig.IsVip());

        s.EntitlementGraceUntilUtc = DateTime.MinValue;
        // With the grace cleared, neither level 1 nor level 2 with a past expiry counts.
        s.VipLevel = 1;
        Assert.False(AppConfig.IsVip());
        s.VipLevel = 2;
        s.VipExpireTime = DateTime.Now.AddMinutes(-1);
        Assert.False(AppConfig.IsVip());
    }

    [Fact]
    public void Teaching_time_adds_up_within_a_day_and_starts_again_the_next()
    {
        AppConfig.AddTeachingSeconds(600);
        // The negative amount adds nothing, so 600 + 900 gives 1500.
        AppConfig.AddTeachingSeconds(-5);
        AppConfig.AddTeachingSeconds(900);
        Assert.Equal(1500, AppConfig.GetTodayTeachingSeconds());
        Assert.True(AppConfig.GetTodayTeachingSeconds() < AppConfig.TeachingFreeLimitSeconds);

        // With the stored date moved to yesterday, today's total reads 0, and the next addition
        // starts again from 60.
        AppConfig.Settings.TeachingUsageDate = DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd");
        Assert.Equal(0, AppConfig.GetTodayTeachingSeconds());
        AppConfig.AddTeachingSeconds(60);
        Assert.Equal(60, AppConfig.GetTodayTeachingSeconds());
    }

    [Theory]
    [InlineData(-1, 0, true)]       // never checked
    [InlineData(10, 1, false)]      // inside the 25-day interval
    [InlineData(30, 1, true)]       // past the interval, in the user's third of the month
    [InlineData(30, 2, false)]      // past the interval, another third
    [InlineData(95, 2, true)]       // stale: checked whatever the third
    [InlineData(-3, 2, true)]       // last check in the future: the clock was set back
    public void The_update_check_runs_once_a_month_in_the_users_third(int daysAgo, long userId, bool expected)
    {
        // A fixed local noon in mid-month makes each case's outcome repeatable; last is that
        // instant in UTC minus daysAgo, or MinValue for a device that has never checked.
        var now = new DateTime(2026, 3, 15, 12, 0, 0, DateTimeKind.Local);
        var last = daysAgo == -1 ? DateTime.MinValue : now.ToUniversalTime().AddDays(-daysAgo);
        Assert.Equal(expected, UpdateSchedule.ShouldCheckNow(userId, last, now, out var reason));
        // Every decision, yes or no, comes with a non-empty reason.
        Assert.False(string.IsNullOrEmpty(reason));
    }
}
