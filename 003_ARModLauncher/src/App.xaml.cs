/*
 * Hosts the launcher's application-wide services: background music, a child-process tracker, two
 * IPC listeners, a games monitor and a DSound DLL controller, all owned by the running App
 * instance and reached through static members. At startup, the app either shows the guide window
 * or starts the music and the main window. EarlyInitialization loads app data and sets the
 * culture. InitializeAsync completes initialization and reports its outcome as statuses queued for
 * the caller; on success it also starts the IPC listeners, the monitor, and either the DSound DLL
 * or auto-hook. Message boxes go through replaceable service delegates that fall back to the stock
 * WPF MessageBox, and on exit the configuration is saved before cleanup.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using ARModLauncher.BackgroundTasks;
using ARModLauncher.Experimental;
using ARModLauncher.Models;
using ARModLauncher.ViewModels;
using ARModLauncher.Views;
using Microsoft.Win32;
using Panuon.UI.Silver;

namespace ARModLauncher
{
    public partial class App
    {
        /// <summary>
        /// Static members reach per-instance services through Application.Current cast to App. It
        /// is null before the App is constructed, so any member that dereferences it would throw at
        /// that point.
        /// </summary>
        private static App This => (App)Application.Current;

        /// <summary>
        /// Application_Startup initializes this controller on the main-window path, and
        /// Application_Exit disposes it.
        /// </summary>
        internal static BgmController BgmController => This._bgmController;

        public static bool IsElevated { get; set; }

        /// <summary>
        /// Field initializers run before the constructor body, so these objects exist before
        /// InitializeComponent. Of them, only the tracker and the music controller are disposed in
        /// Application_Exit.
        /// </summary>
        private readonly BgmController _bgmController = new BgmController();
        private readonly ProcessJobTracker _childPrcessTracker = new ProcessJobTracker();
        private readonly EaDebugIpc _debugIPC = new EaDebugIpc();
        private readonly GameIpc _gameIPC = new GameIpc();
        private readonly GamesMonitor _gamesMonitor = new GamesMonitor();
        private readonly DSoundDll _dsoundDll = new DSoundDll();

        public App()
        {
            // Each handler logs the exception, shows an error box, then ends the process with exit
            // code 1 rather than continuing after an unknown failure.
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            {
                LogUnhandledException((Exception)e.ExceptionObject, "AppDomain.CurrentDomain.UnhandledException");
                Environment.Exit(1);
            };

            DispatcherUnhandledException += (_, e) =>
            {
                LogUnhandledException(e.Exception, $"{nameof(Application)}.{nameof(Current)}.{nameof(DispatcherUnhandledException)}");
                Environment.Exit(1);
            };

            // This event fires when a faulted Task is finalized without its exception ever being
            // observed, so the exit can come long after the original fault.
            TaskScheduler.UnobservedTaskException += (_, e) =>
            {
                LogUnhandledException(e.Exception, $"{nameof(System.Threading.Tasks.TaskScheduler)}.{nameof(TaskScheduler.UnobservedTaskException)}");
                Environment.Exit(1);
            };

            InitializeComponent();
        }

        /// <summary>
        /// 实现替代Trace.Log
        /// 写入启动器调试日志文件
        /// </summary>
        public static void Log(string line)
        {
            AppData.LogWriter.Info(line);
        }

        /// <summary>
        /// 换行
        /// </summary>
        public static void LogReturn()
        {
            AppData.LogWriter.Return();
        }

        /// <summary>
        /// 记录错误
        /// </summary>
        public static void LogError(string line)
        {
            AppData.LogWriter.Error(line);
        }

        /// <summary>
        /// Ea Log 记录
        /// </summary>
        public static void LogRA3Debug(string line)
        {
            AppData.LogWriter.GameDebug(line);
        }

        /// <summary>
        /// 记录未知异常
        /// </summary>
        private void LogUnhandledException(Exception e, string name)
        {
            // The log gets the full exception text, including the stack trace, while the dialog
            // shows only the message. The dialog goes through ShowMessageBox, so it honours any
            // replaced message box service.
            Log($"{name}: {e}");
            ShowMessageBox(string.Format(ARModLauncher.Properties.Resources.Error_ProblemOfClient, name, e.Message), ARModLauncher.Properties.Resources.Error_General, MessageBoxIcon.Error);
        }

        [SuppressMessage("Style", "IDE1006:命名样式", Justification = "<挂起>")]
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // ShowDialog blocks inside Startup until the guide closes, and on this path no main
            // window is created here.
            if (AppData.LauncherConfig.ShowWizardWindow)
            {
                CreateGuideWindow();
            }
            else
            {
                // The music starts with the main window; the guide ends in a restart.
                BgmController.Initialize();
                new MainWindow().Show();
            }
        }

        [SuppressMessage("Style", "IDE1006:命名样式", Justification = "<挂起>")]
        private void Application_Exit(object sender, ExitEventArgs e)
        {
            // Both saves run before disposal, so if a save throws, the tracker and the music
            // controller are not disposed.
            AppData.LauncherConfig.Save(AppData.LauncherConfigPath);
            AppData.OnlineData.Save(AppData.OnlineDataPath);

            _childPrcessTracker.Dispose();
            BgmController.Dispose();
        }

        public static void SetupLanguage()
        {
            // Only English is special-cased; every other launcher language falls through to
            // Simplified Chinese. GameLanguage is overwritten to match whichever branch runs.
            if (AppData.LauncherConfig.LauncherLanguage == LauncherLang.ENG)
            {
                ARModLauncher.Properties.Resources.Culture = System.Globalization.CultureInfo.GetCultureInfo("en-US");
                AppData.LauncherConfig.GameLanguage = GameLang.ENG;
            }
            else
            {
                ARModLauncher.Properties.Resources.Culture = System.Globalization.CultureInfo.GetCultureInfo("zh-CN");
                AppData.LauncherConfig.GameLanguage = GameLang.CHS;
            }
            // Setting the current thread's cultures and the app-domain defaults makes resource
            // lookups and formatting follow the chosen culture, both on this thread and on threads
            // that use the defaults.
            System.Globalization.CultureInfo.CurrentCulture = ARModLauncher.Properties.Resources.Culture;
            System.Globalization.CultureInfo.CurrentUICulture = ARModLauncher.Properties.Resources.Culture;
            System.Globalization.CultureInfo.DefaultThreadCurrentCulture = ARModLauncher.Properties.Resources.Culture;
            System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = ARModLauncher.Properties.Resources.Culture;
        }

        public static void ChangeLanguage(LauncherLang language)
        {
            // The null check skips storing the choice when no config is loaded, but the culture is
            // still applied.
            if (AppData.LauncherConfig != null)
            { 
                AppData.LauncherConfig.LauncherLanguage = language; 
            }
            SetupLanguage();
        }

        /// <summary>
        /// 初始化应用数据并设置语言
        /// </summary>
        public static void EarlyInitialization()
        {
            // Data is initialized first because SetupLanguage reads AppData.LauncherConfig.
            AppData.Initialize();
            SetupLanguage();
        }

        /// <summary>
        /// Results reach the caller through initQueue rather than a return value. Each failure
        /// result enqueues exactly one status and returns. Success enqueues zero, one or two update
        /// statuses.
        /// </summary>
        public static async Task InitializeAsync(Queue<MainStatus> initQueue)
        {
            Log($"{nameof(App)}.{nameof(InitializeAsync)} starting...");
            var result = await AppData.CompleteInitializationAsync();

            switch (result)
            {
                case InitResult.NotAuthorized:
                    initQueue.Enqueue(MainStatus.NotAuthorized);
                    return;

                case InitResult.InvalidGamePath:
                    initQueue.Enqueue(MainStatus.InvalidGamePath);
                    return;

                case InitResult.UpdaterLauncherOrExitApplication:
                    initQueue.Enqueue(MainStatus.ExitApplication);
                    return;

                // Any InitResult not handled, such as a newly added enum member, throws. Placing
                // default before the Initialized case does not change how the cases match.
                default:
                    throw new InvalidOperationException($"Invalid init result: {result}");

                case InitResult.Initialized:
                    {
                        Log("Starting Game IPC and Monitor...");
                        // Both IPC listeners are started synchronously, before any awaited work.
                        This._debugIPC.Run();
                        This._gameIPC.Run();
                        var license = AppData.OnlineData.License;
                        Task toWait = Task.CompletedTask;

                        // The DSound DLL takes priority: auto-hook starts only when the DSound DLL
                        // is off, so the two never start together. With neither enabled, toWait
                        // stays an already-completed task.
                        if (AppData.LauncherConfig.UseDSoundDll)
                        {
                            Log("Starting DSoundDll background task...");
                            // True asks for a notification if the DLL file is missing.
                            toWait = EnableDSoundDll(true);
                            Log("DSoundDll background task started");
                        }
                        else if (AppData.LauncherConfig.EnableAutoHook)
                        {
                            Log("Starting AutoHook...");
                            // False lets this call pass without throwing if the hook is already
                            // running.
                            toWait = StartAutoHook(false);
                            Log("AutoHook Start requested");
                        }

                        // SetLicense runs on a thread-pool thread alongside the DSound or
                        // auto-hook task. An exception from either is rethrown by this await and
                        // propagates out of InitializeAsync.
                        await Task.WhenAll(Task.Run(delegate
                        {
                            This._gamesMonitor.SetLicense(license);
                        }), toWait);
                        Log("Game IPC and Monitor started");

                        // Both update checks may be queued. The mod update is enqueued first, so
                        // the caller dequeues it first.
                        if (AppData.LauncherConfig.UpdateAtLaunch)
                        {
                            Log($"Current {nameof(InitResult)} is {result} and {nameof(LauncherConfig)}.{nameof(LauncherConfig.UpdateAtLaunch)} is true, need to check for mod update");
                            initQueue.Enqueue(MainStatus.UpdatingMod);
                        }
                        if (AppData.LauncherConfig.UpdateBattleNet)
                        {
                            Log($"Current {nameof(InitResult)} is {result} and {nameof(LauncherConfig)}.{nameof(LauncherConfig.UpdateAtLaunch)} is true, need to check for Battle.Net update");
                            initQueue.Enqueue(MainStatus.UpdatingBattleNet);
                        }
                        return;
                    }
            }
        }

        public static Task StartAutoHook(bool throwIfAlreadyStarted = true)
        {
            // With the default true, starting an already-started hook throws; callers pass false
            // to avoid that.
            return This._gamesMonitor.StartAutoHook(throwIfAlreadyStarted);
        }

        public static Task StopAutoHook(bool throwIfAlreadyStopped = true)
        {
            return This._gamesMonitor.StopAutoHook(throwIfAlreadyStopped);
        }

        /// <summary>
        /// When the DLL object already reports Available, setup is delegated to DSoundDllInstaller;
        /// otherwise the DSoundDll object itself is started. Either way, the caller gets a task to
        /// await.
        /// </summary>
        public static Task EnableDSoundDll(bool notifyWhenMissingFile)
        {
            if (This._dsoundDll.Available)
                return DSoundDllInstaller.SetUpDSoundDll(notifyWhenMissingFile);

            return This._dsoundDll.Start(notifyWhenMissingFile);
        }
        public static Task DisableDSoundDll() => This._dsoundDll.Stop();

        public static async Task<bool> DSoundSetNextModVersion(string version)
        {
            // The null-conditional treats a missing _dsoundDll like an unavailable one. Both that
            // check and EnsureAvailaible(true) must pass before the version is handed over;
            // otherwise the method returns false.
            if (This._dsoundDll?.Available != true)
            {
                ShowMessageBox(ARModLauncher.Properties.Resources.Error_DSoundSetFail, MessageBoxIcon.Error, isBigFont: true);
                return false;
            }

            if (!await This._dsoundDll.EnsureAvailaible(true))
                return false;

            This._dsoundDll.SetNextCoronaVersion(version);
            return true;
        }

        public static async Task<bool> DSoundSetNextWorldBuilderConfig(string config)
        {
            // Uses the same two-step guard as DSoundSetNextModVersion, here before handing over
            // the World Builder config.
            if (This._dsoundDll?.Available != true)
            {
                ShowMessageBox(ARModLauncher.Properties.Resources.Error_DSoundSetFail, MessageBoxIcon.Error, isBigFont: true);
                return false;
            }

            if (!await This._dsoundDll.EnsureAvailaible(true))
                return false;

            This._dsoundDll.SetNextWorldBuilderConfig(config);
            return true;
        }

        /// <summary>
        /// The process is handed to the job tracker, which is disposed in Application_Exit.
        /// </summary>
        public static void TrackChildProcess(System.Diagnostics.Process process) => This._childPrcessTracker.AddProcess(process);

        public static void CreateUtilityWindow()
        {
        }

        /// <summary>
        /// 创建向导窗口
        /// </summary>
        public static void CreateGuideWindow()
        {
            // No owner is set, so the guide can be shown before any main window exists.
            var wnd = new GuideWindow();
            wnd.ShowDialog();
        }

        /// <summary>
        /// 创建设置窗口
        /// </summary>
        public static void CreateOptionWindow()
        {
            CreateOptionWindow(null);
        }

        /// <summary>
        /// A null index leaves the choice of tab to OptionWindow. The window is modal and owned by
        /// the current main window.
        /// </summary>
        public static void CreateOptionWindow(int? indexOfTab)
        {
            var wnd = new OptionWindow(indexOfTab)
            {
                Owner = Current.MainWindow
            };
            wnd.ShowDialog();
        }

        /// <summary>
        /// 加入我们吗？
        /// </summary>
        public static void CreateInsiderWindow(Window owner)
        {
            var wnd = new InsiderWindow()
            {
                Owner = owner
            };
            wnd.ShowDialog();
        }

        /// <summary>
        /// 构造输入窗口
        /// </summary>
        public static string? CreateInputWindow(InputInfo input, Window? owner = null)
        {
            // After the modal dialog closes, returns whatever the window stored in returnValue.
            // The result is nullable, so callers must handle the case of no value.
            var wnd = new InputWindow(input);
            if (owner is not null) wnd.Owner = owner;
            wnd.ShowDialog();
            return wnd.returnValue;
        }

        /// <summary>
        /// 构造一个适合Localization 的自定义MessageBox
        /// </summary>
        /// <param name="autoFixInfo">信息</param>
        public static MessageBoxResult CreateMessageWindow(AutoFixInfo autoFixInfo, Window? owner = null) => _messageWindowService(autoFixInfo, owner);

        /// <summary>
        /// 构造地图生成器
        /// </summary>
        public static void CreateMapGeneratorWindow()
        {
            // Only the folder comes from config; the executable name is fixed. The working
            // directory is set to that folder so relative paths used by the tool resolve there. A
            // start failure is written to the console and rethrown to the caller.
            var mapGeneratorPath = Path.Combine(AppData.LauncherConfig.MapCreatorFolder, "MapCreator.exe");
            if (File.Exists(mapGeneratorPath))
            {
                try
                {
                    var process = new System.Diagnostics.Process();
                    process.StartInfo = new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = mapGeneratorPath,
                    };
                    process.StartInfo.WorkingDirectory = AppData.LauncherConfig.MapCreatorFolder;
                    process.Start();
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                    throw;
                }
            }
            else
            {
                Log("MapCreator exe Not Found!");
                ShowMessageBox(ARModLauncher.Properties.Resources.Error_MapCreatorNotFound, MessageBoxIcon.Error);
            }
        }

        #region CreateMessageBox
        /// <summary>
        /// Part of an overload chain: this one fills in the default title, the next adds a null
        /// owner, and all of them end in the full overload.
        /// </summary>
        public static MessageBoxResult ShowMessageBox(
            string content,
            MessageBoxIcon icon,
            MessageBoxButton button = MessageBoxButton.OK,
            string buttonNoContent = "",
            string buttonContent = "",
            bool isBigFont = false
            ) => ShowMessageBox(content, ARModLauncher.Properties.Resources.Message_DefaultTitle, icon, button, buttonNoContent, buttonContent, isBigFont);

        public static MessageBoxResult ShowMessageBox(
            string content,
            string title,
            MessageBoxIcon icon,
            MessageBoxButton button = MessageBoxButton.OK,
            string buttonNoContent = "",
            string buttonContent = "",
            bool isBigFont = false
            )
            => ShowMessageBox(null, content, title, icon, button, buttonNoContent, buttonContent, isBigFont);

        /// <summary>
        /// The info is already built, so the empty content and title are ignored. The Info icon
        /// becomes the Information image, which matters only if the stock box fallback runs.
        /// </summary>
        public static MessageBoxResult ShowMessageBox(
            AutoFixInfo autoFixInfo
            )
            => ShowMessageBox(null, "", "", MessageBoxIcon.Info, MessageBoxButton.OK, "", "", false, autoFixInfo);

        public static MessageBoxResult ShowMessageBox(
            Window? owner,
            string content,
            string title,
            MessageBoxIcon icon,
            MessageBoxButton button = MessageBoxButton.OK,
            string buttonNoContent = "",
            string buttonContent = "",
            bool isBigFont = false,
            AutoFixInfo? info = null
        )
        {
            MessageBoxImage msgIcon;
            // An AutoFixInfo is built from the plain arguments only when the caller supplied none;
            // a supplied info is used as is.
            if (info is null)
            {
                // Any button set other than OK, such as YesNo, yields a two-button window. A blank
                // buttonContent gets the default label, while buttonNoContent is passed through
                // even when empty.
                var isYesOnly = (button == MessageBoxButton.OK);
                var buttoTrueContent = string.IsNullOrWhiteSpace(buttonContent) ? ARModLauncher.Properties.Resources.Message_DefaultButtonContent : buttonContent;

                LauncherFixer.MsgType type;
                // Success has its own MsgType, and any unlisted icon maps to Info.
                switch (icon)
                {
                    case MessageBoxIcon.Error:
                        type = LauncherFixer.MsgType.Error;
                        break;
                    case MessageBoxIcon.Info:
                        type = LauncherFixer.MsgType.Info;
                        break;
                    case MessageBoxIcon.Question:
                        type = LauncherFixer.MsgType.Ask;
                        break;
                    case MessageBoxIcon.Warning:
                        type = LauncherFixer.MsgType.Warning;
                        break;
                    case MessageBoxIcon.Success:
                        type = LauncherFixer.MsgType.Success;
                        break;
                    default:
                        type = LauncherFixer.MsgType.Info;
                        break;
                }

                info = new AutoFixInfo(
                    title,
                    content,
                    "",
                    buttoTrueContent,
                    buttonNoContent,
                    isYesOnly,
                    isBigFont,
                    null,
                    type
                );
            }

            // This second mapping only feeds the stock MessageBox fallback. Success has no WPF
            // image, so it and any unlisted icon get None.
            switch (icon)
            {
                case MessageBoxIcon.Error:
                    msgIcon = MessageBoxImage.Error;
                    break;
                case MessageBoxIcon.Info:
                    msgIcon = MessageBoxImage.Information;
                    break;
                case MessageBoxIcon.Question:
                    msgIcon = MessageBoxImage.Question;
                    break;
                case MessageBoxIcon.Warning:
                    msgIcon = MessageBoxImage.Warning;
                    break;
                default:
                    msgIcon = MessageBoxImage.None;
                    break;
            }

            // Routes through whichever service SetMessageBoxService last installed.
            return _messageBoxService(info, owner, msgIcon, button);
        }
        #endregion

        #region CreateUrlWindow
        /// <summary>
        /// Maps the icon the same way ShowMessageBox does, wraps the name and URL in a link, and
        /// shows the window modally. Unlike message boxes, this bypasses the service delegates, and
        /// isBigFont defaults to true.
        /// </summary>
        public static MessageBoxResult CreateUrlWindow(
            string title,
            string message,
            MessageBoxIcon icon,
            string downloadName,
            string downloadUrl,
            string buttonContent,
            UrlType type,
            bool isBigFont = true,
            Window? owner = null
        )
        {
            LauncherFixer.MsgType msgType;
            switch (icon)
            {
                case MessageBoxIcon.Error:
                    msgType = LauncherFixer.MsgType.Error;
                    break;
                case MessageBoxIcon.Info:
                    msgType = LauncherFixer.MsgType.Info;
                    break;
                case MessageBoxIcon.Question:
                    msgType = LauncherFixer.MsgType.Ask;
                    break;
                case MessageBoxIcon.Warning:
                    msgType = LauncherFixer.MsgType.Warning;
                    break;
                case MessageBoxIcon.Success:
                    msgType = LauncherFixer.MsgType.Success;
                    break;
                default:
                    msgType = LauncherFixer.MsgType.Info;
                    break;
            }

            var link = new UrlHyperLinkLibrary(downloadName, downloadUrl);
            var wnd = new UrlWindow(title, message, msgType, link, buttonContent, type, isBigFont);
            if (owner is not null) wnd.Owner = owner;
            wnd.ShowDialog();
            return wnd.ReturnValue;
        }

        #endregion

        /// <summary>
        /// These are static, so a replaced service affects every later call anywhere in the app.
        /// Passing null to either setter restores the default.
        /// </summary>
        private static Func<AutoFixInfo, Window?, MessageBoxImage, MessageBoxButton, MessageBoxResult> _messageBoxService = DefaultGuiMessageBoxService;
        private static Func<AutoFixInfo, Window?, MessageBoxResult> _messageWindowService = DefaultGuiMessageWindowService;

        /// <summary>
        /// Set Callback for MessageBox
        /// </summary>
        public static void SetMessageBoxService(Func<AutoFixInfo, Window?, MessageBoxImage, MessageBoxButton, MessageBoxResult>? service = null)
        {
            service ??= DefaultGuiMessageBoxService;
            _messageBoxService = service;
        }

        /// <summary>
        /// Set Callback for Custumize MessageBox
        /// </summary>
        public static void SetMessageWindowService(Func<AutoFixInfo, Window?, MessageBoxResult>? service = null)
        {
            service ??= DefaultGuiMessageWindowService;
            _messageWindowService = service;
        }

        private static MessageBoxResult DefaultGuiMessageBoxService(AutoFixInfo autoFixInfo, Window? owner, MessageBoxImage icon, MessageBoxButton button)
        {
            // The custom window is shown through CreateMessageWindow, and so through the window
            // service delegate. The owner defaults to MainWindow. Without a dispatcher, the window
            // is shown on the calling thread, and the owner is used only if one was passed.
            try
            {
                // MainWindow is read on the dispatcher's thread, as it can only be read there.
                var ret = Current?.Dispatcher is not null
                    ? Current.Dispatcher.Invoke(() => (owner ??= Current.MainWindow) == null
                        ? CreateMessageWindow(autoFixInfo)
                        : CreateMessageWindow(autoFixInfo, owner)
                    )
                    : (owner == null
                        ? CreateMessageWindow(autoFixInfo)
                        : CreateMessageWindow(autoFixInfo, owner)
                    );
                // A Cancel result is treated like a failure: both Cancel and any swallowed
                // exception lead to the stock box showing the same message and title.
                if (ret != MessageBoxResult.Cancel) return ret;
            }
            catch
            { }

            return MessageBox.Show(autoFixInfo.Message, autoFixInfo.Title, button, icon);
        }

        private static MessageBoxResult DefaultGuiMessageWindowService(AutoFixInfo autoFixInfo, Window? owner)
        {
            // The window is modal, and ReturnValue is read only after it closes.
            var wnd = new MessageWindow(autoFixInfo);
            if (owner is not null) wnd.Owner = owner;
            wnd.ShowDialog();
            return wnd.ReturnValue;
        }
    }
}
