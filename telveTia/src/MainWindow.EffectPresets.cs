/*
 * Builds and keeps in sync the effect-preset controls of the main window. These are the reflection
 * and shadow preset grids, the image-style and image-border thumbnails, and the sliders for
 * reflection opacity, reflection distance and shape opacity. Preset grids create one button per
 * enum value and pass the clicked value to a callback. Changes reach the selection through
 * ApplyEffects, and the controls are then re-read from the first selected shape. Sync code writes
 * slider values while _suppressStyleEvents is set, so the slider Changed handlers return early
 * instead of pushing the same values back into the elements. Each thumbnail is a fresh WPF element
 * tree painted with the shared gradient brush.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Elvavio.Engine.Core;
using Elvavio.Engine.Document;
using Elvavio.Engine.Media;

namespace telveTia;

public partial class MainWindow : Window
{
    /// <summary>
    /// Shows or hides the opacity and distance rows together. The opacity row's current visibility
    /// is the only state consulted, so both rows and the arrow glyph always flip as a unit.
    /// </summary>
    private void ShapeReflectionLabel_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // This is the new state: true when the row was hidden or collapsed before the click.
        bool visible = ShapeReflectionOpacityRow.Visibility != Visibility.Visible;
        ShapeReflectionOpacityRow.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        ShapeReflectionDistanceRow.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        ShapeReflectionArrow.Text = visible ? "▾" : "▸";
    }

    private void ApplyShapeReflectionPreset(ReflectionPreset preset)
    {
        // Closes the popup, applies the preset to the selected elements through ApplyEffects, and
        // then re-reads the controls so the button preview and sliders show the stored result.
        ShapeReflectionPopup.IsOpen = false;
        ApplyEffects(fx => fx.ApplyReflectionPreset(preset));
        SyncShapeReflectionControls();
    }

    private void SyncShapeReflectionControls()
    {
        // Only the first ShapeElement in the selection drives these controls. With no shape, or a
        // shape whose Effects is null, the button shows the no-reflection preview and the sliders
        // keep their old values.
        var shape = _engine.SelectedElements.FirstOrDefault(x => x is ShapeElement) as ShapeElement;
        var fx = shape?.Effects;
        if (fx == null)
        {
            SetReflectionButtonVisual(ShapeReflectionBtn, false, ReflectionPreset.None);
            return;
        }

        // Both the flag and the preset are passed because a stored preset is ignored when
        // HasReflection is false.
        SetReflectionButtonVisual(ShapeReflectionBtn, fx.HasReflection, fx.ReflectionPreset);
        // Saves and restores the previous flag instead of resetting it to false, so a sync that
        // runs inside another suppressed block leaves the outer suppression in place.
        bool prevSuppress = _suppressStyleEvents;
        _suppressStyleEvents = true;
        try
        {
            ShapeReflectionOpacitySlider.Value = fx.ReflectionOpacity;
            // Opacity is stored as a fraction, scaled by PercentScale and rounded to a whole
            // number by the 0 format.
            ShapeReflectionOpacityValue.Text = $"{fx.ReflectionOpacity * PercentScale:0}%";
            ShapeReflectionDistanceSlider.Value = fx.ReflectionDistance;
            ShapeReflectionDistanceValue.Text = $"{fx.ReflectionDistance:0}磅";
        }
        finally { _suppressStyleEvents = prevSuppress; }
    }

    private void ShapeReflectionOpacitySlider_Changed(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
    {
        // Returns while a sync is writing the slider, so values read from the element are not
        // written back to every selected element.
        if (_suppressStyleEvents) return;
        float v = (float)e.NewValue;
        // The label is updated from the slider value directly, not re-read from the model after
        // applying.
        ShapeReflectionOpacityValue.Text = $"{v * PercentScale:0}%";
        ApplyEffects(fx => fx.ReflectionOpacity = v);
    }

    private void ShapeReflectionDistanceSlider_Changed(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
    {
        if (_suppressStyleEvents) return;
        float v = (float)e.NewValue;
        ShapeReflectionDistanceValue.Text = $"{v:0}磅";
        ApplyEffects(fx => fx.ReflectionDistance = v);
    }

    private static void BuildReflectionPresetButtons(Panel panel, Action<ReflectionPreset> onPick)
    {
        panel.Children.Clear();
        // Makes nine buttons, casting each integer 0 through 8 to ReflectionPreset. Value 0 gets
        // the no-reflection tooltip, and the others are labeled by their index.
        for (int i = 0; i <= 8; i++)
        {
            var preset = (ReflectionPreset)i;
            var btn = new Button
            {
                Width = 56,
                Height = 56,
                Margin = new Thickness(3),
                Padding = new Thickness(0),
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(0xD0, 0xD5, 0xDD)),
                BorderThickness = new Thickness(1),
                Tag = preset,
                ToolTip = i == 0 ? "无倒影" : $"预设{i}",
            };
            // Grid buttons use a 32×14 body and show the none label, so the value-0 button is not
            // an empty square.
            btn.Content = CreateReflectionThumbnail(preset, 32, 14, showNoneLabel: true);
            var captured = preset;
            btn.Click += (_, _) => onPick(captured);
            panel.Children.Add(btn);
        }
    }

    /// <summary>绘制倒影预设缩略图（原始 + 倒影）。</summary>
    private static UIElement CreateReflectionThumbnail(ReflectionPreset preset, double bodyW, double bodyH, bool showNoneLabel)
    {
        var panel = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        // The corner radius is 21% of the height, for example 14 × 0.21 = 2.94.
        double radius = bodyH * 0.21;
        var original = new Border
        {
            Width = bodyW,
            Height = bodyH,
            CornerRadius = new CornerRadius(radius),
            BorderBrush = Brushes.White,
            BorderThickness = new Thickness(Math.Max(1, bodyH * 0.09)),
            Background = CreateSapphireGradient(),
        };
        panel.Children.Add(original);

        if (preset != ReflectionPreset.None)
        {
            var p = ReflectionPresets.Get(preset);
            // Half the preset Distance becomes the gap between the body and its reflection, so the
            // preview spacing follows the preset.
            double gap = p.Distance * 0.5;
            // The reflection is 55% of the body height with a minimum of 2, for example 14 → 7.7
            // and 9 → 4.95.
            double tailH = Math.Max(2, bodyH * 0.55);
            // The tail is an unflipped copy of the body. Its vertical mask keeps it opaque from
            // the top to FadeStart, fades it to transparent at FadeEnd, and keeps it transparent
            // to the bottom; the preset Opacity dims it as a whole.
            var tailBorder = new Border
            {
                Width = bodyW,
                Height = tailH,
                CornerRadius = new CornerRadius(radius),
                Margin = new Thickness(0, gap, 0, 0),
                Opacity = p.Opacity,
                Background = CreateSapphireGradient(),
                OpacityMask = new LinearGradientBrush
                {
                    StartPoint = new System.Windows.Point(0, 0),
                    EndPoint = new System.Windows.Point(0, 1),
                    GradientStops = new GradientStopCollection
                    {
                        new GradientStop(Colors.White, 0),
                        new GradientStop(Colors.White, p.FadeStart),
                        new GradientStop(Colors.Transparent, p.FadeEnd),
                        new GradientStop(Colors.Transparent, 1),
                    },
                },
            };
            panel.Children.Add(tailBorder);
        }
        else if (showNoneLabel)
        {
            // The text label is drawn only when requested. The small toolbar preview passes false
            // and shows the bare body instead.
            var none = new TextBlock
            {
                Text = "无倒影",
                FontSize = 10,
                Foreground = new SolidColorBrush(Color.FromRgb(0x80, 0x80, 0x80)),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(0, 2, 0, 0),
            };
            panel.Children.Add(none);
        }

        return panel;
    }

    /// <summary>
    /// All four style buttons share a 30×22 body, so their previews line up.
    /// </summary>
    private void BuildImageStyleThumbnails()
    {
        ImageStyleNoneBtn.Content = CreateImageStyleThumbnail(ImageStyleKind.None, 30, 22);
        ImageStyleBorderBtn.Content = CreateImageStyleThumbnail(ImageStyleKind.Border, 30, 22);
        ImageStyleShadowBtn.Content = CreateImageStyleThumbnail(ImageStyleKind.Shadow, 30, 22);
        ImageStyleReflectBtn.Content = CreateImageStyleThumbnail(ImageStyleKind.Reflection, 30, 22);
    }

    /// <summary>
    /// 绘制图片样式缩略图画布，图形四周留白 0.5H，边框/阴影/倒影画在图形上或其下方。
    /// </summary>
    private static UIElement CreateImageStyleThumbnail(ImageStyleKind kind, double bodyW, double bodyH)
    {
        // The padding is half the body height on every side. A 30×22 body gives a 52×44 canvas,
        // and Reflection adds 22 × 0.55 = 12.1 for a height of 56.1.
        double pad = bodyH * 0.5;
        // ClipToBounds cuts off any shadow blur that spreads past the padded area.
        var canvas = new Canvas { Width = bodyW + pad * 2, Height = bodyH + pad * 2 + (kind == ImageStyleKind.Reflection ? bodyH * 0.55 : 0), ClipToBounds = true };
        double rx = bodyH * 0.12;

        var body = new Border
        {
            Width = bodyW,
            Height = bodyH,
            CornerRadius = new CornerRadius(rx),
            Background = CreateSapphireGradient(),
        };
        Canvas.SetLeft(body, pad);
        Canvas.SetTop(body, pad);

        if (kind == ImageStyleKind.Border)
        {
            body.BorderBrush = Brushes.White;
            // The white outline is at least 2 thick; a body 22 high gives 22 × 0.14 = 3.08.
            body.BorderThickness = new Thickness(Math.Max(2, bodyH * 0.14));
        }

        canvas.Children.Add(body);

        switch (kind)
        {
            case ImageStyleKind.Shadow:
                // Direction 270 casts the shadow straight down in WPF's angle convention. For a
                // 22-high body, the depth is 5.5 and the blur is 11.
                body.Effect = new DropShadowEffect
                {
                    Color = Colors.Black,
                    BlurRadius = bodyH * 0.5,
                    ShadowDepth = bodyH * 0.25,
                    Direction = 270,
                    Opacity = 0.45,
                };
                break;

            case ImageStyleKind.Reflection:
                // The Reflection style uses a fixed 0.6 opacity and a 0.25-to-1 fade rather than
                // reflection preset parameters. Its height matches the extra canvas height added
                // above, so the whole tail fits.
                double rh = bodyH * 0.55;
                var refl = new Border
                {
                    Width = bodyW,
                    Height = rh,
                    CornerRadius = new CornerRadius(rx),
                    Opacity = 0.6,
                    Background = CreateSapphireGradient(),
                    OpacityMask = new LinearGradientBrush
                    {
                        StartPoint = new System.Windows.Point(0, 0),
                        EndPoint = new System.Windows.Point(0, 1),
                        GradientStops = new GradientStopCollection
                        {
                            new GradientStop(Colors.White, 0),
                            new GradientStop(Colors.White, 0.25),
                            new GradientStop(Colors.Transparent, 1),
                        },
                    },
                };
                Canvas.SetLeft(refl, pad);
                // The tail starts 2 units below the body. With the 22-high body it runs from 35 to
                // 47.1, inside the 56.1-high canvas.
                Canvas.SetTop(refl, pad + bodyH + 2);
                canvas.Children.Add(refl);
                break;
        }

        return canvas;
    }

    private static void SetReflectionButtonVisual(Button btn, bool hasReflection, ReflectionPreset preset)
    {
        // With reflection off, the none preview is drawn regardless of which preset is stored.
        var p = hasReflection ? preset : ReflectionPreset.None;
        btn.Content = CreateReflectionThumbnail(p, 22, 9, showNoneLabel: false);
        // The tooltip covers three cases. Reflection off gives the none text. A named preset gives
        // its enum name with "Preset" swapped for the localized word, so Preset3 keeps its number.
        // Reflection on with preset None gives the custom-reflection text.
        btn.ToolTip = !hasReflection ? "无倒影" : preset != ReflectionPreset.None ? preset.ToString().Replace("Preset", "预设") : "自定义倒影";
    }

    /// <summary>创建蓝色渐变画刷。</summary>
    private static LinearGradientBrush CreateSapphireGradient(double opacity = 1.0)
    {
        // The brush is a two-stop diagonal gradient from the top-left to the bottom-right. Each
        // call returns a new brush, so no brush is shared between elements.
        return new LinearGradientBrush
        {
            StartPoint = new System.Windows.Point(0, 0),
            EndPoint = new System.Windows.Point(1, 1),
            Opacity = opacity,
            GradientStops = new GradientStopCollection
            {
                new GradientStop(Color.FromRgb(0x1E, 0x90, 0xFF), 0),
                new GradientStop(Color.FromRgb(0x00, 0x6E, 0xC7), 1),
            },
        };
    }

    private void BuildImageBorderPresetButtons()
    {
        ImageBorderPresetPanel.Children.Clear();
        // Six shape and label pairs, in display order. Each button applies its shape through
        // ApplyImageBorderPreset.
        var presets = new[]
        {
            (ImageShape.None, "无"),
            (ImageShape.Rectangle, "矩形"),
            (ImageShape.RoundedSmall, "圆角小"),
            (ImageShape.RoundedMedium, "圆角中"),
            (ImageShape.RoundedLarge, "圆角大"),
            (ImageShape.Ellipse, "椭圆"),
        };
        foreach (var (shape, label) in presets)
        {
            var btn = new Button
            {
                Width = 56,
                Height = 42,
                Margin = new Thickness(2),
                Padding = new Thickness(0),
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(0xD0, 0xD5, 0xDD)),
                BorderThickness = new Thickness(1),
                Content = CreateBorderThumbnail(shape, 34, 26),
                ToolTip = label,
            };
            btn.Click += (_, _) => ApplyImageBorderPreset(shape);
            ImageBorderPresetPanel.Children.Add(btn);
        }
    }

    /// <summary>更新边框按钮的缩略图与提示。</summary>
    private void SetBorderButtonVisual(Button btn, ImageShape shape)
    {
        btn.Content = CreateBorderThumbnail(shape, 34, 16);
        // Any ImageShape value not listed falls back to a generic border-shape tooltip.
        btn.ToolTip = shape switch
        {
            ImageShape.None => "无边框",
            ImageShape.Rectangle => "矩形",
            ImageShape.RoundedSmall => "圆角矩形（小）",
            ImageShape.RoundedMedium => "圆角矩形（中）",
            ImageShape.RoundedLarge => "圆角矩形（大）",
            ImageShape.Ellipse => "椭圆",
            _ => "边框形状",
        };
    }

    /// <summary>
    /// 绘制边框形状缩略图；无边框时显示灰色虚线框。
    /// </summary>
    private static UIElement CreateBorderThumbnail(ImageShape shape, double bodyW, double bodyH)
    {
        var canvas = new Canvas { Width = bodyW, Height = bodyH, ClipToBounds = true };
        var brush = CreateSapphireGradient();

        UIElement shapeEl;
        if (shape == ImageShape.None)
        {
            // For None, a dashed rectangle is inset 2 on each side. A 34×26 canvas gives a 30×22
            // outline, centered by its margin.
            shapeEl = new Rectangle
            {
                Width = bodyW - 4,
                Height = bodyH - 4,
                Margin = new Thickness(2),
                Fill = Brushes.Transparent,
                Stroke = new SolidColorBrush(Color.FromRgb(0xBB, 0xBB, 0xBB)),
                StrokeThickness = 1,
                StrokeDashArray = new DoubleCollection { 3, 2 },
            };
            canvas.Children.Add(shapeEl);
            return canvas;
        }

        if (shape == ImageShape.Ellipse)
        {
            shapeEl = new Ellipse { Width = bodyW, Height = bodyH, Fill = brush };
        }
        else
        {
            // Corner radii are fixed units and do not scale with the thumbnail size. Rectangle,
            // and any unlisted shape, gets square corners.
            double rxy = shape switch
            {
                ImageShape.RoundedSmall => 3,
                ImageShape.RoundedMedium => 7,
                ImageShape.RoundedLarge => 12,
                _ => 0,
            };
            shapeEl = new Rectangle { Width = bodyW, Height = bodyH, RadiusX = rxy, RadiusY = rxy, Fill = brush };
        }
        canvas.Children.Add(shapeEl);

        return canvas;
    }

    private static void BuildShadowPresetButtons(Panel panel, Action<ShadowPreset> onPick)
    {
        panel.Children.Clear();
        // Nine buttons, one for each integer cast to ShadowPreset. Preset7 and Preset8 get a
        // tooltip suffix marking them as the projected kind.
        for (int i = 0; i <= 8; i++)
        {
            var preset = (ShadowPreset)i;
            var btn = new Button
            {
                Width = 56,
                Height = 56,
                Margin = new Thickness(3),
                Padding = new Thickness(0),
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(0xD0, 0xD5, 0xDD)),
                BorderThickness = new Thickness(1),
                Tag = preset,
                ToolTip = i == 0 ? "无阴影" : (preset == ShadowPreset.Preset7 || preset == ShadowPreset.Preset8)
                    ? $"预设{i}（立体投影）"
                    : $"预设{i}",
            };
            btn.Content = CreateShadowThumbnail(preset, 30, 14, showNoneLabel: true);
            var captured = preset;
            btn.Click += (_, _) => onPick(captured);
            panel.Children.Add(btn);
        }
    }

    /// <summary>
    /// 绘制阴影预设缩略图，参数与形状实际应用时一致：
    /// 普通（立体侧）→ DropShadowEffect；立体投影（Kind=1）→ Skew 变换板。
    /// </summary>
    private static UIElement CreateShadowThumbnail(ShadowPreset preset, double bodyW, double bodyH, bool showNoneLabel)
    {
        // None is passed as null parameters, which leads to the none drawing or a plain body.
        if (preset == ShadowPreset.None)
            return CreateShadowThumbnailCore(null, bodyW, bodyH, showNoneLabel, preset.ToString());
        return CreateShadowThumbnailCore(Elvavio.Engine.Document.ShadowPresets.Get(preset), bodyW, bodyH, showNoneLabel, preset.ToString());
    }

    /// <summary>按自定义参数绘制阴影缩略图（不显示“无阴影”标签）。</summary>
    private static UIElement CreateShadowThumbnail(Elvavio.Engine.Document.ShadowPresets.Params p, double bodyW, double bodyH)
    {
        return CreateShadowThumbnailCore(p, bodyW, bodyH, showNoneLabel: false, "custom");
    }

    private static UIElement CreateShadowThumbnailCore(Elvavio.Engine.Document.ShadowPresets.Params? p, double bodyW, double bodyH, bool showNoneLabel, string tag)
    {
        // Preset distance and blur are in document units; 0.35 shrinks them to thumbnail size.
        const double scale = 0.35;
        // The padding is 45% of the body height on every side. A 30×14 body gives a 42.6×26.6
        // canvas.
        double pad = bodyH * 0.45;
        var canvas = new Canvas { Width = bodyW + pad * 2, Height = bodyH + pad * 2, ClipToBounds = true };
        const double radius = 0.18;

        var body = new Border
        {
            Width = bodyW,
            Height = bodyH,
            CornerRadius = new CornerRadius(bodyH * radius),
            Background = new SolidColorBrush(Color.FromRgb(0x4B, 0x55, 0x63)),
            BorderBrush = Brushes.White,
            BorderThickness = new Thickness(1),
        };
        Canvas.SetLeft(body, pad);
        Canvas.SetTop(body, pad);

        if (p.HasValue)
        {
            var pr = p.Value;
            // The Floor kind draws a skewed plate along the body's bottom instead of using an
            // effect. The plate is added after the body so it paints on top, and the method
            // returns early.
            if (pr.Kind == ShadowKind.Floor)
            {
                double h = bodyH * 0.3;
                // Angles of 180 or more lean the plate one way (+45) and smaller angles lean it
                // the other (−45). The bottom-center origin keeps the plate's bottom edge fixed
                // while its top shears.
                double skewX = pr.Angle >= 180f ? 45 : -45;
                var plate = new Border
                {
                    Width = bodyW,
                    Height = h,
                    CornerRadius = new CornerRadius(bodyH * radius),
                    Opacity = Math.Clamp(pr.Opacity, 0.15, 0.85),
                    Background = ToBrush(pr.Color),
                    RenderTransformOrigin = new System.Windows.Point(0.5, 1.0),
                    RenderTransform = new SkewTransform(skewX, 0),
                };
                // The plate's bottom is aligned with the body's bottom. For a 14-high body, h =
                // 4.2 and its top sits at pad + 9.8.
                Canvas.SetTop(plate, pad + bodyH - h);
                Canvas.SetLeft(plate, pad);
                canvas.Children.Add(body);
                canvas.Children.Add(plate);
                return canvas;
            }
            var effect = new DropShadowEffect
            {
                Direction = (360 - pr.Angle) % 360,
                ShadowDepth = Math.Clamp(pr.Distance * scale, 0, bodyH * 1.5),
                BlurRadius = Math.Clamp(pr.Blur * scale * 0.5, 0, bodyH),
                Color = new System.Windows.Media.Color
                {
                    A = 255,
                    R = (byte)Math.Clamp(pr.Color.R * 255f, 0f, 255f),
                    G = (byte)Math.Clamp(pr.Color.G * 255f, 0f, 255f),
                    B = (byte)Math.Clamp(pr.Color.B * 255f, 0f, 255f),
                },
                Opacity = Math.Clamp(pr.Opacity, 0f, 1f),
            };
            body.Effect = effect;
        }
        else if (showNoneLabel)
        {
            // The none look is a white body with a grey outline and a red line from the body's
            // top-left to its bottom-right corner, offset by pad like the body.
            body.Background = Brushes.White;
            body.BorderBrush = new SolidColorBrush(Color.FromRgb(0xB0, 0xB6, 0xBF));
            body.BorderThickness = new Thickness(1.2);
            canvas.Children.Add(body);
            var lineNone = new System.Windows.Shapes.Line
            {
                X1 = 0, Y1 = 0, X2 = bodyW, Y2 = bodyH,
                Stroke = new SolidColorBrush(Color.FromRgb(0xE5, 0x39, 0x35)),
                StrokeThickness = 1.5,
            };
            Canvas.SetLeft(lineNone, pad);
            Canvas.SetTop(lineNone, pad);
            canvas.Children.Add(lineNone);
            return canvas;
        }

        // This is reached either with a drop-shadow effect on the body or with null parameters and
        // no label; the latter shows a plain body.
        canvas.Children.Add(body);
        return canvas;
    }

    /// <summary>
    /// Both overloads copy the same six shadow fields in the same order, so image styles and
    /// element effects share one thumbnail path.
    /// </summary>
    private static Elvavio.Engine.Document.ShadowPresets.Params ToShadowParams(ImageStyle s) =>
        new(s.ShadowAngle, s.ShadowDistance, s.ShadowBlur, s.ShadowOpacity, s.ShadowColor, s.ShadowKind);

    private static Elvavio.Engine.Document.ShadowPresets.Params ToShadowParams(ElementEffects fx) =>
        new(fx.ShadowAngle, fx.ShadowDistance, fx.ShadowBlur, fx.ShadowOpacity, fx.ShadowColor, fx.ShadowKind);

    private static void SetShadowButtonVisual(Button btn, bool hasShadow, Elvavio.Engine.Document.ShadowPresets.Params p)
    {
        if (!hasShadow)
        {
            // No shadow reuses the preset path with showNoneLabel set, so the small button shows
            // the struck-through body.
            btn.Content = CreateShadowThumbnail(ShadowPreset.None, 22, 9, showNoneLabel: true);
            btn.ToolTip = "无阴影";
            return;
        }
        // When a shadow is on, the stored parameters are drawn rather than a preset lookup, so
        // custom values preview as applied.
        btn.Content = CreateShadowThumbnail(p, 22, 9);
        btn.ToolTip = "阴影（实际效果）";
    }

    private void ShapeOpacitySlider_Changed(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
    {
        if (_suppressStyleEvents) return;
        float v = (float)e.NewValue;
        ShapeOpacityValue.Text = $"{v * PercentScale:0}%";

        // 首次调大（从 0 开始）且颜色仍为默认 Alpha 0 时，自动切到黑色
        if (e.OldValue <= 0 && v > 0)
        {
            // Each selected fillable item is checked on its own. FillColor changes only where
            // HasFill is true, and both color buttons are refreshed before the opacity is written.
            foreach (var f in _engine.SelectedFillableItems)
            {
                if (f.Color.A <= 0f)
                    f.Color = ColorRgba.Black;
                if (f.HasFill && f.FillColor.A <= 0f)
                    f.FillColor = ColorRgba.Black;
            }
            UpdateShapeBorderColorButton();
            UpdateShapeFillColorButton();
        }

        // The new opacity goes to every selected element through ApplyEffects, whether or not any
        // colors were changed above.
        ApplyEffects(fx => fx.Opacity = v);
    }
}
