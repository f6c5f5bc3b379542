/*
 * Runs the launcher's background music through an optional Controller, rebuilds it when the enable
 * or editor settings change, picks its audio output device, and scales its volume by the game's
 * own music volume. Property setters write to the launcher config and send a WhatHasChanged flag
 * to every registered watcher. The constructor registers the instance itself as one such watcher,
 * and that watcher either resets the controller or recomputes VolumeModifier. A FileSystemWatcher
 * on the game's profiles folder triggers re-reads of the player's music volume from Options.ini.
 * No watcher reacts until Initialize sets the flag, reads the volume and broadcasts every flag at
 * once.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using ARModLauncher.Models;
using ARModLauncher.Properties;
using ARModLauncher.ValueConverters;
using CoronaBGMPlayer;
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace ARModLauncher.BackgroundTasks;

/// <summary>
/// Id is always text: a WASAPI device ID, a waveOut index or a DirectSound GUID, as produced by
/// GetDevices.
/// </summary>
public record BgmDevice(string Description, string Id);

/// <summary>
/// A shared instance whose only member is the localized label of the default output device.
/// </summary>
public class DefaultBgmDevice
{
    public static DefaultBgmDevice Value { get; } = new();
    public string Description => Resources.Option_AudioDefaultOutputDevice;
}

/// <summary>
/// Handle BGM play of launcher and notify where it changed.
/// Currently BGM can be controlled from only one place so it will be kind of singleton class
/// </summary>
public sealed partial class BgmController : IDisposable
{
    // this was stored in <see cref="AppData.LauncherConfig"/>
    // but converted it to right value conversion on doing this.
    private static LauncherConfig Cfg => AppData.LauncherConfig;
    public bool Enabled
    {
        get => Cfg.EnableBgmPlayer;
        // The current value is read before the setter lambda runs, and the lambda returns the
        // assigned value, so watchers hear only real changes.
        set => SetAndRaiseEvent(Cfg.EnableBgmPlayer, () => Cfg.EnableBgmPlayer = value, WhatHasChanged.EnableChanged);
    }

    /// <summary>
    /// Becomes true only while a controller exists, and ResetBGMController raises AvailableChanged
    /// each time it creates or drops one.
    /// </summary>
    public bool Available => _controller != null;

    public bool UseBGMEditor
    {
        get => Cfg.UseBGMEditor;
        set => SetAndRaiseEvent(Cfg.UseBGMEditor, () => Cfg.UseBGMEditor = value, WhatHasChanged.UseBgmEditorChanged);
    }

    /// <summary>
    /// Stays null when the profiles folder or the volume can't be read, and the volume formula then
    /// uses 0.5 instead.
    /// </summary>
    public float? GameMusicVolume { get; private set; }

    public float Weight
    {
        get => Cfg.BGMWeight;
        set => SetAndRaiseEvent(Cfg.BGMWeight, () => Cfg.BGMWeight = value, WhatHasChanged.WeightChanged);
    }

    /// <summary>
    /// Kept only in a field, so unlike the other settings it is not written to the launcher config.
    /// </summary>
    public bool MuteTemporarily
    {
        get => _muteTemporarilyField;
        set => SetAndRaiseEvent(_muteTemporarilyField, () => _muteTemporarilyField = value, WhatHasChanged.MuteChanged);
    }
    
    public string? ErrorMessage { get; private set; }

    public BgmController()
    {
        // The handler is async void in effect, so RaiseEvent returns before a controller reset
        // finishes.
        WatchPropertyChange(this, async (t, w) =>
        {
            if (!_initialized) return;

            // Initialize broadcasts every bit (-1), so this test and the volume test below both
            // pass on the first run.
            if ((w
                   & (WhatHasChanged.EnableChanged
                      | WhatHasChanged.UseBgmEditorChanged)) != 0)
                await ResetBGMController();

            if (_controller != null && (w
                    & (WhatHasChanged.MuteChanged
                       | WhatHasChanged.GameMusicVolumeChanged
                       | WhatHasChanged.WeightChanged)) != 0)
            {
                // Example: not muted, game volume 0.75 and Weight 0.8 give 0.6. Muting gives 0,
                // and an unknown game volume gives 0.5 × Weight.
                _controller.VolumeModifier =
                    (MuteTemporarily ? 0 : 1) * (GameMusicVolume ?? 0.5f) * Weight;
            }
        });

        _profilesPath = GetProfilesPath();
        // Without a profiles path no watcher is created, and the volume stays unknown for the
        // controller's lifetime.
        if (_profilesPath == null)
        {
            GameMusicVolume = null;
            return;
        }

        try
        {
            // Subdirectories are included because Options.ini lives in a per-player folder below
            // the profiles folder.
            _playerWatcher = new FileSystemWatcher(_profilesPath)
            {
                NotifyFilter = NotifyFilters.FileName
                               | NotifyFilters.LastWrite
                               | NotifyFilters.DirectoryName
                               | NotifyFilters.CreationTime | NotifyFilters.Attributes | NotifyFilters.Size
                               | NotifyFilters.LastAccess | NotifyFilters.Security,
                IncludeSubdirectories = true,
                EnableRaisingEvents = true
            };
            _playerWatcher.Changed += UpdateVolume;
            _playerWatcher.Created += UpdateVolume;
            _playerWatcher.Deleted += UpdateVolume;
            _playerWatcher.Renamed += UpdateVolume;
        }
        catch (Exception ex)
        {
            // A failed watcher leaves music playable, and the volume then falls back to the 0.5
            // default in the formula.
            App.Log($"{nameof(BgmController)}: Failed to initialize FileSystemWatcher on profiles path: {ex}");
            GameMusicVolume = null;
            _playerWatcher?.Dispose();
            _playerWatcher = null;
        }
    }
    
    /// <summary>
    /// Watchers are keyed by their target object without keeping it alive, and an entry vanishes
    /// once its target is collected. Adding the same target twice throws.
    /// </summary>
    private readonly ConditionalWeakTable<object, Action<WhatHasChanged>> _trackedViewModels = new();
    
    /// <summary>
    /// Must run after the watchers are registered, because every change handler ignores events
    /// until this flag is set.
    /// </summary>
    public void Initialize()
    {
        _initialized = true;
        UpdateVolume();
        RaiseEvent((WhatHasChanged)(-1));
    }

    /// <summary>
    /// Does nothing when no controller exists.
    /// </summary>
    public void ToggleTest()
    {
        if (_controller != null)
        {
            _controller.Playing = !_controller.Playing;
        }
    }

    public void StopTest()
    {
        if (_controller?.Playing == true)
        {
            _controller.Playing = false;
        }
    }

    /// <summary>
    /// A controller exists only while the launcher itself is showing, music is enabled and the
    /// editor is not in use. In every other case it is disposed and set to null.
    /// </summary>
    private async Task ResetBGMController()
    {
        ErrorMessage = null;
        RaiseEvent(WhatHasChanged.ErrorMessageChanged);
        if (AppData.LauncherPlayStatus == GameStartupState.Launcher
            && Enabled && !UseBGMEditor)
        {
            App.Log("Enable BGM controller.");
            try
            {
                // An existing controller is reused and only its XML is reloaded, off the UI
                // thread.
                _controller ??= new Controller();
                await Task.Run(() => _controller.LoadXml(AppData.BGMPath));
                RaiseEvent(WhatHasChanged.AvailableChanged);
                
                // restore output device
                var cfg = AppData.LauncherConfig;
                // Reapplies the saved mode and device. An unknown mode throws here, so the catch
                // tears the controller down.
                SetOutputMode(cfg.BGMDeviceMode, cfg.BGMDevice);
                
                // update volume AFTER initial setting
                // because SetOutputMode may throw error and avoid executing
                // volume update when error
                UpdateVolume();
            }
            catch (Exception ex)
            {
                // On failure the controller is dropped, and its message is exposed through
                // ErrorMessage for the UI.
                App.LogError($"Corona BGM Player init failed: {ex}");
                _controller?.Dispose();
                _controller = null;
                RaiseEvent(WhatHasChanged.AvailableChanged);
                ErrorMessage = ex.Message;
                RaiseEvent(WhatHasChanged.ErrorMessageChanged);
            }
        }
        else
        {
            App.Log("Disable BGM controller.");
            _controller?.Dispose();
            _controller = null;
            RaiseEvent(WhatHasChanged.AvailableChanged);
        }
    }

    /// <summary>
    /// Index 0 always holds null, which stands for the default device. An unknown mode yields only
    /// that entry.
    /// </summary>
    public static List<BgmDevice?> GetDevices(BgmDeviceMode mode)
    {
        var deviceList = new List<BgmDevice?>();
        switch (mode)
        {
            case BgmDeviceMode.Wasapi:
                WasapiConfig.VisitMMDevices(d =>
                {
                    deviceList.Add(new BgmDevice(d.FriendlyName, d.ID));
                });
                break;
            case BgmDeviceMode.WaveOut:
                // The null-forgiving operator is sound here because DeviceFromIdObject returns
                // null only for a null id, and a boxed int never is.
                deviceList = Enumerable.Range(0, WaveOutConfig.DeviceCount)
                    .Select(i => DeviceFromIdObject(string.Format(Resources.Option_AudioWaveOutDevicePrefix, i), i))
                    .ToList()!;
                break;
            case BgmDeviceMode.DirectSound:
                deviceList = DirectSoundConfig.DeviceInfo
                    .Select(x => DeviceFromIdObject(x.Description, x.Guid))
                    .ToList()!;
                break;
        }

        deviceList.Insert(0, null);
        return deviceList;
    }
    
    /// <summary>
    /// Matches the hint by Id first, then by Description, so a device whose ID changed but whose
    /// name stayed the same is still found. If neither matches, the default device is used.
    /// </summary>
    public void SetOutputMode(BgmDeviceMode mode, BgmDevice? hint)
    {
        if (_controller is null) return;

        var description = Resources.Option_AudioDefaultOutputDevice;
        string? id = null;

        if (hint != null)
        {
            var deviceObjs = GetDevices(mode);
            var deviceObj =
                deviceObjs.FirstOrDefault(x => x is not null && x.Id == hint.Id)
             ?? deviceObjs.FirstOrDefault(x => x is not null && x.Description == hint.Description);

            if (deviceObj != null)
            {
                (description, id) = deviceObj;
            }
        }
        
        switch (mode)
        {
            case BgmDeviceMode.Wasapi:
                // When no device matched, the label is reset so the saved record can't show a
                // stale name.
                if (id == null)
                {
                    description = Resources.Option_AudioDefaultOutputDevice;
                }
                _controller.AudioOutputDeviceConfig = new WasapiConfig()
                {
                    DeviceId = id
                };
                break;
            case BgmDeviceMode.WaveOut:
                // Example: hint Id "3" with two waveOut devices fails the range check, so the
                // device number becomes -1 and the config stores the record (default label, "-1")
                // rather than null.
                if (id == null || !int.TryParse(id, out var devNumber)
                               || devNumber < 0 || devNumber >= WaveOutConfig.DeviceCount)
                {
                    devNumber = -1;
                    id = devNumber.ToString();
                    description = Resources.Option_AudioDefaultOutputDevice;
                }
                _controller.AudioOutputDeviceConfig = new WaveOutConfig()
                {
                    Latency = 300,
                    DeviceNumber = devNumber,
                    UseWaveOutEvent = true
                };
                break;
            case BgmDeviceMode.DirectSound:
                Guid? dsGuid = null;
                // Any id that isn't a GUID is dropped, so the config stores no device.
                if (id != null && Guid.TryParse(id, out var guid))
                {
                    dsGuid = guid;
                }
                else
                {
                    id = null;
                    description = Resources.Option_AudioDefaultOutputDevice;
                }
                _controller.AudioOutputDeviceConfig = new DirectSoundConfig()
                {
                    DeviceId = dsGuid
                };
                break;
            default:
                // Throwing here leaves the config unchanged, because the config is updated only
                // after the switch.
                throw new ArgumentException("Invalid audio device mode", nameof(mode));
        }

        // update config
        var cfg = AppData.LauncherConfig;
        // Written straight to the config, so no change flag is broadcast.
        cfg.BGMDeviceMode = mode;
        cfg.BGMDevice = id == null ? null : new BgmDevice(description, id);

        // Record equality compares both Description and Id, so a renamed device with the same ID
        // is also logged.
        if (hint != null && hint != cfg.BGMDevice)
        {
            App.Log($"Tried to select audio device {mode} {hint.Id} " +
                    $"({hint.Description}) but actually " +
                    $"selected {id ?? "null"} ({description})");
        }
    }
    
    /// <summary>
    /// The stored callback passes the target back to the watcher, so one lambda can serve many view
    /// models.
    /// </summary>
    public void WatchPropertyChange<T>(T target, Action<T, WhatHasChanged> watcher) where T : class
    {
        _trackedViewModels.Add(target, w => watcher(target, w));
    }
    
    // watch volume changes in PlayerName_Options.ini

    private readonly FileSystemWatcher? _playerWatcher;

    /// <summary>
    /// Watcher events arrive on thread-pool threads, so the update is marshalled to the UI
    /// dispatcher. The first read gets a retry action that dispatches a second, parameterless
    /// update.
    /// </summary>
    private void UpdateVolume(object sender, FileSystemEventArgs e)
    {
        if (!_initialized) return;

        // it seems Options.ini is often accessed when created
        // so first reading attempt for volume sometimes fails.
        Application.Current.Dispatcher.Invoke(() =>
        {
            UpdateVolume(() =>
            {
                Application.Current.Dispatcher.Invoke(() => UpdateVolume());
            });
        });
    }

    private void RaiseEvent(WhatHasChanged what)
    {
        // Enumerating the weak table visits only entries whose targets are still alive.
        foreach (var (_, evt) in _trackedViewModels)
        {
            evt.Invoke(what);
        }
    }

    private void SetAndRaiseEvent<T>(T original, Func<T> setter, WhatHasChanged what) where T : IEquatable<T>
    {
        // The setter always runs, even when the new value equals the old one, and only the event
        // is skipped.
        if (!Equals(original, setter()))
        {
            RaiseEvent(what);
        }
    }

    /// <summary>
    /// Reads the 32-bit registry view of the game's key and falls back to the default folder names
    /// when the key or its values are missing. Returns null only when an exception occurs.
    /// </summary>
    private static string? GetProfilesPath()
    {
        try
        {
            // find ra3 profile dir
            using var regBase = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            using var ra3Key = regBase.OpenSubKey(@"Software\Electronic Arts\Electronic Arts\Red Alert 3");
            var userDataLeafName =
                ra3Key?.GetValue("UserDataLeafName") as string ?? "Red Alert 3";
            var profileFolderName =
                ra3Key?.GetValue("ProfileFolderName") as string ?? "Profiles";
            var appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            return Path.Combine(appDataPath, userDataLeafName, profileFolderName);
        }
        catch (Exception ex)
        {
            App.LogError($"Cannot find path of profiles: {ex}");
        }

        return null;
    }

    // MP-Version style:
    // 1. readline "once" (may read 2 lines only)
    // 2. readline second -> it will be path
    // 3. path is written in Unicode path format
    // (beware that somehow underscores are encoded in url format xD)

    // this method returns player name in directory.ini
    private static string? GetPlayerName(string profilePath)
    {
        string? path = null;
        // A missing directory.ini throws an IOException, which the caller can turn into a retry.
        using (var sr = FsUtils.SharedReadTextFile(Path.Combine(profilePath, "directory.ini")))
        {
            // skip 1 line, 2nd line contains "ProfilePath"
            if (sr.ReadLine() == null)
            {
                return null;
            }
            path = sr.ReadLine();
        }

        if (path == null)
        {
            return null;
        }

        // yes it's extremely hassle-hazed work
        // '_' starts a two-digit hex byte, other chars are raw bytes of the UTF-16 text
        var bytes = new List<byte>();
        // Each character other than '_' becomes one byte. For example "_41" adds the byte 0x41,
        // and a character above 255 makes Convert.ToByte throw.
        for (var i = 0; i < path.Length; i++)
        {
            var c = path[i];
            if (c != '_')
            {
                bytes.Add(Convert.ToByte(c));
            }
            else
            {
                // Reads the two hex digits after the underscore, and i += 2 skips them. An
                // underscore too close to the end throws.
                var value = int.Parse(path.Substring(i + 1, 2), NumberStyles.HexNumber, null);
                bytes.Add(Convert.ToByte(value));
                i += 2;
            }
        }

        // The bytes are decoded as UTF-16 little-endian, so the pair 0x41, 0x00 becomes "A".
        var decoded = Encoding.Unicode.GetString(bytes.ToArray());
        // Only the text after the first 15 decoded characters is returned. A shorter result
        // throws.
        return decoded[15..];
    }

    // ReSharper disable once EntityNameCapturedOnly.Global
    // this method returns volume stored in PlayerName_Options.ini
    // type is nullable so CALLER MUST LISTEN WATCH CHANGES of options.ini file
    // (if retry happens you can extract volume after the retry)
    private static float? GetPlayerMusicVolume(string? profilesPath, Action? retry)
    {
        try
        {
            if (profilesPath == null) return null;
            var playerName = GetPlayerName(profilesPath);
            if (playerName == null) return null;

            var optionsPath = Path.Combine(profilesPath, playerName, "Options.ini");
            string? volumeLine = null;
            using (var sr = FsUtils.SharedReadTextFile(optionsPath))
            {
                string? line;
                while ((line = sr.ReadLine()) != null)
                {
                    // Only the first line starting with this exact text, spaces included, counts.
                    if (line.StartsWith("MusicVolume = "))
                    {
                        volumeLine = line;
                        break;
                    }
                }
            }

            if (volumeLine == null)
            {
                App.LogError("Failed find volume value from player settings");
                return null;
            }

            var volumeText = volumeLine["MusicVolume = ".Length..];
            var musicVolume = float.Parse(volumeText, System.Globalization.CultureInfo.InvariantCulture);
            // Maps the game's value onto 0 to 1: 2 gives 0, 51 gives 0.5 and 100 gives 1. Anything
            // outside that range is clamped.
            return Math.Clamp((musicVolume - 2) / 98, 0, 1);
        }
        catch (IOException) when (retry != null)
        {
            // Null is returned now, and the retry runs on the thread pool after one second.
            // Without a retry action, an IOException is logged by the catch below.
            Task.Delay(1000).ContinueWith(t => retry());
        }
        catch (Exception ex)
        {
            App.LogError($"Failed to retrieve volume from player settings: {ex}");
        }

        return null;
    }

    /// <summary>
    /// After disposal no watcher is notified, because the table is emptied.
    /// </summary>
    public void Dispose()
    {
        _controller?.Dispose();
        _controller = null;
        _playerWatcher?.Dispose();

        _trackedViewModels.Clear();
    }

    /// <summary>
    /// Flags are combined with bitwise OR, and the value -1 sets every bit.
    /// </summary>
    [Flags]
    public enum WhatHasChanged
    {
        None = 0,
        GameMusicVolumeChanged = 1 << 0,
        MuteChanged = 1 << 1,
        EnableChanged = 1 << 2,
        AvailableChanged = 1 << 3,
        WeightChanged = 1 << 4,
        ErrorMessageChanged = 1 << 5,
        UseBgmEditorChanged = 1 << 6,
    }
    
    /// <summary>
    /// Returns null only for a null id or a null ToString result.
    /// </summary>
    internal static BgmDevice? DeviceFromIdObject(string description, object? id)
        => id?.ToString() is {} idText ? new BgmDevice(description, idText) : null;

    #region ViewModel

    // Initial init done? or not
    private bool _initialized, _muteTemporarilyField;

    /// <summary>
    /// Null while music is disabled or after an initialization failure.
    /// </summary>
    private Controller? _controller;
    /// <summary>
    /// Set once in the constructor, and null when the profiles folder could not be found.
    /// </summary>
    private readonly string? _profilesPath;

    #endregion
}
