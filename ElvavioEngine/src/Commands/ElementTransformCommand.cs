/*
 * Records one move, rotate or resize gesture as two lists of geometry snapshots, one taken before
 * and one after, so undo and redo only write a snapshot back onto the live elements. Each
 * ElementGeometry captures an element's bounds and rotation, copies of its path point lists, its
 * text and shape-text sizing values, and, for groups, the snapshots of its children. Execute
 * writes the after snapshots and then puts back any elements that were added during the gesture.
 * Undo removes those added elements first and then writes the before snapshots. The caller builds
 * both lists, and the command keeps them exactly as given.
 */
using Elvavio.Engine.Core;
using Elvavio.Engine.Document;

namespace Elvavio.Engine.Commands;

/// <summary>元素几何变换命令（移动/旋转/缩放的整体一步）。记录操作前后各元素的 LayoutBounds 与旋转，撤销即还原。</summary>
public sealed class ElementTransformCommand : IEngineCommand
{
    /// <summary>
    /// Geometry at the start of the gesture; Undo writes it back after the added elements have been
    /// taken off the page.
    /// </summary>
    private readonly List<ElementGeometry> _before;
    /// <summary>
    /// Geometry at the end of the gesture; Execute writes it back, which is how a redo returns the
    /// elements to their final shape.
    /// </summary>
    private readonly List<ElementGeometry> _after;
    // 操作期间页面上新增的元素（如关联的吸附路线），Undo 移除、Execute 重加。
    private readonly List<(BoardElement element, BoardElement? predecessor)> _added;
    /// <summary>
    /// Page that receives and loses the added elements; when it is null, Execute and Undo both
    /// ignore the added list.
    /// </summary>
    private readonly BoardPage? _page;

    public ElementTransformCommand(List<ElementGeometry> before, List<ElementGeometry> after, BoardPage? page = null,
        List<(BoardElement element, BoardElement? predecessor)>? added = null)
    {
        _before = before;
        _after = after;
        _page = page;
        // A missing list becomes an empty one, so neither loop needs a null check.
        _added = added ?? new List<(BoardElement, BoardElement?)>();
    }

    public void Execute()
    {
        foreach (var g in _after) g.Restore();

        if (_page is null) return;
        foreach (var (element, predecessor) in _added)
        {
            // Elements already on the page are skipped, so running Execute while they are still
            // present never inserts duplicates.
            if (_page.Elements.Contains(element)) continue;
            // The element goes straight after its recorded predecessor to keep the stacking order;
            // with no predecessor, or one no longer on the page, it goes through Add instead.
            if (predecessor is not null && _page.Elements.Contains(predecessor))
                _page.AddAfter(predecessor, element);
            else
                _page.Add(element);
        }
    }

    public void Undo()
    {
        if (_page is not null)
            foreach (var (element, _) in _added)
                _page.Remove(element);
        foreach (var g in _before) g.Restore();
    }

    /// <summary>
    /// Snapshot of one element taken at construction; Restore writes it back onto the same element
    /// instance.
    /// </summary>
    public sealed class ElementGeometry
    {
        private readonly BoardElement _element;
        /// <summary>
        /// Comes from GetBounds. Restore assigns it only to ITransformable elements that are
        /// neither shapes nor strokes.
        /// </summary>
        private readonly Bounds _layoutBounds;
        private readonly float _rotation;
        /// <summary>
        /// Stroke points, copied into a new list so that later changes to the element's list do not
        /// alter the snapshot.
        /// </summary>
        private readonly List<PointF2>? _points;
        /// <summary>
        /// Shape path vertices and Bézier tangents, each held as its own copy, or null when the
        /// shape had none.
        /// </summary>
        private readonly List<PointF2>? _vertices;
        private readonly List<PointF2>? _inTangents;
        private readonly List<PointF2>? _outTangents;
        /// <summary>
        /// Child snapshots are built recursively, so restoring a group also restores every nested
        /// element.
        /// </summary>
        private readonly List<ElementGeometry>? _children;
        /// <summary>
        /// Set only for TextElement; Restore checks this flag together with the runtime type.
        /// </summary>
        private readonly bool _isText;
        private readonly float _fontSize;
        private readonly float _characterSpacing;
        private readonly float _paragraphSpacingBefore;
        private readonly float _paragraphSpacingAfter;
        private readonly float _lineSpacing;
        private readonly float _textOutlineWidth;
        /// <summary>
        /// Font size and outline width for each run, in run order; null when the element had no
        /// runs.
        /// </summary>
        private readonly float?[]? _runFontSizes;
        private readonly float?[]? _runOutlineWidths;
        // 图形文字像素字号，段式独立设置。
        private readonly bool _isShape;
        private readonly float _shapeTextFontSize;
        private readonly float _shapeTextOutlineWidth;
        private readonly float _shapeCharacterSpacing;
        private readonly float _shapeParagraphSpacingBefore;
        private readonly float _shapeParagraphSpacingAfter;
        private readonly float _shapeTextLineSpacing;
        /// <summary>
        /// Shape text runs, stored and restored the same way as the text element runs.
        /// </summary>
        private readonly float?[]? _shapeRunFontSizes;
        private readonly float?[]? _shapeRunOutlineWidths;

