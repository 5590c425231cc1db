/*
 * Line patterns for table cell borders, numbered from 0 to 3.
 */
namespace Elvavio.Engine.Document;

/// <summary>单元格边框线型。</summary>
public enum CellBorderStyle
{
    Solid = 0,
    Dash = 1,
    Dot = 2,
    DashDot = 3,
}
