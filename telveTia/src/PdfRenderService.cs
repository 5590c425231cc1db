/*
 * Wraps a PDFium document loaded from an in-memory copy of a file and renders single pages into
 * SkiaSharp bitmaps. Instances come only from Open, which reads the whole file, pins the byte
 * array, loads it and checks that it has at least one page; on failure it releases what it took
 * and throws. The pinned buffer must outlive the document, so Dispose closes the document before
 * freeing the pin. Each GetPageSize or RenderPage call loads the page, uses it and closes it
 * again.
 */
using System;
using System.Runtime.InteropServices;
using PDFiumCore;
using SkiaSharp;

namespace telveTia;

/// <summary>
/// 基于 PDFium 的 PDF 渲染服务。
/// 负责打开 PDF 文件并将指定页渲染成 <see cref="SKBitmap"/> 以供画布展示。
/// </summary>
/// <remarks>
/// 调用方使用完毕后必须调用 <see cref="Dispose"/> 释放文档。
/// 该服务非线程安全；应在同一 UI 线程上调用。
/// </remarks>
public sealed class PdfRenderService : IDisposable
{
    // PDFium 的 fpdfview 库在进程内只需初始化一次
    private static readonly object InitLock = new();
    /// <summary>
    /// Set only after FPDF_InitLibrary returns, so an initialisation that throws is attempted again
    /// on the next Open.
    /// </summary>
    private static bool _libraryInitialized;

    private readonly string _filePath;
    private FpdfDocumentT _document;
    private int _pageCount;
    /// <summary>
    /// Pins the file bytes so their address stays fixed for PDFium; _pdfDataPinned records whether
    /// the handle still needs freeing.
    /// </summary>
    private GCHandle _pdfDataHandle;
    private bool _pdfDataPinned;

    public int PageCount => _pageCount;

    public string FilePath => _filePath;

    private PdfRenderService(string filePath)
    {
        _filePath = filePath;
    }

    // 确保 PDFium 库已初始化（进程级只调用一次）
    private static void EnsureLibrary()
    {
        lock (InitLock)
        {
            if (_libraryInitialized)
            {
                return;
            }

            try
            {
                PDFiumCore.fpdfview.FPDF_InitLibrary();
                _libraryInitialized = true;
            }
            catch (Exception)
            {
                throw;
            }
        }
    }

    // 打开 PDF 文档；失败会抛出 InvalidOperationException / FileNotFoundException
    public static PdfRenderService Open(string filePath)
    {
        if (string.IsNullOrEmpty(filePath) || !System.IO.File.Exists(filePath))
        {
            throw new System.IO.FileNotFoundException("PDF 文件不存在。", filePath);
        }

        EnsureLibrary();

        var service = new PdfRenderService(filePath);

        // 将 PDF 数据固定在内存中，防止 GC 移动
        var pdfData = System.IO.File.ReadAllBytes(filePath);
        service._pdfDataHandle = GCHandle.Alloc(pdfData, GCHandleType.Pinned);
        service._pdfDataPinned = true;

        // 调用 FPDF_LoadMemDocument 打开文档（password 为 null）
        var dataPtr = service._pdfDataHandle.AddrOfPinnedObject();
        service._document = PDFiumCore.fpdfview.FPDF_LoadMemDocument(dataPtr, pdfData.Length, null!);
        // The error code is read straight after the load so that it belongs to this call.
        var lastError = PDFiumCore.fpdfview.FPDF_GetLastError();

        if (service._document == null || service._document.__Instance == nint.Zero)
        {
            var message = lastError switch
            {
                2 => "文件无法找到或无法打开（错误码 2）",
                3 => "文件格式无效（错误码 3）",
                4 => "PDF 受密码保护（错误码 4）",
                5 => "不支持的安全处理程序（错误码 5）",
                6 => "页面错误（错误码 6）",
                1 => "未知错误（错误码 1）",
                _ => $"未知错误（错误码 {lastError}）"
            };

            // Clearing the failed handle first means Dispose skips FPDF_CloseDocument and only
            // frees the pinned bytes.
            service._document = null!;
            service.Dispose();
            throw new InvalidOperationException("无法打开 PDF 文件：" + message + "。\n路径：" + filePath);
        }

        // 获取页数
        service._pageCount = PDFiumCore.fpdfview.FPDF_GetPageCount(service._document);
        if (service._pageCount <= 0)
        {
            service.Dispose();
            throw new InvalidOperationException("PDF 文件不包含任何页面。");
        }

        return service;
    }

    // 获取指定页的宽高（单位：PDF 点，1 点 = 1/72 英寸）
    public (double Width, double Height) GetPageSize(int pageIndex)
    {
        EnsureOpen();

        // Unlike RenderPage, an out-of-range index throws here instead of returning null.
        if (pageIndex < 0 || pageIndex >= _pageCount)
        {
            throw new ArgumentOutOfRangeException(nameof(pageIndex));
        }

        var page = PDFiumCore.fpdfview.FPDF_LoadPage(_document, pageIndex);
        try
        {
            if (page.__Instance == nint.Zero)
            {
                throw new InvalidOperationException("无法加载 PDF 页面。");
            }

            double w = PDFiumCore.fpdfview.FPDF_GetPageWidthF(page);
            double h = PDFiumCore.fpdfview.FPDF_GetPageHeightF(page);
            return (w, h);
        }
        finally
        {
            // The page is closed only when it was loaded, and this finally block runs for both the
            // return and the throw above.
            if (page.__Instance != nint.Zero)
            {
                PDFiumCore.fpdfview.FPDF_ClosePage(page);
            }
        }
    }

