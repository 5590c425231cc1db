/*
 * Names the three visual kinds of a friendly dialog: Info, Warning, Error.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace telveTia;

/// <summary>语义化友好对话框的视觉类型。</summary>
public enum FriendlyDialogKind
{
    Info,
    Warning,
    Error,
}
