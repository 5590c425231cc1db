/*
 * Shadow presets one to eight, with None as zero and the default.
 */
namespace Elvavio.Engine.Document;

/// <summary>「方向 / 距离 / 模糊」阴影预设；预设之外的组合显示为"无"。</summary>
public enum ShadowPreset
{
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
