/*
 * Handles two kinds of pointer drag on the board. A handle drag starts with
 * BeginHandleDragOnWorld, which stores the target, the handle, the start point, bounds and
 * rotation, plus a copy of the geometry that fits the element's type. Each UpdateHandleDragWorld
 * call then passes the current point to the transform that matches the handle. An annotation move
 * runs as a session: BeginAnnotationMove must come first and opens one undo action.
 * UpdateAnnotationMove repositions the single session element, and EndAnnotationMove commits or
 * cancels that action and clears the shared session fields. TextMetricsSnapshot saves and restores
 * text attributes, and RenderLockReleaser releases a monitor when it is disposed.
 */
using Elvavio.Engine.Core;
using Elvavio.Engine.Document;
using Elvavio.Engine.Geometry;
using Elvavio.Engine.Media;
using Elvavio.Engine.Rendering;
using Elvavio.Engine.Input;
using SkiaSharp;

namespace Elvavio.Engine;

/// <summary>
/// Main editor engine. UI calls these methods; no UI business logic in MainWindow.
/// </summary>
public sealed partial class BoardEngine
{
    /// <summary>
    /// Returns false for a null element, a None handle or a locked element, and in those cases no
    /// drag field is changed. Otherwise it overwrites the drag fields that the transform routines
    /// read while the drag runs.
    /// </summary>
    private bool BeginHandleDragOnWorld(BoardElement element, SelectionHandle handle, PointF2 world)
    {
        if (element is null)
            return false;

        if (handle == SelectionHandle.None)
            return false;

        if (element.IsLocked)
            return false;

        _activeHandle = handle;
        _dragTargetElement = element;
        _dragStartWorld = world;
        _dragStartBounds = element.GetBounds();
        _dragStartRotation = element.Rotation;

        // All snapshots are cleared first, so a snapshot left from an earlier drag of another
        // element type never stays set. Only the branch that matches this element fills its own
        // snapshot.
        _snapshotPoints = null;
        _snapshotVertices = null;
        _snapshotLayoutBounds = null;
        _snapshotGroup = null;
        _snapshotTextMetrics = null;

        // Only the first matching case runs. An element type not listed here keeps only the start
        // bounds and rotation.
        switch (element)
        {
            case GroupElement g:
                _snapshotGroup = (GroupElement)g.Clone();
                break;
            case StrokeElement stroke:
                // Copying into a new list means later additions or removals on the stroke's own
                // list do not change the snapshot list.
                _snapshotPoints = new List<PointF2>(stroke.Points);
                break;
            case ShapeElement shape:
                _snapshotVertices = new List<PointF2>(shape.Vertices);
                // A shape can carry body text, so its text attributes are saved together with its
                // vertices.
                _snapshotTextMetrics = TextMetricsSnapshot.Capture(shape);
                break;
            case MediaItem media:
                _snapshotLayoutBounds = media.LayoutBounds;
                break;
            case TextElement text:
                _snapshotLayoutBounds = text.LayoutBounds;
                _snapshotTextMetrics = TextMetricsSnapshot.Capture(text);
                break;
            case TableElement table:
                _snapshotLayoutBounds = table.LayoutBounds;
                break;
            case VideoButtonElement button:
                _snapshotLayoutBounds = button.LayoutBounds;
                break;
            case IconElement icon:
                _snapshotLayoutBounds = icon.LayoutBounds;
                break;
            case MindMapElement mindMap:
                _snapshotLayoutBounds = mindMap.LayoutBounds;
                break;
        }

        return true;
    }

