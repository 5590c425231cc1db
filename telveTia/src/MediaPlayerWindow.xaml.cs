/*
 * Plays one media file in the Player control, closes the window on Escape and disposes the player
 * when the window closes.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;

namespace telveTia;

/// <summary>视频播放窗口（超链接「用内置工具打开」视频时使用），Esc 关闭。</summary>
public partial class MediaPlayerWindow : Window
{
    public MediaPlayerWindow()
    {
        InitializeComponent();
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape) return;
            Close();
            // Marks Escape as handled so no other handler acts on it after the close.
            e.Handled = true;
        };
        // 关闭时释放 mpv 播放器
        Closed += (_, _) => Player.Dispose();
    }

    /// <summary>载入并开始播放。</summary>
    public void Play(string path)
    {
        Title = Path.GetFileName(path);
        Player.Load(path);
        Player.Play();
    }
}
