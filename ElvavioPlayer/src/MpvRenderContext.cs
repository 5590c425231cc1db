/*
 * Renders mpv video into a managed, pinned byte array through libmpv's software render API. Create
 * allocates the buffer and the unmanaged parameter blocks, builds the render context and registers
 * OnUpdate as the update callback; OnUpdate only raises FrameReady, and the caller then calls
 * RenderFrame, which checks mpv's update flags, draws into the buffer and forces every alpha byte
 * to 255. Resize frees everything and calls Create again, and Dispose releases the context, the
 * callback handle and the memory. The mpv handle passed in is borrowed and never destroyed here.
 */
using System;
using System.Runtime.InteropServices;

namespace Elvavio.Player;

public sealed class MpvRenderContext : IDisposable
{
    private IntPtr _renderCtx;
    private readonly IntPtr _mpvCtx;
    /// <summary>
    /// Kept in a field so the delegate stays alive while mpv holds the function pointer made from
    /// it in Create.
    /// </summary>
    private readonly MpvInterop.MpvRenderUpdateFn _updateCallback;
    /// <summary>
    /// Normal GCHandle to the delegate, allocated once per instance; its IntPtr form is passed to
    /// mpv as the callback context and it is freed only in Dispose.
    /// </summary>
    private GCHandle _callbackHandle;
    private IntPtr _callbackFnPtr;
    /// <summary>
    /// Replaced on each Create, so a caller holding FrameBuffer from before a Resize has a stale
    /// array.
    /// </summary>
    private byte[]? _frameBuffer;
    private int _frameWidth;
    private int _frameHeight;
    private int _frameStride;
    /// <summary>
    /// Pins _frameBuffer for as long as mpv holds its address as the SW pointer.
    /// </summary>
    private GCHandle _bufferHandle;
    private IntPtr _apiTypePtr;
    private IntPtr _formatPtr;
    /// <summary>
    /// Two ints, width then height, for MPV_RENDER_PARAM_SW_SIZE.
    /// </summary>
    private IntPtr _sizeDataPtr;
    /// <summary>
    /// An 8-byte stride value for MPV_RENDER_PARAM_SW_STRIDE.
    /// </summary>
    private IntPtr _strideDataPtr;

    public event Action? FrameReady;

    public int FrameWidth => _frameWidth;
    public int FrameHeight => _frameHeight;
    public int FrameStride => _frameStride;
    public byte[]? FrameBuffer => _frameBuffer;

    private int _updateCount;

    public unsafe MpvRenderContext(IntPtr mpvCtx)
    {
        _mpvCtx = mpvCtx;
        _updateCallback = OnUpdate;
        _callbackHandle = GCHandle.Alloc(_updateCallback);
    }

    /// <summary>
    /// Returns false without the mpv handle or for a non-positive size. A failure during context
    /// creation frees the parameter blocks and buffer again; the callback is registered only after
    /// success.
    /// </summary>
    public unsafe bool Create(int width, int height)
    {
        if (_mpvCtx == IntPtr.Zero)
        {
            return false;
        }

        if (width <= 0 || height <= 0)
        {
            return false;
        }

        _frameWidth = width;
        _frameHeight = height;
        // Rounds 4 bytes per pixel up to a multiple of 64, e.g. width 1000 gives 4000 rounded to
        // 4032, so a 1000 by 600 frame uses 4032 × 600 = 2,419,200 bytes.
        _frameStride = ((width * 4 + 63) / 64) * 64;

        // Pin the frame buffer so GC doesn't move it while mpv writes to it
        _frameBuffer = new byte[_frameStride * height];
        _bufferHandle = GCHandle.Alloc(_frameBuffer, GCHandleType.Pinned);

        // Allocate persistent unmanaged memory for render params (must survive the call)
        _apiTypePtr = Marshal.StringToHGlobalAnsi(MpvInterop.MPV_RENDER_API_TYPE_SW);
        // Pixel format string handed to mpv; four bytes per pixel, matching the stride math above.
        _formatPtr = Marshal.StringToHGlobalAnsi("bgr0");

        _sizeDataPtr = Marshal.AllocHGlobal(sizeof(int) * 2);
        _strideDataPtr = Marshal.AllocHGlobal(sizeof(long));
        var sizePtr = (int*)_sizeDataPtr;
        sizePtr[0] = _frameWidth;
        sizePtr[1] = _frameHeight;
        var stridePtr = (long*)_strideDataPtr;
        *stridePtr = _frameStride;

        var framePtr = _bufferHandle.AddrOfPinnedObject();

        try
        {
            // Six entries: API type, size, format, stride, buffer pointer, then the INVALID entry
            // that ends the list.
            var parms = stackalloc MpvInterop.MpvRenderParam[6];
            parms[0] = new MpvInterop.MpvRenderParam { type = MpvInterop.MPV_RENDER_PARAM_API_TYPE, data = _apiTypePtr };
            parms[1] = new MpvInterop.MpvRenderParam { type = MpvInterop.MPV_RENDER_PARAM_SW_SIZE, data = _sizeDataPtr };
            parms[2] = new MpvInterop.MpvRenderParam { type = MpvInterop.MPV_RENDER_PARAM_SW_FORMAT, data = _formatPtr };
            parms[3] = new MpvInterop.MpvRenderParam { type = MpvInterop.MPV_RENDER_PARAM_SW_STRIDE, data = _strideDataPtr };
            parms[4] = new MpvInterop.MpvRenderParam { type = MpvInterop.MPV_RENDER_PARAM_SW_POINTER, data = framePtr };
            parms[5] = new MpvInterop.MpvRenderParam { type = MpvInterop.MPV_RENDER_PARAM_INVALID, data = IntPtr.Zero };

            var result = MpvInterop.mpv_render_context_create(out _renderCtx, _mpvCtx, parms);
            if (result < 0 || _renderCtx == IntPtr.Zero)
            {
                CleanupSwParams();
                CleanupBuffer();
                return false;
            }
        }
        catch
        {
            CleanupSwParams();
            CleanupBuffer();
            return false;
        }

        _callbackFnPtr = Marshal.GetFunctionPointerForDelegate(_updateCallback);
        // OnUpdate ignores this context; the delegate itself reaches the instance.
        var ctxHandle = (void*)GCHandle.ToIntPtr(_callbackHandle);
        MpvInterop.mpv_render_context_set_update_callback(_renderCtx, _callbackFnPtr, ctxHandle);

        return true;
    }

