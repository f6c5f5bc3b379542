/*
 * Runs the launcher's main window as a view model whose Status value decides which busy flags,
 * progress text and commands the UI sees. Startup is a queue of statuses: DoInitialization takes
 * them out one by one, and InitProcessor handles each and may add follow-ups such as another
 * Initializing pass or ExitApplication. The launcher, mod and live-content updates share one
 * Cancel slot, which must be null before one starts and is cleared in a finally block. Game
 * launches go through the MainAction overloads, which run pre-launch checks and then turn
 * LaunchProgress reports into Status changes. CommandWhenReady lets a command run only while the
 * client reports IsReady.
 */
using ARModLauncher.Experimental;
using ARModLauncher.Models;
using ARModLauncher.Utils;
using CodeHollow.FeedReader;
using CrazyEditor;
using HandyControl.Data;
using HandyControl.Properties.Langs;
using Microsoft.NodejsTools.SharedProject;
using Panuon.UI.Silver;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using static ARModLauncher.Models.LauncherFixer;
using static ARModLauncher.ViewModels.MainStatus;
using Button = System.Windows.Controls.Button;
using MessageBox = System.Windows.MessageBox;
using Setting = ARModLauncher.Properties.Settings;

namespace ARModLauncher.ViewModels;

/// <summary>
/// Main window view model; it overrides OptionProxy.ExecuteMainTask so tasks sent through the base
/// class get the same status tracking as MainAction.
/// </summary>
class MainClient : OptionProxy
{
    /// <summary>
    /// Static and read from AppData.OnlineData rather than the instance OnlineData property;
    /// MainAction also puts this text into the string it hashes.
    /// </summary>
    public static string VersionText =>
        $"{AppData.LauncherVersion} / {AppData.OnlineData.StableModVersion}";

    /// <summary>
    /// Starts as Initializing, so IsLoading is true and IsInitialized false until DoInitialization
    /// has drained its queue.
    /// </summary>
    private MainStatus _status = Initializing;
    public MainStatus Status
    {
        get => _status;
        // Every flag derived from Status is a computed property with no notification of its own,
        // so each must be raised here; a new status-derived property needs its own line too.
        // CommandWhenReady listens to all PropertyChanged events, so it re-reads IsReady after any
        // of these.
        protected set
        {
            if (_status == value)
                return;
            
            _status = value;

            RaisePropertyChanged(nameof(IsReady));
            RaisePropertyChanged(nameof(IsInitializing));
            RaisePropertyChanged(nameof(IsInitialized));
            RaisePropertyChanged(nameof(IsLoading));
            RaisePropertyChanged(nameof(ShowSpecialMode));
            RaisePropertyChanged(nameof(IsProgressIndeterminate));
            RaisePropertyChanged(nameof(Status));
        }
    }

    public static string TitleText => AppData.Name;

    public string Title => $"{AppData.Name} {AppData.LauncherVersion}";

    /// <summary>
    /// Holds the cancel action of the cancellable task now running, or null when there is none;
    /// each update method throws if it finds this already set.
    /// </summary>
    private Action _cancel = null;
    private Action Cancel
    {
        get => _cancel;
        set
        {
            if (Equals(_cancel, value))
                return;

            _cancel = value;

            RaisePropertyChanged(nameof(Cancel));
        }
    }

    public bool IsAdministrator => App.IsElevated;

    /// <summary>
    /// GameLaunched counts as ready, so the main command stays enabled while the game runs.
    /// </summary>
    public bool IsReady =>
        Status is Normal or GameLaunched;

    public bool IsInitializing =>
        Status == Initializing;

    public bool IsInitialized => Status != Initializing;

    /// <summary>
    /// InvalidGamePath, NotAuthorized and FixingProblems are neither loading nor ready, so while
    /// Status has one of those values the main command is disabled but no busy indicator shows.
    /// </summary>
    public bool IsLoading =>
        Status is Initializing or UpdatingLauncher or UpdatingMod or UpdatingBattleNet or GameLaunching;
    /// <summary>
    /// HasAnySpMode comes from the base class; the PropertyChanged handler in the constructor
    /// re-raises this property when that one changes.
    /// </summary>
    public bool ShowSpecialMode =>
        !IsLoading && HasAnySpMode;

