/*
 * Lets the user pick an opaque colour by clicking a palette swatch, dragging red, green and blue
 * sliders, or typing a colour value. The three sliders are the only stored state. Swatches, the
 * hex box and callers all write through SelectedColor, which sets the sliders while the syncing
 * flag is up and then refreshes the preview and hex box once. OK applies any hex text still being
 * edited before closing with a true result.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace telveTia;

/// <summary>自定义颜色对话框：常用色板 + RGB 滑块 + 十六进制色值。</summary>
public partial class ColorPickerDialog : Window
{
    private static readonly string[] PaletteColors =
    [
        "#000000", "#404040", "#808080", "#BFBFBF", "#FFFFFF", "#C00000", "#FF0000", "#FFC000", "#FFFF00", "#92D050",
        "#00B050", "#00B0F0", "#0070C0", "#002060", "#7030A0", "#E91E63", "#8B5E3C", "#F4B183", "#DEEBF7", "#E2F0D9",
    ];

    /// <summary>
    /// True while the setter writes the three sliders, so their ValueChanged events don't redraw a
    /// half-updated colour.
    /// </summary>
    private bool _syncing;

    public ColorPickerDialog()
    {
        InitializeComponent();
        foreach (var hex in PaletteColors)
        {
            // Parsed once per entry and captured per iteration, so each swatch's click handler
            // sets its own colour.
            var color = (Color)ColorConverter.ConvertFromString(hex);
            var swatch = new Border
            {
                Height = 24,
                Margin = new Thickness(2),
                Background = new SolidColorBrush(color),
                BorderBrush = Brushes.LightGray,
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand,
                ToolTip = hex
            };
            swatch.MouseLeftButtonUp += (_, _) => SelectedColor = color;
            PaletteGrid.Children.Add(swatch);
        }
        // Also fills the preview and hex box, since the setter refreshes them; callers may
        // overwrite it before showing.
        SelectedColor = Colors.Black;
    }

    /// <summary>当前颜色（不透明）；打开前可设置初值，确定后读取结果。</summary>
    public Color SelectedColor
    {
        // Slider values are doubles and the byte cast truncates, so 127.9 reads as 127; alpha is
        // always 255.
        get => Color.FromRgb((byte)RedSlider.Value, (byte)GreenSlider.Value, (byte)BlueSlider.Value);
        set
        {
            _syncing = true;
            RedSlider.Value = value.R;
            GreenSlider.Value = value.G;
            BlueSlider.Value = value.B;
            _syncing = false;
            // One refresh after all three channels are set.
            UpdatePreview();
        }
    }

    private void UpdatePreview()
    {
        var c = SelectedColor;
        Preview.Background = new SolidColorBrush(c);
        // For example, R=255, G=128, B=0 gives #FF8000.
        HexBox.Text = $"#{c.R:X2}{c.G:X2}{c.B:X2}";
    }

    private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // 控件尚未全部创建或正在整体赋值时不刷新
        if (_syncing || Preview == null || HexBox == null) return;
        UpdatePreview();
    }

    /// <summary>读入色值框；无效输入恢复为当前颜色。</summary>
    private void ApplyHexBox()
    {
        // ColorConverter also accepts named colours and forms with alpha, but the setter copies
        // only R, G and B, so alpha is dropped; any parse failure rewrites the box from the
        // sliders.
        try { SelectedColor = (Color)ColorConverter.ConvertFromString(HexBox.Text.Trim()); }
        catch { UpdatePreview(); }
    }

    private void HexBox_LostFocus(object sender, RoutedEventArgs e) => ApplyHexBox();

    private void OkBtn_Click(object sender, RoutedEventArgs e)
    {
        // 回车确定时色值框可能还没失焦
        if (HexBox.IsKeyboardFocused) ApplyHexBox();
        DialogResult = true;
    }
}
