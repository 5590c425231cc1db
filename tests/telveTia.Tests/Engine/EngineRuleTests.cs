/*
 * Tests the rules and error paths of BoardEngine: saving and loading, page removal, smoothing and
 * erasing strokes, pinch zoom, grouping, alignment, layer order, deletion, moving and handle
 * resizing. Each test builds a fresh engine through EngineTestSupport.NewEngine, whose canvas and
 * view are both 1000×1000 with no fit margin, so the screen points given to pointer and move calls
 * land on the same world coordinates. A test drives the engine through its input or selection
 * methods and then checks the current page's element list or the annotation list. Many tests then
 * call Undo, Redo or UndoAnnotation and compare the exact element order that comes back.
 */
using Elvavio.Engine;
using Elvavio.Engine.Core;
using Elvavio.Engine.Document;
using Elvavio.Engine.Rendering;
using Microsoft.Data.Sqlite;
using Xunit;
using static telveTia.Tests.Engine.EngineTestSupport;

namespace telveTia.Tests.Engine;

/// <summary>The rules and error paths the engine's jobs rest on.</summary>
public class EngineRuleTests
{
    // ---- save / load ----

    [Fact]
    public void Opening_a_missing_file_fails_the_way_the_program_reports_as_invalid_data()
    {
        // The file is never created, so loading fails before any board data is read.
        var engine = NewEngine();
        var ex = Assert.ThrowsAny<Exception>(() => engine.Load(Path.Combine(TempDir(), "没有.zrboke")));
        // Either failure is accepted: a plain FileNotFoundException, or a wrapped error whose
        // message contains the expected board-data text.
        Assert.True(ex is FileNotFoundException || ex.Message.Contains("白板数据"), ex.ToString());
    }

    [Fact]
    public void Opening_a_file_with_corrupt_board_data_fails_naming_the_board_data()
    {
        // A real file is saved first so the Board table exists, and only its Json column is then
        // broken.
        var path = Path.Combine(TempDir(), "坏.zrboke");
        var engine = NewEngine();
        engine.InsertText(new Bounds(0, 0, 100, 100), "x");
        engine.Save(path);
        // Pooling=False makes disposing this connection close the file, so the later Load opens it
        // without a pooled handle in the way.
        using (var conn = new SqliteConnection($"Data Source={path};Pooling=False"))
        {
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE Board SET Json = '{ not json';";
            // Exactly one row must change, which proves the save wrote a single Board row and the
            // corruption reached it.
            Assert.Equal(1, cmd.ExecuteNonQuery());
        }

        // A fresh engine is used so nothing from the saving engine's memory can hide the broken
        // data.
        var ex = Assert.ThrowsAny<Exception>(() => NewEngine().Load(path));
        Assert.Contains("白板数据", ex.Message);
    }

    [Fact]
    public void A_save_that_cannot_write_fails_with_the_message_the_program_shows()
    {
        // The first Save(path) gives the engine a stored path that the later parameterless Save
        // reuses.
        var path = Path.Combine(TempDir(), "课件.zrboke");
        var engine = NewEngine();
        engine.Save(path);
        // Pooled SQLite connections can keep the file open, which would block File.Delete.
        SqliteConnection.ClearAllPools();
        File.Delete(path);
        // A directory with the file's exact name now stands in the path, so the next save cannot
        // write there.
        Directory.CreateDirectory(path);

        // Save with no argument writes to the stored path and must surface an IOException, not an
        // SQLite error.
        var ex = Assert.Throws<IOException>(() => engine.Save());
        // Only the start of the message is checked, so text appended after the fixed prefix is
        // allowed.
        Assert.StartsWith("无法保存白板数据", ex.Message);
    }

    [Fact]
    public void Saving_again_without_a_path_overwrites_the_same_file()
    {
        // The first save writes an empty board and records the path.
        var path = Path.Combine(TempDir(), "课件.zrboke");
        var engine = NewEngine();
        engine.Save(path);
        engine.InsertText(new Bounds(0, 0, 100, 100), "后来");
        // The parameterless save overwrites the same file, so after loading only the later text
        // element exists.
        engine.Save();

        var loaded = NewEngine();
        loaded.Load(path);
        Assert.Equal("后来", Assert.IsType<TextElement>(Assert.Single(loaded.Document.CurrentPage.Elements)).Text);
        // Loading records the file's path in the store, so a later parameterless save would go
        // back to this file.
        Assert.Equal(path, loaded.Store.FilePath);
    }

