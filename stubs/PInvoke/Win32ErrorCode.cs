// Stand-in for the unserved package PInvoke.Windows.Core: the Win32 error codes the launcher names.
namespace PInvoke;

public enum Win32ErrorCode
{
    ERROR_SUCCESS = 0,
    ERROR_ACCESS_DENIED = 5
}