    /// <summary>
    /// Runs on each pointer move and does nothing unless BeginHandleDragOnWorld has set a target
    /// and a handle.
    /// </summary>
    private void UpdateHandleDragWorld(PointF2 currentWorld)
    {
        if (_dragTargetElement is null || _activeHandle == SelectionHandle.None)
            return;

        switch (_activeHandle)
        {
            case SelectionHandle.TopLeft:
            case SelectionHandle.TopRight:
            case SelectionHandle.BottomLeft:
            case SelectionHandle.BottomRight:
                ScaleCorner(currentWorld);
                break;

            case SelectionHandle.TopMiddle:
            case SelectionHandle.BottomMiddle:
                ScaleVertical(currentWorld);
                break;

            case SelectionHandle.LeftMiddle:
            case SelectionHandle.RightMiddle:
                ScaleHorizontal(currentWorld);
                break;

            case SelectionHandle.Rotate:
                Rotate(currentWorld);
                break;

            case SelectionHandle.TriangleVertex:
                MoveTriangleVertex(currentWorld);
                break;

            case SelectionHandle.Adjustment:
                MoveAdjustment(currentWorld);
                break;

            case SelectionHandle.AdjustmentTail:
                MoveAdjustmentTail(currentWorld);
                break;

            case SelectionHandle.CalloutTip:
                MoveCalloutTip(currentWorld);
                break;

            case SelectionHandle.LineStart:
                // The second argument picks the endpoint: 0 for the start and 1 for the end.
                MoveLineEndpoint(currentWorld, 0);
                break;

            case SelectionHandle.LineEnd:
                MoveLineEndpoint(currentWorld, 1);
                break;

            default:
                // Indexed handles are checked from the highest range start down, so each value
                // falls into the nearest range below it; with BezierInTangent at 2000 and
                // BezierOutTangent at 3000, handle 3005 maps to second-tangent index 5.
                if (_activeHandle >= SelectionHandle.BezierOutTangent)
                {
                    int index = _activeHandle - SelectionHandle.BezierOutTangent;
                    MoveBezierTangent(currentWorld, index, isOut: true);
                }
                else if (_activeHandle >= SelectionHandle.BezierInTangent)
                {
                    int index = _activeHandle - SelectionHandle.BezierInTangent;
                    MoveBezierTangent(currentWorld, index, isOut: false);
                }
                else if (_activeHandle >= SelectionHandle.BezierVertex)
                {
                    int index = _activeHandle - SelectionHandle.BezierVertex;
                    MoveLineVertex(currentWorld, index);
                }
                // A value below BezierVertex that matches no named case fails all three tests, so
                // the update does nothing.
                break;
        }
    }
    /// <summary>
    /// Both Capture overloads write into the same fields. The shape's TextFontSize and
    /// TextLineSpacing map to FontSize and LineSpacing, so one RestoreTo can put back what the
    /// matching Capture took.
    /// </summary>
    private sealed class TextMetricsSnapshot
    {
        // 本文テキスト要素（TextElement または ShapeElement に重ねた本文）の属性一式を退避する。
        public float FontSize;
        public float CharacterSpacing;
        public float ParagraphSpacingBefore;
        public float ParagraphSpacingAfter;
        public float LineSpacing;
        public float TextOutlineWidth;
        /// <summary>
        /// Both arrays start empty instead of null, so the Length comparison in RestoreTo never
        /// meets a null array.
        /// </summary>
        public float?[] RunFontSizes = Array.Empty<float?>();
        public float?[] RunOutlineWidths = Array.Empty<float?>();

        public static TextMetricsSnapshot Capture(TextElement text)
        {
            // Runs?.Count > 0 is false both when Runs is null and when it is empty, because a
            // lifted comparison with null gives false. Either case produces an empty per-run
            // array.
            var s = new TextMetricsSnapshot
            {
                FontSize = text.FontSize,
                CharacterSpacing = text.CharacterSpacing,
                ParagraphSpacingBefore = text.ParagraphSpacingBefore,
                ParagraphSpacingAfter = text.ParagraphSpacingAfter,
                LineSpacing = text.LineSpacing,
                TextOutlineWidth = text.TextOutlineWidth,
                RunFontSizes = text.Runs?.Count > 0
                    ? text.Runs.Select(r => r.FontSize).ToArray()
                    : Array.Empty<float?>(),
                RunOutlineWidths = text.Runs?.Count > 0
                    ? text.Runs.Select(r => r.TextOutlineWidth).ToArray()
                    : Array.Empty<float?>(),
            };
            return s;
        }

