/*
 * Holds one entry of the updater's step list: a fixed label, its current state, and dot and text
 * brushes that SetState swaps for each state and announces through PropertyChanged so bound views
 * recolor.
 */
using System.ComponentModel;
using System.Windows.Media;

namespace QuaroTec;

/// <summary>步骤条数据，支持属性变更通知（颜色随状态切换）。</summary>
public sealed class StepItem : INotifyPropertyChanged
{
    /// <summary>
    /// These start values equal the Pending colors in SetState, so a new item looks pending before
    /// any state is set.
    /// </summary>
    private SolidColorBrush _dotBrush = new(Color.FromRgb(0xC4, 0xCB, 0xD6));
    private SolidColorBrush _textBrush = new(Color.FromRgb(0x98, 0xA2, 0xB3));

    public StepItem(string text) => Text = text;

    public string Text { get; }
    public StepState State { get; private set; }

    public SolidColorBrush DotBrush
    {
        get => _dotBrush;
        private set { _dotBrush = value; Raise(nameof(DotBrush)); }
    }

    public SolidColorBrush TextBrush
    {
        get => _textBrush;
        private set { _textBrush = value; Raise(nameof(TextBrush)); }
    }

    public void SetState(StepState state)
    {
        State = state;
        var (dot, text) = state switch
        {
            StepState.Running => (Brush("#2B5B9E"), Brush("#1F2933")),
            StepState.Done => (Brush("#2E9E5B"), Brush("#6B7785")),
            StepState.Failed => (Brush("#D64545"), Brush("#D64545")),
            _ => (Brush("#C4CBD6"), Brush("#98A2B3")),
        };
        DotBrush = dot;
        TextBrush = text;
    }

    private static SolidColorBrush Brush(string hex)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        // Freezing makes each new brush read-only, which lets WPF share it without tracking
        // changes.
        brush.Freeze();
        return brush;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
