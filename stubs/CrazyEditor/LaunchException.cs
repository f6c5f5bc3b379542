// Stand-in for the native core CrazyEditor: why a launch failed.
namespace CrazyEditor;

public enum ErrorCategory
{
    FileNotFound,
    ProcessStart,
    ReplicationIssue,
    FileReplication
}

public class LaunchException : Exception
{
    public LaunchException(ErrorCategory errorCategory, string message) : base(message)
    {
        ErrorCategory = errorCategory;
    }

    public ErrorCategory ErrorCategory { get; }
}
