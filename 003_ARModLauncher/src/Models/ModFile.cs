/*
 * Describes one mod build and its files, and writes a temporary .skudef listing the archives and
 * configs to add for it. The version constructor builds names for a new-format mod under the AR
 * mod or world builder folder, including language and misc archives. The folder constructor wraps
 * an existing mod named name_version. GenerateTempSkudefFile writes shared entries first, then the
 * mod's own files. For a patch, it first generates the base mod's skudef and references it. On
 * failure it returns false and records the missing path.
 */
using System.IO;

namespace ARModLauncher.Models;

internal class ModFile
{
    /// <summary>
    /// Set only in the constructors. It selects ARWBFolder over ARModFolder and makes TempFolder
    /// throw.
    /// </summary>
    private readonly bool _isWorldBuilder = false;
    public bool IsPatch { get; set; } = false;
    /// <summary>
    /// Set by callers. A patch whose PatchMod is null adds only its own archive.
    /// </summary>
    public ModFile? PatchMod { get; set; } = null;

    public string PatchModFullName { get; set; } = string.Empty;
    public bool IsNewFile { get; }
    /// <summary>
    /// Set only when GenerateTempSkudefFile returns false and never cleared, so read it only after
    /// a false result.
    /// </summary>
    public string MissingFilePath = string.Empty;

    public string ModName { get; } = "Armor Rush";
    public string ModVersion { get; }
    public string ModFullName { get; }

    public bool IsWorldBuilder => _isWorldBuilder;
    public string ModBigFileName { get; } = string.Empty;
    public string ModLyiFileName { get; } = string.Empty;
    public string ModBigFilePath => Path.Combine(ModFolder, ModBigFileName);
    public string ModLyiFilePath => Path.Combine(ModFolder, ModLyiFileName);
    public string ModZstFileName { get; } = string.Empty;
    public string ModZstTempPath => Path.Combine(TempFolder, ModZstFileName);
    public string ModSkudefFileName { get; } = string.Empty;
    public string ModSkudefFilePath => Path.Combine(ModFolder, ModSkudefFileName);
    public string ModCHSFileName { get; } = string.Empty;
    public string ModCHSFilePath => Path.Combine(ModFolder, ModCHSFileName);
    public string ModENGFileName { get; } = string.Empty;
    public string ModENGFilePath => Path.Combine(ModFolder, ModENGFileName);
    public string ModMiscFileName { get; } = string.Empty;
    public string ModMiscFilePath => Path.Combine(ModFolder, ModMiscFileName);

    /// <summary>
    /// New-format mods live under the AR mod folder, while existing ones use the configured temp
    /// mod folder. Both append ModFullName.
    /// </summary>
    private string TempModFolder => IsNewFile
        ? Path.Combine(ARModFolder, ModFullName)
        : Path.Combine(AppData.LauncherConfig.TempModFolder, ModFullName);

    public string TempModSkudefFilePath => Path.Combine(TempModFolder, ModSkudefFileName);
    private readonly string _modFolder = string.Empty;
    /// <summary>
    /// With no folder given, whether from the version constructor or a null or empty argument,
    /// files resolve inside TempModFolder.
    /// </summary>
    private string ModFolder => string.IsNullOrEmpty(_modFolder) ? TempModFolder : _modFolder;
    private string ARModFolder => _isWorldBuilder ? AppData.LauncherConfig.ARWBFolder : AppData.LauncherConfig.ARModFolder;
    /// <summary>
    /// ModZstTempPath and GetModLyixTempPath throw InvalidOperationException for world builder
    /// mods.
    /// </summary>
    private string TempFolder => _isWorldBuilder ? throw new InvalidOperationException() : AppData.LauncherConfig.TempFolder;

    public ModFile(string modVersion, bool isWorldBuilder = false)
    {
        IsNewFile = true;

        ModVersion = modVersion;
        // For example, version "1.0" gives "Armor Rush_1.0", "Armor Rush_1.0.big" and
        // "AR_chs_1.0.big".
        ModFullName = ModName + "_" + ModVersion;

        ModBigFileName = ModFullName + ".big";
        ModLyiFileName = ModFullName + ".lyi";
        ModSkudefFileName = ModFullName + ".skudef";
        ModZstFileName = ModFullName + ".zst";

        // Only this constructor sets the language and misc names. In the folder constructor they
        // stay empty.
        ModCHSFileName = "AR_chs_" + ModVersion + ".big";
        ModENGFileName = "AR_eng_" + ModVersion + ".big";
        ModMiscFileName = "AR_misc_" + ModVersion + ".big";
        _isWorldBuilder = isWorldBuilder;
    }

    public ModFile(string modFolder, string modFileName, bool? isWorldBuilder = null)
    {
        IsNewFile = false;
        _modFolder = modFolder ?? string.Empty;

        ModFullName = modFileName;
        // Splits at the last underscore, so "Armor Rush_1.2m" gives name "Armor Rush" and version
        // "1.2m". With no underscore, or only one at index 0, both name and version are the whole
        // string.
        ModName = modFileName[..(modFileName.LastIndexOf('_') > 0 ? modFileName.LastIndexOf('_') : modFileName.Length)];
        ModVersion = modFileName[((modFileName.LastIndexOf('_') > 0 ? modFileName.LastIndexOf('_') + 1 : 0))..];

        ModSkudefFileName = ModFullName + ".skudef";
        ModBigFileName = ModFullName + ".big";
        ModLyiFileName = ModFullName + ".lyi";

        if (isWorldBuilder is null)
        {
            // Without an explicit flag, a version ending in "m" or "M" marks a world builder mod.
            _isWorldBuilder = ModVersion.ToLower().EndsWith('m');
        }
        else
        {
            _isWorldBuilder = (bool)isWorldBuilder;
        }
    }

