/*
 * Shows a modal window that loads the pen style, eraser size and three-finger-swipe clear flag
 * from AppConfig.Settings into radio buttons and a checkbox, and on OK writes the selection back
 * and persists it. Each Apply/GetSelected pair maps between a stored value and its controls;
 * Cancel only sets DialogResult to false and writes nothing.
 */
using System.Windows;
using System.Windows.Controls;
using Elvavio.Engine.Core;
using Elvavio.Engine.Persistence;

namespace telveTia;

/// <summary>設定画面</summary>
public partial class TeachingSettingsDialog : Window
{
    public TeachingSettingsDialog()
    {
        InitializeComponent();
        // Runs after InitializeComponent because the named controls only exist once it has run.
        ApplyPenStyle(AppConfig.Settings.PenStyle);
        ApplyEraserSize(AppConfig.Settings.EraserSize);
        ThreeFingerClearCheck.IsChecked = AppConfig.Settings.ClearScreenOnThreeFingerSwipe;
    }

    private void ApplyEraserSize(int size)
    {
        // An unrecognised stored value, such as 5, selects Small, and GetSelectedEraserSize maps
        // Small to 0, so after OK it is saved as 0.
        switch (size)
        {
            case -1: EraserNone.IsChecked = true; break;
            case 1: EraserMedium.IsChecked = true; break;
            case 2: EraserLarge.IsChecked = true; break;
            default: EraserSmall.IsChecked = true; break;
        }
    }

    private int GetSelectedEraserSize()
    {
        if (EraserNone.IsChecked == true) return -1;
        if (EraserMedium.IsChecked == true) return 1;
        if (EraserLarge.IsChecked == true) return 2;
        // Reached for Small, or if no eraser radio button is checked.
        return 0;
    }

    private void ApplyPenStyle(PenStyle style)
    {
        switch (style)
        {
            case PenStyle.Brush: PenBrush.IsChecked = true; break;
            case PenStyle.FountainPen: PenFountain.IsChecked = true; break;
            case PenStyle.Highlighter: PenHighlighter.IsChecked = true; break;
            case PenStyle.BoardPen: PenBoard.IsChecked = true; break;
            // Normal is the fallback both here and in GetSelectedPenStyle.
            default: PenNormal.IsChecked = true; break;
        }
    }

    private PenStyle GetSelectedPenStyle()
    {
        if (PenBrush.IsChecked == true) return PenStyle.Brush;
        if (PenFountain.IsChecked == true) return PenStyle.FountainPen;
        if (PenHighlighter.IsChecked == true) return PenStyle.Highlighter;
        if (PenBoard.IsChecked == true) return PenStyle.BoardPen;
        return PenStyle.Normal;
    }

    private void OkBtn_Click(object sender, RoutedEventArgs e)
    {
        AppConfig.Settings.PenStyle = GetSelectedPenStyle();
        AppConfig.Settings.EraserSize = GetSelectedEraserSize();
        AppConfig.Settings.ClearScreenOnThreeFingerSwipe = ThreeFingerClearCheck.IsChecked == true;
        // Settings are assigned before Save so the new values are the ones persisted.
        AppConfig.Save();
        DialogResult = true;
    }

    private void CancelBtn_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
