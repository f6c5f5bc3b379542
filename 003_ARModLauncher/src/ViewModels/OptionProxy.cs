/*
 * Exposes launcher settings, mod, skybox and playset selections, background-music controls and
 * Battle.net labels as bindable properties for WPF views. Nearly every property reads and writes
 * shared state, either the launcher config (Cfg), AppData.AllModData or the app-wide
 * BgmController, and most setters raise PropertyChanged only when the value really changes. The
 * constructor subscribes to change events from the config, the mod data and the Battle.net object
 * and re-raises them under this class's own property names, so bound views refresh when other code
 * changes that shared state. Commands save the config, open the mod folder, rescan mods and launch
 * World Builder or the unmodded game. Both launches go through the virtual ExecuteMainTask, which
 * closes the given window and passes the work to the owner window's MainClient.
 */
using ARModLauncher.BackgroundTasks;
using ARModLauncher.Models;
using ARModLauncher.Properties;
using Microsoft.NodejsTools.SharedProject;
using Panuon.UI.Silver;
using RA3.Tools;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;

namespace ARModLauncher.ViewModels
{
    internal abstract class OptionProxy : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Cached text for the volume label, computed once when the instance is built. After that
        /// it is recomputed only by the BgmWeight setter.
        /// </summary>
        private string musicVolume = CalculateVolume();

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        public ActionCommand OpenExternalModFolder { get; }

        public ActionCommand ReCheckMods { get; }

        /// <summary>
        /// A new ActionCommand is built on every read of this property. The other commands are
        /// built once, in the constructor.
        /// </summary>
        public ActionCommand SaveConfig
        {
            get => new(SaveConfigToFile);
        }



        /// <summary>
        /// Read from AppData on every access rather than held in a field.
        /// </summary>
        protected Models.LauncherConfig Cfg { get => AppData.LauncherConfig; }

        protected static BgmController Bgm { get => App.BgmController; }



        public string PingLabelText
        {
            get => AppData.BattleNet.PingLabelText;
        }

        public string BattleNetVersionLabelText
        {
            get => AppData.BattleNet.VersionLabelText;
        }

        /// <summary>
        /// The setter never writes Cfg itself. ChangeLanguage asks the user first, and it stores
        /// the language and restarts only on a Yes answer.
        /// </summary>
        public LauncherLang LauncherLanguage
        {
            get => Cfg.LauncherLanguage;

            set
            {
                if (LauncherLanguage == value)
                {
                    return;
                }

                ChangeLanguage(value);
                // Raised in both outcomes. When the user declines, the binding re-reads the
                // unchanged config value, so the selector snaps back.
                RaisePropertyChanged(nameof(LauncherLanguage));
            }
        }

        /// <summary>
        /// Same pattern as most settings below: compare with the current value, return early when
        /// equal, then write through and notify. The early return keeps two-way bindings from
        /// raising redundant change events.
        /// </summary>
        public bool UpdateAtLaunch
        {
            get => Cfg.UpdateAtLaunch;

            set
            {
                if (UpdateAtLaunch == value)
                {
                    return;
                }

                Cfg.UpdateAtLaunch = value;
                RaisePropertyChanged(nameof(UpdateAtLaunch));
            }
        }

        public bool ShowNews
        {
            get => Cfg.ShowNews;

            set
            {
                if (ShowNews == value)
                {
                    return;
                }

                Cfg.ShowNews = value;
                RaisePropertyChanged(nameof(ShowNews));
            }
        }


        public bool RunAsAdmin
        {
            get => Cfg.RunAsAdmin;

            set
            {
                if (RunAsAdmin == value)
                {
                    return;
                }

                Cfg.RunAsAdmin = value;
                RaisePropertyChanged(nameof(RunAsAdmin));
            }
        }

        public bool DownloadAfterExit
        {
            get => Cfg.DownloadAfterExit;

            set
            {
                if (DownloadAfterExit == value)
                {
                    return;
                }

                Cfg.DownloadAfterExit = value;
                RaisePropertyChanged(nameof(DownloadAfterExit));
            }
        }

        public GameLang GameLanguage
        {
            get => Cfg.GameLanguage;

            set
            {
                if (GameLanguage == value)
                {
                    return;
                }

                Cfg.GameLanguage = value;
                RaisePropertyChanged(nameof(GameLanguage));
            }
        }


