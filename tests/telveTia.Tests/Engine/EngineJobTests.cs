/*
 * End-to-end tests of the board engine, each building a fresh engine through the shared helpers
 * and checking one job. The jobs are page handling, pen shape recognition, inserting each kind of
 * element, moving, resizing and rotating through handles, spacing snap, undo and redo, the .zrboke
 * round trip, PPTX import, the icon store, teaching-mode annotations and GIF animation. Points are
 * given in page coordinates and turned into screen points with the viewport's ToScreen, as pointer
 * input would be. The PPTX and GIF inputs are built in code, so each test controls exactly what
 * the file holds.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using Elvavio.Engine.Core;
using Elvavio.Engine.Document;
using Elvavio.Engine.Media;
using Elvavio.Engine.MindMap;
using Elvavio.Engine.Persistence;
using Elvavio.Engine.Rendering;
using SkiaSharp;
using Xunit;
using static telveTia.Tests.Engine.EngineTestSupport;
using A = DocumentFormat.OpenXml.Drawing;
using P = DocumentFormat.OpenXml.Presentation;

namespace telveTia.Tests.Engine;

/// <summary>One test per job of the engine, driven through BoardEngine as the program drives it.</summary>
public class EngineJobTests
{
    [Fact]
    public void Pages_are_added_moved_visited_and_removed()
    {
        var engine = NewEngine();
        var first = engine.Document.CurrentPage;
        // Each AddPage makes the new page current, so after two additions the third one is
        // current.
        var second = engine.AddPage("二");
        var third = engine.AddPage("三");
        Assert.Same(third, engine.Document.CurrentPage);

        // MovePage(2, 0) takes the page at index 2 to the front: first, second, third becomes
        // third, first, second.
        Assert.True(engine.MovePage(2, 0));
        Assert.Equal(new[] { third, first, second }, engine.Document.Pages);

        Assert.True(engine.GoToPage(second));
        Assert.Same(second, engine.Document.CurrentPage);

        // The current page is removed here, and the current page must then still be one of the
        // remaining pages.
        Assert.True(engine.RemovePage(second));
        Assert.Equal(new[] { third, first }, engine.Document.Pages);
        Assert.Contains(engine.Document.CurrentPage, engine.Document.Pages);
    }

    [Fact]
    public void A_pen_stroke_drawn_as_a_box_is_smoothed_and_recognised_as_a_rectangle()
    {
        var engine = NewEngine();
        engine.CurrentTool = ToolType.Pen;
        engine.CurrentColor = ColorRgba.Blue;
        // Five points tracing a closed box 300 wide and 200 tall, ending where it started.
        var p = new[] { new PointF2(100, 100), new PointF2(400, 100), new PointF2(400, 300), new PointF2(100, 300), new PointF2(100, 100) };

        Draw(engine, Trace(3, p));

        // The stroke is replaced by a single recognised shape that keeps the pen colour.
        var shape = Assert.IsType<ShapeElement>(Assert.Single(engine.Document.CurrentPage.Elements));
        Assert.Equal(ShapeKind.Rectangle, shape.Kind);
        Assert.Equal(ColorRgba.Blue, shape.Color);
        var b = Box(shape);
        // The ranges allow each edge to land up to 5 units outside or 25 inside the drawn 100–400
        // by 100–300 box.
        Assert.InRange(b.Left, 95, 125);
        Assert.InRange(b.Right, 375, 405);
        Assert.InRange(b.Top, 95, 125);
        Assert.InRange(b.Bottom, 275, 305);
    }

    [Fact]
    public void Every_kind_of_element_is_inserted_on_the_current_page()
    {
        var engine = NewEngine();
        var dir = TempDir();
        var pdfPath = Path.Combine(dir, "讲义.pdf");
        // Four bytes are written as the file's content; the page count is passed to InsertPdf
        // directly.
        File.WriteAllBytes(pdfPath, [0x25, 0x50, 0x44, 0x46]);

        var shape = engine.InsertShape(ShapeKind.Star, [new PointF2(10, 10), new PointF2(110, 110)]);
        var text = engine.InsertText(new Bounds(200, 10, 500, 80), "你好", 30f);
        var image = engine.InsertImage(Png(SKColors.Red), "red.png", new Bounds(10, 200, 60, 250));
        // The arguments 2 and 3 give six cells; the two texts fill the first two, and the rest
        // read as empty.
        var table = engine.InsertTable(new Bounds(200, 200, 400, 300), 2, 3, ["a", "b"]);
        // Fill components 200, 0, 0 become an opaque colour with alpha 255.
        var icon = engine.AddIcon(new IconInfo { ShapeKind = (int)ShapeKind.Heart, FillR = 200, FillG = 0, FillB = 0 }, new Bounds(500, 200, 560, 260));
        var mindMap = engine.AddMindMap(new MindMapNode("中心"), MindMapLayoutKind.Right, new Bounds(10, 400, 300, 500));
        var button = engine.InsertVideoButton(new Bounds(600, 10, 700, 50));
        var pdf = engine.InsertPdf(pdfPath, new Bounds(600, 400, 800, 600), pageCount: 3);

        // Elements are appended to the current page in insertion order, whatever their kind.
        Assert.Equal(new BoardElement[] { shape, text, image, table, icon, mindMap, button, pdf }, engine.Document.CurrentPage.Elements);
        Assert.Equal(ShapeKind.Star, shape.Kind);
        Assert.Equal(6, table.Cells.Count);
        Assert.Equal(["a", "b", "", "", "", ""], table.Cells.Select(c => c.Text ?? ""));
        Assert.Equal(Png(SKColors.Red), engine.Assets.LoadImage(image.Source));
        Assert.Equal(ColorRgba.FromArgb(255, 200, 0, 0), icon.FillColor);
        // DisplayName is the file name without its extension.
        Assert.Equal("讲义", pdf.DisplayName);
        Assert.Equal(3, pdf.PageCount);
        // The video button gets some default text when none is given.
        Assert.False(string.IsNullOrEmpty(button.ButtonText));
    }

    [Fact]
    public void A_selected_shape_is_moved_resized_and_rotated_through_its_handles()
    {
        var engine = NewEngine();
        var vp = engine.Viewport;
        var shape = engine.InsertShape(ShapeKind.Rectangle, [new PointF2(300, 300), new PointF2(400, 360)], strokeWidth: 0);
        engine.SelectElement(shape);

        // Pressing inside the selected shape at (350, 330) and releasing at (413, 371) moves it by
        // (63, 41), so left goes from 300 to 363 and top from 300 to 341.
        Assert.True(engine.BeginMove(vp.ToScreen(350, 330)));
        engine.UpdateMove(vp.ToScreen(413, 371));
        engine.EndMove();
        var moved = Box(shape);
        Assert.Equal(363, moved.Left, 0.5f);
        Assert.Equal(341, moved.Top, 0.5f);

        // Dragging the right-middle handle 87 units to the right widens 100 to 187, while left and
        // height stay the same.
        Assert.True(engine.BeginHandleDrag(SelectionHandle.RightMiddle, vp.ToScreen(moved.Right, 371)));
        engine.UpdateHandleDrag(vp.ToScreen(moved.Right + 87, 371));
        engine.EndHandleDrag();
        var resized = Box(shape);
        Assert.Equal(363, resized.Left, 0.5f);
        Assert.Equal(187, resized.Width, 1f);
        Assert.Equal(60, resized.Height, 0.5f);

        var c = new PointF2((resized.Left + resized.Right) / 2, (resized.Top + resized.Bottom) / 2);
        // Grabbing the rotate handle 100 above the centre and dragging to 100 right of the centre
        // turns the shape by a quarter turn, π/2.
        Assert.True(engine.BeginHandleDrag(SelectionHandle.Rotate, vp.ToScreen(c.X, c.Y - 100)));
        engine.UpdateHandleDrag(vp.ToScreen(c.X + 100, c.Y));
        engine.EndHandleDrag();
        Assert.Equal(MathF.PI / 2, shape.Rotation, 0.05f);
    }

    [Fact]
    public void A_shape_dragged_near_equal_spacing_snaps_to_the_equal_gap()
    {
        var engine = NewEngine();
        var vp = engine.Viewport;
        engine.InsertShape(ShapeKind.Rectangle, [new PointF2(100, 300), new PointF2(200, 400)], strokeWidth: 0);
        engine.InsertShape(ShapeKind.Rectangle, [new PointF2(240, 300), new PointF2(340, 400)], strokeWidth: 0);
        var moving = engine.InsertShape(ShapeKind.Rectangle, [new PointF2(500, 300), new PointF2(600, 400)], strokeWidth: 0);
        engine.SelectElement(moving);

        // Dropped with a 39 gap to its neighbour; the other gap is 40.
        Assert.True(engine.BeginMove(vp.ToScreen(550, 350)));
        // The drag is −121, so left would go from 500 to 379, 39 past the neighbour's right edge
        // at 340; snapping to the 40 gap between the first two sets it to 380.
        engine.UpdateMove(vp.ToScreen(429, 350));
        engine.EndMove();

        Assert.Equal(380, Box(moving).Left, 0.5f);
    }

    [Fact]
    public void Undo_and_redo_walk_back_and_forth_through_insert_and_move()
    {
        var engine = NewEngine();
        var vp = engine.Viewport;
        var shape = engine.InsertShape(ShapeKind.Ellipse, [new PointF2(500, 500), new PointF2(560, 540)]);
        engine.SelectElement(shape);
        engine.BeginMove(vp.ToScreen(530, 520));
        engine.UpdateMove(vp.ToScreen(631, 603));
        engine.EndMove();
        var after = Box(shape);

        // The first undo reverts the move and the second removes the insert; two redos restore
        // both, on the same element instance.
        engine.Undo();
        Assert.Equal(500, Box(shape).Left, 0.01f);
        engine.Undo();
        Assert.Empty(engine.Document.CurrentPage.Elements);

        engine.Redo();
        engine.Redo();
        Assert.Same(shape, Assert.Single(engine.Document.CurrentPage.Elements));
        Assert.Equal(after.Left, Box(shape).Left, 0.01f);
    }

    [Fact]
    public void A_board_saved_to_a_zrboke_loads_back_with_its_pages_elements_and_media()
    {
        var path = Path.Combine(TempDir(), "课件.zrboke");
        var engine = NewEngine();
        var png = Png(SKColors.Green);
        engine.InsertImage(png, "green.png", new Bounds(10, 10, 90, 90));
        var text = engine.InsertText(new Bounds(100, 10, 600, 100), "红蓝");
        // The runs replace the plain text with per-run colour, bold and size, all of which the
        // round trip must keep.
        text.Runs = [new TextRun { Text = "红", Color = ColorRgba.Red, Bold = true }, new TextRun { Text = "蓝", Color = ColorRgba.FromArgb(255, 0, 0, 255), FontSize = 60f }];
        engine.InsertTable(new Bounds(100, 200, 400, 300), 1, 2, ["左", "右"]);
        var root = new MindMapNode("根");
        root.AddChild("枝");
        engine.AddMindMap(root, MindMapLayoutKind.BothSides, new Bounds(100, 400, 500, 600));
        engine.AddPage("第二页");
        engine.InsertShape(ShapeKind.Heart, [new PointF2(10, 10), new PointF2(80, 80)], ColorRgba.Red);
        // The canvas size is saved with the board and checked after loading.
        engine.Viewport.SetCanvasSize(1280, 720);

        engine.Save(path);

        var loaded = NewEngine();
        loaded.Load(path);
        // The first page keeps its default title and the second keeps the title it was given.
        Assert.Equal(["页面 1", "第二页"], loaded.Document.Pages.Select(p => p.Title));
        Assert.Equal((1280f, 720f), (loaded.Viewport.CanvasWidth, loaded.Viewport.CanvasHeight));
        var els = loaded.Document.Pages[0].Elements;
        var image = Assert.IsType<ImageItem>(els[0]);
        Assert.Equal(png, loaded.Assets.LoadImage(image.Source));
        var runs = Assert.IsType<TextElement>(els[1]).Runs;
        Assert.Equal(["红", "蓝"], runs.Select(r => r.Text));
        Assert.True(runs[0].Bold == true);
        Assert.Equal(ColorRgba.FromArgb(255, 0, 0, 255), runs[1].Color);
        Assert.Equal(60f, runs[1].FontSize);
        Assert.Equal(["左", "右"], Assert.IsType<TableElement>(els[2]).Cells.Select(c => c.Text));
        var map = Assert.IsType<MindMapElement>(els[3]);
        Assert.Equal(["根", "枝"], map.Root.SelfAndDescendants().Select(n => n.Text));
        Assert.Equal(MindMapLayoutKind.BothSides, map.LayoutKind);
        var heart = Assert.IsType<ShapeElement>(Assert.Single(loaded.Document.Pages[1].Elements));
        Assert.Equal(ShapeKind.Heart, heart.Kind);
    }

    [Fact]
    public void A_pptx_becomes_one_page_per_slide_with_its_shapes_text_and_pictures()
    {
        var path = Path.Combine(TempDir(), "slides.pptx");
        var png = Png(SKColors.Blue);
        using (var doc = PresentationDocument.Create(path, PresentationDocumentType.Presentation))
        {
            var pres = doc.AddPresentationPart();
            var ids = new P.SlideIdList();
            // The slide size is in EMU; at 9525 EMU per unit, 9525000 × 5715000 gives the 1000 ×
            // 600 canvas checked below.
            pres.Presentation = new P.Presentation(ids, new P.SlideSize { Cx = 9525000, Cy = 5715000 });
            for (int i = 0; i < 2; i++)
            {
                var slide = pres.AddNewPart<SlidePart>();
                var tree = new P.ShapeTree(
                    new P.NonVisualGroupShapeProperties(new P.NonVisualDrawingProperties { Id = 1, Name = "" },
                        new P.NonVisualGroupShapeDrawingProperties(), new P.ApplicationNonVisualDrawingProperties()),
                    new P.GroupShapeProperties());
                // Only the first slide gets content; the second stays empty and must import as an
                // empty page.
                if (i == 0)
                {
                    // The oval's offset of 952500 and width of 1905000 EMU become a left of 100
                    // and a width of 200.
                    tree.Append(new P.Shape(
                        new P.NonVisualShapeProperties(new P.NonVisualDrawingProperties { Id = 2, Name = "oval" },
                            new P.NonVisualShapeDrawingProperties(), new P.ApplicationNonVisualDrawingProperties()),
                        new P.ShapeProperties(
                            new A.Transform2D(new A.Offset { X = 952500, Y = 952500 }, new A.Extents { Cx = 1905000, Cy = 952500 }),
                            new A.PresetGeometry { Preset = A.ShapeTypeValues.Ellipse },
                            new A.SolidFill(new A.RgbColorModelHex { Val = "FF0000" })),
                        new P.TextBody(new A.BodyProperties(), new A.Paragraph(new A.Run(new A.Text("你好"))))));
                    // The PNG is stored as an image part, and the picture refers to it by
                    // relationship id.
                    var imagePart = slide.AddImagePart(ImagePartType.Png);
                    using (var s = new MemoryStream(png)) imagePart.FeedData(s);
                    tree.Append(new P.Picture(
                        new P.NonVisualPictureProperties(new P.NonVisualDrawingProperties { Id = 3, Name = "pic" },
                            new P.NonVisualPictureDrawingProperties(), new P.ApplicationNonVisualDrawingProperties()),
                        new P.BlipFill(new A.Blip { Embed = slide.GetIdOfPart(imagePart) }, new A.Stretch(new A.FillRectangle())),
                        new P.ShapeProperties(new A.Transform2D(new A.Offset { X = 0, Y = 0 }, new A.Extents { Cx = 952500, Cy = 952500 }))));
                }
                slide.Slide = new P.Slide(new P.CommonSlideData(tree));
                // Slide ids begin at 256, the lowest value PresentationML allows.
                ids.Append(new P.SlideId { Id = (uint)(256 + i), RelationshipId = pres.GetIdOfPart(slide) });
            }
        }

        var engine = NewEngine();
        // Importing with engine.Assets lets the test read the picture back from the same asset
        // store.
        var result = new PptxImporter(engine.Assets).Import(path);

        Assert.Equal(2, result.SlideCount);
        Assert.Equal(2, result.Document.Pages.Count);
        Assert.Equal(1000f, result.CanvasWidth, 1f);
        Assert.Equal(600f, result.CanvasHeight, 1f);
        var els = result.Document.Pages[0].Elements;
        var oval = Assert.IsType<ShapeElement>(els[0]);
        Assert.Equal(ShapeKind.Ellipse, oval.Kind);
        Assert.Equal("你好", oval.Text);
        Assert.Equal(ColorRgba.FromArgb(255, 255, 0, 0), oval.FillColor);
        Assert.Equal(100f, Box(oval).Left, 0.5f);
        Assert.Equal(200f, Box(oval).Width, 0.5f);
        var picture = Assert.IsType<ImageItem>(els[1]);
        Assert.Equal(png, engine.Assets.LoadImage(picture.Source));
        Assert.Empty(result.Document.Pages[1].Elements);
    }

    [Fact]
    public void A_pptx_shape_with_only_an_outline_colour_imports_unfilled()
    {
        var path = Path.Combine(TempDir(), "outline.pptx");
        using (var doc = PresentationDocument.Create(path, PresentationDocumentType.Presentation))
        {
            var pres = doc.AddPresentationPart();
            var ids = new P.SlideIdList();
            pres.Presentation = new P.Presentation(ids, new P.SlideSize { Cx = 9525000, Cy = 5715000 });
            var slide = pres.AddNewPart<SlidePart>();
            var tree = new P.ShapeTree(
                new P.NonVisualGroupShapeProperties(new P.NonVisualDrawingProperties { Id = 1, Name = "" },
                    new P.NonVisualGroupShapeDrawingProperties(), new P.ApplicationNonVisualDrawingProperties()),
                new P.GroupShapeProperties(),
                new P.Shape(
                    new P.NonVisualShapeProperties(new P.NonVisualDrawingProperties { Id = 2, Name = "box" },
                        new P.NonVisualShapeDrawingProperties(), new P.ApplicationNonVisualDrawingProperties()),
                    new P.ShapeProperties(
                        new A.Transform2D(new A.Offset { X = 952500, Y = 952500 }, new A.Extents { Cx = 1905000, Cy = 952500 }),
                        new A.PresetGeometry { Preset = A.ShapeTypeValues.Rectangle },
                        new A.NoFill(),
                        new A.Outline(new A.SolidFill(new A.RgbColorModelHex { Val = "00FF00" })))));
            slide.Slide = new P.Slide(new P.CommonSlideData(tree));
            ids.Append(new P.SlideId { Id = 256, RelationshipId = pres.GetIdOfPart(slide) });
        }

        var result = new PptxImporter(NewEngine().Assets).Import(path);

        var box = Assert.IsType<ShapeElement>(Assert.Single(result.Document.Pages[0].Elements));
        // With NoFill the shape has no fill, and the outline colour becomes its Color.
        Assert.False(box.HasFill);
        Assert.Equal(ColorRgba.FromArgb(255, 0, 255, 0), box.Color);
    }

    [Fact]
    public void The_icon_store_offers_built_in_and_seeded_icons_by_keyword_and_category_and_they_draw()
    {
        var store = new IconStore();

        // The Chinese keyword matches exactly one built-in icon, the star, which carries SVG data.
        var star = Assert.Single(store.QueryIcons("", "五角星", "builtin"));
        Assert.Equal((int)ShapeKind.Star, star.ShapeKind);
        Assert.Contains("<svg", star.SvgData);
        // The seeded material set has a single match for "home", with a 24-unit view box.
        var seeded = Assert.Single(store.QueryIcons("", "home", "material"));
        Assert.Equal(24, seeded.ViewBoxSize);
        // Querying by the icon's own first category finds it again.
        Assert.Contains(store.QueryIcons(seeded.Categories[0], "", "material"), i => i.Id == seeded.Id);
        Assert.Contains("基础", store.GetCategories());
        Assert.All(store.QueryIcons("基础", "", "builtin"), i => Assert.Contains("基础", i.Categories));
        // A terminator's outline in a wide box reaches both side edges with its round caps.
        var terminator = IconElement.BuildVectorVertices(ShapeKind.FlowTerminator, new Bounds(0, 0, 200, 50));
        // The minimum and maximum X match the box edges 0 and 200 to 3 decimal places.
        Assert.Equal(0, terminator.Min(p => p.X), 3);
        Assert.Equal(200, terminator.Max(p => p.X), 3);

        var engine = NewEngine();
        var bounds = new Bounds(100, 100, 300, 300);
        engine.AddIcon(star, bounds);
        // The samples below read pixels at page coordinates: (200, 210) near the star's middle,
        // (110, 110) in a corner of its box that the star leaves empty, and (400, 400) outside the
        // box.
        using var bmp = engine.RenderPageToBitmap(engine.Document.CurrentPage, 1000, 1000)!;
        var fill = new SKColor((byte)star.FillR, (byte)star.FillG, (byte)star.FillB);
        // A pixel counts as fill when each channel is within 40 of the icon's fill colour, which
        // allows for antialiasing.
        bool IsFill(int x, int y) => bmp.GetPixel(x, y) is var p
            && Math.Abs(p.Red - fill.Red) < 40 && Math.Abs(p.Green - fill.Green) < 40 && Math.Abs(p.Blue - fill.Blue) < 40;
        Assert.True(IsFill(200, 210));
        Assert.False(IsFill(110, 110));
        Assert.False(IsFill(400, 400));
    }

    [Fact]
    public void In_teaching_mode_strokes_go_to_the_annotation_layer_and_erasing_splits_them_undoably()
    {
        var engine = NewEngine();
        engine.AddPage();
        engine.GoToPage(0);
        engine.CurrentTool = ToolType.Pen;
        // In teaching mode pen strokes go to a per-page annotation layer and not to the page's
        // elements.
        engine.EnterTeachingMode();

        Draw(engine, Trace(8, new PointF2(100, 500), new PointF2(300, 520), new PointF2(500, 500), new PointF2(700, 520)));

        Assert.Empty(engine.Document.CurrentPage.Elements);
        var stroke = Assert.IsType<StrokeElement>(Assert.Single(engine.GetCurrentAnnotations()));

        // Begin and Commit wrap the erase so the split becomes a single annotation undo step.
        engine.BeginAnnotationAction();
        // The 380–420 strip crosses the middle of the stroke, leaving two pieces with no point
        // inside it.
        engine.EraseAnnotationAtRect(new Bounds(380, 450, 420, 560));
        engine.CommitAnnotationAction();
        var pieces = engine.GetCurrentAnnotations();
        Assert.Equal(2, pieces.Count);
        Assert.All(pieces, p => Assert.DoesNotContain(((StrokeElement)p).Points, q => q.X > 380 && q.X < 420));

        // One annotation undo restores the original stroke with all its points.
        Assert.True(engine.UndoAnnotation());
        Assert.Equal(stroke.Points.Count, ((StrokeElement)Assert.Single(engine.GetCurrentAnnotations())).Points.Count);

        // Annotations belong to a page, so the second page starts with none.
        Assert.True(engine.NavigatePage(1));
        Assert.Empty(engine.GetCurrentAnnotations());
        engine.ExitTeachingMode();
        // After leaving teaching mode, NavigatePage(-1) returns false, no annotations remain, and
        // shape recognition is on.
        Assert.False(engine.NavigatePage(-1));
        Assert.Empty(engine.GetCurrentAnnotations());
        Assert.True(engine.ShapeRecognitionEnabled);
    }

    [Fact]
    public void A_gif_decodes_into_timed_frames_that_play_in_turn()
    {
        var gif = TwoFrameGif();
        Assert.True(GifAnimator.IsGif(gif));
        var id = Guid.NewGuid().ToString("N");

        // Get stores the animator under the id, so TryGet returns the same instance until
        // Invalidate removes it.
        var animator = GifAnimator.Get(id, gif);

        Assert.NotNull(animator);
        Assert.Same(animator, GifAnimator.TryGet(id));
        Assert.Equal(2, animator!.FrameCount);
        // Each frame's delay of 30 hundredths of a second is the 300 ms checked here.
        Assert.Equal(300, animator.MinFrameDuration);
        var seen = new HashSet<SKColor>();
        // Samples for up to 900 ms, enough for three 300 ms frames, and stops once both colours
        // have been seen.
        var end = DateTime.UtcNow.AddMilliseconds(900);
        while (DateTime.UtcNow < end && seen.Count < 2)
        {
            using var bmp = SKBitmap.FromImage(animator.GetCurrentFrame()!);
            seen.Add(bmp.GetPixel(0, 0));
            Thread.Sleep(20);
        }
        Assert.Equal(new HashSet<SKColor> { SKColors.Red, SKColors.Blue }, seen);
        GifAnimator.Invalidate(id);
        Assert.Null(GifAnimator.TryGet(id));
    }

    [Fact]
    public void A_gif_frame_that_restores_the_background_clears_only_its_own_rectangle()
    {
        // 2×1: frame 0 paints both pixels red; frame 1 paints the right pixel blue and restores the
        // background; frame 2 paints the right pixel green. Frame 2 keeps the red left pixel.
        var animator = GifAnimator.Get(Guid.NewGuid().ToString("N"), DisposalGif());

        Assert.NotNull(animator);
        Assert.Equal(3, animator!.FrameCount);
        // Samples for up to 1500 ms, enough for the three 200 ms frames to come round more than
        // twice.
        var end = DateTime.UtcNow.AddMilliseconds(1500);
        SKColor? leftOfGreen = null;
        while (DateTime.UtcNow < end && leftOfGreen == null)
        {
            using var bmp = SKBitmap.FromImage(animator.GetCurrentFrame()!);
            // Only frame 2 has a green right pixel, so this records the left pixel shown beside
            // it.
            if (bmp.GetPixel(1, 0) == SKColors.Lime) leftOfGreen = bmp.GetPixel(0, 0);
            Thread.Sleep(10);
        }
        Assert.Equal(SKColors.Red, leftOfGreen);
    }

    private static byte[] DisposalGif()
    {
        var b = new List<byte>();
        b.AddRange("GIF89a"u8.ToArray());
        // The logical screen is 2×1; flag byte 0x81 sets a global colour table of four entries,
        // the twelve bytes on the next line.
        b.AddRange([2, 0, 1, 0, 0x81, 0, 0]);
        b.AddRange([255, 0, 0, 0, 0, 255, 0, 255, 0, 0, 0, 0]);
        // (left, width, disposal, LZW bytes): 3-bit codes clear, pixel(s), end.
        foreach (var (left, width, disposal, lzw) in new (byte, byte, byte, byte[])[]
        {
            (0, 2, 1, [0x04, 0x0A]), (1, 1, 2, [0x4C, 0x01]), (1, 1, 1, [0x54, 0x01]),
        })
        {
            // Graphic control extension: the disposal method sits in bits 2–4 of the packed byte,
            // and the delay is 20 hundredths of a second.
            b.AddRange([0x21, 0xF9, 4, (byte)(disposal << 2), 20, 0, 0, 0]);
            // Image descriptor: the separator, then left, top, width and height as little-endian
            // 16-bit values, with no local colour table.
            b.AddRange([0x2C, left, 0, 0, 0, width, 0, 1, 0, 0]);
            // Minimum LZW code size 2, one data sub-block of the given length, then a zero
            // terminator.
            b.AddRange([2, (byte)lzw.Length, .. lzw, 0]);
        }
        // The trailer byte ends the file.
        b.Add(0x3B);
        return b.ToArray();
    }

    /// <summary>A 1×1 GIF with a red and a blue frame, 300 ms each (LZW: clear, one index, end; 3-bit codes).</summary>
    private static byte[] TwoFrameGif()
    {
        var b = new List<byte>();
        b.AddRange("GIF89a"u8.ToArray());
        // The logical screen is 1×1 with a four-entry global colour table, the twelve bytes on the
        // next line.
        b.AddRange([1, 0, 1, 0, 0x81, 0, 0]);
        b.AddRange([255, 0, 0, 0, 0, 255, 0, 0, 0, 0, 0, 0]);
        foreach (var lzw in new byte[] { 0x44, 0x4C })
        {
            // The packed byte 0x04 is disposal method 1 shifted into bits 2–4, and the delay of 30
            // hundredths gives each frame 300 ms.
            b.AddRange([0x21, 0xF9, 4, 0x04, 30, 0, 0, 0]);
            b.AddRange([0x2C, 0, 0, 0, 0, 1, 0, 1, 0, 0]);
            // Each frame's image data is two bytes, its LZW code byte followed by 0x01, with
            // minimum code size 2 and a zero terminator.
            b.AddRange([2, 2, lzw, 0x01, 0]);
        }
        b.Add(0x3B);
        return b.ToArray();
    }
}
