/*
 * Recognised input gesture kinds, numbered from zero and starting with Draw.
 */
namespace Elvavio.Engine.Input;

/// <summary>手势类型枚举。</summary>
public enum GestureType
{
    Draw = 0,
    PalmErase,
    PinchZoom,
    Pan,
    Drag,
}