    /// <summary>
    /// The News properties read from this object, so its setter raises them as well.
    /// </summary>
    public OnlineData OnlineData
    {
        get => _onlineData;
        protected set
        {
            if (Equals(_onlineData, value))
                return;

            _onlineData = value;

            RaisePropertyChanged(nameof(NewsTitle));
            RaisePropertyChanged(nameof(NewsContent));
            RaisePropertyChanged(nameof(NewsURL));
            RaisePropertyChanged(nameof(OnlineData));
        }
    }

    /// <summary>
    /// The percentage is padded to three characters, so TaskName "Updating" with progress 7 gives
    /// "Updating   7%", and 100 gives "Updating 100%"; with no progress only the name is shown.
    /// </summary>
    public string TaskText =>
        TaskProgress is { } progress
            ? $"{TaskName} {progress,3}%"
            : TaskName;

    private string _taskName = string.Empty;
    public string TaskName
    {
        get => _taskName;
        protected set
        {
            if (string.Equals(_taskName, value, StringComparison.Ordinal))
                return;

            _taskName = value;

            RaisePropertyChanged(nameof(TaskText));
            RaisePropertyChanged(nameof(TaskName));
        }
    }

    private int? _taskProgress;
    public int? TaskProgress
    {
        get => _taskProgress;
        protected set
        {
            // Nullable comparison: setting null when it is already null counts as equal and raises
            // nothing.
            if (TaskProgress == value)
                return;

            _taskProgress = value;

            RaisePropertyChanged(nameof(TaskText));
            RaisePropertyChanged(nameof(IsProgressIndeterminate));
            RaisePropertyChanged(nameof(TaskProgress));
        }
    }
    /// <summary>
    /// A percentage bar is shown only once a numeric progress has been reported; while loading with
    /// null progress the bar runs indeterminate.
    /// </summary>
    public bool IsProgressIndeterminate =>
        IsLoading && TaskProgress is null;

    private SimpleStatus _extraOptionStatus = SimpleStatus.Hidden;
    public SimpleStatus ExtraOptionStatus
    {
        get => _extraOptionStatus;
        protected set
        {
            if (_extraOptionStatus == value)
                return;

            _extraOptionStatus = value;

            RaisePropertyChanged(nameof(IsExtraOptionOpen));
            RaisePropertyChanged(nameof(IsExtraOptionClosed));
            RaisePropertyChanged(nameof(ExtraOptionStatus));
        }
    }

    public bool IsExtraOptionOpen =>
        ExtraOptionStatus == SimpleStatus.Show;

    public bool IsExtraOptionClosed =>
        !IsExtraOptionOpen;

    /// <summary>
    /// Static lookup of the configured game language; ENG selects the _EN news fields, and any
    /// other language selects the plain fields.
    /// </summary>
    public static bool IsEnglish => AppData.LauncherConfig.GameLanguage == GameLang.ENG;
    /// <summary>
    /// Each News property returns an empty string while no OnlineData has been loaded.
    /// </summary>
    public string NewsTitle =>
        OnlineData is not null
            ? (IsEnglish ? OnlineData.NewsTitle_EN : OnlineData.NewsTitle)
            : string.Empty;
    public string NewsContent =>
        OnlineData is not null
            ? (IsEnglish ? OnlineData.NewsContent_EN : OnlineData.NewsContent)
            : string.Empty;
    public string NewsURL =>
        OnlineData is not null
            ? (IsEnglish ? OnlineData.NewsURL_EN : OnlineData.NewsURL)
            : string.Empty;

    public ActionCommand Init { get; }
        
    public CommandWhenReady MainCommandButton { get; }

    /// <summary>
    /// Starts with the launch-game text.
    /// </summary>
    private string _mainCommandText = Properties.Resources.Main_LaunchGame;
    public string MainCommandText
    {
        get => _mainCommandText;
        protected set
        {
            if (string.Equals(_mainCommandText, value, StringComparison.Ordinal))
                return;

            _mainCommandText = value;

            RaisePropertyChanged(nameof(MainCommandText));
        }
    }