        /// <summary>
        /// Builds a new array on each read, so a binding that re-reads after the forwarded AllMods
        /// notification gets the current names.
        /// </summary>
        public IReadOnlyList<string> AllModNames
        {
            get => AppData.AllModData.AllMods.Select(mod => mod.ModFullName).ToArray();
        }

        public string SelectedModName
        {
            // With no mod selected this returns an empty string rather than null, so string
            // comparisons in the setter never see null from the getter.
            get => AppData.AllModData.SelectedMod is null
                ? string.Empty
                : AppData.AllModData.SelectedMod.ModFullName;

            set
            {
                if (string.Equals(SelectedModName, value, StringComparison.Ordinal))
                {
                    return;
                }

                // The lookup uses exact, case-sensitive equality, and the first match wins if two
                // mods share a name. A name that matches no mod sets the selection to null, and
                // the getter then returns an empty string.
                AppData.AllModData.SelectedMod = AppData.AllModData.AllMods.FirstOrDefault(mod => mod.ModFullName == value);

                RaisePropertyChanged(nameof(SelectedModName));
            }
        }

        public bool HasAnyMod { get => AppData.AllModData.AllMods.Any(); }

        public bool HasNoMod { get => !HasAnyMod; }

        /// <summary>
        /// Normal is always the first entry, then Crates and Campaign are appended in that order
        /// when offered. Example: a mod listed only among the crates versions yields [Normal,
        /// Crates].
        /// </summary>
        public List<ARSpMode> AllSpModes
        {
            get
            {
                // Rebuilt on every read, so the list follows the current mod selection once
                // UpdateSpMode raises AllSpModes.
                List<ARSpMode> result = new() { ARSpMode.Normal };

                if (HasCratesMode)
                {
                    result.Add(ARSpMode.Crates);
                }

                if (HasCampaignMode)
                {
                    result.Add(ARSpMode.Campaign);
                }

                return result;
            }
        }

        public ARSpMode SelectedSpMode
        {
            get => Cfg.SelectedSpMode;

            set
            {
                if (SelectedSpMode == value)
                {
                    return;
                }

                Cfg.SelectedSpMode = value;
                RaisePropertyChanged(nameof(SelectedSpMode));
            }
        }

        /// <summary>
        /// True only when a mod is selected and its full name exactly equals one of the
        /// crates-supporting version names. A null selection short-circuits to false before the
        /// list is searched.
        /// </summary>
        public bool HasCratesMode
        {
            get => AppData.AllModData.SelectedMod is not null
                && AppData.AllModData.AllARCratesSupportVersions.Any(name =>
                    AppData.AllModData.SelectedMod.ModFullName == name);
        }

        public bool HasCampaignMode
        {
            get => AppData.AllModData.SelectedMod is not null
                && AppData.AllModData.AllARCampaignSupportVersions.Any(name =>
                    AppData.AllModData.SelectedMod.ModFullName == name);
        }

        public bool HasAnySpMode { get => HasCratesMode || HasCampaignMode; }

        public bool HasNoSpMode { get => !HasAnySpMode; }


        /// <summary>
        /// Both launch commands take the window they are invoked from. ExecuteMainTask later closes
        /// that window and reads its Owner.
        /// </summary>
        public ParameterCommand<Window> LaunchWorldBuilder { get; }

        public ParameterCommand<Window> LaunchOriginalRA3 { get; }



        /// <summary>
        /// Mirrors AllModNames for the World Builder mod list. It gets a fresh array on each read.
        /// </summary>
        public IReadOnlyList<string> AllWBModNames
        {
            get => AppData.AllModData.AllWBMods.Select(mod => mod.ModFullName).ToArray();
        }

        public string SelectedWBModName
        {
            get => AppData.AllModData.SelectedWBMod is null
                ? string.Empty
                : AppData.AllModData.SelectedWBMod.ModFullName;

            set
            {
                if (string.Equals(SelectedWBModName, value, StringComparison.Ordinal))
                {
                    return;
                }

                // Same selection rule as SelectedModName: exact name match, first hit wins, and an
                // unknown name clears the selection to null.
                AppData.AllModData.SelectedWBMod = AppData.AllModData.AllWBMods.FirstOrDefault(mod => mod.ModFullName == value);

                RaisePropertyChanged(nameof(SelectedWBModName));
            }
        }

        public bool HasAnyWBMod { get => AppData.AllModData.AllWBMods.Any(); }

        public bool HasNoWBMod { get => !HasAnyWBMod; }

        public IReadOnlyList<string> AllSkyBoxNames
        {
            get => AppData.AllModData.AllSkyBoxes.Select(mod => mod.SkyBoxDisplayName).ToArray();
        }