    // ---- pages ----

    [Fact]
    public void The_last_page_cannot_be_removed_and_adding_a_page_can_be_undone()
    {
        // A new engine starts with one page, which must never be removed.
        var engine = NewEngine();
        var only = engine.Document.CurrentPage;
        // RemovePage and RemovePages return false instead of throwing when the removal would leave
        // no page.
        Assert.False(engine.RemovePage(only));
        Assert.False(engine.RemovePages([only]));

        var added = engine.AddPage();
        // Removing every page at once is refused too, even when there are two.
        Assert.False(engine.RemovePages([only, added]));
        // AddPage is on the undo history, so Undo takes the document back to exactly the original
        // page.
        engine.Undo();
        Assert.Equal([only], engine.Document.Pages);
    }

    // ---- strokes ----

    [Fact]
    public void Without_recognition_a_stroke_stays_a_stroke_with_its_jitter_smoothed()
    {
        // Recognition is off so the zigzag is kept as a StrokeElement and not replaced by a shape.
        var engine = NewEngine();
        engine.CurrentTool = ToolType.Pen;
        engine.ShapeRecognitionEnabled = false;
        // 40 points with x from 100 to 490 in steps of 10 and y alternating between 294 and 306, a
        // jitter of ±6 around 300.
        var raw = Enumerable.Range(0, 40).Select(i => new PointF2(100 + i * 10, 300 + (i % 2 == 0 ? -6 : 6))).ToList();

        Draw(engine, raw);

        var stroke = Assert.IsType<StrokeElement>(Assert.Single(engine.Document.CurrentPage.Elements));
        // Five points at each end are skipped, since smoothing near the ends has fewer neighbours;
        // every inner point must end up within ±3 of 300.
        var inner = stroke.Points.Skip(5).Take(stroke.Points.Count - 10).ToList();
        Assert.NotEmpty(inner);
        Assert.All(inner, p => Assert.InRange(p.Y, 297, 303));
        // The last point is kept exactly where the pen lifted.
        Assert.Equal(raw[^1], stroke.Points[^1]);
    }

    [Fact]
    public void The_eraser_tool_removes_the_stroke_under_the_pen()
    {
        var engine = NewEngine();
        engine.CurrentTool = ToolType.Pen;
        engine.ShapeRecognitionEnabled = false;
        // Trace with step 8 along (100,100)–(300,180) covers about 215 units, giving 26 segments
        // and 27 points.
        Draw(engine, Trace(8, new PointF2(100, 100), new PointF2(300, 180)));
        Draw(engine, Trace(8, new PointF2(100, 600), new PointF2(300, 680)));

        engine.CurrentTool = ToolType.Eraser;
        // (200,140) is the midpoint of the first stroke, so a single tap with the eraser lands on
        // it.
        engine.PointerDown(new Elvavio.Engine.Input.TouchPoint(new PointF2(200, 140), id: 2));
        engine.PointerUp(2);

        var left = Assert.IsType<StrokeElement>(Assert.Single(engine.Document.CurrentPage.Elements));
        // The remaining stroke's top is above 500, so it is the second stroke, drawn around y
        // 600–680.
        Assert.True(left.GetBounds().Top > 500);
    }

    [Fact]
    public void Erasing_annotations_leaves_strokes_outside_the_eraser_as_they_were()
    {
        var engine = NewEngine();
        engine.CurrentTool = ToolType.Pen;
        // In teaching mode pen strokes go to the annotation list, not to the page's elements.
        engine.EnterTeachingMode();
        var points = Trace(8, new PointF2(100, 100), new PointF2(300, 180));
        // Each point carries pressure 0.5, so the stored pressures can be compared after the
        // erase.
        engine.PointerDown(new Elvavio.Engine.Input.TouchPoint(points[0], pressure: 0.5f, id: 1));
        foreach (var p in points.Skip(1))
            engine.PointerMove(new Elvavio.Engine.Input.TouchPoint(p, pressure: 0.5f, id: 1));
        engine.PointerUp(1, points[^1]);
        var stroke = Assert.IsType<StrokeElement>(Assert.Single(engine.GetCurrentAnnotations()));
        var pressures = stroke.Pressures.ToList();
        Assert.Contains(0.5f, pressures);

        // The erase rectangle (600–700) is far from the stroke, so nothing is hit: the result is
        // null and hitStroke is false.
        Assert.Null(engine.EraseAnnotationAtRect(new Bounds(600, 600, 700, 700), out bool hitStroke));
        Assert.False(hitStroke);
        var left = Assert.IsType<StrokeElement>(Assert.Single(engine.GetCurrentAnnotations()));
        // Equal pressures show that a stroke outside the eraser is kept exactly as it was.
        Assert.Equal(pressures, left.Pressures);
    }

