/*
 * Holds per-element visual effects: overall opacity, a drop or floor shadow, and a reflection.
 * Shadow and reflection settings can be set field by field or filled in from a numbered preset
 * table through ApplyShadowPreset and ApplyReflectionPreset, which also record the chosen preset.
 * GetShadowOffset turns the shadow's angle and distance into an x/y offset, and Clone copies every
 * field into a new instance.
 */
using Elvavio.Engine.Core;

namespace Elvavio.Engine.Document;

public sealed class ElementEffects
{
    public float Opacity { get; set; } = 1.0f;

    public bool HasShadow { get; set; }
    public ColorRgba ShadowColor { get; set; } = new(0f, 0f, 0f, 0.5f);
    public float ShadowAngle { get; set; } = 45f;
    public float ShadowDistance { get; set; } = 8f;
    public float ShadowBlur { get; set; } = 12f;
    public float ShadowOpacity { get; set; } = 0.5f;
    public ShadowKind ShadowKind { get; set; }
    public ShadowPreset ShadowPreset { get; set; }

    public void ApplyShadowPreset(ShadowPreset preset)
    {
        ShadowPreset = preset;
        // None zeroes every shadow number and resets the kind to Drop, unlike
        // ApplyReflectionPreset, which leaves reflection values alone on None.
        if (preset == ShadowPreset.None)
        {
            HasShadow = false;
            ShadowAngle = 0f;
            ShadowDistance = 0f;
            ShadowBlur = 0f;
            ShadowOpacity = 0f;
            ShadowKind = ShadowKind.Drop;
            return;
        }
        // Copies angle, distance, blur, opacity and kind from the table, while ShadowColor keeps
        // its current value. A preset with no case gets all-zero params from the switch default
        // but still turns HasShadow on.
        var p = ShadowPresets.Get(preset);
        HasShadow = true;
        ShadowAngle = p.Angle;
        ShadowDistance = p.Distance;
        ShadowBlur = p.Blur;
        ShadowOpacity = p.Opacity;
        ShadowKind = p.Kind;
    }

    public bool HasReflection { get; set; }
    public ReflectionStyle ReflectionStyle { get; set; } = ReflectionStyle.Fade;
    public float ReflectionOpacity { get; set; } = 0.35f;
    public float ReflectionDistance { get; set; } = 0f;
    public float ReflectionFadeStart { get; set; } = 0.25f;
    public float ReflectionFadeEnd { get; set; } = 1.0f;
    public float ReflectionBlur { get; set; } = 0f;
    public ReflectionPreset ReflectionPreset { get; set; }

    public void ApplyReflectionPreset(ReflectionPreset preset)
    {
        ReflectionPreset = preset;
        // None only switches the reflection off, and opacity, distance, fade and blur keep their
        // last values.
        if (preset == ReflectionPreset.None)
        {
            HasReflection = false;
            return;
        }
        // ReflectionStyle is not part of the table and stays as set.
        var p = ReflectionPresets.Get(preset);
        HasReflection = true;
        ReflectionOpacity = p.Opacity;
        ReflectionDistance = p.Distance;
        ReflectionFadeStart = p.FadeStart;
        ReflectionFadeEnd = p.FadeEnd;
        ReflectionBlur = p.Blur;
    }

    public (float offsetX, float offsetY) GetShadowOffset()
    {
        // Angle is in degrees from the +x axis. With the defaults of 45° and 8, cos and sin are
        // about 0.707, giving an offset of about (5.66, 5.66). An angle of 90° gives (0,
        // distance).
        double rad = ShadowAngle * Math.PI / 180.0;
        float ox = (float)(Math.Cos(rad) * ShadowDistance);
        float oy = (float)(Math.Sin(rad) * ShadowDistance);
        return (ox, oy);
    }

    /// <summary>
    /// Copies every property declared on this class, including both preset markers.
    /// </summary>
    public ElementEffects Clone() => new()
    {
        Opacity = Opacity,
        HasShadow = HasShadow,
        ShadowColor = ShadowColor,
        ShadowAngle = ShadowAngle,
        ShadowDistance = ShadowDistance,
        ShadowBlur = ShadowBlur,
        ShadowOpacity = ShadowOpacity,
        ShadowKind = ShadowKind,
        ShadowPreset = ShadowPreset,
        HasReflection = HasReflection,
        ReflectionStyle = ReflectionStyle,
        ReflectionOpacity = ReflectionOpacity,
        ReflectionDistance = ReflectionDistance,
        ReflectionFadeStart = ReflectionFadeStart,
        ReflectionFadeEnd = ReflectionFadeEnd,
        ReflectionBlur = ReflectionBlur,
        ReflectionPreset = ReflectionPreset
    };
}