        public string SelectedSkyBoxName
        {
            get => AppData.AllModData.SelectedSkyBox is null
                ? string.Empty
                : AppData.AllModData.SelectedSkyBox.SkyBoxDisplayName;

            set
            {
                if (string.Equals(SelectedSkyBoxName, value, StringComparison.Ordinal))
                {
                    return;
                }

                // Skyboxes are matched by display name, so two skyboxes with the same display name
                // cannot both be chosen; the first one wins.
                AppData.AllModData.SelectedSkyBox = AppData.AllModData.AllSkyBoxes.FirstOrDefault(mod => mod.SkyBoxDisplayName == value);

                RaisePropertyChanged(nameof(SelectedSkyBoxName));
            }
        }



        public GameDisplayMode GameDisplayMode
        {
            get => Cfg.GameDisplayMode;

            set
            {
                if (GameDisplayMode == value)
                {
                    return;
                }

                Cfg.GameDisplayMode = value;
                RaisePropertyChanged(nameof(GameDisplayMode));
            }
        }

        public bool GameUseCustomRes
        {
            get => Cfg.GameUseCustomRes;

            set
            {
                if (GameUseCustomRes == value)
                {
                    return;
                }

                Cfg.GameUseCustomRes = value;
                RaisePropertyChanged(nameof(GameUseCustomRes));
            }
        }

        public int GameResolutionX
        {
            get => Cfg.GameResolutionX;

            set
            {
                if (GameResolutionX == value)
                {
                    return;
                }

                Cfg.GameResolutionX = value;
                RaisePropertyChanged(nameof(GameResolutionX));
            }
        }

        public int GameResolutionY
        {
            get => Cfg.GameResolutionY;

            set
            {
                if (GameResolutionY == value)
                {
                    return;
                }

                Cfg.GameResolutionY = value;
                RaisePropertyChanged(nameof(GameResolutionY));
            }
        }

        public bool EnableHDShadow
        {
            get => Cfg.EnableHDShadow;

            set
            {
                if (EnableHDShadow == value)
                {
                    return;
                }

                Cfg.EnableHDShadow = value;
                RaisePropertyChanged(nameof(EnableHDShadow));
            }
        }

        public bool AlwaysEnableEngineFix
        {
            get => Cfg.AlwaysEnableEngineFix;

            set
            {
                if (AlwaysEnableEngineFix == value)
                {
                    return;
                }

                Cfg.AlwaysEnableEngineFix = value;
                RaisePropertyChanged(nameof(AlwaysEnableEngineFix));
            }
        }

        public bool EnableAutoHook
        {
            get => Cfg.EnableAutoHook;

            set
            {
                if (EnableAutoHook == value)
                {
                    return;
                }

                Cfg.EnableAutoHook = value;
                RaisePropertyChanged(nameof(EnableAutoHook));
            }
        }

        /// <summary>
        /// Changing the game path also raises Enable4GBPatch, because that flag is read from a game
        /// file located under this path.
        /// </summary>
        public string GamePath
        {
            get => Cfg.GamePath;

            set
            {
                if (string.Equals(GamePath, value, StringComparison.Ordinal))
                {
                    return;
                }

                Cfg.GamePath = value;
                RaisePropertyChanged("Enable4GBPatch");
                RaisePropertyChanged(nameof(GamePath));
            }
        }

        public string WorldBuilderPath
        {
            get => Cfg.WorldBuilderPath;

            set
            {
                if (string.Equals(WorldBuilderPath, value, StringComparison.Ordinal))
                {
                    return;
                }

                Cfg.WorldBuilderPath = value;
                RaisePropertyChanged(nameof(WorldBuilderDetected));
                RaisePropertyChanged(nameof(WorldBuilderNotDetected));
                RaisePropertyChanged(nameof(WorldBuilderPath));
            }
        }

        /// <summary>
        /// Checks the disk on every read. The WorldBuilderPath setter and the config subscription
        /// raise both of these flags, so bindings re-query after a path change.
        /// </summary>
        public bool WorldBuilderDetected => File.Exists(WorldBuilderPath);

        public bool WorldBuilderNotDetected => !WorldBuilderDetected;

        public string GameParameter
        {
            get => Cfg.GameParameter;

            set
            {
                if (string.Equals(GameParameter, value, StringComparison.Ordinal))
                {
                    return;
                }

                Cfg.GameParameter = value;
                RaisePropertyChanged(nameof(GameParameter));
            }
        }