    public ActionCommand OptionWindowButton_OnClick { get; }
    public ActionCommand ExtraOptionButton_OnClick { get; }
    public ActionCommand LaunchMapGenerator { get; }
    public ActionCommand OpenNews { get; }

    /// <summary>
    /// Drained by DoInitialization; it is passed to App.InitializeAsync, which can therefore add
    /// statuses for the loop to handle.
    /// </summary>
    public Queue<MainStatus> initQueue = new Queue<MainStatus>();
    /// <summary>
    /// Lets a NotAuthorized result trigger one refresh of the online data and a retry before the
    /// insider window is shown and the app exits.
    /// </summary>
    private bool _hasDoubleCheckedEligibility = false;
    private OnlineData _onlineData = null;

    public MainClient()
    {
        Init = new(DoInitialization);
        // The parameterless MainAction returns Task, so this uses the Func<Task> constructor, and
        // the button is enabled only while IsReady.
        MainCommandButton = new(this, MainAction);
        OptionWindowButton_OnClick = new(PerformOptionWindowButton_OnClick);
        ExtraOptionButton_OnClick = new(PerformExtraOptionButton_OnClick);

        // Resets Status to Normal before opening the map generator window.
        LaunchMapGenerator = new(() => { this.Status = MainStatus.Normal; App.CreateMapGeneratorWindow(); });
        OpenNews = new(() => {
            // NewsURL depends on the game language and is empty while OnlineData is null.
            Microsoft.NodejsTools.SharedProject.SystemUtility.ShellExecuteUnElevated(new ProcessStartInfo
            {
                FileName = NewsURL,
                Verb = "open"
            });
        });

        // ShowSpecialMode is computed from HasAnySpMode, so a change to the latter must be
        // re-raised for the former.
        PropertyChanged += (sender, eventArgs) =>
        {
            if (eventArgs.PropertyName == nameof(HasAnySpMode))
            {
                RaisePropertyChanged(nameof(ShowSpecialMode));
            }
        };
    }

    /// <summary>
    /// Takes statuses from initQueue in order, sets each one as Status and lets InitProcessor act
    /// on it, which may add more. Example: InitializeApp adds InvalidGamePath; the user answers
    /// Yes, so Initializing is added again and the loop runs another pass. Normal entries are
    /// skipped, and ExitApplication shuts the app down and ends the loop.
    /// </summary>
    private async Task DoInitialization()
    {
        App.Log("MainViewModel DoInitialization");
        // Status is set here as well as queued, so the UI switches to loading at once, including
        // when this runs again as a retry.
        Status = MainStatus.Initializing;
        initQueue.Enqueue(MainStatus.Initializing);

        var isExiting = false;
        while (initQueue.TryDequeue(out var status))
        {
            App.Log($"MainViewModel InitProcessor: {status}");
            if (status == MainStatus.ExitApplication)
            {
                Application.Current.Shutdown();
                isExiting = true;
                break;
            }
            else if (status != MainStatus.Normal)
            {
                Status = status;
                await InitProcessor();
            }
        }
        // After an exit Status stays at its last value; otherwise the client becomes Normal and
        // IsReady turns true.
        if (!isExiting)
            Status = MainStatus.Normal;
        App.Log("MainViewModel InitProcessor end");

        // After startup, an offline result gets one more refresh. If that refresh reports a
        // connection, initialization is run again: at once if ready, or otherwise through
        // RetryInitializationWhenReady once the client becomes ready.
        if (OnlineData?.IsConnectedToInternet != true)
        {
            // If this refresh is still offline, nothing more happens and the client stays in its
            // offline state.
            var onlineData = await AppData.UpdateOnlineDataAsync();
            if (onlineData?.IsConnectedToInternet != true)
                return;

            // Before startup is run again, DoInitialization sets Initializing, so it only starts
            // at once when nothing else is in progress.
            if (IsReady)
            {
                // Retry initialization
                DoInitialization();
            }
            else
            {
                // Listener stops caring about itself
                PropertyChanged += RetryInitializationWhenReady;
            }
        }
    }

