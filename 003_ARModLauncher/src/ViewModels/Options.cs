/*
 * View model for the launcher's options page, built on OptionProxy, whose settings properties
 * (GamePath, EnableAutoHook, DownloadChannel and others) it reads and writes. The constructor
 * snapshots two settings and hooks PropertyChanged so that flipping auto hook starts or stops it
 * and switching download channel empties the temp folder. It then builds every command the page
 * binds to. Most commands either open a folder or link through the shell, or show a message window
 * and act only on the chosen button, often by running an entry of LauncherFixer.ActionDictionary.
 * The browse helpers show file or folder dialogs, check the pick and reopen the dialog until the
 * pick is valid or the user cancels.
 */
using ARModLauncher.Models;
using ARModLauncher.Properties;
using ARModLauncher.Utils;
using ARModLauncher.Views;
using HandyControl.Controls;
using HandyControl.Data;
using Microsoft.NodejsTools.SharedProject;
using Microsoft.Win32;
using Microsoft.WindowsAPICodePack.Dialogs;
using Panuon.UI.Silver;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using Window = System.Windows.Window;

namespace ARModLauncher.ViewModels;

/// <summary>
/// Extends OptionProxy, so assigning GamePath, DataFolder, WorldBuilderPath and the flags here goes
/// through that base class's properties.
/// </summary>
internal class Options : OptionProxy
{
    /// <summary>
    /// Last EnableAutoHook value acted upon; the PropertyChanged handler compares against it so
    /// that only a real toggle starts or stops the hook.
    /// </summary>
    private bool _autoHookWasEnabled;

    /// <summary>
    /// Seeded once from AppData at construction and refreshed only after the insider window closes.
    /// </summary>
    private bool _isInsider = AppData.IsInsider;

    /// <summary>
    /// Last download channel seen; a change against it triggers the temp-folder cleanup.
    /// </summary>
    private DownloadChannel _previousDownloadChannel;
    /// <summary>
    /// Resources.Culture must be set before construction because of the null-forgiving access; a
    /// culture named en-US yields README.en-US.rtf inside the default resource folder.
    /// </summary>
    public string ReadmePath = Path.Combine(AppData.DefaultResourceFolder, $"README.{Resources.Culture!.Name}.rtf");

    public string Version => AppData.LauncherVersion;
    /// <summary>
    /// Falls back to an error resource text when no Uuid has been obtained, so the binding never
    /// shows null.
    /// </summary>
    public string Uuid => AppData.Uuid ?? Resources.Error_CTCodeAcquisition;
    public bool IsInsider
    {
        get => _isInsider;
        private set
        {
            // Skips notification when the value is unchanged.
            if (_isInsider == value)
                return;
            _isInsider = value;
            RaisePropertyChanged(nameof(IsInsider));
        }
    }

    public string LaunchWorldBuilderText => string.Format(Resources.Option_GnneralWBTipsOpenWBVersion, SelectedWBModName);
    /// <summary>
    /// Calls FsUtils.GetDirectorySize on DataFolder on every read, so each refresh of the binding
    /// recomputes the size.
    /// </summary>
    public string DiskUsageText => string.Format(Resources.Option_StorageBindingDiskUsage, FsUtils.GetDirectorySize(DataFolder));

