/*
 * Launches Red Alert 3, with or without a mod, and rewrites game and world builder command lines
 * into GameIpc output messages. A mod launch checks the game path, sets a GPU preference and
 * builds a temporary skudef. It then either hands the mod version to the DSound route or starts
 * the game with -modconfig. After any successful launch, StartInjectExtraDll polls for the game
 * process and injects extra DLLs. RewriteArguments reads the shared AppData state, including the
 * LaunchingVanillaRa3 flag that the launch methods set, to decide whether a plain game command
 * line becomes a mod launch. It does this by writing a skudef that wraps the original -config.
 */
using CommandLine;

using ARModLauncher.BackgroundTasks;
using ARModLauncher.Utils;

using CrazyEditor;

using Microsoft.Win32;

using Panuon.UI.Silver;

using PInvoke;

using ARModLauncher.Properties;

using RA3.Tools;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace ARModLauncher.Models
{
    /// <summary>
    /// Static, and its only state is InjectTask; everything else is read from or written to
    /// AppData.
    /// </summary>
    static class GameLauncher
    {
        /// <summary>
        /// Marks the one injection run allowed to keep polling: once a newer call replaces it, an
        /// older loop exits at its next check, and it is cleared when its own run ends.
        /// </summary>
        private static Task InjectTask { get; set; }

        /// <summary>
        /// Each call supersedes the previous run, so at most one loop keeps searching; it polls
        /// once a second and gives up after about a minute.
        /// </summary>
        public static void StartInjectExtraDll()
        {
            // The task is stored before it starts, so the loop below always sees its own run.
            Task task = null;
            task = new Task(() =>
            {
                App.Log("InjectExtraDllTask started.");
                // 60 attempts with a 1000 ms sleep after each miss gives roughly 60 seconds before
                // the timeout is logged.
                var attempt = 60;
                var runningTask = task; // In case waiting timed out but the target window is finally present
                // Ends the loop when the field has been cleared or replaced by a newer call, not
                // only when attempts run out.
                while (InjectTask != null && InjectTask == runningTask && attempt > 0)
                {
                    Injector.TryGetEasyHook();
                    // The using disposes the process object at the end of each iteration, and also
                    // after the return on success.
                    using var ra3Process = Injector.FindFirstRa3Process();
                    if (ra3Process != null)
                    {
                        // Both injections get the same process object, sub-mods first; the run
                        // then ends without further polling.
                        SubModsTools.InjectSubModsDll(ra3Process);
                        BattleNet.InjectBattleNet(ra3Process);
                        App.Log("InjectExtraDllTask completed.");
                        return;
                    }
                    else
                    {
                        Thread.Sleep(1000);
                        attempt--;
                    }
                }
                App.Log("InjectExtraDllTask failed, timed out.");
            });
            InjectTask = task;
            // Passing TaskScheduler.Default keeps this sleeping loop on the thread pool even if
            // the caller runs under another current scheduler.
            task.Start(TaskScheduler.Default);
            // Clears the field when this run ends, whether it injected or timed out, unless a newer
            // run has replaced it.
            task.ContinueWith(t => { if (InjectTask == t) InjectTask = null; });
        }

        /// <summary>
        /// Builds flags from the config. For example, FullScreenWindowed with a custom 1920x1080
        /// and GameParameter "-noaudio" yields "-runver 1.12  -fullscreen -win -xres 1920 -yres
        /// 1080 -noaudio". A display mode outside the three cases adds no flag, and an empty
        /// GameParameter leaves a trailing space.
        /// </summary>
        public static string GetComputedLaunchArguments()
        {
            string arguments = "";
            switch (AppData.LauncherConfig.GameDisplayMode)
            {
                case GameDisplayMode.FullScreen:
                    arguments += " -fullscreen";
                    break;
                case GameDisplayMode.Windowed:
                    arguments += " -win";
                    break;
                case GameDisplayMode.FullScreenWindowed:
                    arguments += " -fullscreen -win";
                    break;
            }
            if (AppData.LauncherConfig.GameUseCustomRes)
            {
                arguments += $" -xres {AppData.LauncherConfig.GameResolutionX}";
                arguments += $" -yres {AppData.LauncherConfig.GameResolutionY}";
            }
            // Always leads with -runver 1.12; RewriteArguments appends the same flag only when it
            // is absent.
            return "-runver 1.12 " + arguments + " " + AppData.LauncherConfig.GameParameter;
        }

        /// <summary>
        /// Returns false if the game path stays invalid, the temp skudef cannot be generated, or
        /// the launch throws. On the DSound route it returns LaunchRedAlert3Async's result;
        /// otherwise it returns true once a process object comes back.
        /// </summary>
        public static async Task<bool> LaunchModAsync(ModFile modFile, IProgress<LaunchProgress> progress)
        {
            App.Log("LaunchGameAsync ModFile mod name: " + modFile.ModName);
            App.Log("LaunchGameAsync ModFile version: " + modFile.ModVersion);
            // Clearing the flag lets a later RewriteArguments(string) call convert a plain game
            // launch into this mod, if auto hook is on.
            AppData.LaunchingVanillaRa3 = false;
            if (!AppData.RA3Instance.IsRA3PathValid())
            {
                // Only a Yes answer re-reads the path from the registry; any other answer leaves
                // the path as it was, so the check below fails again.
                if (App.ShowMessageBox(
                                Properties.Resources.SubstrateErrorDetail,
                    Properties.Resources.SubstrateErrorWarning,
                    MessageBoxIcon.Warning,
                    MessageBoxButton.OK,
                                Properties.Resources.Message_InvalidGamePathButtonNoContent,
                                Properties.Resources.Message_InvalidGamePathButtonContent,
                    true) == MessageBoxResult.Yes)
                {
                    // A missing registry value becomes an empty path, and the new instance is
                    // checked again just below before continuing.
                    AppData.LauncherConfig.GamePath = Ra3Utils.GetGamePathFromRegistry() ?? string.Empty;
                    AppData.RA3Instance = new RA3Instance(AppData.LauncherConfig.GamePath) { UseBarLauncher = true };
                }
                if (!AppData.RA3Instance.IsRA3PathValid())
                {
                    return false;
                }
            }
            // The preference is set on Data\ra3_1.12.game under the game path before any launch
            // route is taken.
            CheckAndSetGpuPreference(Path.Combine(AppData.LauncherConfig.GamePath, "Data", "ra3_1.12.game"));
            // The temp path is captured here and used as the -modconfig value below;
            // GenerateTempSkudefFile must succeed first or the launch stops.
            var skudefPath = modFile.TempModSkudefFilePath;
            if (!ModManager.GenerateTempSkudefFile(modFile))
            {
                App.LogError("Mod file does not exist: " + modFile.ModSkudefFilePath);
                App.ShowMessageBox(string.Format(Properties.Resources.Error_CantFindModVersion, modFile.ModName, modFile.ModVersion),
                    Properties.Resources.Error_General, MessageBoxIcon.Warning, MessageBoxButton.OK);
                return false;
            }
            // When DSoundSetNextModVersion reports success, the game starts through
            // LaunchRedAlert3Async without -modconfig. On false it falls through to the direct
            // launch below.
            if (AppData.LauncherConfig.UseDSoundDll)
            {
                App.Log("Launching game using DSoundDll...");
                if (await App.DSoundSetNextModVersion(modFile.ModVersion))
                {
                    return await LaunchRedAlert3Async(progress);
                }
                else
                {
                    App.Log("DSoundDll not available, falling back to injection");
                }
            }
            App.Log("Launching game...");
            progress.Report(LaunchProgress.Launching);
            var timer = Stopwatch.StartNew();
            try
            {
                App.Log("Start with " + AppData.Ra3Path + ", game path = " + AppData.LauncherConfig.GamePath);
                // Task.Run keeps the blocking LaunchRA3 call off the caller's thread; the skudef
                // path is quoted so a path with spaces stays one argument.
                var ra3Process = await Task.Run(() =>
                    Lyi.LaunchRA3(AppData.Ra3Path, AppData.LauncherConfig.GamePath,
                        " -modconfig \"" + skudefPath + "\" " + GetComputedLaunchArguments(),
                        ARModLauncher.BackgroundTasks.GameIpc.ServerName, AppData.LuaPluginPath, AppData.OnlineData.License));
                App.Log("RA3 Launch (seems) successful, took " + timer.Elapsed.ToString());
                progress.Report(LaunchProgress.Launched);
                // Exited only fires with EnableRaisingEvents set; the handler then owns the
                // process object, disposes it and reports GameExited.
                ra3Process.EnableRaisingEvents = true;
                ra3Process.Exited += (a, b) =>
                {
                    ra3Process.Dispose();
                    progress.Report(LaunchProgress.GameExited);
                };
                // Injection begins only after a launch returned a process, and keeps polling after
                // this method has already returned true.
                StartInjectExtraDll();
                return true;
            }
            catch (Exception ex)
            {
                App.Log($"Exception when launching RA3: {ex.ToString()}");
                App.Log("The failed RA3 launch attempt attempt took " + timer.Elapsed.ToString());
                string errorString = Properties.Resources.Error_LaunchCancelled;
                // Only a LaunchException in the two replication categories changes the message;
                // every other failure shows the cancelled-launch text.
                if (ex is LaunchException lEx)
                {
                    if (lEx.ErrorCategory == ErrorCategory.ReplicationIssue || lEx.ErrorCategory == ErrorCategory.FileReplication)
                    {
                        errorString = Properties.Resources.Error_GameReplicated;
                    }
                }
                App.ShowMessageBox(errorString, Properties.Resources.Error_LaunchIssue, MessageBoxIcon.Warning, MessageBoxButton.OK);
            }

            return false;
        }

        /// <summary>
        /// Hands DSound a null mod version and ignores its result, then sets the flag so
        /// RewriteArguments(string) will not turn this launch into a mod.
        /// </summary>
        public static async Task<bool> LaunchVanillaRedAlert3Async(IProgress<LaunchProgress> progress)
        {
            if (AppData.LauncherConfig.UseDSoundDll)
            {
                await App.DSoundSetNextModVersion(null);
            }
            AppData.LaunchingVanillaRa3 = true;
            return await LaunchRedAlert3Async(progress);
        }

        /// <summary>
        /// Shared by vanilla launches and the DSound mod route; it matches the direct mod launch
        /// except that no -modconfig is added.
        /// </summary>
        public static async Task<bool> LaunchRedAlert3Async(IProgress<LaunchProgress> progress)
        {
            progress.Report(LaunchProgress.Launching);
            var timer = Stopwatch.StartNew();
            try
            {
                App.Log("Start with " + AppData.Ra3Path + ", game path = " + AppData.LauncherConfig.GamePath);
                var ra3Process = await Task.Run(() =>
                    Lyi.LaunchRA3(AppData.Ra3Path, AppData.LauncherConfig.GamePath, " " + GetComputedLaunchArguments(), ARModLauncher.BackgroundTasks.GameIpc.ServerName, AppData.LuaPluginPath, AppData.OnlineData.License));
                App.Log("RA3 Launch (seems) successful, took " + timer.Elapsed.ToString());
                progress.Report(LaunchProgress.Launched);
                ra3Process.EnableRaisingEvents = true;
                ra3Process.Exited += (a, b) =>
                {
                    ra3Process.Dispose();
                    progress.Report(LaunchProgress.GameExited);
                };
                StartInjectExtraDll();
                return true;
            }
            catch (Exception ex)
            {
                App.Log($"Exception when launching RA3: {ex.ToString()}");
                App.Log("The failed RA3 launch attempt attempt took " + timer.Elapsed.ToString());
                string errorString = Properties.Resources.Error_LaunchCancelled;
                if (ex is LaunchException lEx)
                {
                    if (lEx.ErrorCategory == ErrorCategory.ReplicationIssue || lEx.ErrorCategory == ErrorCategory.FileReplication)
                    {
                        errorString = Properties.Resources.Error_GameReplicated;
                    }
                }
                App.ShowMessageBox(errorString, Properties.Resources.Error_LaunchIssue, MessageBoxIcon.Warning, MessageBoxButton.OK);
            }
            return false;
        }

        /// <summary>
        /// Returns the temp skudef path, or null after showing both the missing-file error and a
        /// launch failure message.
        /// </summary>
        public static string CheckModFilesForAutohook(ModFile modFile)
        {
            if (!ModManager.GenerateTempSkudefFile(modFile))
            {
                ModManager.ShowCheckModFilesError(modFile.MissingFilePath);
                App.ShowMessageBox(Properties.Resources.Error_LaunchCapFail,
                    Properties.Resources.Error_LaunchIssue, MessageBoxIcon.Error, MessageBoxButton.OK);
                App.Log($"{nameof(CheckModFilesForAutohook)}: CheckModFiles failed with modfile {modFile.ModSkudefFilePath}, aborting");
                return null;
            }
            return modFile.TempModSkudefFilePath;
        }

        /// <summary>
        /// Accepts the path, or the same path with an .exe extension, when the file's UTF-8 text
        /// contains the marker string. For "C:\Game\ra3.game" it tests that file first, then
        /// "C:\Game\ra3.exe".
        /// </summary>
        public static bool TestIsPathRa3Like(string path)
        {
            if (path is null) { return false; }
            bool Test(string filePath)
            {
                // Directories and missing files are rejected before any read.
                if (!(File.Exists(filePath) && !Directory.Exists(filePath)))
                {
                    return false;
                }
                try
                {
                    using FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read);
                    using StreamReader reader = new StreamReader(fs, Encoding.UTF8);
                    // Reads the whole file into memory; any exception while opening or reading
                    // falls through to false.
                    return reader.ReadToEnd().Contains("<<< DID YOU REMEMBER TO BUILD DATA??? >>>");
                }
                catch { }
                return false;
            }
            return Test(path) || Test(Path.ChangeExtension(path, ".exe"));
        }

        /// <summary>
        /// Returns null when neither the quoted first argument nor any ".game" prefix passes
        /// TestIsPathRa3Like.
        /// </summary>
        public static string PredictActualRA3Path(string input)
        {
            // 1. may undouble quoted by Shell / explorer
            if (input[0] == '"')
            {
                // Input that starts with a quote is split, and its first argument is tested as a
                // whole path.
                var args = input.SplitArgs(false).ToList();
                if (TestIsPathRa3Like(args[0]))
                {
                    return args[0];
                }
            }
            // 2. Shortcut?
            for (int i = input.LastIndexOf(".game", StringComparison.OrdinalIgnoreCase);
                     i >= 0;
                     i = input.LastIndexOf(".game", i - 1, StringComparison.OrdinalIgnoreCase))
            {
                // Adding the length of ".game" keeps the extension in the candidate prefix.
                var candidatePath = input.Substring(0, i + ".game".Length);
                if (TestIsPathRa3Like(candidatePath))
                {
                    return candidatePath;
                }
            }
            return null;
        }

        /// <summary>
        /// Converts a plain game launch only when auto hook is enabled and the last launch was not
        /// vanilla.
        /// </summary>
        public static GameIpc.OutputMessage RewriteArguments(string input)
        {
            // Return default.
            if (AppData.AllModData.SelectedLaunchMod is null) { return null; }
            return RewriteArguments(input, !AppData.LaunchingVanillaRa3 && AppData.LauncherConfig.EnableAutoHook, AppData.AllModData.SelectedLaunchMod);
        }

        /// <summary>
        /// Returns null whenever it declines to rewrite: no -config value, a plain game launch
        /// without conversion, another mod's skudef, or a dangling -modconfig. Otherwise it swaps
        /// the config for a generated skudef and packs the new command line with Lua data, debug
        /// command, license and id.
        /// </summary>
        public static GameIpc.OutputMessage RewriteArguments(string input, bool convertVanillaRa3, ModFile modFile)
        {
            LauncherConfig curCfg = AppData.LauncherConfig;

            // Wraps the first occurrence in quotes, so "C:\A B\x.game -config c" becomes "\"C:\A
            // B\x.game\" -config c" and the path survives splitting as one argument.
            static string ReplaceFirstSubString(string input, string substring)
            {
                int index = input.IndexOf(substring);
                if (index == -1)
                {
                    return input; // If the substring is not found, return the original string
                }
                return input.Substring(0, index) + '"' + substring + '"' + input.Substring(index + substring.Length);
            }

            App.Log("RewriteArguments: Original input: " + input);
            var predictedPath = PredictActualRA3Path(input);
            if (predictedPath != null)
            {
                input = ReplaceFirstSubString(input, predictedPath);
                // The GPU preference is applied to the detected path, not to the configured game
                // path.
                CheckAndSetGpuPreference(predictedPath);
            }
            List<string> args = input.SplitArgs(false).ToList();
            // The last -config wins, and it needs a value after it; otherwise the method declines.
            var configIndex = args.FindLastIndex(s => s.Equals("-config", StringComparison.OrdinalIgnoreCase));
            if (configIndex == -1 || configIndex + 1 >= args.Count)
            {
                App.Log("User is launching RA3, but config is missing");
                return null;
            }
            var modConfigIndex = args.FindLastIndex(s => s.Equals("-modconfig", StringComparison.OrdinalIgnoreCase));
            string curSkudefFile = null;
            if (modConfigIndex == -1)
            {
                // Vanilla RA3
                if (!convertVanillaRa3)
                {
                    App.Log("User is launching original RA3, but EnableAutoHook is false");
                    return null;
                }
                else
                {
                    App.Log("User is launching original RA3, will write arguments so it becomes Mod");
                    // The temp skudef is appended as a new -modconfig pair at the end of the
                    // arguments.
                    var tempSkudef = CheckModFilesForAutohook(modFile);
                    if (tempSkudef is null) { return null; }
                    curSkudefFile = tempSkudef;
                    args.Add("-modconfig");
                    args.Add(curSkudefFile);
                }
            }
            else if (modConfigIndex + 1 < args.Count)
            {
                curSkudefFile = args[modConfigIndex + 1];
                // Any skudef whose file name begins with this mod's skudef name, ignoring case,
                // counts as the same mod; other names are left alone.
                if (!Path.GetFileName(curSkudefFile).StartsWith(modFile.ModSkudefFileName, StringComparison.OrdinalIgnoreCase))
                {
                    App.Log("User is launching other mod " + curSkudefFile + ", will not rewrite arguments");
                    return null;
                }
                else
                {
                    App.Log("User is already starting same mod, will not rewrite modConfig");
                }
            }
            else
            {
                App.Log("-modconfig is the last argument, which is invalid, will not rewrite modconfig.");
                return null;
            }
            // Now we get our args.
            // Step 1: Create skudef rather than config: I'm not 100% sure SearchPath instructions could come before AddConfig
            string dataPath = Path.Combine(AppData.DefaultDataFolder, "SpecialModData");

            // A folder per mod name is wiped and recreated on every rewrite. If that fails, only a
            // warning is shown and the rewrite continues.
            string customSearchPath = Path.Combine(dataPath, "mods", modFile.ModName);
            App.Log("Current custom search path: " + customSearchPath);
            try
            {
                FsUtils.DeleteFolder(customSearchPath);
                Directory.CreateDirectory(customSearchPath);
            }
            catch (Exception ex)
            {
                App.LogError($"Failed to delete custom search path: {ex.ToString()}");
                App.ShowMessageBox(string.Format(Resources.Error_CantDeleteGCSP, customSearchPath),
                    MessageBoxIcon.Warning, MessageBoxButton.OK);
            }
            // One fixed skudef file serves every mod and is replaced on each rewrite.
            string customSkudefPath = Path.Combine(dataPath, "RA3_english_1.12.Skudef");
            if (File.Exists(customSkudefPath))
            {
                File.Delete(customSkudefPath);
                App.Log("Skudef file already exists, remove at " + customSkudefPath);
            }
            App.Log("Creating new skudef at " + customSkudefPath);
            // Read to get the old config
            var oldConfig = args[configIndex + 1];
            // get THE dir of our old config
            var oldConfigFolder = Path.GetDirectoryName(oldConfig);
            App.Log("Will inherit game search path which is `" + oldConfigFolder + "`");
            // The new skudef adds the original config, then searches the per-mod folder, "big:",
            // and finally the original config's folder, in that order. For example,
            // "D:\RA3\RA3_english_1.12.SkuDef" gives "D:\RA3" as the last entry.
            var skudefContent = new List<string>() {
                "add-config " + oldConfig,
                "set-search-path " + customSearchPath + ";big:;" + oldConfigFolder
            };
            // Create
            File.WriteAllLines(customSkudefPath, skudefContent);
            // Replace arg
            args[configIndex + 1] = customSkudefPath;

            // The Lua data is built from the input after path quoting, not from the rewritten
            // arguments.
            object luaCustomData = RA3LuaBridge.BuildLuaCustomData(dataPath, input, modFile.ModVersion);
            // Each argument is re-quoted as needed. The -runver check scans the whole joined
            // string, so a match anywhere counts.
            string newCommandLine = string.Join(" ", args.Select(FormatWithQuotes));
            if (!newCommandLine.Contains("-runver 1.12"))
            {
                newCommandLine += " -runver 1.12";
            }
            // Property names are serialized in camelCase.
            string luaCustomDataJson = JsonSerializer.Serialize(luaCustomData, new JsonSerializerOptions
            { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
            // The debug command follows the GenerateDump setting; a null Uuid is sent as an empty
            // string.
            return new GameIpc.OutputMessage(
                newCommandLine,
                luaCustomDataJson,
                EaDebugIpc.GetDebugCommand(curCfg.GenerateDump),
                AppData.OnlineData.GameLicense,
                AppData.Uuid ?? string.Empty);
        }

        /// <summary>
        /// Uses the selected world builder mod, which may be null.
        /// </summary>
        public static GameIpc.OutputMessage RewriteWuWorldBuilderArguments(string input)
        {
            var modFile = AppData.AllModData.SelectedWBMod;
            return RewriteWuWorldBuilderArguments(input, modFile);
        }
        /// <summary>
        /// A null mod yields a message with an empty command line, not null. Otherwise arguments
        /// are parsed with CorrectSplitArgs and the single-token --modConfig=value form is used.
        /// </summary>
        public static GameIpc.OutputMessage RewriteWuWorldBuilderArguments(string input, ModFile modFile)
        {
            if (modFile is null)
            {
                return new GameIpc.OutputMessage(string.Empty, string.Empty, EaDebugIpc.GetDebugCommand(false), AppData.OnlineData.GameLicense, AppData.Uuid ?? string.Empty);
            }
            var args = CorrectSplitArgs(input).ToList();
            App.Log("Rewriting arguments for Wu World Builder: " + JsonSerializer.Serialize(args));
            var modConfigIndex = args.FindLastIndex(s => s.StartsWith("--modConfig=", StringComparison.OrdinalIgnoreCase));
            string curSkudefFile = null;
            if (modConfigIndex != -1)
            {
                curSkudefFile = args[modConfigIndex].Substring("--modConfig=".Length);
                // The existing --modConfig token is taken out of the list before the branches
                // below run.
                args.RemoveAt(modConfigIndex);
            }
            // Vanilla RA3
            if (string.IsNullOrWhiteSpace(curSkudefFile))
            {
                App.Log("User is launching original RA3 WB, will write arguments so it becomes Mod WB");
                // Unlike the game path, this points at the mod's own skudef file rather than a
                // generated temporary one.
                args.Add($"--modConfig={modFile.ModSkudefFilePath}");
            }
            else if (!Path.GetFileName(curSkudefFile).StartsWith(modFile.ModSkudefFileName, StringComparison.OrdinalIgnoreCase))
            {
                App.Log("User is launching other mod " + curSkudefFile + ", will not rewrite arguments");
                return null;
            }
            else
            {
                App.Log("User is already starting same mod, will not rewrite modConfig");
            }
            string newCommandLine = string.Join(" ", args.Select(FormatWithQuotes));
            return new GameIpc.OutputMessage(
                newCommandLine,
                string.Empty,
                EaDebugIpc.GetDebugCommand(false),
                AppData.OnlineData.GameLicense,
                AppData.Uuid ?? string.Empty);
        }
        /// <summary>
        /// Sets Performance only when no preference exists yet, so a user's own choice is kept; any
        /// error is logged and swallowed.
        /// </summary>
        public static void CheckAndSetGpuPreference(String path)
        {
            try
            {
                if (Ra3Utils.GetGpuPreference(path) == null)
                {
                    Ra3Utils.SetGpuPreference(path, Ra3Utils.GpuPreference.Performance);
                    App.Log("[GpuPreference] Set GpuPreference for " + path + ".");
                }
            }
            catch (Exception e)
            {
                App.LogError($"[GpuPreference] Error when setting GpuPreference: {e}");
            }
        }
        /// <summary>
        /// Quotes only when needed: "C:\A B" becomes "\"C:\A B\"", a"b becomes "a\"b" with the
        /// inner quote escaped, and "abc" or an empty string comes back unchanged.
        /// </summary>
        private static string FormatWithQuotes(string s)
        {
            static string EscapeQuotes(string v)
            {
                if (!v.Contains('\"')) { return v; }
                return v.Replace("\"", "\\\"");
            }
            if (!string.IsNullOrEmpty(s) && !s.Contains('\"') && s.Contains(' '))
            {
                return "\"" + s + "\"";
            }
            else if (s.Contains(' ') || s.Contains('\"'))
            {
                return "\"" + EscapeQuotes(s) + "\"";
            }
            return s;
        }
        /// <summary>
        /// Splits on spaces outside quotes; quotes toggle quoting and are dropped. A backslash
        /// before a quote yields a literal quote, and outside quotes a lone caret is dropped unless
        /// it ends the line. For example, --modConfig="C:\A B\x" -x gives two arguments, a^^b gives
        /// a^b, and "" yields an empty argument.
        /// </summary>
        private static IEnumerable<string> CorrectSplitArgs(string commandLine)
        {
            StringBuilder result = new StringBuilder();
            bool quoted = false;
            bool escaped = false;
            bool arg = false;
            bool allowcaret = false;

            for (var i = 0; i < commandLine.Length; i++)
            {
                char c = commandLine[i];
                if (c == '^' && !quoted)
                {
                    if (allowcaret)
                    {
                        result.Append(c);
                        arg = true;
                        escaped = false;
                        allowcaret = false;
                    }
                    else if (i + 1 < commandLine.Length && commandLine[i + 1] == '^')
                    {
                        allowcaret = true;
                    }
                    else if (i + 1 == commandLine.Length)
                    {
                        result.Append(c);
                        arg = true;
                        escaped = false;
                    }
                    continue;
                }

                if (escaped)
                {
                    result.Append(c);
                    arg = true;
                    escaped = false;
                }
                else if (c == '"')
                {
                    quoted = !quoted;
                    arg = true;
                }
                else if (c == '\\' && i + 1 < commandLine.Length && commandLine[i + 1] == '"')
                {
                    escaped = true;
                }
                else if (c == ' ' && !quoted)
                {
                    // Consecutive spaces produce no empty arguments, because arg stays false until
                    // a character or quote is seen.
                    if (arg)
                    {
                        yield return result.ToString();
                    }
                    result.Clear();
                    arg = false;
                }
                else
                {
                    result.Append(c);
                    arg = true;
                }
            }

            // Flushes the last argument, since the loop only yields on a space.
            if (arg)
            {
                yield return result.ToString();
            }
        }
    }
}