    /// <summary>
    /// For example, ModName "Armor Rush", fromVersion "1.0" and ModVersion "1.1" give "Armor
    /// Rush_1.0_1.1.lyix".
    /// </summary>
    public string GetModLyixFileName(string fromVersion) => $"{ModName}_{fromVersion}_{ModVersion}.lyix";

    public string GetModLyixTempPath(string fromVersion) => Path.Combine(TempFolder, GetModLyixFileName(fromVersion));

    public bool GenerateTempSkudefFile()
    {
        if (!Directory.Exists(TempModFolder))
        {
            Directory.CreateDirectory(TempModFolder);
        }

        // File.OpenWrite does not truncate, so deleting first keeps a shorter new file free of old
        // trailing bytes. File.Delete does nothing when the file is absent.
        File.Delete(TempModSkudefFilePath);

        using var skudefWriter = new StreamWriter(File.OpenWrite(TempModSkudefFilePath));
        skudefWriter.WriteLine("mod-game 1.12");

        // The disabler archive takes the skybox's place, so the two are never both written.
        if (AppData.LauncherConfig.DisableSkyAndPatches)
        {
            var bigPath = Path.Combine(AppData.DefaultResourceFolder, "Disabler.big");
            skudefWriter.WriteLine("add-big {0}", bigPath);
        }
        else
        {
            var currentSkyBox = AppData.AllModData.SelectedSkyBox;
            // Skips a null skybox as well as an empty one.
            if (currentSkyBox is { IsEmpty: false })
            {
                skudefWriter.WriteLine("add-big {0}", currentSkyBox.SkyBoxFullPath);
            }
        }

        if (AppData.LauncherConfig.EnableHDShadow)
        {
            var bigPath = Path.Combine(AppData.DefaultResourceFolder, "HighResShadow.big");
            skudefWriter.WriteLine("add-big {0}", bigPath);
        }

        if (File.Exists(AppData.CustomConfigFilePath))
        {
            skudefWriter.WriteLine("add-config {0}", AppData.CustomConfigFilePath);
        }

        // Additional custom content
        if (AppData.AllModData.SelectedCustomContentPlayset != null)
        {
            foreach (var modData in AppData.AllModData.SelectedCustomContentPlayset.Items)
            {
                var path = modData.FilePath;
                // Inactive items, blank paths and missing files are skipped, and extensions other
                // than these three are ignored.
                if (modData.IsActive && !string.IsNullOrEmpty(path) && File.Exists(path))
                {
                    // The suffix match is case-sensitive, so ".BIG" is not added.
                    if (path.EndsWith(".big") || path.EndsWith(".lyi"))
                    {
                        skudefWriter.WriteLine("add-big {0}", path);
                    }
                    else if (path.EndsWith(".skudef"))
                    {
                        skudefWriter.WriteLine("add-config {0}", path);
                    }
                }
            }
        }

        // A patch is handled entirely here and returns before the new-file and skudef branches.
        if (IsPatch)
        {
            if (PatchMod is not null)
            {
                // Writes the base mod's skudef before referencing it, and passes up its missing
                // path on failure.
                if (!PatchMod.GenerateTempSkudefFile())
                {
                    MissingFilePath = PatchMod.MissingFilePath;
                    return false;
                }

                skudefWriter.WriteLine("add-config {0}", PatchMod.TempModSkudefFilePath);
            }

            // The .lyi is preferred over the .big. If neither exists, the .lyi path is reported
            // missing.
            if (File.Exists(ModLyiFilePath))
            {
                skudefWriter.WriteLine("add-big {0}", ModLyiFilePath);
            }
            else if (File.Exists(ModBigFilePath))
            {
                skudefWriter.WriteLine("add-big {0}", ModBigFilePath);
            }
            else
            {
                MissingFilePath = ModLyiFilePath;
                return false;
            }

            return true;
        }

        if (IsNewFile)
        {
            if (File.Exists(ModLyiFilePath))
            {
                skudefWriter.WriteLine("add-big {0}", ModLyiFilePath);
            }
            else if (File.Exists(ModBigFilePath))
            {
                skudefWriter.WriteLine("add-big {0}", ModBigFilePath);
            }
            else
            {
                MissingFilePath = ModLyiFilePath;
                return false;
            }

            // Only CHS and ENG add a language archive; every other language adds none.
            switch (AppData.LauncherConfig.GameLanguage)
            {
                case GameLang.CHS:
                    if (!string.IsNullOrEmpty(ModCHSFilePath) && File.Exists(ModCHSFilePath))
                    {
                        skudefWriter.WriteLine("add-big {0}", ModCHSFilePath);
                    }

                    break;
                case GameLang.ENG:
                    if (!string.IsNullOrEmpty(ModENGFilePath) && File.Exists(ModENGFilePath))
                    {
                        skudefWriter.WriteLine("add-big {0}", ModENGFilePath);
                    }

                    break;
            }

            // Unlike the language archives, the misc archive is written without an existence
            // check.
            skudefWriter.WriteLine("add-big {0}", ModMiscFilePath);

            return true;
        }

        // An existing mod is added through its own .skudef by reference.
        if (File.Exists(ModSkudefFilePath))
        {
            skudefWriter.WriteLine("add-config {0}", ModSkudefFilePath);
            return true;
        }

        MissingFilePath = ModSkudefFilePath;
        return false;
    }
}
