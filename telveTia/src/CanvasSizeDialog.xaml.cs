/*
 * Lets the user set the canvas size in centimetres and hands the result back in logical units. The
 * constructor divides the incoming logical sizes by LogicalPerCm to fill the two text boxes. The
 * preset buttons only overwrite that text. OK parses both boxes, multiplies them back into logical
 * units, and closes the dialog.
 */
using System.Windows;
using System.Windows.Controls;

namespace telveTia;

public partial class CanvasSizeDialog : Window
{
    /// <summary>1 厘米对应多少逻辑单位（96 DPI / 2.54）：1 厘米 ≈ 37.8 逻辑单位。</summary>
    public const float LogicalPerCm = 37.795277f;

    /// <summary>
    /// Held in logical units, not centimetres. They keep the constructor's values unless OK passes
    /// validation, so Cancel returns the sizes that were passed in.
    /// </summary>
    public float CanvasWidth { get; private set; }
    public float CanvasHeight { get; private set; }

    public CanvasSizeDialog(float width, float height)
    {
        InitializeComponent();
        CanvasWidth = width;
        CanvasHeight = height;
        // Shows centimetres with at most two decimals, for example 793.7 / 37.795277 ≈ 21 displays
        // as "21".
        WidthBox.Text = (width / LogicalPerCm).ToString("0.##");
        HeightBox.Text = (height / LogicalPerCm).ToString("0.##");
    }

    /// <summary>常用比例一键套用：输入宽、输入高（厘米）。</summary>

    private void Preset916_Click(object sender, RoutedEventArgs e)
    {
        // 9:16 = 竖屏手机信息图 / 短视频封面常用比例
        SetPreset(14.29f, 25.4f);
    }

    private void Preset34_Click(object sender, RoutedEventArgs e)
    {
        // 3:4 = 竖版封面
        SetPreset(19.05f, 25.4f);
    }

    private void PresetA4Portrait_Click(object sender, RoutedEventArgs e)
    {
        // A4 竖版 210×297 mm
        SetPreset(21f, 29.7f);
    }

    private void PresetSquare_Click(object sender, RoutedEventArgs e)
    {
        // 1:1 = 方图（朋友圈 / 九宫格封面）
        SetPreset(21f, 21f);
    }

    private void Preset169_Click(object sender, RoutedEventArgs e)
    {
        // 16:9 = 横屏宽屏（桌面 / PPT / 视频封面）
        SetPreset(25.4f, 14.29f);
    }

    private void Preset34Landscape_Click(object sender, RoutedEventArgs e)
    {
        // 4:3 = 横版
        SetPreset(25.4f, 19.05f);
    }

    private void PresetA4Landscape_Click(object sender, RoutedEventArgs e)
    {
        // A4 横版 297×210 mm
        SetPreset(29.7f, 21f);
    }

    private void Preset1610_Click(object sender, RoutedEventArgs e)
    {
        // 16:10 = 办公常用宽屏
        SetPreset(25.4f, 15.88f);
    }

    /// <summary>
    /// Fills only the text boxes, so a preset has no effect on CanvasWidth or CanvasHeight until OK
    /// converts the text.
    /// </summary>
    private void SetPreset(float wCm, float hCm)
    {
        WidthBox.Text = wCm.ToString("0.##");
        HeightBox.Text = hCm.ToString("0.##");
    }

    private void OkBtn_Click(object sender, RoutedEventArgs e)
    {
        // If either box is not a number, or is zero or negative, the whole input is rejected;
        // returning without setting DialogResult keeps the dialog open for correction.
        if (!float.TryParse(WidthBox.Text, out float w) || w <= 0 ||
            !float.TryParse(HeightBox.Text, out float h) || h <= 0)
        {
            FriendlyDialog.ShowMessage("提示", "请输入有效的宽度和高度（单位：厘米，大于 0）。",
                FriendlyDialogKind.Warning);
            return;
        }
        // OK recomputes the size from the rounded text, for example 21 cm × 37.795277 ≈ 793.7
        // logical units.
        CanvasWidth = w * LogicalPerCm;
        CanvasHeight = h * LogicalPerCm;
        // Setting DialogResult to true closes a dialog opened with ShowDialog and reports
        // acceptance.
        DialogResult = true;
    }

    private void CancelBtn_Click(object sender, RoutedEventArgs e)
    {
        // The size properties are left untouched, so the caller still sees the constructor values.
        DialogResult = false;
    }
}
