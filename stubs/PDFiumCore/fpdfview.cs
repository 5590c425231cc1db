// Stand-in binding for the PDFiumCore package (not served by any registry here): the pdfium calls
// that PdfRenderService makes, as P/Invokes into the native pdfium of bblanchon.PDFium.Linux/Win32.
using System.Runtime.InteropServices;

#pragma warning disable CS8981 // lower-case class name, as PdfRenderService calls it

namespace PDFiumCore;

public sealed class FpdfDocumentT { public readonly nint __Instance; public FpdfDocumentT(nint p) => __Instance = p; }
public sealed class FpdfPageT { public readonly nint __Instance; public FpdfPageT(nint p) => __Instance = p; }
public sealed class FpdfBitmapT { public readonly nint __Instance; public FpdfBitmapT(nint p) => __Instance = p; }

public static class fpdfview
{
    private const string Lib = "pdfium";

    [DllImport(Lib, EntryPoint = "FPDF_InitLibrary")] private static extern void InitLibrary();
    [DllImport(Lib, EntryPoint = "FPDF_LoadMemDocument")] private static extern nint LoadMemDocument(nint data, int size, [MarshalAs(UnmanagedType.LPUTF8Str)] string? password);
    [DllImport(Lib, EntryPoint = "FPDF_GetLastError")] private static extern CULong GetLastError();
    [DllImport(Lib, EntryPoint = "FPDF_GetPageCount")] private static extern int GetPageCount(nint doc);
    [DllImport(Lib, EntryPoint = "FPDF_LoadPage")] private static extern nint LoadPage(nint doc, int index);
    [DllImport(Lib, EntryPoint = "FPDF_GetPageWidthF")] private static extern float GetPageWidthF(nint page);
    [DllImport(Lib, EntryPoint = "FPDF_GetPageHeightF")] private static extern float GetPageHeightF(nint page);
    [DllImport(Lib, EntryPoint = "FPDF_ClosePage")] private static extern void ClosePage(nint page);
    [DllImport(Lib, EntryPoint = "FPDF_CloseDocument")] private static extern void CloseDocument(nint doc);
    [DllImport(Lib, EntryPoint = "FPDF_RenderPageBitmap")] private static extern void RenderPageBitmap(nint bitmap, nint page, int x, int y, int w, int h, int rotate, int flags);
    [DllImport(Lib, EntryPoint = "FPDFBitmap_CreateEx")] private static extern nint BitmapCreateEx(int w, int h, int format, nint buffer, int stride);
    [DllImport(Lib, EntryPoint = "FPDFBitmap_FillRect")] private static extern int BitmapFillRect(nint bitmap, int x, int y, int w, int h, CULong color);
    [DllImport(Lib, EntryPoint = "FPDFBitmap_GetBuffer")] private static extern nint BitmapGetBuffer(nint bitmap);
    [DllImport(Lib, EntryPoint = "FPDFBitmap_GetStride")] private static extern int BitmapGetStride(nint bitmap);
    [DllImport(Lib, EntryPoint = "FPDFBitmap_Destroy")] private static extern void BitmapDestroy(nint bitmap);

    public static void FPDF_InitLibrary() => InitLibrary();
    /// <summary>
    /// A failed load still gives a non-null FpdfDocumentT whose __Instance is zero in this stub,
    /// unlike PDFiumCore, whose generated wrapper gives null for a null native pointer;
    /// FPDF_LoadPage and FPDFBitmapCreateEx behave the same way here.
    /// </summary>
    public static FpdfDocumentT FPDF_LoadMemDocument(nint data, int size, string? password) => new(LoadMemDocument(data, size, password));
    public static uint FPDF_GetLastError() => (uint)GetLastError().Value;
    public static int FPDF_GetPageCount(FpdfDocumentT doc) => GetPageCount(doc.__Instance);
    public static FpdfPageT FPDF_LoadPage(FpdfDocumentT doc, int index) => new(LoadPage(doc.__Instance, index));
    public static float FPDF_GetPageWidthF(FpdfPageT page) => GetPageWidthF(page.__Instance);
    public static float FPDF_GetPageHeightF(FpdfPageT page) => GetPageHeightF(page.__Instance);
    public static void FPDF_ClosePage(FpdfPageT page) => ClosePage(page.__Instance);
    public static void FPDF_CloseDocument(FpdfDocumentT doc) => CloseDocument(doc.__Instance);
    public static void FPDF_RenderPageBitmap(FpdfBitmapT bitmap, FpdfPageT page, int x, int y, int w, int h, int rotate, int flags)
        => RenderPageBitmap(bitmap.__Instance, page.__Instance, x, y, w, h, rotate, flags);
    public static FpdfBitmapT FPDFBitmapCreateEx(int w, int h, int format, nint buffer, int stride) => new(BitmapCreateEx(w, h, format, buffer, stride));
    public static int FPDFBitmapFillRect(FpdfBitmapT bitmap, int x, int y, int w, int h, uint color) => BitmapFillRect(bitmap.__Instance, x, y, w, h, new CULong(color));
    public static nint FPDFBitmapGetBuffer(FpdfBitmapT bitmap) => BitmapGetBuffer(bitmap.__Instance);
    public static int FPDFBitmapGetStride(FpdfBitmapT bitmap) => BitmapGetStride(bitmap.__Instance);
    public static void FPDFBitmapDestroy(FpdfBitmapT bitmap) => BitmapDestroy(bitmap.__Instance);
}