        public static TextMetricsSnapshot Capture(ShapeElement shape)
        {
            var s = new TextMetricsSnapshot
            {
                FontSize = shape.TextFontSize,
                CharacterSpacing = shape.CharacterSpacing,
                ParagraphSpacingBefore = shape.ParagraphSpacingBefore,
                ParagraphSpacingAfter = shape.ParagraphSpacingAfter,
                LineSpacing = shape.TextLineSpacing,
                TextOutlineWidth = shape.TextOutlineWidth,
                RunFontSizes = shape.Runs?.Count > 0
                    ? shape.Runs.Select(r => r.FontSize).ToArray()
                    : Array.Empty<float?>(),
                RunOutlineWidths = shape.Runs?.Count > 0
                    ? shape.Runs.Select(r => r.TextOutlineWidth).ToArray()
                    : Array.Empty<float?>(),
            };
            return s;
        }

        public void RestoreTo(TextElement text)
        {
            text.FontSize = FontSize;
            text.CharacterSpacing = CharacterSpacing;
            text.ParagraphSpacingBefore = ParagraphSpacingBefore;
            text.ParagraphSpacingAfter = ParagraphSpacingAfter;
            text.LineSpacing = LineSpacing;
            text.TextOutlineWidth = TextOutlineWidth;

            // 領域ごとの個別属性（FontSize / TextOutlineWidth）は、キャプチャ時の件数と一致する
            // Runs に対してだけ上書きする。
            var runs = text.Runs;
            // The two per-run arrays always have the same length because they come from the same
            // Runs. For example, if 3 runs were captured and an edit left 4, the element-level
            // values are still restored, but the runs are left as they are.
            if (runs is not null && runs.Count > 0 && RunFontSizes.Length == runs.Count)
            {
                for (int i = 0; i < runs.Count; i++)
                {
                    runs[i].FontSize = RunFontSizes[i];
                    runs[i].TextOutlineWidth = RunOutlineWidths[i];
                }
            }
        }

        public void RestoreTo(ShapeElement shape)
        {
            shape.TextFontSize = FontSize;
            shape.CharacterSpacing = CharacterSpacing;
            shape.ParagraphSpacingBefore = ParagraphSpacingBefore;
            shape.ParagraphSpacingAfter = ParagraphSpacingAfter;
            shape.TextLineSpacing = LineSpacing;
            shape.TextOutlineWidth = TextOutlineWidth;

            var runs = shape.Runs;
            if (runs is not null && runs.Count > 0 && RunFontSizes.Length == runs.Count)
            {
                for (int i = 0; i < runs.Count; i++)
                {
                    runs[i].FontSize = RunFontSizes[i];
                    runs[i].TextOutlineWidth = RunOutlineWidths[i];
                }
            }
        }
    }

    // ---------- アノテーション ----------

