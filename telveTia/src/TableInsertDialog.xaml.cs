using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace telveTia;

/// <summary>插入表格的行列数键盘：＋/－ 或直接输入，确定后交给 MainWindow 插入。</summary>
public partial class TableInsertDialog : UserControl
{
    private const int MinCount = 1;
    private const int MaxCount = 30;

    /// <summary>确定插入（行数，列数）。</summary>
    public event Action<int, int>? Confirmed;
    public event Action? RequestClose;

    private bool _isClosing;

    public TableInsertDialog()
    {
        InitializeComponent();
    }

    /// <summary>读取输入框，非数字按 3 计，并限制在 1–30。</summary>
    private static int ReadCount(TextBox box)
        => Math.Clamp(int.TryParse(box.Text.Trim(), out int n) ? n : 3, MinCount, MaxCount);

    private void Step_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not string tag) return;
        var parts = tag.Split(',');
        var box = parts[0] == "rows" ? RowsBox : ColsBox;
        box.Text = Math.Clamp(ReadCount(box) + int.Parse(parts[1]), MinCount, MaxCount).ToString();
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        int rows = ReadCount(RowsBox);
        int cols = ReadCount(ColsBox);
        CloseDialog();
        Confirmed?.Invoke(rows, cols);
    }

    private void CloseDialog()
    {
        if (_isClosing) return;
        _isClosing = true;
        RequestClose?.Invoke();
    }

    private void CloseBtn_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => CloseDialog();
}