        /// <summary>
        /// Not kept in the config. The getter inspects the game data file under GamePath every time
        /// it is read.
        /// </summary>
        public bool Enable4GBPatch
        {
            get => Game4GBPatchInstaller.CheckPatch(GamePath + "\\Data\\ra3_1.12.game");

            set
            {
                if (Enable4GBPatch == value)
                {
                    return;
                }

                // The requested state is passed to the installer and its result is discarded.
                // Raising the property afterwards makes bindings re-read the file, so the control
                // shows the patch state actually on disk.
                _ = Game4GBPatchInstaller.InstallPatch(GamePath + "\\Data\\ra3_1.12.game", value);
                RaisePropertyChanged("Enable4GBPatch");
            }
        }

        public bool EnableBattleNet
        {
            get => Cfg.EnableBattleNet;

            set
            {
                if (EnableBattleNet == value)
                {
                    return;
                }

                Cfg.EnableBattleNet = value;
                RaisePropertyChanged(nameof(EnableBattleNet));
            }
        }

        public bool UpdateBattleNet
        {
            get => Cfg.UpdateBattleNet;

            set
            {
                if (UpdateBattleNet == value)
                {
                    return;
                }

                Cfg.UpdateBattleNet = value;
                RaisePropertyChanged(nameof(UpdateBattleNet));
            }
        }

        public IReadOnlyList<CustomContentConfig> AllCustomContents => AppData.AllModData.AllCustomContents;

        public IReadOnlyList<string> AllPlaysetNames
        {
            get => AppData.AllModData.AllCustomContentPlaysets.Select(playset => playset.Name).ToArray();
        }

        /// <summary>
        /// Null when no playset is selected. Otherwise it returns the playset's own observable
        /// collection, so edits to its items reach the view through that collection without this
        /// class raising anything.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<CustomContentData>? SelectedPlaysetItems
        {
            get => AppData.AllModData.SelectedCustomContentPlayset?.Items;
        }

        public string SelectedPlaysetTitle
        {
            get => AppData.AllModData.SelectedCustomContentPlayset is null
                ? string.Empty
                : AppData.AllModData.SelectedCustomContentPlayset.Name;

            set
            {
                if (string.Equals(SelectedPlaysetTitle, value, StringComparison.Ordinal))
                {
                    return;
                }

                // An unknown title clears the selection to null. HasPlayset is raised first so
                // visibility bindings update alongside the title.
                AppData.AllModData.SelectedCustomContentPlayset
                    = AppData.AllModData.AllCustomContentPlaysets.FirstOrDefault(mod => mod.Name == value);

                RaisePropertyChanged(nameof(HasPlayset));
                RaisePropertyChanged(nameof(SelectedPlaysetTitle));
            }
        }

        /// <summary>
        /// Derived from the title, so a selected playset whose Name is empty counts as no playset.
        /// </summary>
        public bool HasPlayset => !string.IsNullOrEmpty(SelectedPlaysetTitle);

        public string DataFolder
        {
            // A null stored value means the default folder, which is shown without a trailing
            // separator. A stored value that resolves to the default is also shown as the default.
            get => ShrinkDataFolder(Cfg.DataFolder) ?? AppData.DefaultDataFolder.TrimEnd(Path.DirectorySeparatorChar);

            set
            {
                if (string.Equals(DataFolder, value, StringComparison.Ordinal))
                {
                    return;
                }

                // Saved through ShrinkDataFolder, so choosing the default folder stores null
                // instead of a literal path. Example: default C:\L\Data\ and input C:\l\data
                // stores null.
                Cfg.DataFolder = ShrinkDataFolder(value);
                RaisePropertyChanged(nameof(DataFolder));
            }
        }


        /// <summary>
        /// Presents the inverse of SaveOldVersion. There is no equality check here, so every
        /// assignment writes the config and raises the event.
        /// </summary>
        public bool CheckOldVersion
        {
            get => !Cfg.SaveOldVersion;

            set
            {
                Cfg.SaveOldVersion = !value;
                RaisePropertyChanged(nameof(CheckOldVersion));
            }
        }

        public bool EnableCompact
        {
            get => Cfg.EnableCompact;

            set
            {
                if (EnableCompact == value)
                {
                    return;
                }

                Cfg.EnableCompact = value;
                RaisePropertyChanged(nameof(EnableCompact));
            }
        }

