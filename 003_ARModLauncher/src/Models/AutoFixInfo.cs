/*
 * Holds the title, message, icon, button labels, font flag and color for one auto-fix prompt. The
 * constructor picks the icon and color from a message type when one is given, otherwise from
 * explicit arguments, and otherwise from the Info defaults.
 */
using System.Windows.Media;

namespace ARModLauncher.Models;

public class AutoFixInfo
{
    public string Title { get; }
    public string Message { get; }
    public string Icon { get; }
    public string ButtonContent { get; }
    public string ButtonNoContent { get; }
    public bool IsYesOnly { get; set; }
    public bool IsBigFont { get; set; }
    public SolidColorBrush Color { get; }

    public AutoFixInfo(string title = "", string message = "", string icon = "", string buttonContent = "", string buttonNoContent = "", bool isYesOnly = false, bool isBigFont = false,
        SolidColorBrush? color = null, LauncherFixer.MsgType? msgType = null)
    {
        Title = title;
        Message = message;
        // msgType wins over icon, and an empty icon falls back to the Info icon.
        Icon = msgType != null ? LauncherFixer.IconDictionary[(LauncherFixer.MsgType)msgType] : icon != "" ? icon : LauncherFixer.IconDictionary[LauncherFixer.MsgType.Info];
        ButtonContent = buttonContent;
        ButtonNoContent = buttonNoContent;
        // An empty or null "no" label forces yes-only even when isYesOnly is false.
        IsYesOnly = isYesOnly || string.IsNullOrEmpty(buttonNoContent);
        IsBigFont = isBigFont;
        Color = msgType != null ? LauncherFixer.ColorDictionary[(LauncherFixer.MsgType)msgType] : color ?? LauncherFixer.ColorDictionary[LauncherFixer.MsgType.Info];
    }
}
