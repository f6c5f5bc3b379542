/*
 * Provides static lookup tables for launcher messages. ActionDictionary maps an error kind to a
 * recovery action, and IconDictionary and ColorDictionary map a message kind to a glyph string and
 * a brush. The restart-style actions call Application.Current.Shutdown, then EntryPoint.Restart
 * with DelayedStart set; Shutdown returns to the caller, so the restart call still runs.
 * ErrType.AutoHookFailed has no action entry, so indexing ActionDictionary with it throws
 * KeyNotFoundException.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using ARModLauncher.Properties;
using ARModLauncher.Utils;

namespace ARModLauncher.Models;

public static class LauncherFixer
{
	public static Dictionary<ErrType, Action> ActionDictionary = new Dictionary<ErrType, Action>() {
		{ ErrType.Restart,      () => {
            Application.Current.Shutdown();
            // Restarts with the same elevation the launcher last recorded in RunAsAdmin.
            EntryPoint.Restart(new() { DelayedStart = true }, AppData.LauncherConfig.RunAsAdmin);
        } },
        { ErrType.NoAccess,     () => {
            Application.Current.Shutdown();
            // Always asks for an elevated restart, whatever RunAsAdmin holds.
            EntryPoint.Restart(new() { DelayedStart = true }, true);
        } },
        { ErrType.Unhandled,    () => { FsUtils.OpenAndLocateFile(AppData.LogPath); } },
        { ErrType.FileNotFound, () => {
            // Lets the user pick a skudef file, starting in ARModFolder.
            var dialog = new OpenFileDialog { DefaultExt = "*.skudef", Filter = Resources.SkudefAllFiles, InitialDirectory = AppData.LauncherConfig.ARModFolder };
            // ShowDialog returns bool?, and comparing to true excludes both cancel (false) and
            // null.
            if (dialog.ShowDialog() == true)
            {
                var result = dialog.FileName;
                if (result != string.Empty && File.Exists(result))
                {
                    var content = File.ReadAllLines(result);
                    var returnPaths = new List<string>();
                    foreach (var line in content)
                    {
                        // Any line containing "add-big " counts as a file reference. That text and
                        // every double quote are removed, e.g. add-big "data\x.big" becomes
                        // data\x.big, and any leading whitespace is kept.
                        if (line.Contains("add-big "))
                        {
                            returnPaths.Add(line.Replace("add-big ", "").Replace("\"", ""));
                        }
                    }
                    // GetDirectoryName returns null for a root path, which becomes an empty string
                    // here.
                    var sourceFolder = Path.GetDirectoryName(result) ?? "";
                    App.Log($"ImportModFile.OpenFileDialog returns result: {sourceFolder}.");
                    // An exact string comparison, so a difference only in casing or a trailing
                    // separator still counts as another folder and triggers the copy.
                    if (sourceFolder != AppData.LauncherConfig.ARModFolder)
                    {
                        foreach (var file in returnPaths)
                        {
                            // Each referenced file keeps its relative path, copied from beside the
                            // chosen skudef into ARModFolder.
                            var from = Path.Combine(sourceFolder, file);
                            var to = Path.Combine(AppData.LauncherConfig.ARModFolder, file);
                            App.Log($"Copy from: {from} to {to}.");
                            // A return value of 0 is logged as success; any other value is logged
                            // as an error and the loop continues.
                            App.Log(FsUtils.ShellFileCopy(from, to, true) == 0 ? "ShellFileCopy Succeed." : "Error occured in ShellFileCopy!");
                        }
                    }
                }
            }
        } },
        { ErrType.Steam, () => { Ra3Utils.GenerateSteamAppID(AppData.LauncherConfig.GamePath); } },
        { ErrType.Origin, () => {
            // Switches the in-memory setting to DSound.dll before restarting, with the recorded
            // elevation.
            AppData.LauncherConfig.UseDSoundDll = true;
            Application.Current.Shutdown();
            EntryPoint.Restart(new() { DelayedStart = true }, AppData.LauncherConfig.RunAsAdmin);
        } }
    };

	/// <summary>
	/// Glyph strings are keyed by message kind, and every MsgType value has an entry.
	/// </summary>
	public static readonly Dictionary<MsgType, string> IconDictionary = new Dictionary<MsgType, string>()
	{
		{ MsgType.Error, "\uEA39" },
		{ MsgType.Warning, "\uE7BA" },
		{ MsgType.Info, "\uE946" },
		{ MsgType.Success, "\uE930" },
        { MsgType.Ask, "\uE9CE" }
    };

    /// <summary>
    /// Each brush is parsed once from a hex colour string when the type initializes, and the same
    /// instance is shared by all lookups.
    /// </summary>
    public static readonly Dictionary<MsgType, SolidColorBrush> ColorDictionary = new Dictionary<MsgType, SolidColorBrush>()
	{
		{ MsgType.Error, new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFDB3340")) },
		{ MsgType.Warning, new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFE9AF20")) },
		{ MsgType.Info, new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFDFC78D")) },
		{ MsgType.Success, new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF2DB84D")) },
        { MsgType.Ask, new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF00BCD4")) }
    };

    public enum ErrType
	{
		Unhandled,
        Restart,
		NoAccess,
		FileNotFound,
        AutoHookFailed,
        Steam,
        Origin
    }

    public enum MsgType
	{
		Error,
		Warning,
		Info,
		Success,
        Ask
    }
}