    /// <summary>
    /// Acts on the current Status, which DoInitialization has just set from the queue. Statuses
    /// with no case here, such as GameLaunching, throw. FixingProblems does nothing and lets the
    /// loop move on.
    /// </summary>
    async Task InitProcessor()
    {
        switch (Status)
        {
            case MainStatus.Initializing:
                TaskName = Properties.Resources.Main_Initializing;
                TaskProgress = null;
                await InitializeApp();
                break;
            // Yes opens the option window and queues another Initializing pass to check the path
            // again; any other answer queues an exit.
            case MainStatus.InvalidGamePath:
                if (App.ShowMessageBox(Properties.Resources.Error_InitGamePathContent, Properties.Resources.Error_InitGamePathTitle, MessageBoxIcon.Error, MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    App.CreateOptionWindow();
                    initQueue.Enqueue(MainStatus.Initializing);
                }
                else
                {
                    initQueue.Enqueue(MainStatus.ExitApplication);
                }
                break;
            // On the first NotAuthorized the online data is refreshed and startup retried, in case
            // eligibility has changed; a second NotAuthorized shows the insider window over the
            // main window and exits.
            case MainStatus.NotAuthorized:
                if (!_hasDoubleCheckedEligibility)
                {
                    _hasDoubleCheckedEligibility = true;

                    await AppData.UpdateOnlineDataAsync();
                    initQueue.Enqueue(MainStatus.Initializing);
                }
                else
                {
                    App.CreateInsiderWindow(Application.Current.MainWindow);
                    initQueue.Enqueue(MainStatus.ExitApplication);
                }
                break;
            case MainStatus.UpdatingMod:
                await TryUpdateMod();
                break;
            case MainStatus.UpdatingBattleNet:
                await TryStartUpdateBattleNet();
                break;
            case MainStatus.FixingProblems:
                break;
            case MainStatus.ExitApplication:
                initQueue.Enqueue(MainStatus.ExitApplication);
                break;
            default:
                throw new InvalidOperationException($"Invalid MainStatus: {Status}");
        }
    }

    async Task InitializeApp()
    {
        // Read after App.InitializeAsync, so OnlineData gets the data that call loaded or
        // refreshed.
        await App.InitializeAsync(initQueue);
        // Assigning through the property raises the News notifications for the newly loaded data.
        OnlineData = AppData.OnlineData;

        // Offline starts skip the launcher update check; any exception thrown during the check is
        // caught and ignored, so startup goes on.
        if (OnlineData.IsConnectedToInternet)
        {
            // Check for launcher update:
            try
            {
                var curVersion =
                    Assembly.GetExecutingAssembly().GetName().Version
                    ?? new Version(0, 1, 0, 0);

                if (Version.TryParse(OnlineData.LauncherVersion, out var launcherVersion) && curVersion.CompareTo(launcherVersion) < 0)
                {
                    // The action button downloads and starts the installer; the launcher then exits
                    // so that the installer can replace it.
                    if (App.CreateUrlWindow(Properties.Resources.Main_UpdateLauncherCaption,
                        String.Format(Properties.Resources.Main_UpdateLauncherDesc, OnlineData.LauncherVersion),
                        MessageBoxIcon.Info,
                        Properties.Resources.Main_LauncherUpdateUrlName,
                        AppData.LauncherUpdateUrl, Properties.Resources.Message_DefaultButtonContent, UrlType.LauncherUpdate) == MessageBoxResult.Yes
                        && await TryUpdateLauncher(MainStatus.Initializing, false))
                        initQueue.Enqueue(MainStatus.ExitApplication);
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// The finally block always sets Status to nextStatus, including after an early false return or
    /// a rethrow. The method returns true only when UpgradeLauncherTask completes, and
    /// InitializeApp then queues an exit.
    /// </summary>
    public async Task<bool> TryUpdateLauncher(MainStatus nextStatus, bool throwOnError)
    {
        try
        {
            Status = MainStatus.UpdatingLauncher;

            var newData = OnlineData;
            // This is a plain string comparison, so any difference in text, even "1.3" against
            // "1.3.0", counts as a new version.
            if (newData is null || AppData.LauncherVersion == newData.LauncherVersion)
                return false;

            if (Cancel is not null)
                throw new InvalidOperationException("Cancel is not null when starting a new cancellable task!");

            using var cancelSource = new CancellationTokenSource();
            // The inner finally clears Cancel before the using statement disposes the source, so
            // Cancel never holds a disposed source's method.
            Cancel = cancelSource.Cancel;
            try
            {
                TaskName = Properties.Resources.Update_LauncherUpdating;
                TaskProgress = null;

                // Progress<T> runs its handler on the synchronization context that created it, so
                // these property setters run there and not on the download's thread.
                var launcherProgress = new Progress<int?>(progress =>
                {
                    TaskProgress = progress;
                });
                var launcherProgressDescription = new Progress<string>(taskName =>
                {
                    TaskName = taskName;
                });
                await LauncherUpdater.UpgradeLauncherTask(launcherProgress, launcherProgressDescription,
                    cancelSource.Token);
            }
            finally
            {
                Cancel = null;
            }

            return true;
        }
        catch (Exception exp)
        {
            App.LogError($"Cannot download installer: {exp}");
            // A cancelled update only shows an information box; any other error opens a window
            // with the manual update link.
            if (exp is OperationCanceledException)
            {
                App.ShowMessageBox(Properties.Resources.Update_LauncherCancelledNotification,
                    Properties.Resources.PubConstStrName, MessageBoxIcon.Info);
            }
            else
            {
                App.CreateUrlWindow(Properties.Resources.Error_UpdateClient, Properties.Resources.Error_General,
                    MessageBoxIcon.Error,
                    Properties.Resources.Main_LauncherUpdateUrlName,
                    AppData.LauncherUpdateUrl, Properties.Resources.Message_DefaultButtonContent, UrlType.LauncherUpdate);
            }

            // A bare throw keeps the original stack trace for callers that asked for errors to be
            // thrown.
            if (throwOnError)
                throw;
            return false;
        }
        finally
        {
            Status = nextStatus;
        }
    }

    /// <summary>
    /// Holds the shared Cancel slot for the whole mod update and clears it in finally. When offline
    /// it returns straight away, leaving the update task name shown, and DoInitialization then
    /// moves on.
    /// </summary>
    private async Task TryUpdateMod()
    {
        if (Cancel is not null)
            throw new InvalidOperationException("Cancel is not null when starting a new cancellable task!");

        using var cancelSource = new CancellationTokenSource();
        Cancel = cancelSource.Cancel;
        try
        {
            TaskName = Properties.Resources.Update_UpdatingMod;
            TaskProgress = null;

            // Also covers a null OnlineData, since null?.IsConnectedToInternet is not true.
            if (OnlineData?.IsConnectedToInternet != true)
                return;

            var modProgressDescription = new Progress<string>(text =>
            {
                TaskName = text;
            });
            var modProgress = new Progress<int?>(progress =>
            {
                TaskProgress = progress;
            });

            await ModManager.TryUpdateMod(OnlineData, modProgressDescription, modProgress, cancelSource.Token);
        }
        finally
        {
            Cancel = null;
        }
    }

    /// <summary>
    /// Holds the Cancel slot around the live-content update; retries inside TryUpdateBattleNet
    /// reuse this one token, so the slot is taken only once.
    /// </summary>
    private async Task TryStartUpdateBattleNet()
    {
        if (Cancel is not null)
            throw new InvalidOperationException("Cancel is not null when starting a new cancellable task!");

        using var cancelSource = new CancellationTokenSource();
        Cancel = cancelSource.Cancel;
        try
        {
            await TryUpdateBattleNet(cancelSource.Token);
        }
        finally
        {
            Cancel = null;
        }
    }

    /// <summary>
    /// Asks the updater what kind of update is needed and returns when the answer is Noneed or
    /// ranks below it. Otherwise it shows the version and changelog and, on Yes, downloads the live
    /// content. After a failure, a Yes answer calls this method again with the same token, and any
    /// other answer opens the official website.
    /// </summary>
    private async Task TryUpdateBattleNet(CancellationToken cancel)
    {
        TaskName = Properties.Resources.Update_UpdatingBattleNet;
        TaskProgress = null;

        var battleNetProgressDescription = new Progress<string>(text =>
        {
            TaskName = text;
        });
        var battleNetProgress = new Progress<int?>(progress =>
        {
            TaskProgress = progress;
        });
        // Speed reports are taken and ignored.
        var speedProgress = new Progress<string>(s =>
        {
        });
        var updater = new BattleNetUpdater();
        if (await updater.CheckUpdateKindAsync() <= BattleNetUpdateKind.Noneed)
        {
            return;
        }

        // Falls back to an unknown-version text and to an empty changelog when the updater has no
        // version data.
        var versionName = updater.VersionData?.LiveContentVersion ?? Properties.Resources.Update_UnknownInfo;
        var changeLog = IsEnglish ? updater.VersionData?.ChangelogEN ?? "" : updater.VersionData?.ChangelogCN ?? "";
        if (App.ShowMessageBox($"{String.Format(Properties.Resources.Update_NetRequire1, versionName)}\r\n{changeLog}\r\n{Properties.Resources.Update_NetRequire2}",
            Properties.Resources.Message_BattleNetUpdateTitle,
            MessageBoxIcon.Info, MessageBoxButton.YesNo, Properties.Resources.Message_DefaultButtonNoContent,
            Properties.Resources.Message_DefaultButtonContent) == MessageBoxResult.Yes)
        {
            try
            {
                ((IProgress<string>)battleNetProgressDescription).Report(String.Format(Properties.Resources.Update_UpdatingBattleNetVersion, versionName));
                await updater.UpdateLiveContentAsync(battleNetProgressDescription, battleNetProgress, speedProgress, cancel);
                HandyControl.Controls.Growl.InfoGlobal(new GrowlInfo()
                {
                    ShowDateTime = true,
                    ShowCloseButton = true,
                    Message = Properties.Resources.Update_Complete,
                    WaitTime = 5
                });
            }
            catch (Exception e)
            {
                App.LogError(e.ToString());
                if (App.ShowMessageBox(
                    $"{String.Format(Properties.Resources.Error_BattleNetUpdateFail1)}\r\n{String.Format(Properties.Resources.Error_BattleNetUpdateFail2, AppData.BattleNetOfficialWebsiteUrl)}\r\n{Properties.Resources.Error_BattleNetUpdateFail3}",
                    Properties.Resources.Error_BattleNetErrorTitle, MessageBoxIcon.Info, MessageBoxButton.YesNo,
                    Properties.Resources.Message_ButtonWebsite, Properties.Resources.Message_DefaultButtonContent) ==
                    MessageBoxResult.Yes)
                {
                    await TryUpdateBattleNet(cancel);
                }
                else
                {
                    Process.Start(new ProcessStartInfo()
                        { UseShellExecute = true, FileName = AppData.BattleNetOfficialWebsiteUrl });
                }
            }
        }
    }

    /// <summary>
    /// Pre-launch checks on the configured game path, then a fast file verification, then a launch
    /// of the selected mod. The path checks need a valid path, and the second one stops the launch
    /// whatever the user answers. A failed verification stops the launch only on Yes or a dismissed
    /// dialog.
    /// </summary>
    private async Task MainAction()
    {
        // Resets Status so a leftover state does not stay while the dialogs below are shown.
        Status = MainStatus.Normal;
        string gamePath = AppData.LauncherConfig.GamePath;
        if (Ra3Utils.IsRA3PathValid(gamePath) && Ra3Utils.DoesRA3NeedSteamAppID(gamePath))
        {
            if (App.CreateMessageWindow(new AutoFixInfo(Properties.Resources.Message_GameVersionSteamTitle,
                    Properties.Resources.Message_GameVersionSteamDesc, string.Empty,
                    Properties.Resources.Message_GameVersionSteamCreateAppID,
                    Properties.Resources.Message_DefaultButtonNoContent, false, true, null,
                    LauncherFixer.MsgType.Warning)) == MessageBoxResult.Yes)
            {
                // ActionDictionary comes from the static import of LauncherFixer and holds the fix
                // action for each ErrType.
                ActionDictionary[ErrType.Steam].Invoke();
            }
        }
        
        // Skipped when the config already enables UseDSoundDll.
        if (Ra3Utils.IsRA3PathValid(gamePath) && Ra3Utils.DoesRA3NeedDSoundDll(gamePath) && !AppData.LauncherConfig.UseDSoundDll)
        {
            if (App.CreateMessageWindow(new AutoFixInfo(Properties.Resources.Message_GameVersionOriginTitle,
                    Properties.Resources.Message_GameVersionOriginDesc, string.Empty,
                    Properties.Resources.Message_NoAccessButtonContent,
                    Properties.Resources.Message_DefaultButtonNoContent, false, true, null,
                    LauncherFixer.MsgType.Warning)) == MessageBoxResult.Yes)
            {
                ActionDictionary[ErrType.Origin].Invoke();
            }
            return;
        }

        // The hash is Base64 of CustomMD5 over this UTF-8 string with '+', '=' and '-' removed,
        // and it is only written to the log.
        string toHashValue = $"ChargeHash?version={VersionText}&value=false&uuid={AppData.Uuid}";
        string expectedHash = Convert.ToBase64String(CustomMD5.Calculate(Encoding.UTF8.GetBytes(toHashValue)).ToArray()).Replace("+", "").Replace("=", "").Replace("-", "");
        App.Log($"ChargeWarning - ExpectHash: {expectedHash}");
        var result = await IntegrityVerifier.VerifyFiles(IntegrityVerifier.Mode.Fast);
        if (result.FailedDllHashes.Count > 0)
        {
            StringBuilder messageBuilder = new StringBuilder();
            messageBuilder.AppendLine(Properties.Resources.Message_VerifyFilesContent1);
            foreach (string hash in result.FailedDllHashes)
            {
                messageBuilder.AppendLine(hash);
            }
            messageBuilder.AppendLine(Properties.Resources.Message_VerifyFilesContent2);
            App.LogError(messageBuilder.ToString());

            var answer = App.ShowMessageBox(new AutoFixInfo(Properties.Resources.Message_VerifyFilesTitle, messageBuilder.ToString(), string.Empty,
                Properties.Resources.Message_InvalidGamePathButtonNoContent,
                Properties.Resources.Message_DefaultButtonNoContent, false, false, null,
                LauncherFixer.MsgType.Error));
            // MessageBoxResult.None (a closed dialog) cancels the same way Yes does; any other
            // answer goes on to launch despite the failed hashes.
            if (answer == MessageBoxResult.Yes || answer == MessageBoxResult.None)
            {
                return;
            }
        }

        // With no selected mod, nothing is launched and Status stays Normal.
        var modFile = AppData.AllModData.SelectedLaunchMod;
        if (modFile is not null)
            await MainAction(modFile);
    }

    /// <summary>
    /// Shows a notification naming the mod, then hands GameLauncher.LaunchModAsync to the generic
    /// overload, which reports progress through it.
    /// </summary>
    public Task MainAction(ModFile modFile)
    {
        HandyControl.Controls.Growl.InfoGlobal(new GrowlInfo
        {
            ShowDateTime = true,
            ShowCloseButton = true,
            Message = $"{Properties.Resources.Main_LaunchVersionDesc} {modFile.ModFullName}",
            WaitTime = 5
        });
        return MainAction(gameProgress => GameLauncher.LaunchModAsync(modFile, gameProgress));
    }

    /// <summary>
    /// Sets GameLaunching and turns each LaunchProgress report into a TaskName or Status change.
    /// Progress reports arrive through the synchronization context, so Launched or GameExited can
    /// be handled after the action's task has finished.
    /// </summary>
    public async Task MainAction(Func<IProgress<LaunchProgress>, Task<bool>> action)
    {
        Status = MainStatus.GameLaunching;
        TaskName = Properties.Resources.Main_GamePreparing;
        TaskProgress = null;

        var gameProgress = new Progress<LaunchProgress>(launchProgress =>
        {
            App.Log($"Current launch progress: {launchProgress}; current status = {Status} ");
            switch (launchProgress)
            {
                case LaunchProgress.Launching:
                    TaskName = Properties.Resources.Main_GameLaunching;
                    break;
                case LaunchProgress.Launched:
                    TaskProgress = null;
                    Status = MainStatus.GameLaunched;
                    break;
                case LaunchProgress.GameExited:
                    // Only a launch-related status is reset, so a Status set in the meantime by
                    // other work is not overwritten when the game exits.
                    if (Status == MainStatus.GameLaunching || Status == MainStatus.GameLaunched)
                        Status = MainStatus.Normal;
                    break;
                default:
                    // Any LaunchProgress value without a case throws inside the progress callback.
                    throw new InvalidOperationException();
            }
            
            App.Log($"Current launch progress: {launchProgress}; modified status = {Status} ");
        });

        // A false result returns the client to Normal; a true result leaves Status to the progress
        // reports.
        if (!await action(gameProgress))
            Status = MainStatus.Normal;
    }

    private void PerformOptionWindowButton_OnClick()
    {
        App.CreateOptionWindow();
    }

    private void PerformExtraOptionButton_OnClick()
    {
        // Toggles between Hidden and Show; IsExtraOptionOpen and IsExtraOptionClosed follow
        // through the setter.
        ExtraOptionStatus = ExtraOptionStatus == SimpleStatus.Hidden ? SimpleStatus.Show : SimpleStatus.Hidden;
    }

    /// <summary>
    /// The window argument is ignored; the task runs with the same status tracking as a normal
    /// launch.
    /// </summary>
    protected override Task ExecuteMainTask(Window window, Func<IProgress<LaunchProgress>, Task<bool>> task)
        => MainAction(task);

    /// <summary>
    /// Subscribed by DoInitialization when a refresh after an offline start finds a connection
    /// while the client was busy. It acts only on IsReady notifications, skips while not ready or
    /// while OnlineData is already the same instance as AppData.OnlineData, and detaches itself
    /// before running startup again, so each subscription causes at most one retry.
    /// </summary>
    void RetryInitializationWhenReady(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(IsReady))
            return;
        if (!IsReady || OnlineData == AppData.OnlineData)
            return;

        PropertyChanged -= RetryInitializationWhenReady;
        DoInitialization();
    }
}

/// <summary>
/// Command that can run only while its MainClient reports IsReady. It stores that value and updates
/// it on every PropertyChanged of the view model, raising CanExecuteChanged each time.
/// </summary>
class CommandWhenReady : ActionCommand
{
    private bool _isStatusValid;

    public CommandWhenReady(MainClient viewModel, Action action) : base(action)
    {
        // The first value is read at construction, so the command is disabled while the client is
        // still Initializing.
        _isStatusValid = viewModel.IsReady;
        viewModel.PropertyChanged += (_, _) =>
        {
            _isStatusValid = viewModel.IsReady;
            RaiseCanExecuteChanged();
        };
    }

    public CommandWhenReady(MainClient viewModel, Func<Task> action) : base(action)
    {
        _isStatusValid = viewModel.IsReady;
        viewModel.PropertyChanged += (_, _) =>
        {
            _isStatusValid = viewModel.IsReady;
            RaiseCanExecuteChanged();
        };
    }

    /// <summary>
    /// Both the readiness flag and the base command's own check must pass.
    /// </summary>
    protected override bool DoCanExecute(object o) => _isStatusValid && base.DoCanExecute(o);

    protected override void DoExecute(object parameter)
    {
        // Executing while not ready throws instead of running the action.
        if (!_isStatusValid)
            throw new InvalidOperationException("Invalid state when trying to execute action");

        base.DoExecute(parameter);
    }
}
