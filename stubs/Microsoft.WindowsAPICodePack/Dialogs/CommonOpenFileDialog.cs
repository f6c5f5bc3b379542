// Stand-in for the unserved package Microsoft.WindowsAPICodePack: the folder picker, handed on to WPF's OpenFolderDialog.
using System.Windows;
using Microsoft.Win32;

namespace Microsoft.WindowsAPICodePack.Dialogs;

public enum CommonFileDialogResult
{
    Ok = 1,
    Cancel = 2
}

public class CommonOpenFileDialog : IDisposable
{
    public bool AllowNonFileSystemItems { get; set; }

    public bool EnsurePathExists { get; set; }

    /// <summary>
    /// Only folder picking is handed on: the launcher asks for nothing else.
    /// </summary>
    public bool IsFolderPicker { get; set; }

    public bool Multiselect { get; set; }

    public string Title { get; set; } = string.Empty;

    public string FileName { get; private set; } = string.Empty;

    public CommonFileDialogResult ShowDialog(Window ownerWindow)
    {
        var dialog = new OpenFolderDialog
        {
            Title = Title,
            Multiselect = Multiselect,
            ValidateNames = EnsurePathExists
        };
        if (dialog.ShowDialog(ownerWindow) != true)
        {
            return CommonFileDialogResult.Cancel;
        }

        FileName = dialog.FolderName;
        return CommonFileDialogResult.Ok;
    }

    public void Dispose()
    {
    }
}
