// Stand-in for the native core CrazyEditor: the licence blob. The stand-in cannot verify one, so it always refuses.
namespace CrazyEditor.Contract;

public class License
{
    /// <summary>
    /// The blob is not read: the stand-in has no way to check it.
    /// </summary>
    public License(string? license)
    {
    }

    /// <summary>
    /// Whether the licence names this machine as an insider: never, for the stand-in.
    /// </summary>
    public bool IsInsider(string uuid) => false;
}