    /// <summary>
    /// 選択中のアノテーション要素のドラッグ移動を開始する。
    /// cloneOnDrag が true なら複製を作ってそれを移動する。
    /// </summary>
    public bool BeginAnnotationMove(PointF2 world, bool cloneOnDrag = false)
    {
        // Starts an annotation drag session. Returns false with no state changed when nothing is
        // selected, the selection is locked, or a session is already running.
        var selected = SelectedAnnotation;
        if (selected is null || selected.IsLocked)
            return false;
        // This check keeps a second begin from overwriting the start point and start bounds of a
        // drag that is already in progress.
        if (_sessionActive)
            return false;

        // ドラッグ一回につき登録する Undo アクションは一つだけ
        BeginAnnotationAction();

        BoardElement target = selected;
        if (cloneOnDrag)
        {
            var clone = selected.Clone();
            // The clone joins the current page's annotation list only if that list exists. If it
            // does not, target stays the original and the original element is moved.
            if (_annotations.TryGetValue(Document.CurrentPage.Id, out var list))
            {
                list.Add(clone);
                target = clone;
            }
        }

        _sessionActive = true;
        _isMoving = true;
        _sessionCopying = false;
        _sessionAxisLocked = false;
        _sessionStartWorld = world;
        _sessionLastWorld = world;
        _sessionAxisAnchor = world;
        _sessionFromAnnotation = true;
        _sessionElements.Clear();
        _sessionStartBounds.Clear();
        _sessionElements.Add(target);
        // The start bounds are keyed by element, so Update and End can look up where this element
        // began.
        _sessionStartBounds[target] = GetSnapBounds(target);
        _sessionCopies.Clear();
        _activeGuides.Clear();
        return true;
    }

    /// <summary>アノテーション要素のドラッグ移動中処理を行う。</summary>
    public void UpdateAnnotationMove(PointF2 currentWorld)
    {
        if (!_sessionActive || _sessionElements.Count == 0)
            return;

        // The offset is measured from the session start, not from the last point, so each update
        // places the element absolutely and errors do not add up.
        float dx = currentWorld.X - _sessionStartWorld.X;
        float dy = currentWorld.Y - _sessionStartWorld.Y;
        var target = _sessionElements[0];
        if (_sessionStartBounds.TryGetValue(target, out var sb))
        {
            var cur = target.GetBounds();
            // Moves by the gap between the wanted left edge and the current one. For example,
            // start left 100, dx 30 and current left 120 give a move of 10, ending at 130. Calling
            // again with the same point moves by 0.
            ElementTransformer.Translate(target, sb.Left + dx - cur.Left, sb.Top + dy - cur.Top);
        }
        _sessionLastWorld = currentWorld;
    }

    public void EndAnnotationMove(bool commit = true)
    {
        // With no active session, only the moving flag and the start ghost are cleared, and no
        // undo action is touched.
        if (!_sessionActive)
        {
            _isMoving = false;
            StartGhostBounds = null;
            StartGhostAlpha = 0f;
            return;
        }

        // キャンセル時：アノテーション本体の位置を開始時の Bounds に戻す
        if (!commit && _sessionElements.Count > 0)
        {
            var target = _sessionElements[0];
            if (_sessionStartBounds.TryGetValue(target, out var start))
                RestoreElementBounds(target, start);
        }

        // Closes the single undo action opened by BeginAnnotationMove: it is kept on commit and
        // dropped on cancel.
        if (commit) CommitAnnotationAction();
        else CancelAnnotationAction();

        // The session fields are reset after the undo action is closed, so the next
        // BeginAnnotationMove passes its _sessionActive check.
        _sessionActive = false;
        _isMoving = false;
        _sessionFromAnnotation = false;
        _sessionElements.Clear();
        _sessionStartBounds.Clear();
        _sessionCopies.Clear();
        _activeGuides.Clear();
        StartGhostBounds = null;
        StartGhostAlpha = 0f;
    }

    /// <summary>
    /// Calls Monitor.Exit on the given gate the first time it is disposed. Monitor.Exit throws if
    /// the calling thread does not hold that lock.
    /// </summary>
    private sealed class RenderLockReleaser(object gate) : IDisposable
    {
        private bool _disposed;

        public void Dispose()
        {
            // The _disposed flag turns a second Dispose into a no-op, so the lock is released at
            // most once per releaser.
            if (_disposed)
                return;

            _disposed = true;
            System.Threading.Monitor.Exit(gate);
        }
    }

    public enum AlignMode
    {
        Left,
        HorizontalCenter,
        Right,
        Top,
        VerticalCenter,
        Bottom
    }

    public enum AnnotationButton
    {
        Clone,
        Color,
        Delete
    }
}
