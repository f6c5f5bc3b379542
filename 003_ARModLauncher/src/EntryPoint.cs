/*
 * Starts the launcher. It picks the resource language and parses the command line. It then either
 * runs a one-shot setup task and exits, or makes sure only one copy runs in the session and starts
 * the WPF App. Restart turns Options back into arguments, so a relaunched process parses them here
 * again. With DelayedStart set, the new process waits on the same named mutex that the
 * single-instance check uses, which lets it start while the old one is still closing.
 */
using CommandLine;
using System;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using ARModLauncher.Utils;
using Microsoft.NodejsTools.SharedProject;
using Panuon.UI.Silver;

namespace ARModLauncher;

internal class EntryPoint
{
    private static string _executablePath;

    [DllImport("kernel32.dll", EntryPoint = "GetModuleFileName")]
    private static extern uint GetModuleFileName(IntPtr hModule, StringBuilder lpFilename, int nSize);

    private static readonly object _lock = new object();

    /// <summary>
    /// Lazily resolved once under _lock; passing IntPtr.Zero to GetModuleFileName asks for the
    /// current process's own executable.
    /// </summary>
    public static string ExecutablePath
    {
        get
        {
            lock (_lock)
            {
                if (_executablePath == null)
                {
                    var stringBuilder = new StringBuilder(256);
                    uint length;

                    length = GetModuleFileName(IntPtr.Zero, stringBuilder, stringBuilder.Capacity);
                    // GetModuleFileName returns nSize when the path was cut off, so a result equal
                    // to the capacity means retry with the buffer doubled: 256, then 512, and so
                    // on until the length fits.
                    while (length >= stringBuilder.Capacity)
                    {
                        stringBuilder.Capacity *= 2;
                        length = GetModuleFileName(IntPtr.Zero, stringBuilder, stringBuilder.Capacity);
                    }

                    _executablePath = stringBuilder.ToString();
                }

                return _executablePath;
            }
        }
    }

    public static string ExecutableFolder
    {
        get
        {
            return Path.GetDirectoryName(ExecutablePath) ??
                   throw new ArgumentException("Failed to get app directory");
        }
    }

    // 定义解析器
    private static readonly Parser _parser = new(settings =>
    {
        // Unknown switches are dropped rather than reported, so only real parse errors reach the
        // error box in Main.
        settings.IgnoreUnknownArguments = true;
        settings.HelpWriter = null; // 禁止自动输出帮助信息
        settings.AutoHelp = false; // 明确禁用自动帮助
    });

    public static void Restart(Options options, bool asAdmin)
    {
        options.RestartedAsAdmin = asAdmin;
        // With UseShellExecute on, the runas verb makes Windows show the elevation prompt, and an
        // empty verb starts a normal process; the caller's Options object is changed by the line
        // above.
        Process.Start(
            new ProcessStartInfo
            {
                FileName = ExecutablePath,
                Arguments = _parser.FormatCommandLine(options),
                WorkingDirectory = ExecutableFolder,
                UseShellExecute = true,
                Verb = asAdmin ? "runas" : ""
            }
        );
    }

