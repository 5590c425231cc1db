/*
 * Input and editing tools, with explicit numeric values from 0 to 9.
 */
namespace Elvavio.Engine.Core;

/// <summary>工具类型（互斥的输入/编辑工具集合）。</summary>
public enum ToolType
{
    Pen = 0,
    Eraser = 1,
    Select = 2,
    Line = 3,
    Rectangle = 4,
    Ellipse = 5,
    Arrow = 6,
    Star = 7,
    Text = 8,
    MindMap = 9,
}