    public ParameterCommand<Window> CreateInsiderWindow { get; }
    public ParameterCommand<Window> BrowseGamePath { get; }
    public ParameterCommand<Window> BrowseWBPath { get; }
    public ParameterCommand<Window> BrowseDataFolder { get; }
    public ActionCommand OpenLog { get; }
    public ActionCommand ToggleAdministratorMode { get; }
    public ActionCommand ToggleUseDSoundDll { get; }
    public ActionCommand ToggleGenerateDump { get; }
    public ActionCommand ToggleGenerateDesyncDebugFile { get; }
    public ActionCommand ReCheckRA3Path { get; }
    public ActionCommand ResetWBPath { get; }
    public ActionCommand ImportFile { get; }
    public ParameterCommand<string> OpenLink { get; }
    public ActionCommand OpenOfficialWebsiteLink { get; }
    public ActionCommand OpenBattleNetLink { get; }
    public ActionCommand OpenARWBFolder { get; }
    public ActionCommand OpenInternalModFolder { get; }
    public ActionCommand OpenSubModFolder { get; }
    public ActionCommand PingBattleNet { get; }
    public ActionCommand ReInstallBattleNet { get; }
    public ActionCommand AddPlayset { get; }
    public ActionCommand DeletePlayset { get; }
    public ActionCommand OpenCustomContentFolder { get; }
    public bool Enable4GBPatchWB
    {
        // Read live from the WorldBuilder executable on each get; false whenever WorldBuilder is
        // not detected or its path is null.
        get => WorldBuilderDetected && WorldBuilderPath != null && Game4GBPatchInstaller.CheckPatch(WorldBuilderPath);
        set
        {
            // Compares with the on-disk state, so setting the value the file already has does
            // nothing.
            if (Enable4GBPatchWB == value)
                return;
            if (WorldBuilderDetected && WorldBuilderPath != null)
                Game4GBPatchInstaller.InstallPatch(WorldBuilderPath, value);
            // Raised even when no patch call was made, so the view re-reads the getter and shows
            // the file's actual state.
            RaisePropertyChanged(nameof(Enable4GBPatchWB));
        }
    }
    public ParameterCommand<Window> DeleteSkirmishIni { get; }
    /// <summary>
    /// Name and web page pairs, built once per Options instance; the order here is the order they
    /// are listed.
    /// </summary>
    public UrlHyperLinkLibrary[] ThirdPartyLibraries { get; } =
    [
        new UrlHyperLinkLibrary("Boost", "https://www.boost.org"),
        new UrlHyperLinkLibrary("CommandLineParser", "https://github.com/commandlineparser/commandline"),
        new UrlHyperLinkLibrary("cppcodec", "https://github.com/tplgy/cppcodec"),
        new UrlHyperLinkLibrary("JSON for Modern C++", "https://github.com/nlohmann/json"),
        new UrlHyperLinkLibrary("Nito.Disposables", "https://github.com/StephenCleary/Disposables"),
        new UrlHyperLinkLibrary("Node.js tools for Visual Studio", "https://github.com/microsoft/nodejstools/blob/3a98b601a9b786025f1993ccd1b8f17f3dfdc8c1/Nodejs/Product/Nodejs/SharedProject/SystemUtilities.cs"),
        new UrlHyperLinkLibrary("PInvoke.Kernel32", "https://github.com/dotnet/pinvoke"),
        new UrlHyperLinkLibrary("ProcessJobTracker", "https://gist.github.com/AArnott/2609636d2f2369495abe76e8a01446a4"),
        new UrlHyperLinkLibrary("PropertyChanged.Fody", "https://github.com/Fody/PropertyChanged"),
        new UrlHyperLinkLibrary("RA3.Tools", "https://github.com/MrBBBaiXue/RA3.Tools"),
        new UrlHyperLinkLibrary("Windows-API-Code-Pack-1.1.4", "https://github.com/contre/Windows-API-Code-Pack-1.1"),
        new UrlHyperLinkLibrary("Zydis", "https://github.com/zyantific/zydis"),
        new UrlHyperLinkLibrary("aria2", "https://aria2.github.io"),
        new UrlHyperLinkLibrary("RA3Bar-RA3QuickLoader", "https://github.com/BSG-75/RA3Bar-RA3Launcher"),
        new UrlHyperLinkLibrary("zStandard", "https://github.com/facebook/zstd"),
        new UrlHyperLinkLibrary("HandyControls", "https://github.com/ghost1372/HandyControls"),
        new UrlHyperLinkLibrary("AsmResolver", "https://github.com/Washi1337/AsmResolver"),
        new UrlHyperLinkLibrary("ExtendedXmlSerializer", "https://github.com/ExtendedXmlSerializer/home"),
        new UrlHyperLinkLibrary("NAudio", "https://github.com/naudio/NAudio"),
        new UrlHyperLinkLibrary("NeoLua", "https://github.com/neolithos/neolua/"),
        new UrlHyperLinkLibrary("NamedPipeServerStreeam.NetFrameworkVersion", "https://github.com/HavenDV/H.Pipes/tree/master/src/libs/NamedPipeServerStream.NetFrameworkVersion"),
        new UrlHyperLinkLibrary("cryptopp", "https://github.com/weidai11/cryptopp"),
        new UrlHyperLinkLibrary("curlpp", "https://github.com/jpbarrette/curlpp"),
        new UrlHyperLinkLibrary("Detours", "https://github.com/microsoft/Detours"),
        new UrlHyperLinkLibrary("imgui", "https://github.com/ocornut/imgui"),
        new UrlHyperLinkLibrary("implot", "https://github.com/epezent/implot"),
        new UrlHyperLinkLibrary("libzippp", "https://github.com/ctabin/libzippp"),
        new UrlHyperLinkLibrary("Nlohmann.Json", "https://github.com/nlohmann/json"),
        new UrlHyperLinkLibrary("zydis", "https://github.com/zyantific/zydis"),
        new UrlHyperLinkLibrary("pe-parse", "https://github.com/trailofbits/pe-parse"),
        new UrlHyperLinkLibrary("wil", "https://github.com/microsoft/wil"),
        new UrlHyperLinkLibrary("FeedReader", "https://github.com/arminreiter/FeedReader/"),
        new UrlHyperLinkLibrary("HandyControls", "https://github.com/ghost1372/HandyControls"),
        new UrlHyperLinkLibrary("XamlBehaviorsWpf", "https://github.com/Microsoft/XamlBehaviorsWpf"),
        new UrlHyperLinkLibrary("PanuonUI.Silver", "https://github.com/Mochengvia/PanuonUI.Silver"),
        new UrlHyperLinkLibrary("TechnologyAssembler", "https://github.com/Qibbi"),
    ];