        public Channel Channel
        {
            get => Cfg.Channel;

            set
            {
                if (Channel == value)
                {
                    return;
                }

                Cfg.Channel = value;
                RaisePropertyChanged(nameof(Channel));
            }
        }


        public DownloadChannel DownloadChannel
        {
            get => Cfg.DownloadChannel;

            set
            {
                if (DownloadChannel == value)
                {
                    return;
                }

                Cfg.DownloadChannel = value;
                RaisePropertyChanged(nameof(DownloadChannel));
            }
        }

        /// <summary>
        /// Stored on the BGM controller rather than in Cfg, as are the weight, the temporary mute
        /// and the editor flag below.
        /// </summary>
        public bool EnableBgmPlayer
        {
            get => Bgm.Enabled;

            set
            {
                if (EnableBgmPlayer == value)
                {
                    return;
                }

                Bgm.Enabled = value;
                RaisePropertyChanged(nameof(EnableBgmPlayer));
            }
        }

        public bool BgmAvailable
        {
            get => Bgm.Available;
        }

        public string BgmErrorMessage
        {
            get => Bgm.ErrorMessage;
        }

        public float BgmWeight
        {
            get => Bgm.Weight;

            set
            {
                if (BgmWeight == value)
                {
                    return;
                }

                Bgm.Weight = value;
                RaisePropertyChanged(nameof(BgmWeight));
                // The volume text depends on the weight, so it is recomputed here. The MusicVolume
                // setter raises its own event only if the formatted text changed.
                MusicVolume = CalculateVolume();
            }
        }

        public string MusicVolume
        {
            get => musicVolume;

            // Private setter; within this class it is assigned only from the BgmWeight setter.
            private set
            {
                if (string.Equals(musicVolume, value, StringComparison.Ordinal))
                {
                    return;
                }

                musicVolume = value;
                RaisePropertyChanged(nameof(MusicVolume));
            }
        }

        /// <summary>
        /// False when the controller has no game music volume. CalculateVolume then assumes 0.5 for
        /// the game volume.
        /// </summary>
        public bool GameVolumeAvailable
        {
            get => Bgm.GameMusicVolume.HasValue;
        }

        public bool MuteTemporarily
        {
            get => Bgm.MuteTemporarily;

            set
            {
                if (MuteTemporarily == value)
                {
                    return;
                }

                Bgm.MuteTemporarily = value;
                RaisePropertyChanged(nameof(MuteTemporarily));
            }
        }

        public bool UseBgmEditor
        {
            get => Bgm.UseBGMEditor;

            set
            {
                if (UseBgmEditor == value)
                {
                    return;
                }

                Bgm.UseBGMEditor = value;
                RaisePropertyChanged(nameof(UseBgmEditor));
            }
        }

        public bool FixGameAudioDevice
        {
            get => Cfg.FixGameAudioDevice;

            set
            {
                if (FixGameAudioDevice == value)
                {
                    return;
                }

                Cfg.FixGameAudioDevice = value;
                RaisePropertyChanged(nameof(FixGameAudioDevice));
            }
        }

        public BgmDeviceMode BgmDeviceMode
        {
            get => Cfg.BGMDeviceMode;

            set
            {
                if (BgmDeviceMode == value)
                {
                    return;
                }

                // The mode is written to Cfg before the device is cleared. If a device was set,
                // the nested BgmDevice setter therefore already applies the new mode with no
                // device, and the next call applies it again. That call also covers the case where
                // the device was already null.
                Cfg.BGMDeviceMode = value;
                BgmDevice = null;
                Bgm.SetOutputMode(BgmDeviceMode, BgmDevice);
                // The device list depends on the mode, so the list is raised before the mode
                // itself.
                RaisePropertyChanged(nameof(AvailableDevices));
                RaisePropertyChanged(nameof(BgmDeviceMode));
            }
        }

        public BgmDevice? BgmDevice
        {
            get => Cfg.BGMDevice;

            set
            {
                if (BgmDevice == value)
                {
                    return;
                }

                Cfg.BGMDevice = value;
                Bgm.SetOutputMode(BgmDeviceMode, value);
                RaisePropertyChanged(nameof(BgmDevice));
            }
        }

        /// <summary>
        /// Queries the controller for the current mode on every read, returning a new list each
        /// time.
        /// </summary>
        public List<BgmDevice> AvailableDevices
        {
            get => BgmController.GetDevices(BgmDeviceMode);
        }

