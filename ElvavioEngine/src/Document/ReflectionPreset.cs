namespace Elvavio.Engine.Document;

/// <summary>「距离 / 模糊 / 方向」反射预设 —— 对齐 MS reflection 预设值。</summary>
public enum ReflectionPreset
{
    /// <summary>
    /// Zero means no reflection. Preset1 through Preset8 are fixed values.
    /// </summary>
    None = 0,
    Preset1 = 1,
    Preset2 = 2,
    Preset3 = 3,
    Preset4 = 4,
    Preset5 = 5,
    Preset6 = 6,
    Preset7 = 7,
    Preset8 = 8,
}
