/*
 * Runs the login, VIP purchase, entitlement and update services end to end against a local HTTP
 * server started by StandInServer. StandInFixture starts one server for the whole collection,
 * points AppConfig.Settings.ServiceBaseUrl at it, and redirects the XDG data and config folders to
 * a temp root, so the update cache and the settings file land there. Every test shares that
 * server, its adjustable properties (QrLifetime, PackageDir, ProductsFile, CutNextDownloadAfter)
 * and the global AppConfig.Settings. Tests that change a server property put it back in finally.
 * The helpers run a full QR login and publish update packages, and the server's Log shows which
 * HTTP status each request received.
 */
using System.Security.Cryptography;
using Elvavio.Engine.Persistence;
using StandInServers;
using Xunit;

namespace telveTia.Tests.Services;

/// <summary>One stand-in server for the service tests; the services reach it through AppSettings.ServiceBaseUrl.</summary>
public sealed class StandInFixture : IDisposable
{
    public StandInServer Server { get; }
    public string Root { get; } = Directory.CreateTempSubdirectory("telveTia-services-").FullName;

    public StandInFixture()
    {
        // The update cache (%LocalAppData%) and config.json (%AppData%) go to a temp folder.
        // (GetFolderPath answers "" for a folder that doesn't exist, so both are created.)
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Root, "local")).FullName);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Root, "config")).FullName);
        // BaseUrl is known only once the server has started; it is then written into the shared
        // settings that every service call reads.
        Server = new StandInServer().Start();
        AppConfig.Settings.ServiceBaseUrl = Server.BaseUrl;
    }

    public void Dispose()
    {
        Server.Dispose();
        // Errors during cleanup are swallowed, so a folder that is locked or already gone does not
        // fail the run.
        try { Directory.Delete(Root, true); } catch { }
    }
}

/// <summary>
/// DisableParallelization also keeps this collection from running alongside other collections,
/// since these tests change process-wide environment variables and settings.
/// </summary>
[CollectionDefinition("services", DisableParallelization = true)]
public sealed class ServicesCollection : ICollectionFixture<StandInFixture> { }

[Collection("services")]
public sealed class ServiceTests(StandInFixture fx)
{
    private StandInServer Server => fx.Server;