        public bool DisableSkyAndPatches
        {
            get => Cfg.DisableSkyAndPatches;

            set
            {
                if (DisableSkyAndPatches == value)
                {
                    return;
                }

                Cfg.DisableSkyAndPatches = value;
                RaisePropertyChanged(nameof(DisableSkyAndPatches));
            }
        }


        /// <summary>
        /// Held on AppData rather than in the launcher config.
        /// </summary>
        public bool EnableAria2LogFile
        {
            get => AppData.EnableAria2LogFile;

            set
            {
                if (EnableAria2LogFile == value)
                {
                    return;
                }

                AppData.EnableAria2LogFile = value;
                RaisePropertyChanged(nameof(EnableAria2LogFile));
            }
        }

        public bool UseDSoundDll
        {
            get => Cfg.UseDSoundDll;

            // Protected setter: only derived classes can change this flag.
            protected set
            {
                if (UseDSoundDll == value)
                {
                    return;
                }

                Cfg.UseDSoundDll = value;
                RaisePropertyChanged(nameof(UseDSoundDll));
            }
        }

        public bool GenerateDump
        {
            get => Cfg.GenerateDump;

            set
            {
                if (GenerateDump == value)
                {
                    return;
                }

                Cfg.GenerateDump = value;
                RaisePropertyChanged(nameof(GenerateDump));
            }
        }

        public bool GenerateDesyncDebugFile
        {

            get => Cfg.GenerateDesyncDebugFile;

            set
            {
                if (GenerateDesyncDebugFile == value)
                {
                    return;
                }

                Cfg.GenerateDesyncDebugFile = value;
                RaisePropertyChanged(nameof(GenerateDesyncDebugFile));
            }
        }



#pragma warning disable CS8618 // 在退出构造函数时，不可为 null 的字段必须包含非 null 值。请考虑声明为可以为 null。
        /// <summary>
        /// Subscribes to three shared sources and builds the commands. The handlers keep this
        /// instance attached to those sources for as long as they live.
        /// </summary>
        protected OptionProxy()
        {
            // Forwards config changes made outside this class. The names checked are this class's
            // property names, which must match the config's own names for forwarding to work.
            // Config properties not listed here do not refresh bindings when changed elsewhere.
            Cfg.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(delegate (object? sender, System.ComponentModel.PropertyChangedEventArgs eventArgs)
            {
                if (eventArgs.PropertyName == nameof(GameDisplayMode))
                {
                    RaisePropertyChanged(nameof(GameDisplayMode));
                }

                if (eventArgs.PropertyName == nameof(GameUseCustomRes))
                {
                    RaisePropertyChanged(nameof(GameUseCustomRes));
                }

                if (eventArgs.PropertyName == nameof(GameResolutionX))
                {
                    RaisePropertyChanged(nameof(GameResolutionX));
                }

                if (eventArgs.PropertyName == nameof(GameResolutionY))
                {
                    RaisePropertyChanged(nameof(GameResolutionY));
                }

                if (eventArgs.PropertyName == nameof(GamePath))
                {
                    RaisePropertyChanged(nameof(GamePath));
                }

                if (eventArgs.PropertyName == nameof(WorldBuilderPath))
                {
                    RaisePropertyChanged(nameof(WorldBuilderPath));
                    RaisePropertyChanged(nameof(WorldBuilderDetected));
                    RaisePropertyChanged(nameof(WorldBuilderNotDetected));
                }

                if (eventArgs.PropertyName == nameof(EnableBattleNet))
                {
                    RaisePropertyChanged(nameof(EnableBattleNet));
                }

                // A change of the selected mod can change which extra modes are offered, so
                // UpdateSpMode re-evaluates them.
                if (eventArgs.PropertyName == nameof(SelectedModName))
                {
                    UpdateSpMode();
                }
            });

            // When a list is replaced, the names, the current selection and the empty or non-empty
            // flags are all raised, since each is derived from that list.
            AppData.AllModData.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(delegate (object? sender, System.ComponentModel.PropertyChangedEventArgs eventArgs)
            {
                if (eventArgs.PropertyName == nameof(AllModData.AllMods))
                {
                    RaisePropertyChanged(nameof(AllModNames));
                    RaisePropertyChanged(nameof(SelectedModName));
                    RaisePropertyChanged(nameof(HasAnyMod));
                    RaisePropertyChanged(nameof(HasNoMod));
                }
                else if (eventArgs.PropertyName == nameof(AllModData.AllWBMods))
                {
                    RaisePropertyChanged(nameof(AllWBModNames));
                    RaisePropertyChanged(nameof(SelectedWBModName));
                    RaisePropertyChanged(nameof(HasAnyWBMod));
                    RaisePropertyChanged(nameof(HasNoWBMod));
                }
                else if (eventArgs.PropertyName == nameof(AllModData.AllSkyBoxes))
                {
                    RaisePropertyChanged(nameof(AllSkyBoxNames));
                    RaisePropertyChanged(nameof(SelectedSkyBoxName));
                }
                else if (eventArgs.PropertyName == nameof(AllModData.AllCustomContentPlaysets))
                {
                    RaisePropertyChanged(nameof(AllPlaysetNames));
                    RaisePropertyChanged(nameof(SelectedPlaysetTitle));
                    RaisePropertyChanged(nameof(SelectedPlaysetItems));
                    RaisePropertyChanged(nameof(HasPlayset));
                }
                else if (eventArgs.PropertyName == nameof(AllModData.SelectedCustomContentPlayset))
                {
                    RaisePropertyChanged(nameof(SelectedPlaysetTitle));
                    RaisePropertyChanged(nameof(SelectedPlaysetItems));
                    RaisePropertyChanged(nameof(HasPlayset));
                }
                else if (eventArgs.PropertyName == nameof(AllModData.AllARCratesMods))
                {
                    UpdateSpMode();
                }
                else if (eventArgs.PropertyName == nameof(AllModData.AllARCampaignMods))
                {
                    UpdateSpMode();
                }
            });

            // Only the ping label is forwarded; the version label is read whenever a binding
            // queries it.
            AppData.BattleNet.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(delegate (object? sender, System.ComponentModel.PropertyChangedEventArgs eventArgs)
            {
                if (eventArgs.PropertyName == nameof(BattleNetLauncher.PingLabelText))
                {
                    RaisePropertyChanged(nameof(PingLabelText));
                }
            });

            // Both commands are created with DisallowNull for the Window parameter. The handlers
            // dereference the window and its Owner.
            LaunchWorldBuilder = new ParameterCommand<Window>(LaunchWorldBuilderAsync, NullableMode.DisallowNull);
            LaunchOriginalRA3 = new ParameterCommand<Window>(LaunchRedAlert3Async, NullableMode.DisallowNull);

            OpenExternalModFolder = new ActionCommand(new Action(() =>
            {
                // Opens the documents mod folder through the shell with the open verb, started
                // unelevated. The return value is discarded.
                _ = SystemUtility.ShellExecuteUnElevated(new ProcessStartInfo()
                {
                    FileName = AppData.DocumentModPath,
                    Verb = "open"
                });
            }));

            // Rescans all mods. Any list changes come back through the AllModData subscription
            // above and refresh the bound names.
            ReCheckMods = new ActionCommand(() => AppData.AllModData.Initialize());
        }
#pragma warning restore CS8618 // 在退出构造函数时，不可为 null 的字段必须包含非 null 值。请考虑声明为可以为 null。

