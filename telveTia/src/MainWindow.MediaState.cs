/*
 * Holds the window's state for media insertion timing, serial GIF decoding and frame snapshots,
 * cached reflection for document signatures, and image-preview dragging.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using Elvavio.Engine;
using Point = System.Windows.Point;

namespace telveTia;

/// <summary>插入多媒体的计时、GIF 解码与帧快照、签名缓存、图片预览拖动的状态。</summary>
public partial class MainWindow
{
    // ---------- 插入多媒体 ----------
    private static readonly Stopwatch _insSw = new();          // 插入流程计时
    private static long _insLastMs;
    private bool _insWaitPaint;                                // 插入后等下一帧绘制完成
    /// <summary>
    /// For scale, a 6000 x 6000 image is exactly 36,000,000 pixels.
    /// </summary>
    private const long MaxInsertImagePixels = 36_000_000;      // 超过此像素数的图片插入前降采样

    // ---------- GIF ----------
    private const double GifFrameIntervalMs = 50;              // GIF 脉冲间隔
    /// <summary>
    /// Static with a count of one, so only one decode runs at a time across every window instance.
    /// </summary>
    private static readonly SemaphoreSlim _gifDecodeGate = new(1, 1); // 后台解码串行进行
    private Action<string>? _gifReadyHandler;                  // 强引用，GifAnimator 只持弱引用
    private BoardEngine? _gifSnapshotEngine;
    private Guid? _gifSnapshotPageId;

    // ---------- 文档签名 ----------
    private static readonly Dictionary<Type, PropertyInfo[]> _sigPropCache = new();

    // ---------- 图片预览拖动 ----------
    private bool _imgPreviewDragging;
    private Point _imgPreviewDragStart;
}