    /// <summary>
    /// Called by mpv when a new frame may be ready, possibly on one of its own threads; it renders
    /// nothing itself.
    /// </summary>
    private unsafe void OnUpdate(void* ctx)
    {
        _updateCount++;
        _ = _updateCount;
        FrameReady?.Invoke();
    }

    /// <summary>
    /// Returns false before Create succeeds or when the update flags lack MPV_RENDER_UPDATE_FRAME,
    /// so callbacks that announce no frame cost no rendering.
    /// </summary>
    public unsafe bool RenderFrame()
    {
        if (_renderCtx == IntPtr.Zero || _frameBuffer == null)
        {
            _ = _updateCount;
            return false;
        }

        // mpv_render_context_update() signals readiness to render by returning a
        // non-zero value that must contain MPV_RENDER_UPDATE_FRAME.
        var updateFlags = MpvInterop.mpv_render_context_update(_renderCtx);
        if ((updateFlags & MpvInterop.MPV_RENDER_UPDATE_FRAME) == 0)
        {
            _ = _updateCount;
            return false;
        }

        // flipY lives on this stack frame, which outlasts the synchronous render call that reads
        // it.
        var flipY = 1;
        var parms = stackalloc MpvInterop.MpvRenderParam[2];
        parms[0] = new MpvInterop.MpvRenderParam { type = MpvInterop.MPV_RENDER_PARAM_FLIP_Y, data = (IntPtr)(&flipY) };
        parms[1] = new MpvInterop.MpvRenderParam { type = MpvInterop.MPV_RENDER_PARAM_INVALID, data = IntPtr.Zero };

        var result = MpvInterop.mpv_render_context_render(_renderCtx, parms);
        if (result < 0)
        {
            return false;
        }

        _ = _updateCount;

        // SW render doesn't always write alpha=255 — fix it
        FixAlphaChannel();

        return true;
    }

    /// <summary>
    /// Because the stride is a multiple of 64, every row starts at a multiple of 4, so indices 3,
    /// 7, 11 and on are always the fourth byte of a pixel or of row padding; e.g. with stride 4032
    /// the second row's first such byte is 4035.
    /// </summary>
    private void FixAlphaChannel()
    {
        if (_frameBuffer == null)
        {
            return;
        }

        // Force alpha = 255 on every 4th byte
        for (var i = 3; i < _frameBuffer.Length; i += 4)
        {
            _frameBuffer[i] = 0xFF;
        }
    }

    public void ReportSwap()
    {
        if (_renderCtx != IntPtr.Zero)
        {
            MpvInterop.mpv_render_context_report_swap(_renderCtx);
        }
    }

    /// <summary>
    /// A matching size with a live context returns true with no work. A non-positive size returns
    /// false and keeps the current context. Otherwise everything is torn down before Create; if
    /// Create then fails, RenderFrame returns false until a later Resize succeeds.
    /// </summary>
    public bool Resize(int width, int height)
    {
        if (width == _frameWidth && height == _frameHeight && _renderCtx != IntPtr.Zero)
        {
            return true;
        }

        if (width <= 0 || height <= 0)
        {
            return false;
        }

        // Free old render context and create new one with new dimensions
        if (_renderCtx != IntPtr.Zero)
        {
            MpvInterop.mpv_render_context_free(_renderCtx);
            _renderCtx = IntPtr.Zero;
        }
        CleanupSwParams();
        CleanupBuffer();

        return Create(width, height);
    }

    private void CleanupBuffer()
    {
        if (_bufferHandle.IsAllocated)
        {
            _bufferHandle.Free();
        }
        _frameBuffer = null;
    }

    /// <summary>
    /// Each pointer is zeroed after freeing, so repeat calls from Resize, a failed Create and
    /// Dispose free nothing twice.
    /// </summary>
    private void CleanupSwParams()
    {
        if (_apiTypePtr != IntPtr.Zero)
        {
            Marshal.FreeHGlobal(_apiTypePtr);
            _apiTypePtr = IntPtr.Zero;
        }
        if (_formatPtr != IntPtr.Zero)
        {
            Marshal.FreeHGlobal(_formatPtr);
            _formatPtr = IntPtr.Zero;
        }
        if (_sizeDataPtr != IntPtr.Zero)
        {
            Marshal.FreeHGlobal(_sizeDataPtr);
            _sizeDataPtr = IntPtr.Zero;
        }
        if (_strideDataPtr != IntPtr.Zero)
        {
            Marshal.FreeHGlobal(_strideDataPtr);
            _strideDataPtr = IntPtr.Zero;
        }
    }

    /// <summary>
    /// The render context is freed before the callback handle and the memory its parameters pointed
    /// to.
    /// </summary>
    public void Dispose()
    {
        if (_renderCtx != IntPtr.Zero)
        {
            MpvInterop.mpv_render_context_free(_renderCtx);
            _renderCtx = IntPtr.Zero;
        }
        if (_callbackHandle.IsAllocated)
        {
            _callbackHandle.Free();
        }
        CleanupSwParams();
        CleanupBuffer();
    }
}
