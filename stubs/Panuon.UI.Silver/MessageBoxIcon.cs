// Stand-in for the unserved package Panuon.UI.Silver: the message box icon kinds the launcher passes around.
namespace Panuon.UI.Silver;

public enum MessageBoxIcon
{
    Info,
    Warning,
    Error,
    Question,
    Success
}