    [STAThread]
    private static int Main(string[] arguments)
    {
        // Any culture other than Chinese switches the resources to English; Chinese leaves the
        // resource culture unchanged.
        if (!"zh".Equals(
                Thread.CurrentThread.CurrentCulture.TwoLetterISOLanguageName,
                StringComparison.OrdinalIgnoreCase))
        {
            Properties.Resources.Culture = CultureInfo.GetCultureInfo("en-US");
        }

        var parserResult = _parser.ParseArguments<Options>(arguments);
        if (parserResult.Errors.Any())
        {
            App.ShowMessageBox(
                string.Format(Properties.Resources.Error_IncorrectParameter, parserResult.Errors.First()),
                icon: MessageBoxIcon.Error);
            return 1;
        }

        var launchOptions = parserResult.Value;
        var executingAssembly = Assembly.GetExecutingAssembly();
        // Set the current folder to the launcher directory, otherwise XamlReader cannot
        // find the correct assembly
        var launcherDirectory = Path.GetDirectoryName(ExecutablePath);
        if (launcherDirectory != null)
        {
            Environment.CurrentDirectory = launcherDirectory;
        }
        else
        {
            App.ShowMessageBox("Failed to retrieve app directory", icon: MessageBoxIcon.Error);
            return 1;
        }

        // Setup mode: the game folder arrives Base64-encoded and is decoded with Encoding.Default.
        // If the folder exists, the registry entries are written and the process exits with 0
        // before any mutex or window exists; otherwise startup goes on as a normal launch.
        if (launchOptions.SetupGamePathBase64 != null)
        {
            var binary = Convert.FromBase64String(launchOptions.SetupGamePathBase64);
            var path = Encoding.Default.GetString(binary);
            if (path is not null && Directory.Exists(path))
            {
                RA3.Tools.Registry.EnableMapSync();
                RA3.Tools.Registry.SetRA3Path(path);
                if (launchOptions.SetupGameLanguage != null)
                {
                    RA3.Tools.Registry.SetLanguage(path, launchOptions.SetupGameLanguage);
                }

                return 0;
            }
        }

        // For directory permission modification
        if (launchOptions.SetupDirectories)
        {
            // On success the launcher is started again without elevation from its own folder and
            // this process ends; on failure it exits with 1.
            if (!DirectoryPermissionUtilities.AllowAccess(Models.AppData.Folders))
            {
                return 1;
            }

            SystemUtility.ExecuteProcessUnElevated(ExecutablePath, string.Empty, Environment.CurrentDirectory);
            return 0;
        }

        if (Models.AppData.DefaultDataFolder.Length > 180)
        {
            App.ShowMessageBox(
                Properties.Resources.Error_PathwayLegnthIssue1 + Properties.Resources.Error_PathwayLegnthIssue2 +
                Properties.Resources.Error_PathwayLegnthIssue3, icon: MessageBoxIcon.Warning);
        }

        // 进程互斥
        var launcherGuid = Guid.Parse("f5c6b2e7-a778-4b82-bdc0-ab9653659223");
        // The doubled braces in the format string are literal, giving a session-local name such as
        // Local\{f5c6b2e7-...}.
        var mutexName = string.Format(CultureInfo.InvariantCulture, "Local\\{{{0}}}", launcherGuid);

        // Wait for previous instance to exit during restart
        if (launchOptions.DelayedStart)
        {
            using Mutex mutex = new(true, mutexName, out var createNew);
            // Wait up to 10 s for the previous instance to release the mutex, then proceed either
            // way; an instance that exits without releasing it leaves it abandoned, which counts as
            // released. This mutex is disposed before the real check.
            if (!createNew)
            {
                try { mutex.WaitOne(10000); } catch (AbandonedMutexException) { }
            }
        }

        using Mutex instanceMutex = new(true, mutexName, out bool isNewInstance);
        if (!isNewInstance)
        {
            App.ShowMessageBox(Properties.Resources.Error_ExistingLauncher, icon: MessageBoxIcon.Info);
            return 1;
        }

        try
        {
            try
            {
                App.EarlyInitialization();
            }
            catch (UnauthorizedAccessException)
            {
                // A file-access failure during early setup launches a fixer with SetupDirectories
                // set, which on start takes the directory-permission branch above; this process
                // then exits.
                DirectoryPermissionUtilities.LaunchPermissionFixer(new Options()
                {
                    RestartedAsAdmin = true,
                    SetupDirectories = true
                });
                return 0;
            }

            using WindowsIdentity windowsIdentity = WindowsIdentity.GetCurrent();
            App.IsElevated = new WindowsPrincipal(windowsIdentity).IsInRole(WindowsBuiltInRole.Administrator);

            // The relaunched copy carries RestartedAsAdmin, so it won't relaunch again even if it
            // still lacks admin rights.
            if (Models.AppData.LauncherConfig.RunAsAdmin && !App.IsElevated && !launchOptions.RestartedAsAdmin)
            {
                // The mutex handle is closed first so this process no longer holds it when the
                // elevated copy, started without DelayedStart, runs its own instance check.
                instanceMutex.Dispose();
                Restart(new Options() { RestartedAsAdmin = true }, true);
                return 0;
            }

            // Exit ends the process with the App's own return code, so the lines after the try run
            // only after a caught exception.
            Environment.Exit(new App().Run());
        }
        catch (Exception ex) when (!Debugger.IsAttached)
        {
            App.LogError($"Unhandled Exception：{ex}");
            App.ShowMessageBox(string.Format(Properties.Resources.Error_ProblemOfClientSimple, ex.Message),
                icon: MessageBoxIcon.Error);
        }

        Environment.Exit(1);
        return 1;
    }
}
