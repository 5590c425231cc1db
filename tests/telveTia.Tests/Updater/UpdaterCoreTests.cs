/*
 * Runs the updater's Program.RunCore in-process on a package built in the constructor: a zip of
 * new files, an install folder holding old versions of the same files, and a pending.json marker.
 * FakeUi records each failure message and returns a preset action instead of showing a dialog. In
 * the good case both files must be replaced and the marker removed. The bad-hash, bad-size and
 * missing-zip cases must each fail exactly once, record one retry request, and leave the install
 * folder and the marker as they were.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using QuaroTec;
using Xunit;

namespace telveTia.Tests.Updater;

public sealed class UpdaterCoreTests : IDisposable
{
    private sealed class FakeUi : IUpdaterUi
    {
        /// <summary>
        /// Failures collects the messages passed to FailAsync, and Answer is the action it returns,
        /// which is Close unless a test sets another.
        /// </summary>
        public readonly List<string> Failures = new();
        public UpdaterFailAction Answer = UpdaterFailAction.Close;
        public void Step(int index) { }
        public void Status(string text) { }
        public void Progress(double percent) { }
        public void Log(string line) { }
        public Task<UpdaterFailAction> FailAsync(string message, string detail)
        {
            Failures.Add(message);
            return Task.FromResult(Answer);
        }
    }

    private readonly string _root = Path.Combine(Path.GetTempPath(), "quaroTecTest_" + Guid.NewGuid().ToString("N"));
    private readonly string _zip, _target, _pending;

    public UpdaterCoreTests()
    {
        _zip = Path.Combine(_root, "app-2.0.0.zip");
        _target = Path.Combine(_root, "install");
        _pending = Path.Combine(_root, "pending.json");
        var src = Path.Combine(_root, "src");
        Directory.CreateDirectory(Path.Combine(src, "sub"));
        Directory.CreateDirectory(Path.Combine(_target, "sub"));
        File.WriteAllText(Path.Combine(src, "telveTia.exe"), "new exe");
        File.WriteAllText(Path.Combine(src, "sub", "data.txt"), "new data");
        File.WriteAllText(Path.Combine(_target, "telveTia.exe"), "old exe");
        File.WriteAllText(Path.Combine(_target, "sub", "data.txt"), "old data");
        File.WriteAllText(_pending, "{}");
        // The zip is built from src, so its entries are telveTia.exe and sub/data.txt, the same
        // relative paths the install folder holds.
        ZipFile.CreateFromDirectory(src, _zip);
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// Starts a short-lived process and waits for it to end, so --wait is given the id of a process
    /// that has already exited.
    /// </summary>
    private static string ExitedPid()
    {
        using var p = Process.Start(new ProcessStartInfo("dotnet", "--version") { RedirectStandardOutput = true })!;
        p.WaitForExit();
        return p.Id.ToString();
    }

    /// <summary>
    /// Each call starts a new process for its id, while the version and the pending path stay
    /// fixed.
    /// </summary>
    private string[] Args(string zip, string sha, long size) =>
        new[] { "--wait", ExitedPid(), "--zip", zip, "--sha256", sha, "--size", size.ToString(),
                "--target", _target, "--version", "2.0.0", "--pending", _pending };

    /// <summary>
    /// The lowercase hex SHA-256 of the zip, the form in which --sha256 is passed.
    /// </summary>
    private string Sha() => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(_zip))).ToLowerInvariant();

    [Fact]
    public void RunCore_InstallsPackageIntoTarget()
    {
        var ui = new FakeUi();

        int code = Program.RunCore(Args(_zip, Sha(), new FileInfo(_zip).Length), ui);

        Assert.Equal(0, code);
        Assert.Empty(ui.Failures);
        Assert.Equal("new exe", File.ReadAllText(Path.Combine(_target, "telveTia.exe")));
        Assert.Equal("new data", File.ReadAllText(Path.Combine(_target, "sub", "data.txt")));
        // The marker file is gone only after a successful install; the failure cases below keep
        // it.
        Assert.False(File.Exists(_pending));
    }

    [Theory]
    [InlineData("hash")]
    [InlineData("size")]
    [InlineData("missing")]
    public void RunCore_BadPackage_FailsWithoutTouchingTarget(string fault)
    {
        // The Retry answer makes RunCore record a retry request, which ConsumeRetryRequest reports
        // once and then clears.
        var ui = new FakeUi { Answer = UpdaterFailAction.Retry };
        long size = new FileInfo(_zip).Length;
        // Each case changes one argument: a hash other than the zip's own, a size one byte too
        // large, or a zip path that does not exist.
        string[] args = fault switch
        {
            "hash" => Args(_zip, new string('0', 64), size),
            "size" => Args(_zip, Sha(), size + 1),
            _ => Args(Path.Combine(_root, "absent.zip"), "", 0),
        };

        int code = Program.RunCore(args, ui);

        Assert.NotEqual(0, code);
        Assert.Single(ui.Failures);
        Assert.True(Program.ConsumeRetryRequest());
        Assert.False(Program.ConsumeRetryRequest());
        Assert.Equal("old exe", File.ReadAllText(Path.Combine(_target, "telveTia.exe")));
        Assert.Equal("old data", File.ReadAllText(Path.Combine(_target, "sub", "data.txt")));
        Assert.True(File.Exists(_pending));
    }
}
