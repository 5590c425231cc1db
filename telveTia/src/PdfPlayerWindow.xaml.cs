/*
 * Shows one page of a PDF at a time, rendered through PdfRenderService into an SKBitmap that a
 * Skia canvas draws centred. The constructor opens the file and sets the start page; every page
 * change or zoom re-renders the whole page at the new scale and replaces the previous bitmap. If
 * opening fails, the user sees an error dialog and the window closes as soon as it loads. Closing
 * releases the bitmap and then the document.
 */
using System;
using System.Windows;
using System.Windows.Input;
using SkiaSharp;
using SkiaSharp.Views.Desktop;
using SkiaSharp.Views.WPF;

namespace telveTia;

/// <summary>PDF 播放器窗口。</summary>
public partial class PdfPlayerWindow : Window
{
    private PdfRenderService? _pdf;
    private int _pageIndex;
    private int _pageCount;
    private SKBitmap? _pageBitmap;
    private float _scale = 1f;

    public PdfPlayerWindow(string pdfPath, string title, int initialPage = 1)
    {
        InitializeComponent();

        try
        {
            _pdf = PdfRenderService.Open(pdfPath);
            _pageCount = _pdf.PageCount;
            // initialPage is 1-based; Open never returns a document with zero pages, so the clamp
            // range is valid, and page 0 or 99 on a 10-page file becomes index 0 or 9.
            _pageIndex = Math.Clamp(initialPage - 1, 0, _pageCount - 1);
        }
        catch (Exception ex)
        {
            FriendlyDialog.ShowMessage("无法打开 PDF",
                "这个 PDF 文件打不开。\n\n可能是文件已损坏，或它已被移动/删除。",
                FriendlyDialogKind.Error, ex.ToString());
            // Closing is deferred to Loaded, and _pdf stays null, so every rendering and paging
            // method returns early until then.
            Loaded += (_, _) => Close();
            return;
        }

        Loaded += (_, _) =>
        {
            RenderCurrentPage();
            Focus();
        };

        // 键盘支持
        PreviewKeyDown += (_, e) =>
        {
            switch (e.Key)
            {
                case Key.Escape:
                    Close();
                    e.Handled = true;
                    break;
                case Key.PageUp:
                case Key.Left:
                    PrevPage();
                    e.Handled = true;
                    break;
                case Key.PageDown:
                case Key.Right:
                    NextPage();
                    e.Handled = true;
                    break;
            }
        };
    }

    /// <summary>以当前缩放比例渲染 PDF 页面</summary>
    private void RenderCurrentPage()
    {
        if (_pdf == null)
        {
            return;
        }

        // The old bitmap is disposed before the next one is rendered; if RenderPage returns null,
        // the canvas keeps its old size and paints nothing.
        _pageBitmap?.Dispose();
        _pageBitmap = _pdf.RenderPage(_pageIndex, _scale);

        // 更新页码与缩放比例
        PageText.Text = $"{_pageIndex + 1} / {_pageCount}";
        ZoomText.Text = $"{(int)Math.Round(_scale * 100)}%";

        if (_pageBitmap != null)
        {
            PageCanvas.Width = _pageBitmap.Width;
            PageCanvas.Height = _pageBitmap.Height;
        }

        PageCanvas.InvalidateVisual();
    }

    private void PageCanvas_PaintSurface(object? sender, SKPaintSurfaceEventArgs e)
    {
        var canvas = e.Surface.Canvas;
        canvas.Clear(SKColors.Transparent);

        if (_pageBitmap == null)
        {
            return;
        }

        // 居中绘制当前 PDF 页
        float dx = (e.Info.Width - _pageBitmap.Width) / 2f;
        // With a 1000-pixel-wide surface and a 612-pixel-wide page, dx is 194; if the surface is
        // smaller than the bitmap, the offsets go negative and the page is cropped evenly on both
        // sides.
        float dy = (e.Info.Height - _pageBitmap.Height) / 2f;
        var src = new SKRect(0, 0, _pageBitmap.Width, _pageBitmap.Height);
        var dst = new SKRect(dx, dy, dx + _pageBitmap.Width, dy + _pageBitmap.Height);
        canvas.DrawBitmap(_pageBitmap, src, dst);

        // 细边框
        using var shadowPaint = new SKPaint
        {
            Color = new SKColor(0xCC, 0xCC, 0xCC),
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 1f
        };
        canvas.DrawRect(dst, shadowPaint);
    }

    // ---------- 顶部工具条 ----------

    private void ZoomIn_Click(object sender, RoutedEventArgs e)
    {
        // Each step multiplies by 1.25 up to 8 (800%), and zooming out divides down to 0.25. From
        // 1, zooming out gives 0.8, 0.64, 0.512 and so on, and the seventh step, 0.2097, is
        // clamped to 0.25.
        _scale = Math.Min(_scale * 1.25f, 8f);
        RenderCurrentPage();
    }

    private void ZoomOut_Click(object sender, RoutedEventArgs e)
    {
        _scale = Math.Max(_scale / 1.25f, 0.25f);
        RenderCurrentPage();
    }

    private void PrevPage_Click(object sender, RoutedEventArgs e) => PrevPage();

    private void NextPage_Click(object sender, RoutedEventArgs e) => NextPage();

    private void PrevPage()
    {
        if (_pdf == null)
        {
            return;
        }

        if (_pageIndex > 0)
        {
            _pageIndex--;
            RenderCurrentPage();
        }
    }

    private void NextPage()
    {
        if (_pdf == null)
        {
            return;
        }

        if (_pageIndex < _pageCount - 1)
        {
            _pageIndex++;
            RenderCurrentPage();
        }
    }

    private void Exit_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        _pageBitmap?.Dispose();
        _pageBitmap = null;
        _pdf?.Dispose();
        _pdf = null;
        base.OnClosed(e);
    }
}