    [Fact]
    public void Erasing_an_annotation_at_a_point_can_be_undone()
    {
        var engine = NewEngine();
        engine.CurrentTool = ToolType.Pen;
        engine.EnterTeachingMode();
        Draw(engine, Trace(8, new PointF2(100, 100), new PointF2(300, 180)));
        Draw(engine, Trace(8, new PointF2(100, 600), new PointF2(300, 680)));

        // (200,640) is the midpoint of the second annotation stroke, so only that stroke is
        // erased.
        engine.EraseAt(new PointF2(200, 640));
        Assert.Single(engine.GetCurrentAnnotations());
        // UndoAnnotation uses the annotation history and returns true when it had an erase to
        // undo.
        Assert.True(engine.UndoAnnotation());
        Assert.Equal(2, engine.GetCurrentAnnotations().Count);
    }

    [Fact]
    public void A_pinch_goes_on_zooming_after_a_third_finger_lifts()
    {
        var engine = NewEngine();
        engine.CurrentTool = ToolType.Select;
        // The first two fingers are 200 apart.
        engine.PointerDown(new Elvavio.Engine.Input.TouchPoint(new PointF2(400, 500), id: 1));
        engine.PointerDown(new Elvavio.Engine.Input.TouchPoint(new PointF2(600, 500), id: 2));
        engine.PointerDown(new Elvavio.Engine.Input.TouchPoint(new PointF2(500, 800), id: 3));
        // A third finger goes down and comes up; the pinch of fingers 1 and 2 must carry on.
        engine.PointerUp(3);

        // Finger 2 moves from 600 to 800, so the gap grows from 200 to 400 and the zoom doubles to
        // 2.
        engine.PointerMove(new Elvavio.Engine.Input.TouchPoint(new PointF2(800, 500), id: 2));

        Assert.Equal(2f, engine.Viewport.Zoom, 0.01f);
    }

    // ---- selection and arrangement ----

    [Fact]
    public void Grouping_joins_the_selection_into_one_element_and_undo_restores_the_parts()
    {
        var engine = NewEngine();
        // Both shapes are added to the current page in insertion order, a then b.
        var a = engine.InsertShape(ShapeKind.Rectangle, [new PointF2(100, 100), new PointF2(200, 200)]);
        var b = engine.InsertShape(ShapeKind.Ellipse, [new PointF2(300, 150), new PointF2(400, 250)]);
        engine.SelectElement(a);
        engine.AddToSelection(b);

        // Grouping replaces the selected elements on the page with one group holding them in their
        // layer order.
        var group = engine.GroupSelected();
        Assert.NotNull(group);
        Assert.Same(group, Assert.Single(engine.Document.CurrentPage.Elements));
        Assert.Equal([a, b], group!.Children);
        // The group's bounds are the union of its children's bounds.
        Assert.Equal(Bounds.Union([a.GetBounds(), b.GetBounds()]), group.GetBounds());

        // Undo puts the two parts back in their original order, and Redo brings back the same
        // group instance.
        engine.Undo();
        Assert.Equal([a, b], engine.Document.CurrentPage.Elements);
        engine.Redo();
        Assert.Same(group, Assert.Single(engine.Document.CurrentPage.Elements));

        engine.SelectElement(group);
        // Ungrouping returns the children to the page in their original order.
        Assert.True(engine.UngroupSelected());
        Assert.Equal([a, b], engine.Document.CurrentPage.Elements);
    }