    /// <summary>渲染指定页，并返回 SKBitmap；需自行 Dispose</summary>
    /// <remarks>
    /// 使用 BGRx 格式（无 Alpha 通道），并预先填充白色背景。
    /// </remarks>
    public SKBitmap? RenderPage(int pageIndex, float scale)
    {
        EnsureOpen();

        if (pageIndex < 0 || pageIndex >= _pageCount)
        {
            return null;
        }

        if (scale <= 0f)
        {
            scale = 1f;
        }

        var page = PDFiumCore.fpdfview.FPDF_LoadPage(_document, pageIndex);
        if (page.__Instance == nint.Zero)
        {
            return null;
        }

        try
        {
            double pageWidth = PDFiumCore.fpdfview.FPDF_GetPageWidthF(page);
            double pageHeight = PDFiumCore.fpdfview.FPDF_GetPageHeightF(page);
            if (pageWidth <= 0 || pageHeight <= 0)
            {
                return null;
            }

            // Page size in points times scale, rounded, with a minimum of 1 pixel: a 612 × 792
            // point page at scale 1.25 gives 765 × 990 pixels.
            int bitmapWidth = Math.Max(1, (int)Math.Round(pageWidth * scale));
            int bitmapHeight = Math.Max(1, (int)Math.Round(pageHeight * scale));

            // 格式 3 = FPDFBitmap_BGRx
            var bitmap = PDFiumCore.fpdfview.FPDFBitmapCreateEx(
                bitmapWidth, bitmapHeight,
                3,
                nint.Zero, 0);

            if (bitmap.__Instance == nint.Zero)
            {
                return null;
            }

            try
            {
                // 填充白色（BGRA uint = 0xFF_FF_FF_FF）
                PDFiumCore.fpdfview.FPDFBitmapFillRect(bitmap, 0, 0, bitmapWidth, bitmapHeight, uint.MaxValue);

                // 执行渲染
                PDFiumCore.fpdfview.FPDF_RenderPageBitmap(
                    bitmap, page,
                    0, 0, bitmapWidth, bitmapHeight,
                    0,  // rotate
                    0);

                var srcPtr = PDFiumCore.fpdfview.FPDFBitmapGetBuffer(bitmap);
                int stride = PDFiumCore.fpdfview.FPDFBitmapGetStride(bitmap);

                // Returns null when PDFium gives no usable buffer; the finally blocks still
                // destroy the bitmap and close the page.
                if (srcPtr == nint.Zero || stride <= 0)
                {
                    return null;
                }

                // 将 PDFium 缓冲区复制到 SKBitmap（BGRA 字节序）
                var result = new SKBitmap(bitmapWidth, bitmapHeight, SKColorType.Bgra8888, SKAlphaType.Unpremul);

                int rowBytes = bitmapWidth * 4;
                var dstPtr = result.GetPixels();

                // PDFium's stride can differ from width × 4 bytes: when it matches, the whole
                // image is copied in one go; otherwise each row is copied on its own and any
                // padding is skipped. Both paths go through a managed byte array because
                // Marshal.Copy only copies between managed arrays and pointers. At width 765,
                // rowBytes is 3060.
                if (stride == rowBytes)
                {
                    int totalBytes = stride * bitmapHeight;
                    var tmp = new byte[totalBytes];
                    Marshal.Copy(srcPtr, tmp, 0, totalBytes);
                    Marshal.Copy(tmp, 0, dstPtr, totalBytes);
                }
                else
                {
                    var tmp = new byte[rowBytes];
                    for (int y = 0; y < bitmapHeight; y++)
                    {
                        Marshal.Copy(nint.Add(srcPtr, y * stride), tmp, 0, rowBytes);
                        Marshal.Copy(tmp, 0, nint.Add(dstPtr, y * rowBytes), rowBytes);
                    }
                }

                // The pixels now live in the SKBitmap, so destroying the PDFium bitmap in the
                // finally below leaves the returned result intact; the caller must dispose it.
                return result;
            }
            finally
            {
                PDFiumCore.fpdfview.FPDFBitmapDestroy(bitmap);
            }
        }
        finally
        {
            PDFiumCore.fpdfview.FPDF_ClosePage(page);
        }
    }

    private void EnsureOpen()
    {
        if (_document == null || _document.__Instance == nint.Zero)
        {
            throw new InvalidOperationException("PDF 文档未打开。");
        }
    }

    /// <summary>
    /// A second call does nothing, because the document is cleared and the pin flag reset after
    /// each release.
    /// </summary>
    public void Dispose()
    {
        if (_document != null && _document.__Instance != nint.Zero)
        {
            PDFiumCore.fpdfview.FPDF_CloseDocument(_document);
            _document = null!;
        }

        // 释放固定的数据内存
        if (_pdfDataPinned)
        {
            _pdfDataHandle.Free();
            _pdfDataPinned = false;
        }
    }
}
