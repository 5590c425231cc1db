/*
 * Embeds an IconInsertDialog as content, hiding its close button and relaying its icon selection;
 * the dialog is built only on the first EnsureInitialized call.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Elvavio.Engine.Persistence;

namespace telveTia;

/// <summary>
/// 嵌入「更换图标」面板的图标库：复用 IconInsertDialog 的来源 / 分类 / 搜索 / 图标网格，
/// 去掉关闭按钮；图标库在首次 EnsureInitialized 时才加载，之后常驻。
/// </summary>
public sealed class IconPickerControl : ContentControl
{
    /// <summary>点选了某个图标。</summary>
    public event Action<IconInfo>? IconSelected;

    public IconPickerControl()
    {
        // 固定高度，让图标列表按行虚拟化而不是一次排版全部图标
        Height = 420;
    }

    /// <summary>首次调用时加载图标库；之后再调用不做任何事。</summary>
    public void EnsureInitialized()
    {
        // Non-null content marks it as built, so later calls neither create a second dialog nor
        // add a second handler.
        if (Content != null) return;
        var dialog = new IconInsertDialog();
        dialog.CloseBtn.Visibility = Visibility.Collapsed;
        dialog.IconSelected += icon => IconSelected?.Invoke(icon);
        Content = dialog;
    }
}
