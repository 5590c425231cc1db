/*
 * Checks what BoardRenderer draws by giving each element's content its own colour and finding the
 * pixels of that colour in the output. A full-page render is checked against element rectangles
 * mapped to pixels by ToPixels. Text heights from MeasureTextContentHeight are compared with the
 * editor's TextLayout. Editing selections are drawn through BoardRenderer's static EditingTextId
 * and EditingTextOverrides. Because those are static, the collection turns off parallel runs, and
 * each test removes its override in a finally block so the next test starts clean.
 */
using Elvavio.Engine;
using Elvavio.Engine.Core;
using Elvavio.Engine.Document;
using Elvavio.Engine.MindMap;
using Elvavio.Engine.Rendering;
using Elvavio.TextEditor;
using SkiaSharp;
using Xunit;
using EngineRun = Elvavio.Engine.Document.TextRun;
using EditorRun = Elvavio.TextEditor.TextRun;

namespace telveTia.Tests.Engine;

/// <summary>BoardRenderer's editing overrides are static and entering teaching mode clears them, so these tests run alone.</summary>
[CollectionDefinition("renderer statics", DisableParallelization = true)]
public sealed class RendererStaticsCollection { }

/// <summary>The engine's rendering job: a page with text, shapes, tables and mind maps drawn to a bitmap.</summary>
[Collection("renderer statics")]
public class RenderingTests
{
    /// <summary>
    /// Both the canvas size and the bitmap size, in world units and in pixels.
    /// </summary>
    private const int Size = 1000;
    /// <summary>
    /// The colours differ by at least 120 on some channel, so PixelsOf, which allows less than 30
    /// per channel, never matches one colour with another.
    /// </summary>
    private static readonly SKColor Red = new(220, 0, 0), Blue = new(0, 0, 220), Green = new(0, 150, 0),
        Purple = new(128, 0, 128), Orange = new(255, 120, 0);

    /// <summary>
    /// Only the canvas size is set; RenderPageToBitmap fits the page into the bitmap size it is
    /// given.
    /// </summary>
    private static BoardEngine NewEngine()
    {
        var engine = new BoardEngine();
        engine.Viewport.SetCanvasSize(Size, Size);
        return engine;
    }

    /// <summary>
    /// Element colours are fully opaque, so the drawn glyph cores keep the exact RGB that PixelsOf
    /// searches for.
    /// </summary>
    private static ColorRgba Rgba(SKColor c) => ColorRgba.FromArgb(255, c.Red, c.Green, c.Blue);

    /// <summary>Maps a world rectangle to pixels the way RenderPageToBitmap fits the page into the bitmap.</summary>
    private static SKRect ToPixels(Bounds b)
    {
        // A separate viewport with no fit scale or margin and equal 1000 canvas and view sizes
        // maps world coordinates to bitmap pixels one to one.
        var vp = new Viewport { MinFitScale = 0, FitMargin = 0 };
        vp.SetCanvasSize(Size, Size);
        vp.SetViewportSize(Size, Size);
        var tl = vp.ToScreen(b.Left, b.Top);
        var br = vp.ToScreen(b.Right, b.Bottom);
        return new SKRect(tl.X, tl.Y, br.X, br.Y);
    }

    /// <summary>Pixels within a small distance of <paramref name="c"/> (glyph cores, not their antialiased edges).</summary>
    private static List<SKPoint> PixelsOf(SKBitmap bmp, SKColor c)
    {
        // A pixel's index turns into coordinates as x = i % Width and y = i / Width; for example,
        // index 2503 in a 1000-wide bitmap is (503, 2).
        var found = new List<SKPoint>();
        var pixels = bmp.Pixels;
        for (int i = 0; i < pixels.Length; i++)
        {
            var p = pixels[i];
            // The strict limit of under 30 per channel drops antialiased edge pixels that are
            // blended with the background.
            if (Math.Abs(p.Red - c.Red) < 30 && Math.Abs(p.Green - c.Green) < 30 && Math.Abs(p.Blue - c.Blue) < 30)
                found.Add(new SKPoint(i % bmp.Width, i / bmp.Width));
        }
        return found;
    }

    private static void AssertAllInside(List<SKPoint> points, SKRect rect)
    {
        // NotEmpty comes first because Assert.All passes on an empty list, so a colour that was
        // never drawn would slip through.
        Assert.NotEmpty(points);
        // A 2-pixel margin allows for rounding where the element's edge meets the pixel grid.
        var inflated = SKRect.Inflate(rect, 2, 2);
        Assert.All(points, p => Assert.True(inflated.Contains(p), $"{p} outside {rect}"));
    }