    public Options()
    {
        // Both snapshots are taken before any handler is attached, so the handlers see the
        // starting values as already applied.
        _autoHookWasEnabled = EnableAutoHook;
        // PropertyChanged fires for every property, so the handler filters on the auto hook value
        // alone.
        PropertyChanged += async (s, e) =>
        {
            if (_autoHookWasEnabled == EnableAutoHook)
                return;
            _autoHookWasEnabled = EnableAutoHook;
            // Awaited inside an async event handler, so the caller that raised the event does not
            // wait for the hook to start or stop.
            await (EnableAutoHook ? App.StartAutoHook(true) : App.StopAutoHook(true));
        };

        _previousDownloadChannel = DownloadChannel;
        PropertyChanged += (s, e) =>
        {
            if (_previousDownloadChannel == DownloadChannel)
                return;
            _previousDownloadChannel = DownloadChannel;
            // The log note says the download method changed and the temp folder will be cleared.
            App.Log("已改变下载方式，尝试清理临时文件夹的所有内容");
            ModManager.CleanTempFolder();
        };

        CreateInsiderWindow = new ParameterCommand<Window>(owner =>
        {
            App.CreateInsiderWindow(owner);
            // Re-reads AppData after the insider window call returns; once insider, the command is
            // disabled so it cannot be opened again.
            IsInsider = AppData.IsInsider;
            CreateInsiderWindow.SetCanExecute(!IsInsider);
        });
        // Sets the initial enabled state, since the command body only updates it after running.
        CreateInsiderWindow.SetCanExecute(!IsInsider);

        OpenLog = new ActionCommand(() => FsUtils.OpenAndLocateFile(AppData.LogPath));

        ToggleAdministratorMode = new ActionCommand(() =>
        {
            // Only acts when RunAsAdmin is set: asks, and on Yes runs the NoAccess fixer action;
            // when it is clear nothing happens.
            if (RunAsAdmin)
            {
                AutoFixInfo info = new(Resources.Message_NoAccessTitle, Resources.Message_NoAccessDesc, "", Resources.Message_NoAccessButtonContent, Resources.Message_NoAccessButtonNoContent, false, true,
                    msgType: LauncherFixer.MsgType.Ask);
                MessageBoxResult result = App.CreateMessageWindow(info);
                if (result == MessageBoxResult.Yes)
                    LauncherFixer.ActionDictionary[LauncherFixer.ErrType.NoAccess]();
            }

        });
        ToggleUseDSoundDll = new ActionCommand(async () =>
        {
            // Turning off awaits DisableDSoundDll before clearing the flag.
            if (UseDSoundDll)
            {
                await App.DisableDSoundDll();
                UseDSoundDll = false;
            }
            else
            {
                // DSound and auto hook are kept apart: clearing EnableAutoHook first lets the
                // handler above stop the hook when that change is reported, then the flag is set
                // and the DLL enabled.
                if (EnableAutoHook)
                    EnableAutoHook = false;
                UseDSoundDll = true;
                await App.EnableDSoundDll(true);
            }
        });

        ToggleGenerateDump = new ActionCommand(() =>
        {
            // When the flag is set, a warning is shown; any answer other than Yes turns dump
            // generation back off.
            if (GenerateDump)
            {
                AutoFixInfo info = new(Resources.Message_WarnTitle, Resources.Message_DumpDesc, "", Resources.Message_DumpButtonContent, Resources.Message_DumpButtonNoContent, false, true,
                    msgType: LauncherFixer.MsgType.Warning);
                MessageBoxResult result = App.CreateMessageWindow(info);
                if (result != MessageBoxResult.Yes)
                    GenerateDump = false;
            }

        });

        ToggleGenerateDesyncDebugFile = new ActionCommand(() =>
        {
            // The flag stays set only when the dialog returns No; Yes, close or any other result
            // clears it.
            if (GenerateDesyncDebugFile)
            {
                AutoFixInfo info = new(Resources.Message_WarnTitle, Resources.Message_DesyncDebugDesc, "",
                    Resources.Message_DesyncDebugButtonNoContent, Resources.Message_DesyncDebugButtonContent, false, true,
                    msgType: LauncherFixer.MsgType.Warning);
                MessageBoxResult result = App.CreateMessageWindow(info);
                if (result != MessageBoxResult.No)
                    GenerateDesyncDebugFile = false;
            }
        });

        // Registry lookup; when no install is found the path becomes an empty string rather than
        // null.
        ReCheckRA3Path = new ActionCommand(() => GamePath = Ra3Utils.GetGamePathFromRegistry() ?? string.Empty);
        // Delegates to the FileNotFound fixer action.
        ImportFile = new ActionCommand(() => LauncherFixer.ActionDictionary[LauncherFixer.ErrType.FileNotFound]());

        BrowseGamePath = new ParameterCommand<Window>(BrowseGamePathMethod);
        BrowseDataFolder = new ParameterCommand<Window>(BrowseDataFolderMethod);

        // Derived from the game path in the launcher config; empty string when no WorldBuilder is
        // found there.
        ResetWBPath = new ActionCommand(() =>
            WorldBuilderPath = Ra3Utils.GetWBPath(AppData.LauncherConfig.GamePath) ?? string.Empty);
        BrowseWBPath = new ParameterCommand<Window>(BrowseWBPathMethod);

        // Folders are opened with the "open" verb through ShellExecuteUnElevated, as are the other
        // folder commands below.
        OpenARWBFolder = new ActionCommand(() => new ProcessStartInfo
            { FileName = AppData.LauncherConfig.ARWBFolder, Verb = "open" }.ShellExecuteUnElevated());
        OpenInternalModFolder = new ActionCommand(() => new ProcessStartInfo
            { FileName = AppData.LauncherConfig.ARModFolder, Verb = "open" }.ShellExecuteUnElevated());
        // Add-ons sit in <data folder>\ARCrates or ARCampaign; the one of the selected mode is opened.
        OpenSubModFolder = new ActionCommand(() => new ProcessStartInfo
            { FileName = Directory.CreateDirectory(Path.Combine(AppData.LauncherConfig.ActualDataFolder, SelectedSpMode == ARSpMode.Campaign ? "ARCampaign" : "ARCrates")).FullName, Verb = "open" }.ShellExecuteUnElevated());

        // The window argument is not used; the success toast appears once DeleteAllSkirmishINI
        // returns.
        DeleteSkirmishIni = new ParameterCommand<Window>(window =>
        {
            AppData.RA3Instance.DeleteAllSkirmishINI();
            Growl.SuccessGlobal(new GrowlInfo
            {
                ShowDateTime = true, ShowCloseButton = true,
                Message = Resources.Option_GameDeletedSkirmish
            });
        });

        // All link commands use UseShellExecute so the URL goes to the system's default handler.
        OpenLink = new ParameterCommand<string>(OpenTargetLink);
        PingBattleNet = new ActionCommand(() => BattleNet.Ping());
        OpenOfficialWebsiteLink = new ActionCommand(() => new ProcessStartInfo 
        { FileName = AppData.OfficialWebsiteUrl, UseShellExecute = true }.ShellExecuteUnElevated());
        OpenBattleNetLink = new ActionCommand(() => new ProcessStartInfo 
        { FileName = AppData.BattleNetOfficialWebsiteUrl, UseShellExecute = true }.ShellExecuteUnElevated());
        ReInstallBattleNet = new ActionCommand(() =>
        {
            AutoFixInfo info = new(Resources.Message_ReinstallBattleNet, Resources.Message_ReinstallBattleNetDesc, "", Resources.Message_RestartButtonContent, Resources.Message_RestartButtonNoContent, false, true,
                msgType: LauncherFixer.MsgType.Ask);
            MessageBoxResult result = App.CreateMessageWindow(info);
            // Deletion needs both a Yes answer and an existing Battle.net folder; otherwise
            // nothing changes.
            if (result == MessageBoxResult.Yes && Directory.Exists(AppData.BattleNetPath))
            {
                Directory.Delete(AppData.BattleNetPath, true);
                // The update flag is set before the Restart fixer action runs.
                UpdateBattleNet = true;
                LauncherFixer.ActionDictionary[LauncherFixer.ErrType.Restart]();
            }
        });

        AddPlayset = new ActionCommand(() =>
        {
            var text = App.CreateInputWindow(new InputInfo(Resources.Message_AddPlaysetDesc, Resources.Message_DefaultButtonContent, Resources.Message_ButtonCancelContent));
            // A cancelled or empty input returns null or an empty string and adds nothing;
            // whitespace-only text is not filtered.
            if (!string.IsNullOrEmpty(text))
                AppData.AllModData.AddNewPlayset(text);
        });

        DeletePlayset = new ActionCommand(() =>
        {
            // Nothing to delete when no playset is selected.
            if (string.IsNullOrEmpty(SelectedPlaysetTitle))
                return;
            AutoFixInfo info = new(Resources.Message_DefaultTitle, string.Format(Resources.Message_DeletePlaysetDesc, SelectedPlaysetTitle), "", Resources.Message_DefaultButtonContent, Resources.Message_ButtonCancelContent, false, true,
                msgType: LauncherFixer.MsgType.Ask);
            MessageBoxResult result = App.CreateMessageWindow(info);
            if (result == MessageBoxResult.Yes)
            {
                // Filters by name, so every playset with that title goes; for A, B, A with A
                // selected the list becomes B alone.
                AppData.AllModData.AllCustomContentPlaysets =
                    AppData.AllModData.AllCustomContentPlaysets.Where(x => x.Name != SelectedPlaysetTitle).ToList();
                // Selection moves to the first remaining playset, or null when the list is now
                // empty.
                AppData.AllModData.SelectedCustomContentPlayset =
                    AppData.AllModData.AllCustomContentPlaysets.FirstOrDefault();
            }
        });
        OpenCustomContentFolder = new ActionCommand(() => new ProcessStartInfo
            { FileName = AppData.CustomContentFolder, Verb = "open" }.ShellExecuteUnElevated());
    }

