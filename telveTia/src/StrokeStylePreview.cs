/*
 * Builds WPF combo box items that show each StrokeStyleKind as a small drawn line beside its name.
 * Fill creates one item per name through CreateItem, which wraps the drawing from BuildVisual.
 * BuildVisual draws a plain style as one line and a composite style as several lines stacked in
 * one Grid cell, each made by CreateLine. CreateLine gets the dash pattern from MultiplesOf and
 * picks end caps to match.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Elvavio.Engine.Document;
namespace telveTia;
internal static class StrokeStylePreview
{
    // Preview dimensions. PreviewStrokeWidth is in DIPs, while Line.StrokeDashArray
    // is interpreted in multiples of that width by WPF.
    private const double PreviewWidth = 96;
    private const double PreviewHeight = 14;
    private const double PreviewStrokeWidth = 3;
    /// <summary>
    /// Returns on/off lengths as multiples of the line's thickness; null means solid, which covers
    /// Solid and any style not listed. At thickness 3, Dash gives 3.6 DIP dashes and 6.6 DIP gaps.
    /// </summary>
    private static double[]? MultiplesOf(StrokeStyleKind style) =>
        style switch
        {
            StrokeStyleKind.Solid => null,
            StrokeStyleKind.Dash => [1.2, 2.2],
            StrokeStyleKind.DashMedium => [3.2, 2.2],
            StrokeStyleKind.DashDot => [4, 1.2, 1.2, 1.2],
            StrokeStyleKind.DashDotDot => [4, 1.2, 1.2, 1.2, 1.2, 1.2],
            StrokeStyleKind.LongDashDot => [8, 1.2, 1.2, 1.2, 1.2, 1.2],
            StrokeStyleKind.LongDashDotDot => [8, 1.2, 1.2, 1.2, 1.2, 1.2, 1.2, 1.2],
            StrokeStyleKind.ThinDashDot => [3, 1.2, 1.2, 1.2],
            StrokeStyleKind.SystemDashDotDot => [3, 1, 1, 1, 1, 1],
            StrokeStyleKind.Dot => [1, 1],
            StrokeStyleKind.HighSpeedRail => [3, 3],
            StrokeStyleKind.NormalRail => [3, 3],
            StrokeStyleKind.OutlineColorDash => [3, 3],
            StrokeStyleKind.OutlineWhiteDash => [4, 4],
            StrokeStyleKind.OutlineBlackDash => [5, 2],
            _ => null,
        };
    /// <summary>
    /// Each style listed here has its own case in BuildVisual's switch; a style listed here without
    /// a case there would get an empty drawing.
    /// </summary>
    private static bool IsComposite(StrokeStyleKind style) =>
        style is StrokeStyleKind.OutlineBlackDash or StrokeStyleKind.HighSpeedRail
            or StrokeStyleKind.NormalRail or StrokeStyleKind.OutlineColorDash
            or StrokeStyleKind.OutlineWhiteDash;

    /// <summary>
    /// Puts a 96 by 14 DIP light gray preview box, then an 8 DIP gap, then the label, with both
    /// centred vertically.
    /// </summary>
    public static FrameworkElement CreateItem(StrokeStyleKind style, string text)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        var line = new Grid
        {
            Width = PreviewWidth,
            Height = PreviewHeight,
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Background = new SolidColorBrush(Color.FromRgb(246, 247, 249)),
        };
        line.Children.Add(BuildVisual(style));
        panel.Children.Add(line);
        panel.Children.Add(new TextBlock
        {
            Text = text,
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 12,
        });
        return panel;
    }

    public static void Fill(ComboBox combo, IReadOnlyList<string> names, int selectedIndex,
        Action<StrokeStyleKind>? onHover = null, Action? onHoverEnd = null)
    {
        combo.Items.Clear();
        for (var i = 0; i < names.Count; i++)
        {
            // The index is cast straight to the enum, so names must follow StrokeStyleKind order
            // from value 0.
            var style = (StrokeStyleKind)i;
            var item = new ComboBoxItem
            {
                Tag = i,
                Padding = new Thickness(6, 3, 8, 3),
                Content = CreateItem(style, names[i]),
            };
            if (onHover != null)
                item.MouseMove += (_, _) => onHover(style);
            combo.Items.Add(item);
        }
        // The end callback runs both when the pointer leaves the combo box and when the drop-down
        // closes.
        if (onHoverEnd != null)
        {
            combo.MouseLeave += (_, _) => onHoverEnd();
            combo.DropDownClosed += (_, _) => onHoverEnd();
        }
        // An index outside the names range does not set SelectedIndex.
        if (selectedIndex >= 0 && selectedIndex < names.Count)
            combo.SelectedIndex = selectedIndex;
    }

    private static FrameworkElement BuildVisual(StrokeStyleKind style)
    {
        var grid = new Grid { Height = PreviewHeight, VerticalAlignment = VerticalAlignment.Center };
        if (!IsComposite(style))
        {
            grid.Children.Add(CreateLine(style, PreviewStrokeWidth, MainLineBrush(style)));
            return grid;
        }

        var width = PreviewStrokeWidth;
        switch (style)
        {
            case StrokeStyleKind.HighSpeedRail:
                grid.Children.Add(CreateLine(StrokeStyleKind.Solid, width, Brushes.Red));
                grid.Children.Add(CreateLine(StrokeStyleKind.Solid, width * 0.65, Brushes.White));
                grid.Children.Add(CreateLine(style, width, Brushes.Red));
                break;
            case StrokeStyleKind.NormalRail:
                grid.Children.Add(CreateLine(StrokeStyleKind.Solid, width, Brushes.Black));
                grid.Children.Add(CreateLine(StrokeStyleKind.Solid, width * 0.65, Brushes.White));
                grid.Children.Add(CreateLine(style, width, Brushes.Black));
                break;
            case StrokeStyleKind.OutlineColorDash:
                grid.Children.Add(CreateLine(StrokeStyleKind.Solid, width, Brushes.SteelBlue));
                grid.Children.Add(CreateLine(StrokeStyleKind.Solid, width * 0.65, Brushes.White));
                grid.Children.Add(CreateLine(style, width, Brushes.SteelBlue));
                break;
            case StrokeStyleKind.OutlineWhiteDash:
                // Here the white line sits underneath, and a thinner 1.8 DIP blue dash lies on top
                // of it.
                grid.Children.Add(CreateLine(StrokeStyleKind.Solid, width, Brushes.White));
                grid.Children.Add(CreateLine(style, width * 0.6, Brushes.SteelBlue));
                break;
            case StrokeStyleKind.OutlineBlackDash:
                grid.Children.Add(CreateLine(StrokeStyleKind.Solid, width, Brushes.Black));
                grid.Children.Add(CreateLine(StrokeStyleKind.Solid, width * 0.8, Brushes.White));
                // At 2.25 DIPs thick, the [5, 2] pattern gives 11.25 DIP dashes and 4.5 DIP gaps
                // over a black edge and a white fill.
                grid.Children.Add(CreateLine(style, width * 0.75, MainLineBrush(style)));
                break;
        }
        return grid;
    }

    /// <summary>
    /// Only the two rail styles get their own colour; any other style gets a new dark gray brush on
    /// each call.
    /// </summary>
    private static Brush MainLineBrush(StrokeStyleKind style) =>
        style switch
        {
            StrokeStyleKind.HighSpeedRail => Brushes.Red,
            StrokeStyleKind.NormalRail => Brushes.Black,
            _ => new SolidColorBrush(Color.FromRgb(55, 65, 81)),
        };

    private static Shape CreateLine(StrokeStyleKind style, double thickness, Brush brush)
    {
        // The line runs from x 4 to 92 at y 7, leaving a 4 DIP margin at each end.
        var line = new Line
        {
            X1 = 4,
            X2 = PreviewWidth - 4,
            Y1 = PreviewHeight / 2,
            Y2 = PreviewHeight / 2,
            StrokeThickness = thickness,
            Stroke = brush,
            StrokeLineJoin = PenLineJoin.Round,
            StrokeDashCap = PenLineCap.Flat,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
        };
        var dashPattern = MultiplesOf(style);
        if (dashPattern != null)
        {
            // Dashed lines use flat end caps so that the first and last dash stop at their pattern
            // length instead of gaining rounded ends.
            line.StrokeStartLineCap = PenLineCap.Flat;
            line.StrokeEndLineCap = PenLineCap.Flat;
            line.StrokeDashArray = new DoubleCollection(dashPattern);
            line.StrokeDashOffset = 0;
        }
        return line;
    }
}
