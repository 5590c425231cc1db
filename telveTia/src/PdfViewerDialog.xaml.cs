/*
 * Shows a PDF one page at a time, rendering each page to a SkiaSharp bitmap and painting it
 * centered on a canvas. The constructor opens the document and picks the start page, and the first
 * render waits for the Loaded event. The zoom and page buttons change _scale or _pageIndex and
 * call RenderCurrentPage. That method swaps the bitmap, updates the labels, resizes the canvas and
 * requests a repaint, which PageCanvas_PaintSurface draws. OnClosed releases the bitmap and the
 * document.
 */
using System.Windows;

namespace telveTia;

public partial class PdfViewerDialog : Window
{
    private PdfRenderService? _pdf;
    private int _pageIndex;
    private int _pageCount;
    private float _scale = 1f;
    /// <summary>
    /// Owned by this window: each render disposes the previous bitmap before storing the new one,
    /// and OnClosed disposes the last one.
    /// </summary>
    private SkiaSharp.SKBitmap? _pageBitmap;

    public PdfViewerDialog(string pdfPath, string title, int initialPage = 1)
    {
        InitializeComponent();
        TitleText.Text = title;
        try
        {
            _pdf = PdfRenderService.Open(pdfPath);
            _pageCount = _pdf.PageCount;
            // Turns the 1-based page into a 0-based index inside the document, e.g. initialPage 10
            // with 4 pages gives index 3, and 0 gives index 0.
            _pageIndex = Math.Clamp(initialPage - 1, 0, _pageCount - 1);
        }
        catch (Exception ex)
        {
            FriendlyDialog.ShowMessage(
                "无法打开 PDF",
                "这个 PDF 文件打不开。\n\n可能是文件已损坏，或它已被移动/删除。",
                FriendlyDialogKind.Error,
                ex.ToString());
            // _pdf stays null on this path, so every button handler and RenderCurrentPage return
            // early until the window closes itself once loaded.
            Loaded += (_, _) => Close();
            return;
        }

        Loaded += (_, _) => RenderCurrentPage();
    }

    private void RenderCurrentPage()
    {
        if (_pdf == null) return;
        _pageBitmap?.Dispose();
        // The result may be null; the canvas then keeps its previous size, and the paint handler
        // only clears it.
        _pageBitmap = _pdf.RenderPage(_pageIndex, _scale);
        PageText.Text = $"{_pageIndex + 1} / {_pageCount}";
        // Shows the rounded percentage, e.g. two zoom-ins give 1.5625, displayed as 156%.
        ZoomText.Text = $"{(int)Math.Round(_scale * 100)}%";
        if (_pageBitmap != null)
        {
            PageCanvas.Width = _pageBitmap.Width;
            PageCanvas.Height = _pageBitmap.Height;
        }
        PageCanvas.InvalidateVisual();
    }

    private void PageCanvas_PaintSurface(object? sender, SkiaSharp.Views.Desktop.SKPaintSurfaceEventArgs e)
    {
        var canvas = e.Surface.Canvas;
        canvas.Clear(SkiaSharp.SKColors.Transparent);
        if (_pageBitmap == null) return;
        var info = e.Info;
        // 居中绘制
        var dx = (info.Width - _pageBitmap.Width) / 2f;
        var dy = (info.Height - _pageBitmap.Height) / 2f;
        var src = new SkiaSharp.SKRect(0, 0, _pageBitmap.Width, _pageBitmap.Height);
        var dst = new SkiaSharp.SKRect(dx, dy, dx + _pageBitmap.Width, dy + _pageBitmap.Height);
        canvas.DrawBitmap(_pageBitmap, src, dst, null);
        // 页面边框
        using var border = new SkiaSharp.SKPaint { Color = new SkiaSharp.SKColor(221, 221, 221), Style = SkiaSharp.SKPaintStyle.Stroke, StrokeWidth = 1 };
        canvas.DrawRect(dst, border);
    }

    private void ZoomIn_Click(object sender, RoutedEventArgs e)
    {
        if (_pdf == null) return;
        // Each step multiplies by 1.25 (1 → 1.25 → 1.5625 …) and stops at 8×.
        _scale = Math.Min(_scale * 1.25f, 8f);
        RenderCurrentPage();
    }

    private void ZoomOut_Click(object sender, RoutedEventArgs e)
    {
        if (_pdf == null) return;
        // Divides by the same factor as zoom-in, so the steps retrace it exactly, with a floor of
        // 0.25×.
        _scale = Math.Max(_scale / 1.25f, 0.25f);
        RenderCurrentPage();
    }

    private void PrevPage_Click(object sender, RoutedEventArgs e)
    {
        if (_pdf == null) return;
        // Stays on the first page instead of wrapping around; NextPage_Click likewise stops at the
        // last page.
        if (_pageIndex > 0) { _pageIndex--; RenderCurrentPage(); }
    }

    private void NextPage_Click(object sender, RoutedEventArgs e)
    {
        if (_pdf == null) return;
        if (_pageIndex < _pageCount - 1) { _pageIndex++; RenderCurrentPage(); }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    protected override void OnClosed(EventArgs e)
    {
        // The bitmap is released before the document that produced it, and both fields are nulled
        // so later handlers see nothing to use.
        _pageBitmap?.Dispose();
        _pageBitmap = null;
        _pdf?.Dispose();
        _pdf = null;
        base.OnClosed(e);
    }
}
