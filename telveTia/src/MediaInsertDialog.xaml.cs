/*
 * Lets the user pick an image, video or PDF file in an open-file dialog and passes the chosen full
 * path to subscribers. On a confirmed pick it raises RequestClose first and then InsertRequested,
 * and the _isClosing flag keeps the close request from being raised more than once.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;

namespace telveTia;

/// <summary>
/// 插入多媒体面板：选择图片 / 视频 / PDF 文件，选定后先请求关闭，再交给 MainWindow 插入。
/// </summary>
public partial class MediaInsertDialog : UserControl
{
    /// <summary>选定了要插入的文件（完整路径）。</summary>
    public event Action<string>? InsertRequested;
    public event Action? RequestClose;

    private readonly string _directory;
    private bool _isClosing;

    public MediaInsertDialog(string dir)
    {
        InitializeComponent();
        _directory = dir;
    }

    private void Pick_Click(object sender, RoutedEventArgs e)
    {
        // The clicked button's Tag picks the filter, and any other Tag, or none at all, falls back
        // to PDF.
        string filter = (sender as FrameworkElement)?.Tag switch
        {
            "image" => "图片文件|*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.webp",
            "video" => "视频文件|*.mp4;*.avi;*.mov;*.mkv;*.wmv;*.flv;*.m4v;*.webm;*.ts",
            _ => "PDF 文件|*.pdf"
        };
        var dlg = new OpenFileDialog
        {
            Title = "选择要插入的文件",
            Filter = filter + "|所有文件|*.*",
            CheckFileExists = true,
            InitialDirectory = Directory.Exists(_directory) ? _directory : ""
        };
        // If the user cancels, the dialog returns false or null, so the panel stays open and no
        // event is raised.
        if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;
        CloseDialog();
        InsertRequested?.Invoke(dlg.FileName);
    }

    private void CloseDialog()
    {
        // Once set, later close requests from a pick or the close button do nothing.
        if (_isClosing) return;
        _isClosing = true;
        RequestClose?.Invoke();
    }

    private void CloseBtn_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => CloseDialog();
}
