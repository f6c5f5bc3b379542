using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using ARModLauncher.Properties;
using ARModLauncher.Utils;
using Microsoft.NodejsTools.SharedProject;

namespace ARModLauncher.Models;

/// <summary>
/// Finds the mods, sub-mods and custom contents on disk and prepares their files for a launch.
/// TryUpdateMod lives in its own part of this class.
/// </summary>
internal static partial class ModManager
{
    /// <summary>
    /// Mods in a folder, newest name first. A folder "Armor Rush_&lt;version&gt;" holding the
    /// launcher's own files (the .lyi or the AR_misc big) is a downloaded mod whose skudef is
    /// generated at launch. Any other .skudef in the folder or one level below is a mod of its
    /// own, as in the game's Mods folder. A missing folder gives no mods. Example: "Armor
    /// Rush_1.5\Armor Rush_1.5.lyi" and "Test\Test_0.9m.skudef" give "Armor Rush_1.5" and the
    /// World Builder mod "Test_0.9m" when isWorldBuilder is null.
    /// </summary>
    public static IEnumerable<ModFile> GetAllModVersions(string folder, bool? isWorldBuilder = null)
    {
        if (!Directory.Exists(folder))
        {
            return [];
        }

        var mods = new List<ModFile>();
        foreach (var skudef in Directory.EnumerateFiles(folder, "*.skudef"))
        {
            mods.Add(new ModFile(folder, Path.GetFileNameWithoutExtension(skudef), isWorldBuilder));
        }

        foreach (var directory in Directory.EnumerateDirectories(folder))
        {
            var name = Path.GetFileName(directory);
            var underscore = name.LastIndexOf('_');
            if (underscore > 0)
            {
                var downloaded = new ModFile(name[(underscore + 1)..], isWorldBuilder ?? false);
                // The downloaded layout is only taken where it points back into this very folder.
                if (downloaded.ModFullName == name
                    && string.Equals(Path.GetDirectoryName(downloaded.ModLyiFilePath), directory, StringComparison.OrdinalIgnoreCase)
                    && (File.Exists(downloaded.ModLyiFilePath) || File.Exists(downloaded.ModMiscFilePath)))
                {
                    mods.Add(downloaded);
                    continue;
                }
            }

            foreach (var skudef in Directory.EnumerateFiles(directory, "*.skudef"))
            {
                mods.Add(new ModFile(directory, Path.GetFileNameWithoutExtension(skudef), isWorldBuilder));
            }
        }

        return mods.OrderByDescending(mod => mod.ModFullName, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Add-ons for the Crates or Campaign mode ("ARCrates" or "ARCampaign"). They live in
    /// &lt;data folder&gt;\&lt;subModName&gt;\&lt;full name of the mod they patch&gt;\ as .lyi or
    /// .big files. Example: "ARCrates\Armor Rush_1.5\ARCrates_2.lyi" is add-on "ARCrates_2" for
    /// "Armor Rush_1.5".
    /// </summary>
    public static IReadOnlyList<ModFile> GetAllSubModVersions(string subModName)
    {
        var folder = Path.Combine(AppData.LauncherConfig.ActualDataFolder, subModName);
        var subMods = new List<ModFile>();
        if (!Directory.Exists(folder))
        {
            return subMods;
        }

        foreach (var directory in Directory.EnumerateDirectories(folder))
        {
            var patchModFullName = Path.GetFileName(directory);
            var names = Directory.EnumerateFiles(directory, "*.lyi")
                .Concat(Directory.EnumerateFiles(directory, "*.big"))
                .Select(Path.GetFileNameWithoutExtension)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase);
            foreach (var name in names)
            {
                subMods.Add(new ModFile(directory, name!, false)
                {
                    IsPatch = true,
                    PatchModFullName = patchModFullName
                });
            }
        }

        return subMods;
    }

    /// <summary>
    /// Every custom content description (*.json) under the custom content folder, in path order.
    /// A relative FilePath is taken from the description's own folder. A file that is not a
    /// valid description is logged and skipped.
    /// </summary>
    public static IReadOnlyList<CustomContentConfig> GetAllCustomContentConfigs()
    {
        var configs = new List<CustomContentConfig>();
        if (!Directory.Exists(AppData.CustomContentFolder))
        {
            return configs;
        }

        foreach (var file in Directory.EnumerateFiles(AppData.CustomContentFolder, "*.json", SearchOption.AllDirectories).Order(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                var config = JsonSerializer.Deserialize<CustomContentConfig>(File.ReadAllText(file));
                if (config is null)
                {
                    continue;
                }

                if (!string.IsNullOrEmpty(config.FilePath) && !Path.IsPathRooted(config.FilePath))
                {
                    config.FilePath = Path.Combine(Path.GetDirectoryName(file)!, config.FilePath);
                }

                configs.Add(config);
            }
            catch (Exception e)
            {
                App.LogError($"Cannot read custom content {file}: {e.Message}");
            }
        }

        return configs;
    }

    /// <summary>
    /// Writes the mod's temporary skudef. False means a file of the mod is missing; its path is
    /// then in modFile.MissingFilePath.
    /// </summary>
    public static bool GenerateTempSkudefFile(ModFile modFile)
    {
        return modFile.GenerateTempSkudefFile();
    }

    /// <summary>
    /// Names the missing mod file; Yes opens the folder it belongs in.
    /// </summary>
    public static void ShowCheckModFilesError(string missingPath)
    {
        App.LogError("Mod file is missing: " + missingPath);
        if (App.ShowMessageBox(new AutoFixInfo(Resources.Message_CheckModFilesTitle,
                Resources.Message_CheckModFilesDesc1 + Environment.NewLine + missingPath + Environment.NewLine + Resources.Message_CheckModFilesDesc2,
                string.Empty, Resources.Message_CheckModFilesButtonContent, Resources.Message_CheckModFilesButtonNoContent,
                false, false, null, LauncherFixer.MsgType.Error)) == MessageBoxResult.Yes)
        {
            new ProcessStartInfo { FileName = Path.GetDirectoryName(missingPath) ?? string.Empty, Verb = "open" }.ShellExecuteUnElevated();
        }
    }

    /// <summary>
    /// aria2 keeps a control file beside the download until it is complete, so a file counts as
    /// downloaded only when it exists and that control file does not.
    /// </summary>
    public static bool IsAlreadyDownloaded(string file, string aria2Temp)
    {
        return File.Exists(file) && !File.Exists(aria2Temp);
    }

    /// <summary>
    /// Empties the temporary folder (downloads, generated skudefs and configs). A failure is
    /// logged only.
    /// </summary>
    public static void CleanTempFolder()
    {
        try
        {
            var folder = AppData.LauncherConfig.TempFolder;
            if (Directory.Exists(folder))
            {
                FsUtils.ClearFolderContent(folder, _ => false);
            }
        }
        catch (Exception e)
        {
            App.LogError($"Cannot clean the temporary folder: {e}");
        }
    }
}