    [Fact]
    public void Align_and_distribute_line_up_the_selection_on_its_combined_bounds()
    {
        var engine = NewEngine();
        // Geometry boxes, from Box, which leaves out stroke width: a is 100–150 × 100–150, b is
        // 200–300 × 300–350, c is 700–800 × 500–520.
        var a = engine.InsertShape(ShapeKind.Rectangle, [new PointF2(100, 100), new PointF2(150, 150)]);
        var b = engine.InsertShape(ShapeKind.Rectangle, [new PointF2(200, 300), new PointF2(300, 350)]);
        var c = engine.InsertShape(ShapeKind.Rectangle, [new PointF2(700, 500), new PointF2(800, 520)]);
        engine.SelectElement(a);
        engine.AddToSelection(b);
        engine.AddToSelection(c);

        // Left alignment moves every element to the smallest left edge, 100.
        engine.AlignSelectedElements(BoardEngine.AlignMode.Left);
        Assert.All([a, b, c], e => Assert.Equal(100, Box(e).Left, 0.01f));

        // The outer centres stay fixed (a at 125, c at 510), and b is placed halfway between them:
        // (125+510)/2 = 317.5.
        engine.DistributeVertical();
        var centres = new[] { a, b, c }.Select(e => (Box(e).Top + Box(e).Bottom) / 2).ToArray();
        Assert.Equal([125f, 317.5f, 510f], centres);
        // Distributing vertically leaves the left edges from the earlier alignment unchanged.
        Assert.All([a, b, c], e => Assert.Equal(100, Box(e).Left, 0.01f));
    }

    [Fact]
    public void Z_order_moves_an_element_to_the_front_back_or_a_chosen_layer()
    {
        var engine = NewEngine();
        // The element list runs from back to front, so inserting gives [a, b, c].
        var a = engine.InsertShape(ShapeKind.Rectangle, [new PointF2(0, 0), new PointF2(10, 10)]);
        var b = engine.InsertShape(ShapeKind.Rectangle, [new PointF2(0, 0), new PointF2(10, 10)]);
        var c = engine.InsertShape(ShapeKind.Rectangle, [new PointF2(0, 0), new PointF2(10, 10)]);

        // BringToFront moves a to the end of the list; SendToBack then moves c to the start.
        engine.BringToFront(a);
        Assert.Equal([b, c, a], engine.Document.CurrentPage.Elements);
        engine.SendToBack(c);
        Assert.Equal([c, b, a], engine.Document.CurrentPage.Elements);

        // Dragging in the layer list is the undoable reorder.
        Assert.True(engine.MoveElementToIndex(a, 1));
        // Moving a to index 1 gives [c, a, b], and Undo restores [c, b, a].
        Assert.Equal([c, a, b], engine.Document.CurrentPage.Elements);
        engine.Undo();
        Assert.Equal([c, b, a], engine.Document.CurrentPage.Elements);
    }

    [Fact]
    public void Deleting_several_elements_and_undoing_puts_them_back_in_their_layer_order()
    {
        var engine = NewEngine();
        var a = engine.InsertShape(ShapeKind.Rectangle, [new PointF2(0, 0), new PointF2(10, 10)]);
        var b = engine.InsertShape(ShapeKind.Rectangle, [new PointF2(0, 0), new PointF2(10, 10)]);
        var c = engine.InsertShape(ShapeKind.Rectangle, [new PointF2(0, 0), new PointF2(10, 10)]);
        var d = engine.InsertShape(ShapeKind.Rectangle, [new PointF2(0, 0), new PointF2(10, 10)]);
        // b and c sit between a and d, so putting them back means inserting at indices 1 and 2,
        // not appending.
        engine.SelectElement(b);
        engine.AddToSelection(c);

        Assert.True(engine.DeleteSelectedElements());
        Assert.Equal([a, d], engine.Document.CurrentPage.Elements);
        engine.Undo();
        Assert.Equal([a, b, c, d], engine.Document.CurrentPage.Elements);
    }

    [Fact]
    public void Letting_go_of_copy_mid_drag_moves_the_original_and_leaves_no_copy()
    {
        var engine = NewEngine();
        var vp = engine.Viewport;
        var shape = engine.InsertShape(ShapeKind.Rectangle, [new PointF2(300, 300), new PointF2(400, 400)]);
        engine.SelectElement(shape);

        // The grab at (350,350) lies inside the selected shape, so the move starts.
        Assert.True(engine.BeginMove(vp.ToScreen(350, 350)));
        // Copy mode during the first update would drag a duplicate.
        engine.UpdateMove(vp.ToScreen(400, 350), copyMode: true);
        // Releasing copy mode before the drag ends discards the duplicate and applies the full
        // offset, 487−350 = 137, to the original.
        engine.UpdateMove(vp.ToScreen(487, 350), copyMode: false);
        engine.EndMove();

        Assert.Same(shape, Assert.Single(engine.Document.CurrentPage.Elements));
        // 300+137 = 437 and 400+137 = 537; the vertical position is unchanged.
        Assert.Equal(new Bounds(437, 300, 537, 400), Box(shape));
    }

