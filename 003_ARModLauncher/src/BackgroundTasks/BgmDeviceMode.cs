/*
 * Audio output backends for background music; only Wasapi carries a Description.
 */
using System.ComponentModel;

namespace ARModLauncher.BackgroundTasks;

/// <summary>
/// BGM设备模式
/// </summary>
public enum BgmDeviceMode
{
    [Description("WASAPI")]
    Wasapi = 0,
    WaveOut = 1,
    DirectSound = 2
}
