/*
 * Hosts an mpv-backed native video window inside a WPF user control and layers a thumbnail image,
 * a centered play button and an auto-hiding control bar popup over it. The native host is created
 * lazily, and the player is created and initialized only once the host has a window handle; load,
 * play, mute and loop requests made before that are then replayed. A 250 ms timer and the player's
 * state events drive UpdateTimeDisplay, which refreshes the progress bar, detects when the video
 * dimensions become known and starts the first-frame capture. Screenshots are polled for on disk,
 * because the code does not assume the file exists when Screenshot returns. Mouse input from the
 * WPF layer and from the native window feeds the same tap and auto-hide logic.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Elvavio.Player;

public partial class VideoPlayerControl : UserControl, IDisposable
{
    /// <summary>
    /// Created only in OnHostHandleCreated, once the native host has a handle. It is null before
    /// that, after Stop and after Dispose, and the public methods check for that.
    /// </summary>
    private MpvPlayer? _player;
    /// <summary>
    /// The native child window the player renders into. It is set as VideoLayer.Child, and
    /// EnsurePlayerCreated replaces it with a new instance while no player exists.
    /// </summary>
    private MpvHost? _host;
    private DispatcherTimer? _timer;
    /// <summary>
    /// Last duration read from the player in UpdateTimeDisplay; Stop resets it to 0.
    /// </summary>
    private double _duration;
    /// <summary>
    /// Source requested by Load or LoadAndShowFirstFrame, kept so OnHostHandleCreated can load it
    /// when the player comes up after the request.
    /// </summary>
    private string? _pendingSource;
    /// <summary>
    /// Set by LoadAndShowFirstFrame and cleared in OnFirstFrameCaptured whatever the outcome. While
    /// it is non-null, the first UpdateTimeDisplay that sees a nonzero video size starts a capture.
    /// </summary>
    private Action<byte[]>? _firstFrameCallback;

    /// <summary>
    /// Wanted mute state, kept even without a player. It is applied when the player is created, and
    /// restored whenever the video window is shown again after SetVideoWindowVisible(false) forced
    /// a mute.
    /// </summary>
    private bool _pendingMute = false;

    public bool InteractionEnabled { get; set; } = true;

    public new string? Source => _player?.Source;
    public double Duration => _duration;
    /// <summary>
    /// Reports 0 while no player exists.
    /// </summary>
    public int VideoWidth => _player?.GetVideoWidth() ?? 0;
    public int VideoHeight => _player?.GetVideoHeight() ?? 0;
    /// <summary>
    /// Falls back to 16:9 (about 1.778) while no player exists.
    /// </summary>
    public double AspectRatio => _player?.GetAspectRatio() ?? (16.0 / 9.0);

    /// <summary>
    /// Loop defaults to on. Like _pendingMute, it is pushed to the player on creation, and
    /// IsLooping returns it while there is no player.
    /// </summary>
    private bool _pendingLoop = true;
    /// <summary>
    /// Loaded by Play, or by OnHostHandleCreated when no _pendingSource exists, and only if the
    /// player has no source yet.
    /// </summary>
    private string? _pendingPlaySource;
    /// <summary>
    /// Set by Play while the player does not exist yet; OnHostHandleCreated consumes it.
    /// </summary>
    private bool _pendingPlay;

    /// <summary>
    /// Guards the one-time dimension check in UpdateTimeDisplay. Each load clears it, so the next
    /// video raises VideoInfoLoaded again.
    /// </summary>
    private bool _videoInfoLoaded;
    private bool _frameCaptured;
    /// <summary>
    /// When a tap hides the bar, the time is stored here. ShowControlBarWithAutoHide then ignores
    /// moves for 600 ms, so the forwarded move that follows the tap does not reopen the bar at
    /// once.
    /// </summary>
    private DateTime _clickHideTimeUtc = DateTime.MinValue;
    private const double ClickHideSuppressMs = 600;
    /// <summary>
    /// Frozen bitmap from SetThumbnail; it is displayed only while _player is null.
    /// </summary>
    private System.Windows.Media.Imaging.BitmapImage? _externalThumbnail;

    public event EventHandler? PlaybackEnded;
    public event EventHandler? PlayStateChanged;
    public event EventHandler? VideoInfoLoaded;
    public event EventHandler<bool>? MuteChanged;
    public event EventHandler<Point>? VideoMouseDown;
    public event EventHandler<Point>? VideoMouseMove;
    public event EventHandler<Point>? VideoMouseUp;
    public string? LastFramePath { get; private set; }
    public event EventHandler? FrameCaptured;

    private bool _doodleMode;
    private readonly DispatcherTimer _hideTimer;
    private Point _touchDownPoint;
    private bool _touchDown;
    /// <summary>
    /// Starts true so that the first SetVideoWindowVisible(false) really calls ShowNativeWindow and
    /// pauses and mutes the player; it tracks the last state sent to the host.
    /// </summary>
    private bool _nativeWindowVisible = true;
    /// <summary>
    /// Set by forwarded mouse moves and cleared on leave and at play start; _playHideTimer closes
    /// the bar only while it is false.
    /// </summary>
    private bool _mouseOverVideo;
    private readonly DispatcherTimer _playHideTimer;
    private readonly DispatcherTimer _leaveHideTimer;

    // 视频拖动状态
    private bool _videoDragging;
    /// <summary>
    /// While true, size changes do not close and reopen the popup. It is set during video drags and
    /// by SetSuppressReposition.
    /// </summary>
    private bool _suppressReposition;
    private bool _controlBarWasOpenBeforeDrag;
    /// <summary>
    /// True between mouse down and up on the progress slider, so UpdateTimeDisplay does not move
    /// the thumb under the user.
    /// </summary>
    private bool _isDraggingProgress;
    /// <summary>
    /// Set by HideImmediately and cleared only by Play.
    /// </summary>
    private bool _externallyHidden; // 外部要求完全隐藏（不再被显示）
    public VideoPlayerControl()
    {
        InitializeComponent();

        // Centers the popup horizontally and lets it overlap the bottom of the control by the
        // bar's height, using 40 before the bar is measured. E.g. a 640x360 target, a 600-wide
        // popup and a 40-high bar give the offset (20, 320).
        ControlPopup.CustomPopupPlacementCallback = (size, targetSize, offset) =>
        {
            double h = ControlBar.ActualHeight > 0 ? ControlBar.ActualHeight : 40;
            var placement = new System.Windows.Controls.Primitives.CustomPopupPlacement(
                new Point((targetSize.Width - size.Width) / 2, targetSize.Height - h),
                System.Windows.Controls.Primitives.PopupPrimaryAxis.Horizontal);
            return new[] { placement };
        };

        // Polls time, duration, pause state and dimensions four times a second while a video is
        // loaded. The load paths start it; Stop, Dispose and a completed first-frame capture stop
        // it.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _timer.Tick += (_, _) => UpdateTimeDisplay();
		
		this.SizeChanged += (_, _) => UpdatePlayButtonSize();
		this.Loaded += (_, _) => UpdatePlayButtonSize();
		
		// control bar 跟随控件大小变化
		SizeChanged += (_, _) => RepositionControlBar();
		Loaded += (_, _) => RepositionControlBar();

        // This timer closes the bar unconditionally 2.5 s after the last show or leave.
        // _playHideTimer closes it 1 s after play starts unless the pointer is over the video.
        // _leaveHideTimer closes it 300 ms after a leave unless the pointer is now over the bar.
        _hideTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
        _hideTimer.Tick += (_, _) => { _hideTimer.Stop(); ControlPopup.IsOpen = false; };

        _playHideTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.0) };
        _playHideTimer.Tick += (_, _) => { _playHideTimer.Stop(); if (!_mouseOverVideo) ControlPopup.IsOpen = false; };

        _leaveHideTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        _leaveHideTimer.Tick += (_, _) => { _leaveHideTimer.Stop(); if (!ControlBar.IsMouseOver) ControlPopup.IsOpen = false; };

        // These raise the public mouse events in VideoLayer coordinates. OnHostHandleCreated
        // raises the same events from the native host's forwarded input, and both paths honour
        // InteractionEnabled.
        VideoLayer.MouseLeftButtonDown += (_, e) => { if (!InteractionEnabled) return; VideoMouseDown?.Invoke(this, e.GetPosition(VideoLayer)); };
        VideoLayer.MouseMove += (_, e) => { if (!InteractionEnabled) return; VideoMouseMove?.Invoke(this, e.GetPosition(VideoLayer)); };
        VideoLayer.MouseLeftButtonUp += (_, e) => { if (!InteractionEnabled) return; VideoMouseUp?.Invoke(this, e.GetPosition(VideoLayer)); };
    }

    /// <summary>
    /// Opens the bar and cancels the 2.5 s hide, so the bar stays until a leave or a tap; it is
    /// ignored during a video drag.
    /// </summary>
    private void ShowControlBar()
    {
        if (_videoDragging)
            return;

        _hideTimer.Stop();
        ControlPopup.IsOpen = true;
    }

    /// <summary>
    /// Used for pointer movement over the native video. Each move reopens the bar and restarts the
    /// 2.5 s countdown, so the bar hides 2.5 s after the pointer stops. It is skipped during a drag
    /// and within 600 ms of a tap that hid the bar.
    /// </summary>
    private void ShowControlBarWithAutoHide()
    {
        if (_videoDragging)
            return;
        if ((DateTime.UtcNow - _clickHideTimeUtc).TotalMilliseconds < ClickHideSuppressMs)
            return;
        if (!ControlPopup.IsOpen)
            ControlPopup.IsOpen = true;
        _hideTimer.Stop();
        _hideTimer.Start();
    }

    private void HideControlBarAfterDelay()
    {
        _hideTimer.Stop();
        _hideTimer.Start();
    }

    private void HideControlBarAfterDelayShort()
    {
        _leaveHideTimer.Stop();
        _leaveHideTimer.Start();
    }

    /// <summary>
    /// Any of the three timers may be pending when the pointer reaches the bar; stopping all of
    /// them keeps the bar open while it is hovered.
    /// </summary>
    private void ControlBar_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
    {
        _leaveHideTimer.Stop();
        _hideTimer.Stop();
        _playHideTimer.Stop();
    }

    private void ControlBar_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
    {
        HideControlBarAfterDelayShort();
    }

    private void VideoLayer_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
    {
        ShowControlBar();
    }

    private void VideoLayer_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
    {
        HideControlBarAfterDelay();
    }

    private void VideoLayer_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        _touchDown = true;
        _touchDownPoint = e.GetPosition(VideoLayer);
    }

    /// <summary>
    /// A release within 5 DIP of the press toggles the bar. The squared distance must be at most
    /// 25, so dx 3 and dy 4 give exactly 25 and still count as a tap. A longer movement is treated
    /// as a drag and leaves the bar alone.
    /// </summary>
    private void VideoLayer_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (!_touchDown)
            return;
        _touchDown = false;
        var pt = e.GetPosition(VideoLayer);
        var dx = pt.X - _touchDownPoint.X;
        var dy = pt.Y - _touchDownPoint.Y;
        if (dx * dx + dy * dy <= 25)
        {
            if (ControlPopup.IsOpen)
            {
                ControlPopup.IsOpen = false;
                // Records the hide so that the next 600 ms of pointer movement does not reopen the
                // bar.
                _clickHideTimeUtc = DateTime.UtcNow;
            }
            else
                ShowControlBar();
        }
    }

    /// <summary>
    /// Runs on every SizeChanged and Loaded. It is skipped while the bar is closed, so a resize
    /// never opens it, and while repositioning is suppressed.
    /// </summary>
    private void RepositionControlBar()
    {
        if (!ControlPopup.IsOpen)
            return;

        if (_suppressReposition)
            return;

        // 关闭再重开以刷新放置位置
        ControlPopup.IsOpen = false;
        ControlPopup.IsOpen = true;
    }

    public void SetSuppressReposition(bool suppress)
    {
        _suppressReposition = suppress;
    }

    /// <summary>
    /// Paired with EndVideoDragShowControlBar. It remembers whether the bar was open, blocks
    /// ShowControlBar and repositioning, stops all three hide timers and closes the bar.
    /// </summary>
    public void BeginVideoDragHideControlBar()
    {
        try
        {
            _controlBarWasOpenBeforeDrag = ControlPopup != null && ControlPopup.IsOpen;
            _videoDragging = true;
            _suppressReposition = true;
            _hideTimer?.Stop();
            _leaveHideTimer?.Stop();
            _playHideTimer?.Stop();
            if (ControlPopup != null)
                ControlPopup.IsOpen = false;
        }
        catch { }
    }

    /// <summary>
    /// Clears the drag flags and reopens the bar only if it was open before the drag, then starts
    /// the 2.5 s auto-hide. The saved flag is reset, so an End call without a matching Begin closes
    /// the bar.
    /// </summary>
    public void EndVideoDragShowControlBar()
    {
        try
        {
            _videoDragging = false;
            _suppressReposition = false;

            if (ControlPopup != null && _controlBarWasOpenBeforeDrag)
            {
                RepositionControlBar();
                ControlPopup.IsOpen = true;
                _hideTimer?.Stop();
                _hideTimer?.Start();
            }
            else if (ControlPopup != null)
            {
                ControlPopup.IsOpen = false;
            }

            _controlBarWasOpenBeforeDrag = false;
        }
        catch { }
    }

    /// <summary>
    /// The play button is a quarter of the smaller side, clamped to 48–160. E.g. 400x300 gives 75,
    /// 120x100 gives 25 and is raised to 48, and 1000x800 gives 200 and is cut to 160. It is
    /// skipped before layout, while a side is 0.
    /// </summary>
    private void UpdatePlayButtonSize()
    {
        double min = Math.Min(ActualWidth, ActualHeight);
        if (min <= 0) return;
        double size = Math.Clamp(min * 0.25, 48, 160);
        PlayButtonBox.Width = size;
        PlayButtonBox.Height = size;
    }

    /// <summary>
    /// Runs when the native host reports its handle, which the player needs. Requests made before
    /// this point are replayed here in order: mute and loop, then a pending Load (which pauses) or
    /// else a pending play source, then a pending Play.
    /// </summary>
    private void OnHostHandleCreated()
    {
        if (_host == null || _host.Hwnd == IntPtr.Zero)
            return;

        // Forwarded input is marshalled onto the control's dispatcher with Invoke before WPF state
        // is touched. The press and release handlers repeat the 5 DIP tap logic of the VideoLayer
        // handlers.
        _host.MouseDownForwarded += pt => Dispatcher.Invoke(() =>
        {
            if (!InteractionEnabled) return;
            VideoMouseDown?.Invoke(this, pt);
            _touchDown = true;
            _touchDownPoint = pt;
        });
        _host.MouseMoveForwarded += pt => Dispatcher.Invoke(() =>
        {
            if (!InteractionEnabled) return;
            VideoMouseMove?.Invoke(this, pt);
            // Each move counts as hovering, cancels the post-play hide and re-arms the 2.5 s hide.
            _mouseOverVideo = true;
            _playHideTimer.Stop();
            ShowControlBarWithAutoHide();
        });
        _host.MouseUpForwarded += pt => Dispatcher.Invoke(() =>
        {
            if (!InteractionEnabled) return;
            VideoMouseUp?.Invoke(this, pt);
            if (_touchDown)
            {
                _touchDown = false;
                var dx = pt.X - _touchDownPoint.X;
                var dy = pt.Y - _touchDownPoint.Y;
                if (dx * dx + dy * dy <= 25)
                {
                    if (ControlPopup.IsOpen)
                    {
                        ControlPopup.IsOpen = false;
                        _clickHideTimeUtc = DateTime.UtcNow;
                    }
                    else
                        ShowControlBar();
                }
            }
        });
        _host.MouseLeaveForwarded += () =>
        {
            Dispatcher.Invoke(() =>
            {
                // mouse left the child native window
                _mouseOverVideo = false;
                if (!ControlBar.IsMouseOver)
                    HideControlBarAfterDelayShort();
            });
        };

        _player = new MpvPlayer();
		// If initialization fails, the placeholder shows a warning and no pending request is
		// replayed.
		if (!_player.Initialize(_host.Hwnd))
		{
			Placeholder.Text = "⚠ 视频组件不可用";
			return;
		}
        _player.SetMute(_pendingMute);
        _player.SetLoop(_pendingLoop);

        // Player callbacks are skipped once the dispatcher has begun shutting down, so no work is
        // sent to a closing dispatcher; exceptions are swallowed.
        _player.PlaybackEnded += (_, _) =>
        {
            try
            {
                if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
                    return;
                Dispatcher.Invoke(() =>
                {
                    PlaybackEnded?.Invoke(this, EventArgs.Empty);
                    PlayStateChanged?.Invoke(this, EventArgs.Empty);
                });
            }
            catch { }
        };
        _player.StateUpdated += () =>
        {
            try
            {
                if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
                    return;
                Dispatcher.Invoke(() => UpdateTimeDisplay());
            }
            catch { }
        };

        // A pending Load wins over a pending play source; only one of the two is consumed here.
        if (_pendingSource != null)
        {
            var src = _pendingSource;
            _pendingSource = null;
            Load(src);
        }
        else if (_pendingPlaySource != null)
        {
            var src = _pendingPlaySource;
            _pendingPlaySource = null;
            _player.Load(src);
            _timer?.Start();
        }

        // Repeats the end of Play: unpause, update the overlays, notify listeners, show the bar
        // and arm the 1 s hide.
        if (_pendingPlay)
        {
            _pendingPlay = false;
            _player.SetPause(false);
            UpdatePlayButtonVisibility();
            PlayStateChanged?.Invoke(this, EventArgs.Empty);
            _mouseOverVideo = false;
            ShowControlBar();
            _playHideTimer.Stop();
            _playHideTimer.Start();
        }
    }

    /// <summary>
    /// Creates only the host; the player appears later through HandleCreated. A host that already
    /// exists is also replaced while no player exists.
    /// </summary>
    private void EnsurePlayerCreated()
    {
        if (_host != null && _player != null)
            return;
        _host = new MpvHost();
        _host.HandleCreated += (_, _) => OnHostHandleCreated();
        VideoLayer.Child = _host;
    }

    /// <summary>
    /// Stores a source for the next Play, which loads it only while the player has no source.
    /// </summary>
    public void SetPendingPlaySource(string source)
    {
        _pendingPlaySource = source;
    }

    /// <summary>
    /// Shows the placeholder and play button and hides the video window, which pauses and mutes it.
    /// If a player exists, the source is loaded paused. Otherwise _pendingSource holds it until the
    /// host handle is created. The capture flags are reset so the new video raises VideoInfoLoaded
    /// again.
    /// </summary>
    public void Load(string source)
    {
        _pendingSource = source;
        Placeholder.Visibility = System.Windows.Visibility.Visible;
        FrameImage.Visibility = System.Windows.Visibility.Collapsed;
        PlayButtonBox.Visibility = System.Windows.Visibility.Visible;
        _frameCaptured = false;
        _videoInfoLoaded = false;

        if (_player != null)
        {
            _player.Load(source);
            _player.SetPause(true);
            _timer?.Start();
        }
        SetVideoWindowVisible(false);
    }

    /// <summary>
    /// Load the video, capture the first frame, show it as thumbnail and invoke the callback with the captured bytes,
    /// then delete the temp file.
    /// </summary>
    public void LoadAndShowFirstFrame(string source, Action<byte[]?>? onThumbnail)
    {
        // Unlike Load, this creates the host if needed. The capture happens later:
        // UpdateTimeDisplay sees nonzero dimensions and calls CaptureFrameAsync, and then
        // OnFirstFrameCaptured delivers the bytes.
        _pendingSource = source;
        _firstFrameCallback = onThumbnail;
        _frameCaptured = false;
        _videoInfoLoaded = false;
        _externalThumbnail = null;
        Placeholder.Visibility = System.Windows.Visibility.Visible;
        FrameImage.Visibility = System.Windows.Visibility.Collapsed;
        PlayButtonBox.Visibility = System.Windows.Visibility.Visible;

        EnsurePlayerCreated();

        if (_player != null)
        {
            _player.Load(source);
            _player.SetPause(true);
            _timer?.Start();
            SetVideoWindowVisible(false);
            UpdatePlayButtonVisibility();
        }
    }

    /// <summary>
    /// Completion handler for the first-frame capture. If the file is absent, the caller's callback
    /// is dropped without being invoked. Otherwise the bytes become the thumbnail, polling stops,
    /// the video window is hidden and the caller receives the bytes; the temp file is deleted and
    /// the callback cleared in every case.
    /// </summary>
    private void OnFirstFrameCaptured(string? path)
    {
        if (path == null || !System.IO.File.Exists(path))
        {
            _firstFrameCallback = null;
            return;
        }

        try
        {
            var bytes = System.IO.File.ReadAllBytes(path);
            SetThumbnail(bytes);
            _timer?.Stop();
            SetVideoWindowVisible(false);
            _firstFrameCallback?.Invoke(bytes);
        }
        catch (Exception)
        {
        }
        finally
        {
            _firstFrameCallback = null;
            try { System.IO.File.Delete(path); } catch { }
        }
    }

    /// <summary>
    /// OnLoad caching reads the whole image during EndInit, so the MemoryStream can be disposed
    /// when the using ends; Freeze makes the bitmap immutable. Empty or undecodable bytes leave the
    /// current thumbnail as it was.
    /// </summary>
    public void SetThumbnail(byte[] imageBytes)
    {
        if (imageBytes == null || imageBytes.Length == 0) return;
        try
        {
            using var ms = new System.IO.MemoryStream(imageBytes);
            var bmp = new System.Windows.Media.Imaging.BitmapImage();
            bmp.BeginInit();
            bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bmp.StreamSource = ms;
            bmp.EndInit();
            bmp.Freeze();
            _externalThumbnail = bmp;
            ApplyThumbnailVisibility();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Applies the thumbnail only while no player exists; with a player, the overlays are left as
    /// they are.
    /// </summary>
    private void ApplyThumbnailVisibility()
    {
        if (_externalThumbnail == null) return;
        if (_player == null)
        {
            FrameImage.Source = _externalThumbnail;
            FrameImage.Visibility = System.Windows.Visibility.Visible;
            Placeholder.Visibility = System.Windows.Visibility.Collapsed;
            PlayButtonBox.Visibility = System.Windows.Visibility.Visible;
        }
    }

    /// <summary>
    /// Hides through opacity and through the host's native window. The native toggle and the pause
    /// and mute happen only when the state changes, so repeated calls do little. Hiding pauses and
    /// mutes; showing restores the wanted mute but does not resume playback.
    /// </summary>
    private void SetVideoWindowVisible(bool visible)
    {
        if (_host == null)
            return;

        // 如果被外部请求隐藏，则不允许显示（避免被关闭的钉图继续播放）
        if (_externallyHidden && visible)
            return;

        // Use host opacity to control visual visibility without destroying the native window
        var targetOpacity = visible ? 1.0 : 0.0;
        if (Math.Abs(_host.Opacity - targetOpacity) > 0.001)
            _host.Opacity = targetOpacity;

        if (_nativeWindowVisible != visible)
        {
            _nativeWindowVisible = visible;
            _host.ShowNativeWindow(visible);
            if (_player != null)
            {
                if (!visible)
                {
                    _player.SetPause(true);
                    _player.SetMute(true);
                }
                else
                {
                    _player.SetMute(_pendingMute);
                }
            }
        }
    }

    /// <summary>
    /// Clears the external hide first, so the video window may show again. Without a player, the
    /// request waits in _pendingPlay until OnHostHandleCreated completes it.
    /// </summary>
    public void Play()
    {
        _externallyHidden = false; // restore visibility at play time
        EnsurePlayerCreated();

        if (_player == null)
        {
            _pendingPlay = true;
            return;
        }

        if (_player.Source == null && _pendingPlaySource != null)
        {
            var src = _pendingPlaySource;
            _pendingPlaySource = null;
            _player.Load(src);
            _timer?.Start();
        }

        _player.SetPause(false);
        PlayPauseBtn.Content = "⏸";
        UpdatePlayButtonVisibility();
        PlayStateChanged?.Invoke(this, EventArgs.Empty);
        // Marks the pointer as away, so the 1 s timer closes the bar unless a forwarded move
        // arrives first.
        _mouseOverVideo = false;
        ShowControlBar();
        _playHideTimer.Stop();
        _playHideTimer.Start();
    }

    public void Pause()
    {
        if (_player == null)
            return;
        _player.SetPause(true);
        PlayPauseBtn.Content = "▶";
        UpdatePlayButtonVisibility();
        PlayStateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Any pause value other than "yes", null included, counts as playing. With no player it calls
    /// Play, which creates one.
    /// </summary>
    public void TogglePlay()
    {
        if (_player != null && _player.GetPropertyString("pause") != "yes")
            Pause();
        else
            Play();
    }

    private void PlayButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        Play();
    }

    /// <summary>
    /// Removes the host from the visual tree and disposes the player; the next Play or
    /// LoadAndShowFirstFrame builds both again.
    /// </summary>
    private void DestroyNativeHost()
    {
        if (_host != null)
        {
            VideoLayer.Child = null;
            _host = null;
        }
        _player?.Dispose();
        _player = null;
    }

    /// <summary>
    /// Used by EnterDoodleMode. Unlike CaptureFrameAsync, the file is kept and exposed through
    /// LastFramePath.
    /// </summary>
    private void CaptureFrame()
    {
        if (_player == null)
            return;
        try
        {
            var tempPath = System.IO.Path.Combine(
                System.IO.Path.GetTempPath(),
                $"elvavio_frame_{Guid.NewGuid():N}.jpg");
            _player.Screenshot(tempPath);
            PollForScreenshot(tempPath, 0);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Checks at Background priority whether the file exists and is nonempty, retrying every 20 ms
    /// up to 50 times, about 1 s plus dispatcher delay. On timeout with no captured frame and a
    /// paused player, it only hides the video window. On success the frame fills FrameImage and
    /// FrameCaptured is raised; in doodle mode the whole control then collapses.
    /// </summary>
    private void PollForScreenshot(string path, int attempts)
    {
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
        {
            try
            {
                var exists = System.IO.File.Exists(path);
                var size = exists ? new System.IO.FileInfo(path).Length : 0;
                if (!exists || size == 0)
                {
                    if (attempts < 50)
                    {
                        RetryAfterDelay(() => PollForScreenshot(path, attempts + 1));
                        return;
                    }

                    if (!_frameCaptured && _player != null && _player.GetPropertyString("pause") == "yes")
                    {
                        SetVideoWindowVisible(false);
                    }
                    return;
                }

                var bmp = new System.Windows.Media.Imaging.BitmapImage();
                bmp.BeginInit();
                bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                // With OnLoad the file is decoded during EndInit, so the bitmap does not depend on
                // the file afterwards.
                bmp.UriSource = new Uri(path);
                bmp.EndInit();
                bmp.Freeze();
                FrameImage.Source = bmp;
                _frameCaptured = true;
                LastFramePath = path;

                FrameCaptured?.Invoke(this, EventArgs.Empty);

                if (_doodleMode)
                {
                    Visibility = System.Windows.Visibility.Collapsed;
                }
                else
                {
                    UpdatePlayButtonVisibility();
                }
            }
            catch (Exception)
            {
            }
        }));
    }

    /// <summary>
    /// In doodle mode both overlays are hidden. Otherwise only the case of a paused state, no
    /// player and a stored thumbnail shows the thumbnail. Every other case shows the video window
    /// and hides the overlays, whether the video is paused or playing.
    /// </summary>
    private void UpdatePlayButtonVisibility()
    {
        if (_doodleMode)
        {
            FrameImage.Visibility = System.Windows.Visibility.Collapsed;
            PlayButtonBox.Visibility = System.Windows.Visibility.Collapsed;
            return;
        }

        bool isPaused = true;
        if (_player != null)
        {
            var pause = _player.GetPropertyString("pause");
            isPaused = pause == "yes";
        }

        if (isPaused)
        {
            // While no player (pending load), show the thumbnail captured externally
            if (_player == null && _externalThumbnail != null)
            {
                SetVideoWindowVisible(false);
                FrameImage.Source = _externalThumbnail;
                FrameImage.Visibility = System.Windows.Visibility.Visible;
                PlayButtonBox.Visibility = System.Windows.Visibility.Visible;
                Placeholder.Visibility = System.Windows.Visibility.Collapsed;
                return;
            }

            SetVideoWindowVisible(true);
            FrameImage.Visibility = System.Windows.Visibility.Collapsed;
            PlayButtonBox.Visibility = System.Windows.Visibility.Collapsed;
            Placeholder.Visibility = System.Windows.Visibility.Collapsed;
        }
        else
        {
            SetVideoWindowVisible(true);
            FrameImage.Visibility = System.Windows.Visibility.Collapsed;
            PlayButtonBox.Visibility = System.Windows.Visibility.Collapsed;
            Placeholder.Visibility = System.Windows.Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Tears down the host and player after stopping, so Duration reads 0 and the playback state
    /// must be built again.
    /// </summary>
    public void Stop()
    {
        _player?.Stop();
        _timer?.Stop();
        _duration = 0;
        Placeholder.Visibility = System.Windows.Visibility.Visible;
        FrameImage.Visibility = System.Windows.Visibility.Collapsed;
        PlayButtonBox.Visibility = System.Windows.Visibility.Collapsed;
        DestroyNativeHost();
    }

    /// <summary>
    /// Immediately hide the native window/control and pause playback (called before window close animation).
    /// This prevents native airspace from remaining visible during window Close.
    /// </summary>
    public void HideImmediately()
    {
        try
        {
            // Prevent any subsequent show attempts (e.g. from UpdatePlayButtonVisibility)
            _externallyHidden = true;

            // Hide native child window directly (fastest to remove airspace)
            _host?.ShowNativeWindow(false);

            // Also hide the host element to avoid drawing
            try { if (_host != null) _host.Opacity = 0; } catch { }

            // Set here directly, because SetVideoWindowVisible stays blocked by _externallyHidden
            // until Play.
            _nativeWindowVisible = false;

            // Pause playback to stop any audio and render thread from doing expensive work
            try { _player?.SetPause(true); } catch { }

            // Mute to ensure no audio continues
            try { _player?.SetMute(true); } catch { }
        }
        catch { }
    }

    /// <summary>
    /// The offsets, in DIPs, are added to the placement that the constructor's callback computes.
    /// </summary>
    public void OffsetControlPopup(double offsetXDip, double offsetYDip)
    {
        try
        {
            if (ControlPopup == null) return;
            ControlPopup.HorizontalOffset = offsetXDip;
            ControlPopup.VerticalOffset = offsetYDip;
        }
        catch { }
    }

    /// <summary>
    /// With no player, the control just collapses. An existing frame file is reused and
    /// FrameCaptured is raised again. Otherwise a capture starts and playback pauses, and
    /// PollForScreenshot collapses the control once the frame exists.
    /// </summary>
    public void EnterDoodleMode()
    {
        _doodleMode = true;
        if (_player == null)
        {
            Visibility = System.Windows.Visibility.Collapsed;
        }
        else if (_frameCaptured && LastFramePath != null && System.IO.File.Exists(LastFramePath))
        {
            Visibility = System.Windows.Visibility.Collapsed;
            FrameCaptured?.Invoke(this, EventArgs.Empty);
        }
        else
        {
            CaptureFrame();
            _player.SetPause(true);
        }
    }

    /// <summary>
    /// Shows the control again and recomputes which layer is visible.
    /// </summary>
    public void ExitDoodleMode()
    {
        _doodleMode = false;
        Visibility = System.Windows.Visibility.Visible;
        UpdatePlayButtonVisibility();
    }

    public void Seek(double positionSeconds)
    {
        _player?.Seek(positionSeconds);
        UpdateTimeDisplay();
    }

    public void SetVolume(int volume)
    {
        _player?.SetVolume(volume);
    }

    /// <summary>
    /// Also stored in _pendingMute, so the state survives until a player exists and is reapplied
    /// when the video window is shown again.
    /// </summary>
    public void SetMute(bool mute)
    {
        _pendingMute = mute;
        _player?.SetMute(mute);
        MuteBtn.Content = mute ? "🔇" : "🔊";
        MuteChanged?.Invoke(this, mute);
    }

    public void SetLoop(bool loop)
    {
        _pendingLoop = loop;
        _player?.SetLoop(loop);
    }

    public bool IsLooping()
    {
        return _player?.IsLooping() ?? _pendingLoop;
    }

    public void Screenshot(string filePath)
    {
        _player?.Screenshot(filePath);
    }

    /// <summary>
    /// Take a screenshot asynchronously and wait for the file to appear.
    /// The callback receives the file path on success, or null if failed.
    /// </summary>
    public void CaptureFrameAsync(Action<string?> onCaptured)
    {
        // Every path ends in one call to onCaptured. On success the caller receives the temp
        // file's path and takes over the file.
        if (_player == null)
        {
            onCaptured(null);
            return;
        }
        try
        {
            var tempPath = System.IO.Path.Combine(
                System.IO.Path.GetTempPath(),
                $"elvavio_thumb_{Guid.NewGuid():N}.jpg");
            _player.Screenshot(tempPath);
            PollForScreenshotFile(tempPath, 0, onCaptured);
        }
        catch (Exception)
        {
            onCaptured(null);
        }
    }

    /// <summary>
    /// Same polling as PollForScreenshot, up to 50 retries 20 ms apart, but it reports the result
    /// to the callback instead of touching the UI.
    /// </summary>
    private void PollForScreenshotFile(string path, int attempts, Action<string?> onCaptured)
    {
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
        {
            try
            {
                var exists = System.IO.File.Exists(path);
                var size = exists ? new System.IO.FileInfo(path).Length : 0;
                if (!exists || size == 0)
                {
                    if (attempts < 50)
                    {
                        RetryAfterDelay(() => PollForScreenshotFile(path, attempts + 1, onCaptured));
                        return;
                    }
                    onCaptured(null);
                    return;
                }
                onCaptured(path);
            }
            catch (Exception)
            {
                onCaptured(null);
            }
        }));
    }

    /// <summary>
    /// Stops polling, drops the event subscribers and the first-frame callback so they are not
    /// called after disposal, and disposes the player.
    /// </summary>
    public void Dispose()
    {
        _timer?.Stop();
        _timer = null;
        PlaybackEnded = null;
        PlayStateChanged = null;
        VideoInfoLoaded = null;
        _firstFrameCallback = null;
        _player?.Dispose();
        _player = null;
        _host = null;
    }

    /// <summary>
    /// Each retry gets its own one-shot timer, which stops itself on its first tick.
    /// </summary>
    private void RetryAfterDelay(Action retry)
    {
        var t = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(20) };
        t.Tick += (_, _) => { t.Stop(); retry(); };
        t.Start();
    }

    /// <summary>
    /// Uses the same pause test as TogglePlay; no player means not playing.
    /// </summary>
    public bool IsPlaying()
    {
        if (_player == null)
            return false;
        return _player.GetPropertyString("pause") != "yes";
    }

    /// <summary>
    /// Called every 250 ms and on player state updates. The slider holds a 0–1 ratio, so position
    /// 30 s of 120 s gives 0.25. The slider is left alone while it is being dragged or while the
    /// duration is 0 or less.
    /// </summary>
    private void UpdateTimeDisplay()
    {
        if (_player == null)
        {
            return;
        }

        _duration = _player.GetPropertyDouble("duration");
        var pos = _player.GetPropertyDouble("time-pos");

        var pause = _player.GetPropertyString("pause") ?? "?";

        if (!_isDraggingProgress && _duration > 0)
        {
            // Slider.Maximum is always 1 (0-1 ratio), never 0
            ProgressSlider.Maximum = 1;
            ProgressSlider.Value = Math.Clamp(pos / _duration, 0, 1);
        }

        TimeText.Text = $"{FormatTime(pos)} / {FormatTime(_duration)}";
        PlayPauseBtn.Content = pause == "yes" ? "▶" : "⏸";

        // The first call that sees both dimensions above 0 marks the info as loaded; the flag
        // keeps the first-frame capture to one per load.
        if (!_videoInfoLoaded)
        {
            int vw = _player.GetVideoWidth();
            int vh = _player.GetVideoHeight();
            if (vw > 0 && vh > 0)
            {
                _videoInfoLoaded = true;
                VideoInfoLoaded?.Invoke(this, EventArgs.Empty);

                // Now video info is loaded — capture the first frame
                if (_firstFrameCallback != null)
                {
                    CaptureFrameAsync(OnFirstFrameCaptured);
                }
            }
        }

        // Each update also reapplies the overlay state.
        UpdatePlayButtonVisibility();
    }

    /// <summary>
    /// NaN or negative values become 0, and the hour field appears only from one hour on. E.g. 75
    /// gives "01:15" and 3725 gives "1:02:05".
    /// </summary>
    private static string FormatTime(double seconds)
    {
        if (double.IsNaN(seconds) || seconds < 0)
            seconds = 0;
        var ts = TimeSpan.FromSeconds(seconds);
        return ts.TotalHours >= 1 ? ts.ToString(@"h\:mm\:ss") : ts.ToString(@"mm\:ss");
    }

    private void PlayPauseBtn_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        TogglePlay();
        // Updates the labels now instead of waiting for the next timer tick.
        RefreshControlBar();
    }

    private void MuteBtn_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The mute state is read back after the toggle, so the icon and _pendingMute match the
        // player; without a player the state reads as unmuted.
        _player?.ToggleMute();
        var isMuted = _player?.GetPropertyString("mute") == "yes";
        _pendingMute = isMuted;
        MuteBtn.Content = isMuted ? "🔇" : "🔊";
        MuteChanged?.Invoke(this, isMuted);
    }

    private void ProgressSlider_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        _isDraggingProgress = true;
    }

    private void ProgressSlider_PreviewMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        _isDraggingProgress = false;
        // Seeks to the ratio times the duration on release, e.g. 0.25 of 120 s gives 30 s. No seek
        // happens while the duration is unknown (0).
        var dur = _player?.GetPropertyDouble("duration") ?? 0;
        if (dur > 0)
        {
            var pos = ProgressSlider.Value * dur;
            _player?.Seek(pos);
        }
    }

    /// <summary>
    /// Unlike UpdateTimeDisplay, this leaves the slider, the dimension check and the overlays
    /// alone.
    /// </summary>
    private void RefreshControlBar()
    {
        if (_player == null)
            return;
        var dur = _player.GetPropertyDouble("duration");
        var pos = _player.GetPropertyDouble("time-pos");
        PlayPauseBtn.Content = _player.GetPropertyString("pause") == "yes" ? "▶" : "⏸";
        MuteBtn.Content = _player.GetPropertyString("mute") == "yes" ? "🔇" : "🔊";
        TimeText.Text = $"{FormatTime(pos)} / {FormatTime(dur)}";
    }
}
