/*
 * Lets the user choose one of four render-quality modes shown as clickable cards. Clicks only
 * change _pending and refresh the highlight. The choice reaches SelectedQuality only when Apply is
 * clicked. It stays null after Cancel or any other way the window closes. _pending is always one
 * of the four constants, so exactly one card is highlighted at a time.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace telveTia;

public partial class RenderQualityDialog : Window
{
    /// <summary>
    /// These integers are the values the caller passes in as current and reads back from
    /// SelectedQuality.
    /// </summary>
    private const int QualityAuto = 0;
    private const int QualitySmooth = 1;
    private const int QualityQuality = 2;
    private const int QualityCpu = 3;

    /// <summary>
    /// Frozen, shared brushes are reused by every dialog instance, and freezing makes them
    /// read-only so sharing them is permitted in WPF.
    /// </summary>
    private static readonly Brush BorderSelected = Frozen(43, 91, 158);
    private static readonly Brush BorderNormal = Frozen(227, 232, 238);
    private static readonly Brush BackgroundSelected = Frozen(242, 247, 253);
    private static readonly Brush BackgroundNormal = Frozen(255, 255, 255);

    public int? SelectedQuality { get; private set; }
    private int _pending;

    private static Brush Frozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    public RenderQualityDialog(int current)
    {
        InitializeComponent();
        // An out-of-range value falls back to Auto; for example, 7 or -1 both start with the Auto
        // card selected.
        _pending = current is >= QualityAuto and <= QualityCpu ? current : QualityAuto;
        UpdateSelection();
    }

    private void OptCpu_Click(object sender, RoutedEventArgs e) => Select(QualityCpu);

    private void OptSmooth_Click(object sender, RoutedEventArgs e) => Select(QualitySmooth);

    private void OptAuto_Click(object sender, RoutedEventArgs e) => Select(QualityAuto);

    private void OptQuality_Click(object sender, RoutedEventArgs e) => Select(QualityQuality);

    private void Select(int quality)
    {
        _pending = quality;
        UpdateSelection();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        SelectedQuality = null;
        Close();
    }

    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        SelectedQuality = _pending;
        Close();
    }

    /// <summary>
    /// Repaints all four cards on every call, so the card selected before loses its highlight
    /// without being tracked separately.
    /// </summary>
    private void UpdateSelection()
    {
        Highlight(OptCpu, OptCpuMark, _pending == QualityCpu);
        Highlight(OptSmooth, OptSmoothMark, _pending == QualitySmooth);
        Highlight(OptAuto, OptAutoMark, _pending == QualityAuto);
        Highlight(OptQuality, OptQualityMark, _pending == QualityQuality);
        // The default arm covers QualityAuto, which is the only remaining value _pending can hold.
        CurrentQualityText.Text = _pending switch
        {
            QualityCpu => "低配电脑（CPU 渲染）",
            QualitySmooth => "流畅优先",
            QualityQuality => "画面优先",
            _ => "自动适配"
        };
    }

    /// <summary>
    /// The selected card gets the blue border, the tinted background and a visible check mark; the
    /// others are reset to the plain style.
    /// </summary>
    private static void Highlight(Button card, TextBlock mark, bool active)
    {
        card.BorderBrush = active ? BorderSelected : BorderNormal;
        card.Background = active ? BackgroundSelected : BackgroundNormal;
        mark.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
    }
}
