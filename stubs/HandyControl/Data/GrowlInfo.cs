// Stand-in for the unserved package HandyControl: what a Growl notification shows and for how long.
namespace HandyControl.Data;

public class GrowlInfo
{
    public string Message { get; set; } = string.Empty;

    public bool ShowDateTime { get; set; } = true;

    public bool ShowCloseButton { get; set; } = true;

    /// <summary>
    /// Seconds until the notification closes by itself.
    /// </summary>
    public int WaitTime { get; set; } = 6;
}