        public BoardElement Element => _element;
        public Bounds LayoutBounds => _layoutBounds;
        public float RotationValue => _rotation;
        public IReadOnlyList<PointF2>? Vertices => _vertices;
        public IReadOnlyList<PointF2>? Points => _points;

        /// <summary>
        /// Compares path geometry only, not bounds, rotation, text or children; two null lists
        /// count as equal, so two elements without paths always match.
        /// </summary>
        public bool HasSamePathAs(ElementGeometry other)
        {
            if (!SameSequence(_vertices, other._vertices)) return false;
            if (!SameSequence(_points, other._points)) return false;
            if (!SameSequence(_inTangents, other._inTangents)) return false;
            if (!SameSequence(_outTangents, other._outTangents)) return false;
            return true;
        }

        /// <summary>
        /// Equal when both lists are null, or when they have the same count and every point is
        /// within 0.01 on each axis; (1.000, 2.000) matches (1.005, 2.000), but (1.02, 2.0) does
        /// not.
        /// </summary>
        private static bool SameSequence(IReadOnlyList<PointF2>? a, IReadOnlyList<PointF2>? b)
        {
            if (a is null && b is null) return true;
            if (a is null || b is null) return false;
            if (a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++)
                if (Math.Abs(a[i].X - b[i].X) > 0.01f || Math.Abs(a[i].Y - b[i].Y) > 0.01f) return false;
            return true;
        }

        public ElementGeometry(BoardElement element)
        {
            _element = element;
            _layoutBounds = element.GetBounds();
            _rotation = element.Rotation;
            // The shape and stroke checks exclude each other, while the text and group checks
            // below always run, so one element can fill several parts of the snapshot.
            if (element is ShapeElement se)
            {
                _vertices = se.Vertices != null ? new List<PointF2>(se.Vertices) : null;
                _inTangents = se.InTangents != null ? new List<PointF2>(se.InTangents) : null;
                _outTangents = se.OutTangents != null ? new List<PointF2>(se.OutTangents) : null;
                _isShape = true;
                _shapeTextFontSize = se.TextFontSize;
                _shapeTextOutlineWidth = se.TextOutlineWidth;
                _shapeCharacterSpacing = se.CharacterSpacing;
                _shapeParagraphSpacingBefore = se.ParagraphSpacingBefore;
                _shapeParagraphSpacingAfter = se.ParagraphSpacingAfter;
                _shapeTextLineSpacing = se.TextLineSpacing;
                var shapeRuns = se.Runs;
                // Runs are recorded only when present and non-empty; otherwise the arrays stay
                // null and Restore leaves the runs alone.
                if (shapeRuns is not null && shapeRuns.Count > 0)
                {
                    _shapeRunFontSizes = shapeRuns.Select(r => r.FontSize).ToArray();
                    _shapeRunOutlineWidths = shapeRuns.Select(r => r.TextOutlineWidth).ToArray();
                }
            }
            else if (element is StrokeElement st)
            {
                _points = st.Points != null ? new List<PointF2>(st.Points) : null;
            }
            if (element is TextElement te)
            {
                _isText = true;
                _fontSize = te.FontSize;
                _characterSpacing = te.CharacterSpacing;
                _paragraphSpacingBefore = te.ParagraphSpacingBefore;
                _paragraphSpacingAfter = te.ParagraphSpacingAfter;
                _lineSpacing = te.LineSpacing;
                _textOutlineWidth = te.TextOutlineWidth;
                var runs = te.Runs;
                if (runs is not null && runs.Count > 0)
                {
                    _runFontSizes = runs.Select(r => r.FontSize).ToArray();
                    _runOutlineWidths = runs.Select(r => r.TextOutlineWidth).ToArray();
                }
            }
            if (element is GroupElement group)
            {
                // Each child gets its own snapshot, which points at that child instance and not at
                // its position in the group.
                _children = new List<ElementGeometry>(group.Children.Count);
                foreach (var child in group.Children)
                    _children.Add(new ElementGeometry(child));
            }
        }

