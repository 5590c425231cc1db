/*
 * Defines two data types. One is a cross-link between two mind-map nodes, with endpoint ids,
 * endpoint coordinates, a label and optional Bezier control offsets. The other is a summary that
 * attaches a label to a root node id. Each type's Clone builds a new object with every property
 * copied.
 */
using Elvavio.Engine.Core;
using System.Text.Json.Serialization;

namespace Elvavio.Engine.MindMap;

public sealed class MindMapRelationship
{
    public string Id { get; set; } = string.Empty;
    public string FromNodeId { get; set; } = string.Empty;
    /// <summary>
    /// Each endpoint stores its own coordinates next to its node id, so the line's geometry is kept
    /// in the relationship itself.
    /// </summary>
    public float StartX { get; set; }
    public float StartY { get; set; }
    public string ToNodeId { get; set; } = string.Empty;
    public float EndX { get; set; }
    public float EndY { get; set; }
    public string Label { get; set; } = string.Empty;
    /// <summary>
    /// 是否使用 cubic Bezier 控制点（出/入控制点相对端点的偏移，世界单位）。
    /// false 时按两端方向自动计算控制点。
    /// </summary>
    public bool HasControlPoints { get; set; }
    public float C1X { get; set; }
    public float C1Y { get; set; }
    public float C2X { get; set; }
    public float C2Y { get; set; }

    public MindMapRelationship Clone() => new()
    {
        Id = Id,
        FromNodeId = FromNodeId,
        StartX = StartX,
        StartY = StartY,
        ToNodeId = ToNodeId,
        EndX = EndX,
        EndY = EndY,
        Label = Label,
        HasControlPoints = HasControlPoints,
        C1X = C1X,
        C1Y = C1Y,
        C2X = C2X,
        C2Y = C2Y
    };
}

public sealed class MindMapSummary
{
    public string Id { get; set; } = string.Empty;
    public string RootNodeId { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;

    public MindMapSummary Clone() => new()
    {
        Id = Id,
        RootNodeId = RootNodeId,
        Label = Label
    };
}