        /// <summary>
        /// Public so other code can force a refresh. It does nothing when no handler is attached.
        /// </summary>
        public void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// The flags and the mode list are raised before the reset, so the list is rebuilt when
        /// SelectedSpMode changes.
        /// </summary>
        public void UpdateSpMode()
        {
            RaisePropertyChanged(nameof(HasCratesMode));
            RaisePropertyChanged(nameof(HasCampaignMode));
            RaisePropertyChanged(nameof(HasAnySpMode));
            RaisePropertyChanged(nameof(HasNoSpMode));
            RaisePropertyChanged(nameof(AllSpModes));

            // The selection is forced back to Normal only when neither extra mode is offered.
            // Example: Crates selected, then a mod with no extras is chosen, so the selection
            // becomes Normal and is saved to Cfg. A mod offering only one of the two modes leaves
            // the selection as it was.
            if (HasNoSpMode)
            {
                SelectedSpMode = ARSpMode.Normal;
            }
        }

        public void ChangeLanguage(LauncherLang language)
        {
            // Any result other than Yes, including closing the dialog, counts as declining.
            if (App.CreateMessageWindow(new AutoFixInfo(
                Resources.Message_ChangeLauncherLanguageTitle,
                Resources.Message_ChangeLauncherLanguageDesc,
                string.Empty,
                Resources.Message_DefaultButtonContent,
                Resources.Message_DumpButtonNoContent,
                false,
                true,
                null,
                Models.LauncherFixer.MsgType.Ask),
                null) != System.Windows.MessageBoxResult.Yes)
            {
                RaisePropertyChanged(nameof(LauncherLanguage));
                return;
            }

            var config = AppData.LauncherConfig;
            if (config is not null)
            {
                config.LauncherLanguage = language;
                // The new language is written to the config before the restart action from
                // LauncherFixer's table is invoked.
                Models.LauncherFixer.ActionDictionary[Models.LauncherFixer.ErrType.Restart].Invoke();
            }
        }