        /// <summary>
        /// Path lists are cleared and refilled in place, so the element keeps its own list objects
        /// rather than receiving new ones.
        /// </summary>
        public void Restore()
        {
            if (_element is ShapeElement se)
            {
                // A path list is restored only when both the snapshot and the element have one; if
                // either is null, that list is left as it is.
                if (_vertices != null && se.Vertices != null)
                {
                    se.Vertices.Clear();
                    se.Vertices.AddRange(_vertices);
                }
                if (_inTangents != null && se.InTangents != null)
                {
                    se.InTangents.Clear();
                    se.InTangents.AddRange(_inTangents);
                }
                if (_outTangents != null && se.OutTangents != null)
                {
                    se.OutTangents.Clear();
                    se.OutTangents.AddRange(_outTangents);
                }
            }
            else if (_element is StrokeElement st)
            {
                if (_points != null && st.Points != null)
                {
                    st.Points.Clear();
                    st.Points.AddRange(_points);
                }
            }
            else if (_element is ITransformable t)
            {
                // Shapes and strokes get their position back only through their point lists;
                // stored bounds are assigned to other transformables alone.
                t.LayoutBounds = _layoutBounds;
            }
            if (_isText && _element is TextElement te)
            {
                te.FontSize = _fontSize;
                te.CharacterSpacing = _characterSpacing;
                te.ParagraphSpacingBefore = _paragraphSpacingBefore;
                te.ParagraphSpacingAfter = _paragraphSpacingAfter;
                te.LineSpacing = _lineSpacing;
                te.TextOutlineWidth = _textOutlineWidth;
                var runs = te.Runs;
                // Per-run values are applied only when the current run count equals the stored
                // count; if runs were split or merged since, only the element-level values are
                // restored.
                if (runs is not null && runs.Count > 0 && _runFontSizes is not null && _runOutlineWidths is not null
                    && _runFontSizes.Length == runs.Count)
                {
                    for (int i = 0; i < runs.Count; i++)
                    {
                        runs[i].FontSize = _runFontSizes[i];
                        runs[i].TextOutlineWidth = _runOutlineWidths[i];
                    }
                }
            }
            if (_isShape && _element is ShapeElement seText)
            {
                seText.TextFontSize = _shapeTextFontSize;
                seText.TextOutlineWidth = _shapeTextOutlineWidth;
                seText.CharacterSpacing = _shapeCharacterSpacing;
                seText.ParagraphSpacingBefore = _shapeParagraphSpacingBefore;
                seText.ParagraphSpacingAfter = _shapeParagraphSpacingAfter;
                seText.TextLineSpacing = _shapeTextLineSpacing;
                var shapeRuns = seText.Runs;
                if (shapeRuns is not null && shapeRuns.Count > 0 && _shapeRunFontSizes is not null && _shapeRunOutlineWidths is not null
                    && _shapeRunFontSizes.Length == shapeRuns.Count)
                {
                    for (int i = 0; i < shapeRuns.Count; i++)
                    {
                        shapeRuns[i].FontSize = _shapeRunFontSizes[i];
                        shapeRuns[i].TextOutlineWidth = _shapeRunOutlineWidths[i];
                    }
                }
            }
            // Rotation is restored for every element type, after the type-specific data has been
            // written.
            _element.Rotation = _rotation;
            // Children then restore their own snapshots, recursing through nested groups.
            if (_children != null)
                foreach (var child in _children) child.Restore();
        }
    }
}
