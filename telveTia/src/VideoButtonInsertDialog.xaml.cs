/*
 * Trims the entered button text and, on OK, asks the host to close before raising Confirmed with
 * that text; the close button only asks to close.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace telveTia;

/// <summary>插入视频按钮：输入按钮文字，确定后由 MainWindow 插入并绑定视频。</summary>
public partial class VideoButtonInsertDialog : UserControl
{
    /// <summary>确定插入（按钮文字）。</summary>
    public event Action<string>? Confirmed;
    public event Action? RequestClose;

    /// <summary>
    /// Makes RequestClose fire at most once, even if OK and the close button are both used.
    /// </summary>
    private bool _isClosing;

    public VideoButtonInsertDialog()
    {
        InitializeComponent();
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Whitespace-only input becomes an empty string and is passed on as is.
        var text = ButtonTextBox.Text.Trim();
        CloseDialog();
        Confirmed?.Invoke(text);
    }

    private void CloseDialog()
    {
        if (_isClosing) return;
        _isClosing = true;
        RequestClose?.Invoke();
    }

    private void CloseBtn_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => CloseDialog();
}