    [Fact]
    public void A_curve_resized_by_its_handle_scales_its_tangents_with_its_vertices()
    {
        var engine = NewEngine();
        var vp = engine.Viewport;
        // A three-vertex Bezier whose out-tangents are compared before and after the resize.
        var curve = engine.InsertShape(ShapeKind.Bezier, [new PointF2(300, 300), new PointF2(400, 400), new PointF2(500, 300)]);
        var before = curve.OutTangents.ToList();
        var start = Box(curve);
        engine.SelectElement(curve);

        // The handle is taken at the corner of GetBounds, which includes stroke width, rather than
        // the vertex box.
        Assert.True(engine.BeginHandleDrag(SelectionHandle.BottomRight, vp.ToScreen(curve.GetBounds().Right, curve.GetBounds().Bottom)));
        engine.UpdateHandleDrag(vp.ToScreen(curve.GetBounds().Right + 200, curve.GetBounds().Bottom + 100));
        engine.EndHandleDrag();

        // The scale factor comes from the vertex box widths, and each tangent's X must be
        // multiplied by the same factor.
        float sx = Box(curve).Width / start.Width;
        for (int i = 0; i < before.Count; i++)
            Assert.Equal(before[i].X * sx, curve.OutTangents[i].X, 0.01f);
    }

    [Fact]
    public void A_curve_scaled_by_the_transformer_scales_its_tangents()
    {
        // A curve built directly, with no engine, to test the transformer by itself.
        var curve = new ShapeElement { Kind = ShapeKind.Bezier, Vertices = [new PointF2(0, 0), new PointF2(100, 0)] };
        curve.AutoComputeSmoothTangents();
        var before = curve.OutTangents.ToList();

        // Scaling about the origin by 2 horizontally and 3 vertically must scale each tangent by
        // the same factors, component by component.
        ElementTransformer.Scale(curve, new PointF2(0, 0), 2f, 3f);

        Assert.Equal(before.Select(t => new PointF2(t.X * 2f, t.Y * 3f)), curve.OutTangents);
    }

    [Fact]
    public void A_locked_element_refuses_handle_drags_and_stays_put_when_moved()
    {
        var engine = NewEngine();
        var vp = engine.Viewport;
        var shape = engine.InsertShape(ShapeKind.Rectangle, [new PointF2(300, 300), new PointF2(400, 400)]);
        engine.SelectElement(shape);
        // LockSelected locks the selected shape; resizing and moving are tested next.
        engine.LockSelected();

        // A locked element refuses to start a handle drag.
        Assert.False(engine.BeginHandleDrag(SelectionHandle.BottomRight, vp.ToScreen(400, 400)));
        // A move is tried on the locked shape; its box must not change.
        engine.BeginMove(vp.ToScreen(350, 350));
        engine.UpdateMove(vp.ToScreen(500, 500));
        engine.EndMove();
        Assert.Equal(new Bounds(300, 300, 400, 400), Box(shape));

        engine.UnlockSelected();
        // Once unlocked the handle drag starts again, and CancelHandleDrag ends it without
        // changing the shape.
        Assert.True(engine.BeginHandleDrag(SelectionHandle.BottomRight, vp.ToScreen(400, 400)));
        engine.CancelHandleDrag();
    }

    [Fact]
    public void A_corner_drag_scales_both_sides_by_one_factor_about_the_opposite_corner()
    {
        var engine = NewEngine();
        var vp = engine.Viewport;
        // Stroke width 0 makes GetBounds equal the vertex box, so the handle sits exactly at
        // (500,400).
        var shape = engine.InsertShape(ShapeKind.Rectangle, [new PointF2(300, 300), new PointF2(500, 400)], strokeWidth: 0);
        engine.SelectElement(shape);

        Assert.True(engine.BeginHandleDrag(SelectionHandle.BottomRight, vp.ToScreen(500, 400)));
        // The 200×100 box would need factor 2 horizontally and 1.6 vertically; one factor is used
        // for both sides.
        engine.UpdateHandleDrag(vp.ToScreen(700, 460));
        engine.EndHandleDrag();

        var b = Box(shape);
        Assert.Equal(300, b.Left, 0.5f);
        Assert.Equal(300, b.Top, 0.5f);
        // The width must be 380–420 with a 2:1 ratio, which only a factor near 2, the larger one,
        // gives; the top-left corner stays at (300,300).
        Assert.Equal(2f, b.Width / b.Height, 0.02f);
        Assert.InRange(b.Width, 380, 420);
    }
}
