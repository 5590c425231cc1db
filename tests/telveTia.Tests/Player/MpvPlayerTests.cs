/*
 * Drives MpvPlayer without a window, against a generated two-second Y4M clip and against a file
 * that does not exist. The video test follows the call order the player is used in (Initialize,
 * SetOption, Load, SetPause) and then polls properties through WaitUntil, because mpv loads and
 * plays asynchronously. It checks the reported size, duration, pause state, playback position, an
 * option set during Initialize, and that PlaybackEnded fires at the end. The missing-file test
 * checks the fallback values reported when nothing loads.
 */
using Elvavio.Player;
using Xunit;

namespace telveTia.Tests.Player;

public class MpvPlayerTests
{
    // 20 grey frames of 64x48 at 10 fps: a 2 s YUV4MPEG2 file.
    private static string WriteY4m()
    {
        var path = Path.Combine(Path.GetTempPath(), $"mpvtest_{Guid.NewGuid():N}.y4m");
        using var fs = File.Create(path);
        // The header declares 64x48 pixels, a 10:1 frame rate, progressive frames, square pixels
        // and 4:2:0 chroma. Twenty frames at 10 fps give the 2.0 s duration asserted later.
        var header = "YUV4MPEG2 W64 H48 F10:1 Ip A1:1 C420jpeg\n"u8;
        fs.Write(header);
        // A 4:2:0 frame holds a full Y plane plus two quarter-size chroma planes: 64 * 48 * 1.5 =
        // 4608 bytes.
        var frame = new byte[64 * 48 * 3 / 2];
        for (var i = 0; i < 20; i++)
        {
            fs.Write("FRAME\n"u8);
            // Every byte of frame i is set to i * 10, which runs from 0 to 190, so each frame is
            // one flat tone and the value fits in a byte.
            Array.Fill(frame, (byte)(i * 10));
            fs.Write(frame);
        }
        return path;
    }

    private static bool WaitUntil(Func<bool> condition)
    {
        // Polls every 50 ms for up to 15 s, then checks once more so that a condition met right at
        // the deadline still counts.
        var end = DateTime.UtcNow.AddSeconds(15);
        while (DateTime.UtcNow < end)
        {
            if (condition()) return true;
            Thread.Sleep(50);
        }
        return condition();
    }

    // No window here: wid=0 and the null video output stand in for the control's native host.
    private static MpvPlayer StartHeadless()
    {
        var player = new MpvPlayer();
        Assert.True(player.Initialize(0));
        player.SetOption("vo", "null");
        return player;
    }

    [Fact]
    public void LoadsAndPlaysAVideoReportingItsDurationPositionSizeAndPause()
    {
        var path = WriteY4m();
        try
        {
            using var player = StartHeadless();
            // As VideoPlayerControl.Load and Play do.
            player.Load(path);
            player.SetPause(true);
            Assert.True(WaitUntil(() => player.GetVideoWidth() > 0 && player.GetPropertyDouble("duration") > 0));
            Assert.Equal(64, player.GetVideoWidth());
            Assert.Equal(48, player.GetVideoHeight());
            Assert.Equal(2.0, player.GetPropertyDouble("duration"), 2);
            Assert.Equal("yes", player.GetPropertyString("pause"));
            Assert.Equal(path, player.Source);
            // An option Initialize sets through SetOption reached mpv.
            Assert.Equal("yes", player.GetPropertyString("keep-open"));

            player.SetPause(false);
            // Reaching 0.3 s shows that playback really advanced after unpausing; the InRange
            // check caps the position at the clip's 2 s length.
            Assert.True(WaitUntil(() => player.GetPropertyDouble("time-pos") > 0.3));
            Assert.Equal("no", player.GetPropertyString("pause"));
            Assert.InRange(player.GetPropertyDouble("time-pos"), 0.3, 2.0);

            // With looping off, playing on to the end raises PlaybackEnded.
            var ended = false;
            player.PlaybackEnded += (_, _) => ended = true;
            // The handler is attached before looping is switched off, so an end reached right
            // after SetLoop is not missed.
            player.SetLoop(false);
            Assert.True(WaitUntil(() => ended));
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void AMissingFileLeavesNoVideoInfoAndRaisesNoPlaybackEnded()
    {
        using var player = StartHeadless();
        var ended = false;
        player.PlaybackEnded += (_, _) => ended = true;
        player.Load(Path.Combine(Path.GetTempPath(), $"missing_{Guid.NewGuid():N}.mp4"));
        player.SetPause(false);
        // mpv drops the failed entry and goes idle: no current playlist entry.
        Assert.True(WaitUntil(() => player.GetPropertyString("playlist-pos") == "-1"));
        // With nothing loaded, duration, position and width all read 0, and GetAspectRatio falls
        // back to 16:9.
        Assert.Equal(0, player.GetPropertyDouble("duration"));
        Assert.Equal(0, player.GetPropertyDouble("time-pos"));
        Assert.Equal(0, player.GetVideoWidth());
        Assert.Equal(16.0 / 9.0, player.GetAspectRatio());
        Assert.False(ended);
        Assert.True(player.IsInitialized);
    }
}
