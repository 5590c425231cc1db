/*
 * Wraps libmpv for the player: MpvInterop loads the native library, declares its C entry points
 * and mirrors its structs, and MpvPlayer drives one mpv handle through them. MpvPlayer either
 * embeds mpv in a native window (Initialize) or has it draw into memory through an
 * MpvRenderContext (InitializeForRender). Both paths set options, call mpv_initialize, observe
 * four properties and start a background thread that reads mpv events. Playback methods become mpv
 * commands or property writes and do nothing until a handle exists. Events are raised on that
 * background thread, and Dispose frees the render context, then the handle, then waits briefly for
 * the thread.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Elvavio.Player;

/// <summary>
/// Holds the native entry points and constant values used by MpvPlayer and MpvRenderContext; the
/// numeric constants are passed to libmpv unchanged, so they must match the values it uses.
/// </summary>
internal static class MpvInterop
{
    /// <summary>
    /// Every DllImport below names this exact string, which is what ResolveLibMpv compares against;
    /// without the resolver it would only load if default probing found that relative path.
    /// </summary>
    private const string DllName = "Lib1\\libmpv-2.dll";

    /// <summary>
    /// Runs before the first use of any member of this class, including the first P/Invoke, so the
    /// resolver is in place before libmpv is loaded. The resolver covers every DllImport in the
    /// assembly, which is why ResolveLibMpv returns zero for other names.
    /// </summary>
    static MpvInterop()
    {
        NativeLibrary.SetDllImportResolver(typeof(MpvInterop).Assembly, ResolveLibMpv);
    }

    /// <summary>
    /// Tries the Lib1 and lib1 folders under the app base directory first, then libmpv.so.2;
    /// returning IntPtr.Zero hands the name back to the runtime's default probing.
    /// </summary>
    private static IntPtr ResolveLibMpv(string libraryName, System.Reflection.Assembly assembly, DllImportSearchPath? searchPath)
    {
        if (!libraryName.Equals(DllName, StringComparison.OrdinalIgnoreCase))
            return IntPtr.Zero;

        // Look in the Lib1 folder next to the app executable, in either casing.
        var candidates = new[]
        {
            Path.Combine(AppContext.BaseDirectory, "Lib1", "libmpv-2.dll"),
            Path.Combine(AppContext.BaseDirectory, "lib1", "libmpv-2.dll"),
        };

        foreach (var path in candidates)
        {
            if (File.Exists(path))
                return NativeLibrary.Load(path);
        }

        // The same library on Linux, from the system library path.
        if (NativeLibrary.TryLoad("libmpv.so.2", out var handle))
            return handle;

        // If none is found, the default probing for DllName is used; if that fails too,
        // the first call throws DllNotFoundException.
        return IntPtr.Zero;
    }

    /// <summary>
    /// Bit in the mask returned by mpv_render_context_update that MpvRenderContext.RenderFrame
    /// tests before rendering.
    /// </summary>
    public const ulong MPV_RENDER_UPDATE_FRAME = 1;

    // mpv_render_param types (from render.h)
    public const int MPV_RENDER_PARAM_INVALID = 0;
    public const int MPV_RENDER_PARAM_API_TYPE = 1;
    public const int MPV_RENDER_PARAM_FLIP_Y = 4;
    public const int MPV_RENDER_PARAM_SW_SIZE = 17;
    public const int MPV_RENDER_PARAM_SW_FORMAT = 18;
    public const int MPV_RENDER_PARAM_SW_STRIDE = 19;
    public const int MPV_RENDER_PARAM_SW_POINTER = 20;

    // Render API type strings
    public const string MPV_RENDER_API_TYPE_SW = "sw";
    public const string MPV_RENDER_API_TYPE_D3D11 = "d3d11";

    // mpv_format
    public const int MPV_FORMAT_STRING = 1;
    public const int MPV_FORMAT_NONE = 0;
    public const int MPV_FORMAT_DOUBLE = 5;
    public const int MPV_FORMAT_FLAG = 3;

    // mpv_event_id
    public const int MPV_EVENT_NONE = 0;
    public const int MPV_EVENT_SHUTDOWN = 1;
    public const int MPV_EVENT_LOG_MESSAGE = 2;
    public const int MPV_EVENT_GET_PROPERTY_REPLY = 3;
    public const int MPV_EVENT_SET_PROPERTY_REPLY = 4;
    public const int MPV_EVENT_COMMAND_REPLY = 5;
    public const int MPV_EVENT_START_FILE = 6;
    public const int MPV_EVENT_END_FILE = 7;
    public const int MPV_EVENT_FILE_LOADED = 8;
    public const int MPV_EVENT_PROPERTY_CHANGE = 22;

    // mpv_error
    public const int MPV_ERROR_SUCCESS = 0;
    public const int MPV_ERROR_EVENT_QUEUE_FULL = -1;
    public const int MPV_ERROR_NOMEM = -2;
    public const int MPV_ERROR_UNINITIALIZED = -3;
    public const int MPV_ERROR_INVALID_PARAMETER = -4;
    public const int MPV_ERROR_OPTION_NOT_FOUND = -5;
    public const int MPV_ERROR_OPTION_FORMAT = -6;
    public const int MPV_ERROR_OPTION_ERROR = -7;
    public const int MPV_ERROR_PROPERTY_NOT_FOUND = -8;
    public const int MPV_ERROR_PROPERTY_FORMAT = -9;
    public const int MPV_ERROR_PROPERTY_UNAVAILABLE = -10;
    public const int MPV_ERROR_PROPERTY_ERROR = -11;
    public const int MPV_ERROR_COMMAND = -12;

    // mpv_end_file_reason
    public const int MPV_END_FILE_REASON_EOF = 0;

    /// <summary>
    /// Signature of the render update callback mpv calls; the delegate instance must stay
    /// referenced for as long as mpv holds its function pointer, which MpvRenderContext does with a
    /// field and a GCHandle.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public unsafe delegate void MpvRenderUpdateFn(void* callbackCtx);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr mpv_create();

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int mpv_initialize(IntPtr ctx);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void mpv_terminate_destroy(IntPtr ctx);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static unsafe extern int mpv_command(IntPtr ctx, byte** args);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static unsafe extern int mpv_set_option_string(IntPtr ctx, byte* name, byte* data);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static unsafe extern int mpv_set_property_string(IntPtr ctx, byte* name, byte* data);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static unsafe extern int mpv_set_property(IntPtr ctx, byte* name, int format, void* data);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static unsafe extern int mpv_get_property(IntPtr ctx, byte* name, int format, void* data);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static unsafe extern int mpv_observe_property(IntPtr ctx, ulong replyUserdata, byte* name, int format);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int mpv_unobserve_property(IntPtr ctx, ulong registeredReplyUserdata);

    /// <summary>
    /// Returns a pointer to an event owned by mpv, valid only until the next wait on the same
    /// handle; EventLoop passes a 0.05 second timeout so it can recheck _running.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr mpv_wait_event(IntPtr ctx, double timeout);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static unsafe extern int mpv_request_log_messages(IntPtr ctx, byte* minLevel);

    /// <summary>
    /// Releases memory mpv allocated, such as the string GetPropertyString receives.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void mpv_free(IntPtr data);

    // --- Render API (for embedded rendering) ---

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static unsafe extern int mpv_render_context_create(
        out IntPtr renderContext, IntPtr mpvCtx, MpvRenderParam* parameters);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void mpv_render_context_free(IntPtr renderContext);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static unsafe extern void mpv_render_context_set_update_callback(
        IntPtr renderContext, IntPtr callback, void* callbackCtx);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static unsafe extern int mpv_render_context_render(
        IntPtr renderContext, MpvRenderParam* parameters);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern ulong mpv_render_context_update(IntPtr renderContext);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int mpv_render_context_report_swap(IntPtr renderContext);

    /// <summary>
    /// Field order and types mirror mpv's render parameter struct; arrays of these end with an
    /// MPV_RENDER_PARAM_INVALID entry.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MpvRenderParam
    {
        public int type;
        public IntPtr data;
    }

    /// <summary>
    /// Sequential layout matching mpv's event header: an id, an error code, the reply_userdata
    /// given to mpv_observe_property, and a pointer whose target type depends on the id.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MpvEvent
    {
        public int event_id;
        public int error;
        public ulong reply_userdata;
        public IntPtr data;
    }

    /// <summary>
    /// Read through MpvEvent.data for end-file events; only reason is consulted.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MpvEventEndFile
    {
        public int reason;
        public int error;
    }

    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct MpvEventLogMessage
    {
        public byte* prefix;
        public byte* level;
        public byte* text;
        public int log_level;
    }

    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct MpvEventProperty
    {
        public byte* name;
        public int format;
        public IntPtr data;
    }

    /// <summary>
    /// Produces a zero-terminated UTF-8 copy for native calls, e.g. "ab" gives three bytes ending
    /// in 0, and null gives the single byte 0, an empty C string. Callers pin the array with fixed
    /// for the length of one call.
    /// </summary>
    public static byte[] ToUtf8(string s)
    {
        if (s is null)
        {
            return [0];
        }
        var bytes = Encoding.UTF8.GetBytes(s);
        var rented = new byte[bytes.Length + 1];
        Array.Copy(bytes, rented, bytes.Length);
        rented[bytes.Length] = 0;
        return rented;
    }

    /// <summary>
    /// Reads a zero-terminated UTF-8 string owned by mpv; a null pointer or a failed conversion
    /// yields an empty string rather than null.
    /// </summary>
    public static unsafe string FromUtf8(byte* ptr)
    {
        if (ptr == null)
        {
            return string.Empty;
        }
        return Marshal.PtrToStringUTF8((IntPtr)ptr) ?? string.Empty;
    }
}

public sealed partial class MpvPlayer : IDisposable
{
    /// <summary>
    /// mpv handle; IntPtr.Zero means not initialized or already disposed, and most public methods
    /// return early on it.
    /// </summary>
    private IntPtr _ctx;
    private Thread? _eventThread;
    /// <summary>
    /// Read by the event thread and cleared by Dispose or a shutdown event; volatile so the loop
    /// sees the change without a lock.
    /// </summary>
    private volatile bool _running;

    /// <summary>
    /// Reply ids passed to mpv_observe_property; property-change events carry them back in
    /// reply_userdata, which EventLoop compares with ObsEofReached.
    /// </summary>
    private const ulong ObsTimePos = 1;
    private const ulong ObsDuration = 2;
    private const ulong ObsPause = 3;
    private const ulong ObsEofReached = 4;

    /// <summary>
    /// Tracks the OSC visibility requested by ToggleOsc; starts false to match the
    /// osc-visibility=never script option.
    /// </summary>
    private bool _oscVisible;
    private MpvRenderContext? _renderContext;

    public string? Source { get; private set; }

    public event EventHandler? PlaybackEnded;
    /// <summary>
    /// Raised on the event thread after any change to an observed property, with no details;
    /// handlers read state back through the getters.
    /// </summary>
    public event Action? StateUpdated;
    public event Action? RenderFrameReady;
    public bool IsInitialized => _ctx != IntPtr.Zero;
    public MpvRenderContext? RenderContext => _renderContext;

    /// <summary>
    /// Embeds mpv in the native window given by hwnd. Returns true at once when a handle already
    /// exists, even one made by InitializeForRender. Options go in before mpv_initialize;
    /// observation, log requests and the event thread use the initialized handle. Any failure
    /// destroys the handle and returns false, so the object can be initialized again.
    /// </summary>
    public unsafe bool Initialize(nint hwnd)
    {
        if (_ctx != IntPtr.Zero)
        {
            return true;
        }

        _ctx = MpvInterop.mpv_create();
        if (_ctx == IntPtr.Zero)
        {
            return false;
        }

        try
        {
            // wid takes the window handle as a decimal string.
            SetOption("wid", hwnd.ToString());
            SetOption("osc", "yes");
            // The OSC script stays loaded but hidden; ToggleOsc shows it later through a script
            // message.
            SetOption("script-opts", "osc-visibility=never");
            SetOption("input-default-bindings", "yes");
            SetOption("input-vo-keyboard", "yes");
            // With keep-open mpv stays on the last frame instead of ending the file, which is why
            // EventLoop also watches eof-reached.
            SetOption("keep-open", "yes");
            SetOption("loop-file", "inf");
            SetOption("force-window", "no");
            SetOption("hwdec", "auto");

            var result = MpvInterop.mpv_initialize(_ctx);
            if (result < 0)
            {
                MpvInterop.mpv_terminate_destroy(_ctx);
                _ctx = IntPtr.Zero;
                return false;
            }

            // Each property is observed under its Obs id; with MPV_FORMAT_NONE the change events
            // carry no value.
            Observe(ObsTimePos, "time-pos");
            Observe(ObsDuration, "duration");
            Observe(ObsPause, "pause");
            Observe(ObsEofReached, "eof-reached");

            // Asks mpv for log messages at level v and more severe, delivered as log events to
            // EventLoop.
            var logLevel = MpvInterop.ToUtf8("v");
            fixed (byte* p = logLevel)
            {
                MpvInterop.mpv_request_log_messages(_ctx, p);
            }

            // _running is set before the thread starts so its loop condition holds on the first
            // check.
            _running = true;
            _eventThread = new Thread(EventLoop)
            {
                IsBackground = true,
                Name = "MpvEventLoop",
            };
            _eventThread.Start();
            return true;
        }
        catch
        {
            // A throw after mpv_create leaves a live handle, which is destroyed so IsInitialized
            // goes back to false.
            if (_ctx != IntPtr.Zero)
            {
                MpvInterop.mpv_terminate_destroy(_ctx);
                _ctx = IntPtr.Zero;
            }
            return false;
        }
    }

    /// <summary>
    /// Sets up mpv to draw into a memory buffer of width by height through an MpvRenderContext
    /// instead of a window. The steps mirror Initialize, plus creating the render context after
    /// mpv_initialize; if that creation fails, both the context and the handle are released and
    /// false is returned.
    /// </summary>
    public unsafe bool InitializeForRender(int width, int height)
    {
        if (_ctx != IntPtr.Zero)
        {
            return true;
        }

        _ctx = MpvInterop.mpv_create();
        if (_ctx == IntPtr.Zero)
        {
            return false;
        }

        try
        {
            // Use the libmpv VO for software rendering via mpv_render_context
            SetOption("vo", "libmpv");
            SetOption("osc", "yes");
            SetOption("script-opts", "osc-visibility=never");
            SetOption("keep-open", "yes");
            SetOption("loop-file", "inf");
            // Hardware decoding is off for the software render path.
            SetOption("hwdec", "no");
            // idle keeps mpv running with no file loaded, so the render context can be created
            // before Load.
            SetOption("idle", "yes");

            var result = MpvInterop.mpv_initialize(_ctx);
            if (result < 0)
            {
                MpvInterop.mpv_terminate_destroy(_ctx);
                _ctx = IntPtr.Zero;
                return false;
            }

            Observe(ObsTimePos, "time-pos");
            Observe(ObsDuration, "duration");
            Observe(ObsPause, "pause");
            Observe(ObsEofReached, "eof-reached");

            var logLevel = MpvInterop.ToUtf8("v");
            fixed (byte* p = logLevel)
            {
                MpvInterop.mpv_request_log_messages(_ctx, p);
            }

            // Create render context
            _renderContext = new MpvRenderContext(_ctx);
            if (!_renderContext.Create(width, height))
            {
                _renderContext.Dispose();
                _renderContext = null;
                MpvInterop.mpv_terminate_destroy(_ctx);
                _ctx = IntPtr.Zero;
                return false;
            }

            // FrameReady is raised from mpv's update callback, so RenderFrameReady handlers run on
            // a thread mpv controls, not on the caller of InitializeForRender.
            _renderContext.FrameReady += () => RenderFrameReady?.Invoke();

            _running = true;
            _eventThread = new Thread(EventLoop)
            {
                IsBackground = true,
                Name = "MpvEventLoop",
            };
            _eventThread.Start();
            return true;
        }
        catch
        {
            // The render context may already exist when the throw happened, so it is disposed
            // before the mpv handle it refers to.
            _renderContext?.Dispose();
            _renderContext = null;
            if (_ctx != IntPtr.Zero)
            {
                MpvInterop.mpv_terminate_destroy(_ctx);
                _ctx = IntPtr.Zero;
            }
            return false;
        }
    }

    /// <summary>
    /// False when no render context exists, when mpv reports no new frame, or when rendering fails;
    /// see MpvRenderContext.RenderFrame.
    /// </summary>
    public bool RenderFrame()
    {
        return _renderContext?.RenderFrame() ?? false;
    }

    /// <summary>
    /// Recreates the software render target at the new size; false without a render context or for
    /// a non-positive size.
    /// </summary>
    public bool ResizeRender(int width, int height)
    {
        return _renderContext?.Resize(width, height) ?? false;
    }

    public void Load(string path)
    {
        if (_ctx == IntPtr.Zero) return;
        // Source is set before the command, whether or not mpv manages to open the path.
        Source = path;
        Command("loadfile", path);
    }

    public void TogglePause()
    {
        if (_ctx == IntPtr.Zero) return;
        Command("cycle", "pause");
    }

    public void SetPause(bool pause)
    {
        if (_ctx == IntPtr.Zero) return;
        SetPropertyFlag("pause", pause ? 1 : 0);
    }

    public void Stop()
    {
        if (_ctx == IntPtr.Zero) return;
        Command("stop");
        // Source is cleared after stop; a stop does not raise PlaybackEnded, since EventLoop
        // raises it only for an EOF end reason or eof-reached.
        Source = null;
    }

    public void Seek(double seconds)
    {
        if (_ctx == IntPtr.Zero) return;
        // Absolute seek with up to three decimals in invariant culture, e.g. 12.34567 becomes
        // "12.346" and 5 becomes "5", so a comma locale cannot produce "12,346".
        Command("seek", seconds.ToString("0.###", CultureInfo.InvariantCulture), "absolute");
    }

    public void Screenshot(string filePath)
    {
        if (_ctx == IntPtr.Zero) return;
        Command("screenshot-to-file", filePath);
    }

    public void ToggleOsc()
    {
        if (_ctx == IntPtr.Zero) return;
        _oscVisible = !_oscVisible;
        // The flag flips locally and is sent as a script message naming the visibility, "always"
        // or "never"; mpv's actual state is not read back.
        Command("script-message", "osc-visibility", _oscVisible ? "always" : "never");
    }

    public void SendMouseMove(int x, int y)
    {
        if (_ctx == IntPtr.Zero) return;
        // Mouse position in pixels as two integer arguments; SendMouseClick adds button 0 and
        // "single" for a single click.
        Command("mouse", x.ToString(), y.ToString());
    }

    public void SendMouseClick(int x, int y)
    {
        if (_ctx == IntPtr.Zero) return;
        Command("mouse", x.ToString(), y.ToString(), "0", "single");
    }

    public void SetVolume(double volume)
    {
        if (_ctx == IntPtr.Zero) return;
        // Out-of-range values are clamped, e.g. 150 becomes 100 and -5 becomes 0.
        volume = Math.Clamp(volume, 0.0, 100.0);
        SetPropertyDouble("volume", volume);
    }

    public void SetMute(bool mute)
    {
        if (_ctx == IntPtr.Zero) return;
        SetPropertyFlag("mute", mute ? 1 : 0);
    }

    public void ToggleMute()
    {
        if (_ctx == IntPtr.Zero) return;
        // Mute is read as a string and only "yes" counts as muted, so a failed read (null) results
        // in muting.
        var current = GetPropertyString("mute") == "yes";
        SetMute(!current);
    }

    public void SetLoop(bool loop)
    {
        if (_ctx == IntPtr.Zero) return;
        // Looping is set with a set command rather than a property write, using "inf" or "no" like
        // the loop-file option given at init.
        Command("set", "loop-file", loop ? "inf" : "no");
    }

    /// <summary>
    /// Treats anything but "no" or "0" as looping, and also returns true with no handle or when the
    /// read fails; e.g. "inf" or "5" give true.
    /// </summary>
    public bool IsLooping()
    {
        if (_ctx == IntPtr.Zero) return true;
        var value = GetPropertyString("loop-file");
        return value is null || (value != "no" && value != "0");
    }

    /// <summary>
    /// Asks mpv for the value as a newly allocated string, copies it into a managed string and
    /// frees mpv's copy with mpv_free; returns null with no handle, on an mpv error, or when mpv
    /// returns no string.
    /// </summary>
    public unsafe string? GetPropertyString(string name)
    {
        if (_ctx == IntPtr.Zero) return null;

        var nameBytes = MpvInterop.ToUtf8(name);
        fixed (byte* np = nameBytes)
        {
            var result = IntPtr.Zero;
            var error = MpvInterop.mpv_get_property(_ctx, np, MpvInterop.MPV_FORMAT_STRING, &result);
            if (error < 0 || result == IntPtr.Zero)
            {
                return null;
            }

            var str = Marshal.PtrToStringUTF8(result);
            MpvInterop.mpv_free(result);
            return str ?? string.Empty;
        }
    }

    /// <summary>
    /// Returns 0 with no handle or on any mpv error, so 0 also stands for unknown; the width,
    /// height and OSD getters inherit that.
    /// </summary>
    public unsafe double GetPropertyDouble(string name)
    {
        if (_ctx == IntPtr.Zero) return 0;

        var nameBytes = MpvInterop.ToUtf8(name);
        fixed (byte* np = nameBytes)
        {
            double result = 0;
            var error = MpvInterop.mpv_get_property(_ctx, np, MpvInterop.MPV_FORMAT_DOUBLE, &result);
            if (error >= 0)
            {
                return result;
            }
            return 0;
        }
    }

    public int GetVideoWidth()
    {
        return (int)GetPropertyDouble("width");
    }

    public int GetVideoHeight()
    {
        return (int)GetPropertyDouble("height");
    }

    /// <summary>
    /// Falls back to 16:9 when either dimension is unknown, e.g. before a file loads; 1920 by 1080
    /// gives about 1.778.
    /// </summary>
    public double GetAspectRatio()
    {
        var w = GetVideoWidth();
        var h = GetVideoHeight();
        if (w > 0 && h > 0)
        {
            return (double)w / h;
        }
        return 16.0 / 9.0;
    }

    public int GetOsdWidth()
    {
        return (int)GetPropertyDouble("osd-width");
    }

    public int GetOsdHeight()
    {
        return (int)GetPropertyDouble("osd-height");
    }

    private unsafe void Command(params string[] args)
    {
        if (_ctx == IntPtr.Zero) return;

        // mpv_command takes null-terminated array of pointers to null-terminated byte strings.
        // Each string is copied into its own HGlobal block; the pointer array is pinned for the call.
        var ptrs = new IntPtr[args.Length + 1];
        var hGlobals = new byte[args.Length][];
        try
        {
            for (var i = 0; i < args.Length; i++)
            {
                var utf8 = MpvInterop.ToUtf8(args[i]);
                hGlobals[i] = utf8;
                // Native copies keep the strings at fixed addresses during the call; the byte
                // arrays in hGlobals are not what mpv reads.
                ptrs[i] = Marshal.AllocHGlobal(utf8.Length);
                Marshal.Copy(utf8, 0, ptrs[i], utf8.Length);
            }
            // The trailing null pointer marks the end of the argument list for mpv.
            ptrs[args.Length] = IntPtr.Zero;

            fixed (IntPtr* pp = ptrs)
            {
                MpvInterop.mpv_command(_ctx, (byte**)pp);
            }
        }
        finally
        {
            // Entries not yet allocated are still IntPtr.Zero, so a throw partway through frees
            // only the blocks that exist; the terminator slot is never freed.
            for (var i = 0; i < args.Length; i++)
            {
                if (ptrs[i] != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(ptrs[i]);
                }
            }
        }
    }

    /// <summary>
    /// Writes an option as a string; both init paths call it between mpv_create and mpv_initialize.
    /// </summary>
    public unsafe void SetOption(string name, string value)
    {
        var nameBytes = MpvInterop.ToUtf8(name);
        var valueBytes = MpvInterop.ToUtf8(value);
        fixed (byte* np = nameBytes)
        fixed (byte* vp = valueBytes)
        {
            MpvInterop.mpv_set_option_string(_ctx, np, vp);
        }
    }

    private unsafe void Observe(ulong id, string property)
    {
        var nameBytes = MpvInterop.ToUtf8(property);
        fixed (byte* np = nameBytes)
        {
            MpvInterop.mpv_observe_property(_ctx, id, np, MpvInterop.MPV_FORMAT_NONE);
        }
    }

    /// <summary>
    /// mpv's flag format is an int, 0 or 1, read through a pointer to a local that lives for the
    /// call.
    /// </summary>
    private unsafe void SetPropertyFlag(string name, int flag)
    {
        var nameBytes = MpvInterop.ToUtf8(name);
        fixed (byte* np = nameBytes)
        {
            var flagValue = flag;
            MpvInterop.mpv_set_property(_ctx, np, MpvInterop.MPV_FORMAT_FLAG, &flagValue);
        }
    }

    private unsafe void SetPropertyDouble(string name, double value)
    {
        var nameBytes = MpvInterop.ToUtf8(name);
        fixed (byte* np = nameBytes)
        {
            MpvInterop.mpv_set_property(_ctx, np, MpvInterop.MPV_FORMAT_DOUBLE, &value);
        }
    }

    /// <summary>
    /// Runs on the background thread until _running clears or the handle is gone. Each wait blocks
    /// at most 0.05 seconds, so a cleared _running is noticed within about that time; events that
    /// match no case, including timeouts, are ignored. Handlers of PlaybackEnded and StateUpdated
    /// run on this thread.
    /// </summary>
    private unsafe void EventLoop()
    {
        try
        {
            while (_running && _ctx != IntPtr.Zero)
            {
                var ptr = MpvInterop.mpv_wait_event(_ctx, 0.05);
                if (ptr == IntPtr.Zero) continue;
                // Dispose may have started during the wait; the event is dropped rather than read
                // from a handle being destroyed.
                if (!_running) break;
                var ev = (MpvInterop.MpvEvent*)ptr;
                switch (ev->event_id)
                {
                    case MpvInterop.MPV_EVENT_SHUTDOWN:
                        _running = false;
                        break;
                    case MpvInterop.MPV_EVENT_END_FILE:
                        // data points to the end-file record; only an EOF reason raises
                        // PlaybackEnded, so stops and errors do not.
                        var endFile = (MpvInterop.MpvEventEndFile*)ev->data;
                        if (endFile->reason == MpvInterop.MPV_END_FILE_REASON_EOF)
                        {
                            PlaybackEnded?.Invoke(this, EventArgs.Empty);
                        }
                        break;
                    case MpvInterop.MPV_EVENT_PROPERTY_CHANGE:
                        // With keep-open=yes mpv sends no end-file at the natural end; it pauses
                        // and sets eof-reached instead.
                        if (ev->reply_userdata == ObsEofReached && GetPropertyString("eof-reached") == "yes")
                        {
                            // The property event carries no value, so eof-reached is read back as
                            // a string; that read goes into mpv from the event thread.
                            PlaybackEnded?.Invoke(this, EventArgs.Empty);
                        }
                        // Follows every change to any of the four observed properties, including
                        // eof-reached.
                        StateUpdated?.Invoke();
                        break;
                    case MpvInterop.MPV_EVENT_LOG_MESSAGE:
                        // data points to a log record owned by mpv; its strings are read here,
                        // before the next wait.
                        var logMsg = (MpvInterop.MpvEventLogMessage*)ev->data;
                        if (logMsg->log_level >= (int)MpvLogLevel.Warn)
                        {
                            var prefix = MpvInterop.FromUtf8(logMsg->prefix);
                            var text = MpvInterop.FromUtf8(logMsg->text);
                            _ = prefix; _ = text;
                        }
                        break;
                }
            }
        }
        catch (Exception)
        {
            // Event loop crashed — swallow so the background thread doesn't spam
        }
    }

    /// <summary>
    /// Numeric log levels compared with MpvEventLogMessage.log_level in EventLoop; higher numbers
    /// are more verbose.
    /// </summary>
    private enum MpvLogLevel
    {
        Fatal = 10,
        Error = 20,
        Warn = 30,
        Info = 40,
        Debug = 50,
        Verbose = 60,
    }

    /// <summary>
    /// Clears the loop flag and event subscribers, frees the render context before the mpv handle
    /// it was created from, destroys the handle, then waits at most 500 ms for the event thread.
    /// The join is skipped when Dispose runs on the event thread itself, e.g. from a PlaybackEnded
    /// handler, since a thread cannot wait for itself. A second call finds everything already zero
    /// or null.
    /// </summary>
    public void Dispose()
    {
        _running = false;

        // Stop raising events immediately to prevent reentrant access
        StateUpdated = null;
        PlaybackEnded = null;
        RenderFrameReady = null;

        // Clean up render context (safe to call even if not created or already disposed)
        _renderContext?.Dispose();
        _renderContext = null;

        // Terminate mpv FIRST — this wakes the event thread out of mpv_wait_event
        // so it can exit cleanly without us hanging on Join.
        if (_ctx != IntPtr.Zero)
        {
            MpvInterop.mpv_terminate_destroy(_ctx);
            _ctx = IntPtr.Zero;
        }

        // Now wait briefly for the event thread to stop.
        if (_eventThread is not null && _eventThread.IsAlive && _eventThread != Thread.CurrentThread)
        {
            // The event thread should exit once mpv_wait_event returns after termination.
            // Give it a moment; if it doesn't exit, we leak the thread rather than block UI.
            _eventThread.Join(500);
        }
        _eventThread = null;
    }
}