    /// <summary>
    /// Shared by OpenLink; the link string is passed straight to the shell.
    /// </summary>
    private static void OpenTargetLink(string link)
    {
        new ProcessStartInfo
        {
            FileName = link,
            UseShellExecute = true
        }.ShellExecuteUnElevated();
    }
    /// <summary>
    /// Stores the folder containing the chosen file, not the file itself.
    /// </summary>
    private void BrowseGamePathMethod(Window owner)
    {
        OpenFileDialog dialog = new()
        {
            DefaultExt = "RA3.exe",
            Filter = Resources.Option_RA3AllFiles
        };
        if (dialog.ShowDialog(owner) == true)
        {
            // Only the parent folder is checked, so picking any file that sits beside RA3.exe is
            // accepted; choosing D:\RA3\RA3.exe sets GamePath to D:\RA3.
            string? path = Directory.GetParent(dialog.FileName)?.FullName;
            if (path is null || !File.Exists(Path.Combine(path!, "RA3.exe")))
            {
                App.ShowMessageBox(Resources.Option_InvalidPathway, Resources.Warning_General,
                    MessageBoxIcon.Warning);
                App.LogError("Selected new RA3 Path is invalid: " + path);
                // Reopens the dialog after a bad pick; this repeats until a valid folder is chosen
                // or the user cancels.
                BrowseGamePathMethod(owner);
                return;
            }

            GamePath = path;
        }
    }
    /// <summary>
    /// Unlike the game path, the chosen file path is stored as is, with no check of its name or
    /// contents.
    /// </summary>
    private void BrowseWBPathMethod(Window owner)
    {
        OpenFileDialog dialog = new()
        {
            DefaultExt = "WorldBuilder_Mod_1.12.exe",
            Filter = Resources.Option_WBAllFiles
        };
        if (dialog.ShowDialog(owner) == true)
            WorldBuilderPath = dialog.FileName;
    }
    /// <summary>
    /// Folder picker for the data folder; the dialog is disposed when the method returns.
    /// </summary>
    private void BrowseDataFolderMethod(Window owner)
    {
        using CommonOpenFileDialog dialog = new()
        {
            AllowNonFileSystemItems = false,
            EnsurePathExists = true,
            IsFolderPicker = true,
            Multiselect = false,
            Title = Resources.Option_SelectFolderforData
        };
        if (dialog.ShowDialog(owner) == CommonFileDialogResult.Ok)
        {
            string? path = dialog.FileName;
            // Guards against an empty result or a folder removed after picking; the warning, log
            // and reopened dialog mirror the game path flow.
            if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
            {
                App.ShowMessageBox(Resources.Option_InvalidFolderPathway, Resources.Warning_General,
                    MessageBoxIcon.Warning);
                App.LogError("Selected new path for DataFolder is empty or non-existent: " + path);
                BrowseDataFolderMethod(owner);
                return;
            }

            // Only a folder that exists is assigned; DiskUsageText reads this folder.
            DataFolder = path;
        }
    }
}