/// <summary>
/// 阴影预设参数（角度/距离/模糊/透明度）。
/// </summary>
public static class ShadowPresets
{
    public readonly struct Params
    {
        public readonly float Angle;
        public readonly float Distance;
        public readonly float Blur;
        public readonly float Opacity;
        public readonly ColorRgba Color;
        public readonly ShadowKind Kind;
        public Params(float angle, float distance, float blur, float opacity, ColorRgba color, ShadowKind kind)
        { Angle = angle; Distance = distance; Blur = blur; Opacity = opacity; Color = color; Kind = kind; }
    }

    // 默认暗色半透；预设按角度+距离+模糊组合为 8 种满足常见需求。
    private static readonly ColorRgba Dark = ColorRgba.FromArgb(120, 0, 0, 0);
    private static readonly ColorRgba Floor = ColorRgba.FromArgb(110, 0, 0, 0);

    /// <summary>
    /// Presets 1–6 are drop shadows at 45°, 90°, 45°, 135°, 90° and 120°, and presets 7 and 8 are
    /// floor shadows at 90° and 270°. None and any other value without a case yield default: all
    /// numbers zero and the kind's default value.
    /// </summary>
    public static Params Get(ShadowPreset preset) => preset switch
    {
        ShadowPreset.Preset1         => new(45f,  6f,  10f, 0.45f, Dark,  ShadowKind.Drop),
        ShadowPreset.Preset2         => new(90f,  10f,  4f, 0.55f, ColorRgba.FromArgb(140, 0, 0, 0), ShadowKind.Drop),
        ShadowPreset.Preset3         => new(45f,  12f, 18f, 0.45f, Dark,  ShadowKind.Drop),
        ShadowPreset.Preset4         => new(135f,  8f, 10f, 0.5f,  ColorRgba.FromArgb(128, 0, 0, 0), ShadowKind.Drop),
        ShadowPreset.Preset5         => new(90f,  4f,  6f,  0.35f, ColorRgba.FromArgb(90, 0, 0, 0),  ShadowKind.Drop),
        ShadowPreset.Preset6         => new(120f, 10f, 10f, 0.5f,  ColorRgba.FromArgb(128, 0, 0, 0), ShadowKind.Drop),
        ShadowPreset.Preset7         => new(90f,  10f,  8f, 0.4f,  Floor, ShadowKind.Floor),
        ShadowPreset.Preset8         => new(270f, 10f,  8f, 0.4f,  Floor, ShadowKind.Floor),
        _ => default
    };
}

/// <summary>
/// 倒影预设参数。
/// </summary>
public static class ReflectionPresets
{
    public readonly struct Params
    {
        public readonly float Distance;
        public readonly float Opacity;
        public readonly float FadeStart;
        public readonly float FadeEnd;
        public readonly float Blur;
        public Params(float distance, float opacity, float fadeStart, float fadeEnd, float blur)
        { Distance = distance; Opacity = opacity; FadeStart = fadeStart; FadeEnd = fadeEnd; Blur = blur; }
    }

    /// <summary>
    /// The first four rows have distance 0, and the last four repeat them at distance 8. Within
    /// each group of four, the fade windows run 0–0.25, 0.25–0.5, 0.25–0.75 and 0.75–1, all at
    /// opacity 0.65 with no blur.
    /// </summary>
    public static Params Get(ReflectionPreset preset) => preset switch
    {
        ReflectionPreset.Preset1 => new(0f,  0.65f, 0f,    0.25f, 0f),
        ReflectionPreset.Preset2 => new(0f,  0.65f, 0.25f, 0.50f, 0f),
        ReflectionPreset.Preset3 => new(0f,  0.65f, 0.25f, 0.75f, 0f),
        ReflectionPreset.Preset4 => new(0f,  0.65f, 0.75f, 1.00f, 0f),
        ReflectionPreset.Preset5 => new(8f,  0.65f, 0f,    0.25f, 0f),
        ReflectionPreset.Preset6 => new(8f,  0.65f, 0.25f, 0.50f, 0f),
        ReflectionPreset.Preset7 => new(8f,  0.65f, 0.25f, 0.75f, 0f),
        ReflectionPreset.Preset8 => new(8f,  0.65f, 0.75f, 1.00f, 0f),
        _ => default
    };
}
