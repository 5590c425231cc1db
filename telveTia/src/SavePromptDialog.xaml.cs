/*
 * Asks whether to save changes to the named file and records the answer in Result. Save and Don't
 * Save set DialogResult to true, while Cancel sets it to false; with ShowDialog, setting
 * DialogResult also closes the window. Result starts as Cancel, so closing the window any other
 * way reads as Cancel.
 */
using System.Windows;

namespace telveTia;

public partial class SavePromptDialog : Window
{
    public enum SavePromptResult
    {
        Save,
        DontSave,
        Cancel
    }

    public SavePromptResult Result { get; private set; } = SavePromptResult.Cancel;

    public SavePromptDialog(string fileName, string title = "是否保存更改？", string subTitle = "关闭文件")
    {
        InitializeComponent();
        FileNameText.Text = fileName;
        TitleText.Text = title;
        SubTitleText.Text = subTitle;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        Result = SavePromptResult.Save;
        DialogResult = true;
    }

    private void DontSave_Click(object sender, RoutedEventArgs e)
    {
        Result = SavePromptResult.DontSave;
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        Result = SavePromptResult.Cancel;
        DialogResult = false;
    }
}
