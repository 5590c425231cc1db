/*
 * Checks PdfRenderService against small PDFs written byte by byte into a temp folder for each
 * test: a one-page document with a red rectangle, a document with an empty page tree, and a file
 * that is not a PDF at all. WritePdf lays out numbered objects, records the byte offset of each
 * one and emits a matching xref table and trailer, so the generated files parse as well-formed
 * PDFs. The tests cover opening, page count and size, rendering at a scale, out-of-range pages,
 * and calls after Dispose.
 */
using System.Text;
using SkiaSharp;
using telveTia;
using Xunit;

namespace telveTia.Tests.Pdf;

public sealed class PdfRenderServiceTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so each test gets its own folder, and
    /// Dispose deletes it recursively.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("telveTia_pdf_").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>Writes a PDF of the given objects (numbered from 1, object 1 the catalog) with a correct xref.</summary>
    private string WritePdf(string name, params string[] objects)
    {
        var sb = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (int i = 0; i < objects.Length; i++)
        {
            // The offset is taken before the object is appended, so the xref entry points at its
            // "N 0 obj" header. The builder length equals the byte offset only because the text is
            // pure ASCII, as it is written below.
            offsets.Add(sb.Length);
            sb.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        int xref = sb.Length;
        // Entry 0 is the head of the free list, so Size is the object count plus one. For the
        // four-object page this gives the subsection header "0 5".
        sb.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        // Each xref line is exactly 20 bytes: a 10-digit offset, a 5-digit generation, the n flag,
        // then a space and a newline.
        foreach (int o in offsets) sb.Append($"{o:D10} 00000 n \n");
        sb.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        string path = Path.Combine(_dir, name);
        File.WriteAllBytes(path, Encoding.ASCII.GetBytes(sb.ToString()));
        return path;
    }

    /// <summary>One 200 x 100 pt page whose lower-left quarter is filled red.</summary>
    private string WriteRedCornerPdf()
    {
        // Sets the fill colour to red and fills a rectangle at the origin, 100 wide and 50 high,
        // which is half of each side of the 200 x 100 MediaBox. /Length below counts these
        // characters.
        const string content = "1 0 0 rg 0 0 100 50 re f";
        return WritePdf("page.pdf",
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 100] /Contents 4 0 R >>",
            $"<< /Length {content.Length} >>\nstream\n{content}\nendstream");
    }

    [Fact]
    public void OpenAndRender_DrawsThePage()
    {
        using var pdf = PdfRenderService.Open(WriteRedCornerPdf());
        Assert.Equal(1, pdf.PageCount);
        Assert.Equal((200d, 100d), pdf.GetPageSize(0));

        // At scale 2 the 200 x 100 pt page becomes 400 x 200 pixels. PDF y runs upward while
        // bitmap rows run downward, so the box at PDF y 0..50 lands in rows 100..199 and columns
        // 0..199. Pixel (50,150) is inside it; (50,50) and (350,150) are outside.
        using var bmp = pdf.RenderPage(0, 2f);
        Assert.NotNull(bmp);
        Assert.Equal((400, 200), (bmp!.Width, bmp.Height));
        Assert.Equal(new SKColor(255, 0, 0), bmp.GetPixel(50, 150));   // lower left: the red box
        Assert.Equal(new SKColor(255, 255, 255), bmp.GetPixel(50, 50)); // upper left: white fill
        Assert.Equal(new SKColor(255, 255, 255), bmp.GetPixel(350, 150));
    }

    [Fact]
    public void Open_CorruptFileGivesFormatError()
    {
        string path = Path.Combine(_dir, "bad.pdf");
        File.WriteAllText(path, "this is not a pdf");
        var ex = Assert.Throws<InvalidOperationException>(() => PdfRenderService.Open(path));
        Assert.Contains("错误码 3", ex.Message);
    }

    [Fact]
    public void Open_RejectsMissingAndPagelessFiles()
    {
        Assert.Throws<FileNotFoundException>(() => PdfRenderService.Open(Path.Combine(_dir, "none.pdf")));
        Assert.Throws<FileNotFoundException>(() => PdfRenderService.Open(""));

        string empty = WritePdf("empty.pdf",
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [] /Count 0 >>");
        var ex = Assert.Throws<InvalidOperationException>(() => PdfRenderService.Open(empty));
        Assert.Contains("不包含任何页面", ex.Message);
    }

    [Fact]
    public void Pages_OutOfRangeScaleAndDispose()
    {
        var pdf = PdfRenderService.Open(WriteRedCornerPdf());
        // Pages outside 0..PageCount-1 make RenderPage return null, while GetPageSize throws for
        // the same index.
        Assert.Null(pdf.RenderPage(1, 1f));
        Assert.Null(pdf.RenderPage(-1, 1f));
        Assert.Throws<ArgumentOutOfRangeException>(() => pdf.GetPageSize(1));

        // A scale of zero or less renders at 1.
        using (var bmp = pdf.RenderPage(0, 0f))
            Assert.Equal((200, 100), (bmp!.Width, bmp.Height));

        // A second Dispose is accepted; after disposal both calls throw InvalidOperationException.
        pdf.Dispose();
        pdf.Dispose();
        Assert.Throws<InvalidOperationException>(() => pdf.RenderPage(0, 1f));
        Assert.Throws<InvalidOperationException>(() => pdf.GetPageSize(0));
    }
}