        /// <summary>
        /// Static because it reads only the shared controller, which lets the field initializer
        /// call it. Each percentage is truncated by an int cast, not rounded. Example: game volume
        /// 0.8 and weight 0.5 give 80, 50 and 40, formatted in that order. A weight of 0.759 shows
        /// as 75.
        /// </summary>
        private static string CalculateVolume()
        {
            float gameVol = Bgm.GameMusicVolume ?? 0.5f;
            float bgmWeight = Bgm.Weight;
            int bgmVol = (int)(gameVol * bgmWeight * 100);
            int gameVolInt = (int)(gameVol * 100);
            int weightInt = (int)(bgmWeight * 100);

            return string.Format(Resources.Option_AudioVolumeExpression, gameVolInt, weightInt, bgmVol);
        }

        protected void SaveConfigToFile()
        {
            try
            {
                // Saving comes first, so the settings are written even if the game path below
                // proves invalid.
                AppData.SaveConfig();

                App.Log(Cfg.ToString());

                try
                {
                    // The instance is replaced only if construction from the new path succeeds. On
                    // an exception the previous instance stays and the user is told the path is
                    // invalid.
                    AppData.RA3Instance = new(Cfg.GamePath);
                }
                catch
                {
                    _ = App.ShowMessageBox(Resources.Error_InvalidGamePathContent, Resources.Error_InvalidGamePathTitle, MessageBoxIcon.Error);

                    App.LogError("Error occur when try to init new RA3Instance with new game path.");
                }
            }
            catch
            {
                _ = App.ShowMessageBox(Resources.Error_CantApplySetting, Resources.Error_General, MessageBoxIcon.Error);
                App.LogError("Unable to apply DataFolder settings.");
            }
        }

        /// <summary>
        /// Returns null for null input or for a path equal to the default folder. Otherwise it
        /// returns the full path unchanged, including any trailing separator. The comparison
        /// ignores case and one trailing separator on each side. A relative input is resolved by
        /// Path.GetFullPath against the current directory.
        /// </summary>
        private static string? ShrinkDataFolder(string? path)
        {
            if (path is null)
            {
                return null;
            }

            var fullPath = Path.GetFullPath(path);

            var defaultFoldar = AppData.DefaultDataFolder.TrimEnd(Path.DirectorySeparatorChar);

            return fullPath.TrimEnd(Path.DirectorySeparatorChar).Equals(defaultFoldar, StringComparison.OrdinalIgnoreCase)
                ? null
                : fullPath;
        }

        private Task LaunchWorldBuilderAsync(Window window)
        {
            // When World Builder is not found, an error is shown and a completed task is returned,
            // so the window is not closed.
            if (WorldBuilderPath is null || WorldBuilderNotDetected)
            {
                _ = App.ShowMessageBox(new AutoFixInfo(
                    Resources.Error_General, Resources.Error_CantFindWB, string.Empty,
                    Resources.Message_DefaultButtonContent, string.Empty, true, false, null,
                    Models.LauncherFixer.MsgType.Error));

                return Task.CompletedTask;
            }

            // The selected World Builder mod may be null here. The call's result is the launch
            // function that ExecuteMainTask passes on to MainAction.
            return ExecuteMainTask(window,
                WorldBuilderLauncher.LaunchWorldBuilderAsync(AppData.AllModData.SelectedWBMod, WorldBuilderPath));
        }

        private Task LaunchRedAlert3Async(Window window)
        {
            return ExecuteMainTask(window, GameLauncher.LaunchVanillaRedAlert3Async);
        }

        /// <summary>
        /// The window's Owner must be a MainWindow whose DataContext is a MainClient, or the casts
        /// fail. The window is closed before the main action starts, and the returned task is the
        /// main action's task.
        /// </summary>
        protected virtual Task ExecuteMainTask(Window window, Func<IProgress<LaunchProgress>, Task<bool>> task)
        {
            var client = (MainClient)((Views.MainWindow?)window.Owner).DataContext;

            window.Close();

            return client.MainAction(task);
        }
    }
}