    [Fact]
    public void RenderPageToBitmap_draws_styled_runs_shape_text_table_cells_and_mind_map_nodes_in_place()
    {
        var engine = NewEngine();
        var textBounds = new Bounds(50, 50, 550, 200);
        var text = engine.InsertText(textBounds, "Red Blue", 48f);
        // Each run has its own colour, and the second run is larger and bold, so its pixels can be
        // told apart from the first run's.
        text.Runs = [new EngineRun { Text = "Red ", Color = Rgba(Red) }, new EngineRun { Text = "Blue", Color = Rgba(Blue), FontSize = 60f, Bold = true }];

        var shape = engine.InsertShape(ShapeKind.Rectangle, [new PointF2(600, 50), new PointF2(950, 250)]);
        shape.Text = "Shape";
        shape.TextColor = Rgba(Green);
        shape.TextFontSize = 40f;

        var table = engine.InsertTable(new Bounds(50, 300, 550, 500), 2, 2, ["A1", "B1", "A2", "B2"]);
        table.Color = Rgba(Purple);

        var root = new MindMapNode("Root") { TextColor = Rgba(Orange) };
        root.AddChild("Kid").TextColor = Rgba(Orange);
        var mindMap = engine.AddMindMap(root, MindMapLayoutKind.Right, new Bounds(50, 600, 950, 950));

        // The page is rendered through the engine's own full-page path, not through the on-screen
        // viewport.
        using var bmp = engine.RenderPageToBitmap(engine.Document.CurrentPage, Size, Size, false);
        Assert.NotNull(bmp);
        // The page fills the bitmap: no grey band of the viewport's fit margin around it.
        Assert.NotEqual(engine.Renderer.ViewportBackground, bmp.GetPixel(1, 1));

        // The two runs keep their own colours, in order, inside the text box.
        var red = PixelsOf(bmp, Red);
        var blue = PixelsOf(bmp, Blue);
        AssertAllInside(red, ToPixels(textBounds));
        AssertAllInside(blue, ToPixels(textBounds));
        // Every red pixel lies left of every blue pixel, which shows the runs are drawn in order
        // on one line.
        Assert.True(red.Max(p => p.X) < blue.Min(p => p.X));

        // Shape text is centred in the shape.
        var shapeRect = ToPixels(shape.GetBounds());
        var green = PixelsOf(bmp, Green);
        AssertAllInside(green, shapeRect);
        // The centre of the green pixels' extent must be within 10 pixels of the shape's centre
        // horizontally and 15 vertically.
        Assert.InRange((green.Min(p => p.X) + green.Max(p => p.X)) / 2, shapeRect.MidX - 10, shapeRect.MidX + 10);
        Assert.InRange((green.Min(p => p.Y) + green.Max(p => p.Y)) / 2, shapeRect.MidY - 15, shapeRect.MidY + 15);

        // Every table cell shows its text.
        var tableRect = ToPixels(table.GetBounds());
        var purple = PixelsOf(bmp, Purple);
        AssertAllInside(purple, tableRect);
        for (int r = 0; r < 2; r++)
            for (int c = 0; c < 2; c++)
            {
                // The table rectangle is split into equal quarters, and each one must hold some
                // purple text.
                var cell = SKRect.Create(tableRect.Left + c * tableRect.Width / 2, tableRect.Top + r * tableRect.Height / 2,
                    tableRect.Width / 2, tableRect.Height / 2);
                Assert.Contains(purple, p => cell.Contains(p));
            }

        // Both mind-map nodes show their text inside their cards.
        var orange = PixelsOf(bmp, Orange);
        foreach (var (id, pos) in mindMap.LayoutNodes())
        {
            var node = mindMap.FindNode(id)!;
            // A node's card starts at its laid-out position and spans its Width and Height times
            // the mind map's Scale.
            var card = ToPixels(new Bounds(pos.X, pos.Y, pos.X + node.Width * mindMap.Scale, pos.Y + node.Height * mindMap.Scale));
            Assert.Contains(orange, p => card.Contains(p));
        }
        // Two positions, the root and its one child, are laid out.
        Assert.Equal(2, mindMap.LayoutNodes().Count);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void MeasureTextContentHeight_grows_with_wrapped_lines_and_counts_the_line_after_a_final_newline(bool rich)
    {
        // With rich set, the string is split after two characters into a plain run and an italic
        // run, so the run-based measuring path is used.
        static TextElement Text(string s, bool rich) => new()
        {
            FontSize = 20f,
            Text = s,
            Runs = rich ? [new EngineRun { Text = s[..2] }, new EngineRun { Text = s[2..], Italic = true }] : [],
        };
        var words = string.Join(" ", Enumerable.Repeat("word", 20));

        // A width of 100000 stops wrapping; 120 makes the twenty repeated words wrap onto several
        // lines.
        float oneLine = BoardRenderer.MeasureTextContentHeight(Text(words, rich), 1f, 100000f);
        float wrapped = BoardRenderer.MeasureTextContentHeight(Text(words, rich), 1f, 120f);
        float lines = wrapped / oneLine;
        Assert.True(lines >= 3f, $"{lines} lines");
        // The ratio must be a whole number of at least 3, so the height is the line count times
        // one fixed line height.
        Assert.Equal(MathF.Round(lines), lines, 3);

        // Like the editor's layout, a final newline opens one more (empty) line.
        float withNewline = BoardRenderer.MeasureTextContentHeight(Text("ab\n", rich), 1f, 100000f);
        float withoutNewline = BoardRenderer.MeasureTextContentHeight(Text("abc", rich), 1f, 100000f);
        var editor = TextLayout.Measure("ab\n", null, new EditorRun("", 20f), 100000f);
        Assert.Equal(editor.Lines.Count, withNewline / withoutNewline, 3);
    }

    [Fact]
    public void Editing_selection_spans_the_same_width_as_the_editor_layout_of_the_line()
    {
        var engine = NewEngine();
        engine.Renderer.RenderTextElements = true;
        // The default typeface is set on the element and passed to TextLayout, so the renderer and
        // the editor measure the same font.
        var family = SKTypeface.Default.FamilyName;
        var text = engine.InsertText(new Bounds(100, 100, 900, 300), "Willow ii, MM", 40f);
        text.FontFamily = family;

        using var bmp = new SKBitmap(Size, Size);
        using (var canvas = new SKCanvas(bmp))
        {
            engine.Viewport.SetViewportSize(Size, Size);
            // The override selects all the text in pure green with no border, so the highlight is
            // the only green in the bitmap.
            BoardRenderer.EditingTextId = text.Id;
            BoardRenderer.EditingTextOverrides[text.Id] = new BoardRenderer.TextEditOverride
            {
                Text = text.Text,
                SelectionStart = 0,
                SelectionLength = text.Text.Length,
                SelectionColor = new SKColor(0, 255, 0),
                SelectionBorderColor = null,
            };
            try { engine.Render(new RenderContext(canvas, engine.Viewport)); }
            finally
            {
                // The static override is removed even if Render throws, so it cannot leak into
                // other tests.
                BoardRenderer.EditingTextOverrides.Remove(text.Id);
                BoardRenderer.EditingTextId = null;
            }
        }

        var selection = PixelsOf(bmp, new SKColor(0, 255, 0));
        // The width is counted inclusively, from the first green column to the last.
        float selectionWidth = selection.Max(p => p.X) - selection.Min(p => p.X) + 1;
        // The editor is measured at the on-screen font size, 40 × Scale, because the highlight is
        // drawn in screen pixels.
        var editor = TextLayout.Measure(text.Text, null, new EditorRun("", 40f * engine.Viewport.Scale, family), 0f);
        Assert.Single(editor.Lines);
        // The highlight may be at most 2 pixels wider or narrower than the editor's line width.
        Assert.InRange(selectionWidth, editor.Lines[0].Width - 2f, editor.Lines[0].Width + 2f);
    }

    [Fact]
    public void Editing_selection_of_a_later_plain_line_is_drawn_on_that_line()
    {
        var engine = NewEngine();
        engine.Renderer.RenderTextElements = true;
        var text = engine.InsertText(new Bounds(100, 100, 900, 400), "first\nsecond", 40f);
        // Runs are cleared so the plain-text drawing path is used.
        text.Runs = [];

        using var bmp = new SKBitmap(Size, Size);
        using (var canvas = new SKCanvas(bmp))
        {
            engine.Viewport.SetViewportSize(Size, Size);
            BoardRenderer.EditingTextId = text.Id;
            // "first\n" is 6 characters, so a selection from 6 with length 6 covers exactly
            // "second".
            BoardRenderer.EditingTextOverrides[text.Id] = new BoardRenderer.TextEditOverride
            {
                Text = text.Text,
                SelectionStart = 6,
                SelectionLength = 6,
                SelectionColor = new SKColor(0, 255, 0),
                SelectionBorderColor = null,
            };
            try { engine.Render(new RenderContext(canvas, engine.Viewport)); }
            finally
            {
                BoardRenderer.EditingTextOverrides.Remove(text.Id);
                BoardRenderer.EditingTextId = null;
            }
        }

        var selection = PixelsOf(bmp, new SKColor(0, 255, 0));
        Assert.NotEmpty(selection);
        float lineHeight = 40f * engine.Viewport.Scale;
        float top = engine.Viewport.ToScreen(0, text.GetBounds().Top).Y;
        // Every highlighted pixel must lie more than one line height (40 × Scale) below the text's
        // top, which puts it on the second line.
        Assert.True(selection.Min(p => p.Y) > top + lineHeight, $"selection starts at {selection.Min(p => p.Y)}, text at {top}");
    }
}
