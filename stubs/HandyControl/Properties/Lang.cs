// Stand-in for the unserved package HandyControl: the namespace of its localised texts, imported by the launcher.
namespace HandyControl.Properties.Langs;

/// <summary>
/// Holds the control library's own texts; the launcher imports the namespace and reads none of them.
/// </summary>
public class Lang
{
}
