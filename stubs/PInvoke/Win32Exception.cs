// Stand-in for the unserved package PInvoke.Windows.Core: a Win32 exception built from an error code.
namespace PInvoke;

public class Win32Exception : System.ComponentModel.Win32Exception
{
    public Win32Exception(Win32ErrorCode error, string message) : base((int)error, message)
    {
    }
}
