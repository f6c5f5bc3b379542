// Stand-in for WPF's PresentationFramework in the launcher's tests on Linux: the types the launcher's App names in its
// signatures and static fields, so that classes logging through App load; no window is ever shown.
namespace System.Windows;

public class Application
{
}

public class Window
{
}

public enum MessageBoxResult
{
    None = 0,
    OK = 1,
    Cancel = 2,
    Yes = 6,
    No = 7
}

public enum MessageBoxButton
{
    OK = 0,
    OKCancel = 1,
    YesNoCancel = 3,
    YesNo = 4
}

public enum MessageBoxImage
{
    None = 0,
    Error = 16,
    Question = 32,
    Warning = 48,
    Information = 64
}