    /// <summary>
    /// The partial and finished package files are looked for here. The path is recomputed on each
    /// access, so it follows the folder override set in the fixture.
    /// </summary>
    private static string UpdateCache =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "telveTia", "update");

    /// <summary>QR login as LoginWindow runs it, the phone's scan done by the stand-in.</summary>
    private async Task<QrLoginService.LoginInfo> LoginAsync(string nickname)
    {
        var qr = await QrLoginService.GetQrCodeAsync();
        Assert.True(Server.Scan(qr.EventKey, nickname));
        // The "!" relies on the scan already being recorded, so the poll returns the user instead
        // of null.
        return (await QrLoginService.PollLoginAsync(qr.EventKey))!;
    }

    /// <summary>Puts app-&lt;version&gt;.zip of random bytes into a fresh package folder of the stand-in.</summary>
    private byte[] PutPackage(string version, int size)
    {
        // A new folder for each version keeps the tests' packages apart, and setting PackageDir
        // switches what the server offers.
        var dir = Directory.CreateDirectory(Path.Combine(fx.Root, "packages-" + version)).FullName;
        // Random bytes give each package a different SHA-256, so the hash asserted later belongs
        // to this call's data.
        var bytes = RandomNumberGenerator.GetBytes(size);
        File.WriteAllBytes(Path.Combine(dir, $"app-{version}.zip"), bytes);
        Server.PackageDir = dir;
        return bytes;
    }

    private static async Task<UpdateInfo> CheckAvailableAsync()
    {
        var result = await UpdateService.CheckAsync();
        // Fails the test unless the feed offers a newer version; in that case Info is not null.
        Assert.Equal(UpdateCheckStatus.UpdateAvailable, result.Status);
        return result.Info!;
    }

    [Fact]
    public async Task QrLogin_IssuesCode_WaitsForTheScan_ThenReturnsTheUser()
    {
        var qr = await QrLoginService.GetQrCodeAsync();
        var png = await QrLoginService.DownloadQrImageAsync(qr.QrCodeUrl);
        // These four bytes are the start of the PNG signature: 0x89 followed by the letters P, N
        // and G.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png[..4]);

        // Before any scan, polling returns null rather than throwing.
        Assert.Null(await QrLoginService.PollLoginAsync(qr.EventKey));

        Assert.True(Server.Scan(qr.EventKey, "扫码用户"));
        var user = await QrLoginService.PollLoginAsync(qr.EventKey);
        Assert.NotNull(user);
        Assert.Equal("扫码用户", user.Nickname);
        Assert.True(user.VipId > 0);
        Assert.False(string.IsNullOrEmpty(user.Token));
        Assert.Equal(0, user.Vip);
        Assert.Equal(1, user.LoginDevices);
    }

    [Fact]
    public async Task QrLogin_ExpiredCode_ThrowsExpired()
    {
        var qr = await QrLoginService.GetQrCodeAsync();
        // The lifetime is set to zero only after the code has been issued, so the next poll sees
        // the code as expired. The finally block restores 120 s for later tests that share the
        // server.
        Server.QrLifetime = TimeSpan.Zero;
        try
        {
            var ex = await Assert.ThrowsAsync<QrLoginService.LoginException>(() => QrLoginService.PollLoginAsync(qr.EventKey));
            Assert.Equal(QrLoginService.LoginFailureKind.Expired, ex.Kind);
        }
        finally { Server.QrLifetime = TimeSpan.FromSeconds(120); }
    }

    [Fact]
    public async Task VipPurchase_ListsProducts_CreatesOrder_PaymentStaysUnpaid()
    {
        var user = await LoginAsync("买家");
        var info = await VipService.GetProductsAsync(user.Token);
        Assert.Equal(new[] { "VIP", "SVIP", "ZVIP" }, info.Products.Select(p => p.Type));   // coupon left out
        Assert.Equal(298, info.SvipOriginYearFee);

        var svip = info.Products.Single(p => p.Type == "SVIP");
        var order = await VipService.CreateOrderAsync(user.Token, user.VipId, svip);
        Assert.False(string.IsNullOrEmpty(order.OrderNumber));
        Assert.False(string.IsNullOrEmpty(order.QrCode));
        Assert.NotNull(await VipService.CreateAlipayQrAsync(order.OrderNumber));

        Assert.False((await VipService.CheckPaymentAsync(user.Token, order.OrderNumber)).Success);

        // Only the test's own call marks the order paid; the check then carries the new level and expiry.
        Assert.True(Server.MarkOrderPaid(order.OrderNumber));
        var paid = await VipService.CheckPaymentAsync(user.Token, order.OrderNumber);
        Assert.True(paid.Success);
        // Level 2 is the level the SVIP order yields here, and the expiry must lie more than 11
        // months after now.
        Assert.Equal(2, paid.NewVipLevel);
        Assert.True(DateTime.Parse(paid.VipExpireTime) > DateTime.Now.AddMonths(11));
    }

    [Fact]
    public async Task Entitlement_RefreshIsRefused_MembershipStaysAsItWas()
    {
        var user = await LoginAsync("会员查询");
        // These settings are global; the entitlement token and ETag are cleared so that nothing
        // from an earlier test carries over into this refresh.
        var s = AppConfig.Settings;
        s.LoginAccount = user.Nickname;
        s.LoginToken = user.Token;
        s.VipId = user.VipId;
        s.VipLevel = user.Vip;
        s.EntitlementToken = string.Empty;
        s.EntitlementEtag = string.Empty;

        Assert.False(await EntitlementService.RefreshAsync(force: true));
        Assert.False(AppConfig.IsVip());
        Assert.Equal(0, s.VipLevel);
        Assert.Empty(s.EntitlementToken);
        Assert.Equal(user.Token, s.LoginToken);
    }

    [Fact]
    public async Task Update_Check_Download_HashVerified()
    {
        // 300,000 random bytes; the update info must echo their length and their lowercase hex
        // SHA-256.
        var bytes = PutPackage("9.1.0", 300_000);
        var info = await CheckAvailableAsync();
        Assert.Equal("9.1.0", info.AppVersion);
        Assert.Equal(bytes.Length, info.Package!.Size);
        Assert.Equal(Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(), info.Package.Sha256);

        var zip = await UpdateService.DownloadAsync(info);
        Assert.NotNull(zip);
        Assert.Equal(bytes, File.ReadAllBytes(zip));
    }

    [Fact]
    public async Task Update_InterruptedDownload_ResumesWithRange()
    {
        var bytes = PutPackage("9.2.0", 400_000);
        var info = await CheckAvailableAsync();
        var part = Path.Combine(UpdateCache, "app-9.2.0.zip.part");

        // The server cuts the next download after 150,000 bytes, so DownloadAsync returns null and
        // a partial .part file is left behind.
        Server.CutNextDownloadAfter = 150_000;
        Assert.Null(await UpdateService.DownloadAsync(info));
        long kept = new FileInfo(part).Length;
        // The partial file must be neither empty nor complete, otherwise the next call would not
        // exercise a resume.
        Assert.InRange(kept, 1, bytes.Length - 1);

        // Clearing the log leaves only the second attempt's requests. A 206 shows that a Range
        // request was made, and the absence of a 200 shows the file was not fetched whole again.
        Server.Log.Clear();
        var zip = await UpdateService.DownloadAsync(info);
        Assert.NotNull(zip);
        Assert.Equal(bytes, File.ReadAllBytes(zip));
        Assert.Contains("GET /packages/app-9.2.0.zip 206", Server.Log);
        Assert.DoesNotContain("GET /packages/app-9.2.0.zip 200", Server.Log);
    }

    [Fact]
    public async Task Update_HashMismatch_DeletesThePackage_AndStopsAfterThreeTries()
    {
        PutPackage("9.3.0", 100_000);
        var info = await CheckAvailableAsync();
        info.Package!.Sha256 = new string('0', 64);

        // In each of the three attempts the package is downloaded, fails the hash check, and both
        // the finished file and the partial file are deleted.
        for (int i = 0; i < 3; i++)
        {
            string status = "";
            Assert.Null(await UpdateService.DownloadAsync(info, status: m => status = m));
            Assert.Contains("校验失败", status);
            Assert.False(File.Exists(Path.Combine(UpdateCache, "app-9.3.0.zip")));
            Assert.False(File.Exists(Path.Combine(UpdateCache, "app-9.3.0.zip.part")));
        }

        // The fourth call must give up without any request under /packages/, and report its
        // message through the status callback instead.
        Server.Log.Clear();
        string last = "";
        Assert.Null(await UpdateService.DownloadAsync(info, status: m => last = m));
        Assert.Contains("反复下载失败", last);
        Assert.DoesNotContain(Server.Log, l => l.Contains("/packages/"));
    }

    [Fact]
    public async Task MalformedProductList_GivesNoProducts()
    {
        var bad = Path.Combine(fx.Root, "bad-products.json");
        // Truncated JSON; the service has to produce an empty product list rather than throw.
        File.WriteAllText(bad, "{ \"details\": [ { \"Type\": ");
        var good = Server.ProductsFile;
        Server.ProductsFile = bad;
        try
        {
            var info = await VipService.GetProductsAsync("any");
            Assert.Empty(info.Products);
        }
        finally { Server.ProductsFile = good; }
    }

    [Fact]
    public async Task NotModified_UpdateFeedRefetches_EntitlementFeedRenews()
    {
        PutPackage("9.4.0", 1_000);
        await CheckAvailableAsync();
        Server.Log.Clear();
        // The second check receives 304 from the update feed, yet still reports version 9.4.0.
        var again = await CheckAvailableAsync();
        Assert.Contains("GET /other/elvavioBorad/latest.json 304", Server.Log);
        Assert.Equal("9.4.0", again.AppVersion);

        var user = await LoginAsync("304");
        var s = AppConfig.Settings;
        s.LoginToken = user.Token;
        s.VipId = user.VipId;
        s.EntitlementEtag = string.Empty;
        // The first forced refresh returns false but stores the ETag the server sent. The second
        // refresh gets 304, returns true, and leaves EntitlementFetchedUtc unchanged or later.
        Assert.False(await EntitlementService.RefreshAsync(force: true));
        Assert.NotEmpty(s.EntitlementEtag);
        var before = s.EntitlementFetchedUtc;
        Assert.True(await EntitlementService.RefreshAsync(force: true));
        Assert.True(s.EntitlementFetchedUtc >= before);
        Assert.Contains("GET /other/elvavioBorad/entitlements.json 304", Server.Log);
        Assert.False(AppConfig.IsVip());
    }
}
