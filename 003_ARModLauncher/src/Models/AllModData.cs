/*
 * Holds the launcher's lists of discovered mods, world builder mods, sky boxes and custom content
 * playsets, along with the current selection in each, and raises PropertyChanged whenever one of
 * them is replaced. Initialize fills everything from ModManager and restores the selections by
 * name from LauncherConfig. The selection setters write the chosen name back to the config
 * straight away. Playsets are rebuilt from the saved config on load and written back only by
 * SaveCustomContents. SelectedLaunchMod is computed from SelectedMod, the current SP mode and the
 * ARCrates or ARCampaign sub mod lists, so changes to any of these also raise its notification.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using ARModLauncher.Utils;

namespace ARModLauncher.Models;

internal partial class AllModData : INotifyPropertyChanged
{
    private IReadOnlyList<ModFile> _AllMods;
    private ModFile? _SelectedMod;
    private IReadOnlyList<ModFile> _AllARCratesMods;
    /// <summary>
    /// Backs AllARCratesSupportVersions, which holds the PatchModFullName of each ARCrates sub mod
    /// in list order; the ARCampaign field below works the same way.
    /// </summary>
    private IReadOnlyList<string> _AllARCratesSupportMods;
    private IReadOnlyList<ModFile> _AllARCampaignMods;
    private IReadOnlyList<string> _AllARCampaignSupportMods;
    private IReadOnlyList<CustomContentConfig> _AllCustomContents;
    private IReadOnlyList<CustomContentPlayset> _AllCustomContentPlaysets;
    private CustomContentPlayset? _SelectedCustomContentPlayset;
    private IReadOnlyList<ModFile> _AllWBMods;
    private static ModFile? _SelectedWBMod;
    private IReadOnlyList<SkyBoxFile> _AllSkyBoxes;
    private SkyBoxFile? _SelectedSkyBox;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Read from AppData on every access and may be null, which is why the selection setters check
    /// it before writing.
    /// </summary>
    private LauncherConfig? LauncherConfig => AppData.LauncherConfig;

    public IReadOnlyList<ModFile> AllMods
    {
        get => _AllMods;
        set
        {
            // object.Equals compares these lists by reference, so assigning any new list raises
            // the event, even one with the same contents.
            if (Equals(AllMods, value))
                return;
            _AllMods = value;
            OnPropertyChanged();
        }
    }
    public ModFile? SelectedMod
    {
        get => _SelectedMod;
        set
        {
            if (Equals(_SelectedMod, value))
                return;
            _SelectedMod = value;
            // SelectedLaunchMod is derived from SelectedMod, so bindings to it are told to refresh
            // as well.
            OnPropertyChanged(nameof(SelectedLaunchMod));
            OnPropertyChanged();
            // A cleared selection is stored as an empty string, so the next InitMods finds no
            // match and falls back to the first mod.
            if (LauncherConfig != null)
                LauncherConfig.SelectedModName =
                    value == null ? string.Empty : value.ModFullName;
        }
    }

    public ModFile? SelectedLaunchMod
    {
        get
        {
            if (SelectedMod != null)
            {
                // In Crates or Campaign mode, a sub mod whose PatchModFullName equals the selected
                // mod's ModFullName replaces it. For example, if mod A is selected and a crates
                // sub mod patches A, that sub mod is returned with PatchMod set to A. Each read
                // sets PatchMod again. Other modes, or no match, return SelectedMod itself.
                switch (LauncherConfig.SelectedSpMode)
                {
                    case ARSpMode.Crates:
                        ModFile? crateMod = AllARCratesMods.FirstOrDefault(modFile =>
                        modFile.PatchModFullName == SelectedMod.ModFullName
                        );
                        if (crateMod != null)
                        {
                            crateMod.PatchMod = SelectedMod;
                            return crateMod;
                        }
                        break;
                    case ARSpMode.Campaign:
                        ModFile? campaignMod = AllARCampaignMods.FirstOrDefault(modFile =>
                        modFile.PatchModFullName == SelectedMod.ModFullName
                        );
                        if (campaignMod != null)
                        {
                            campaignMod.PatchMod = SelectedMod;
                            return campaignMod;
                        }
                        break;
                    default:
                        break;
                }
            }
            return SelectedMod;
        }
    }

    public IReadOnlyList<ModFile> AllARCratesMods
    {
        get => _AllARCratesMods;
        set
        {
            if (Equals(AllARCratesMods, value))
                return;
            _AllARCratesMods = value;
            // SelectedLaunchMod searches this list, so replacing it can change which mod gets
            // launched.
            OnPropertyChanged(nameof(SelectedLaunchMod));
            OnPropertyChanged();
        }
    }
    public IReadOnlyList<string> AllARCratesSupportVersions
    {
        get => _AllARCratesSupportMods;
        set
        {
            if (Equals(AllARCratesSupportVersions, value))
                return;
            _AllARCratesSupportMods = value;
            OnPropertyChanged();
        }
    }

    public IReadOnlyList<ModFile> AllARCampaignMods
    {
        get => _AllARCampaignMods;
        set
        {
            if (Equals(AllARCampaignMods, value))
                return;
            _AllARCampaignMods = value;
            OnPropertyChanged(nameof(SelectedLaunchMod));
            OnPropertyChanged();
        }
    }
    public IReadOnlyList<string> AllARCampaignSupportVersions
    {
        get => _AllARCampaignSupportMods;
        set
        {
            if (Equals(AllARCampaignSupportVersions, value))
                return;
            _AllARCampaignSupportMods = value;
            OnPropertyChanged();
        }
    }

    public IReadOnlyList<CustomContentConfig> AllCustomContents
    {
        get => _AllCustomContents;
        set
        {
            if (Equals(AllCustomContents, value))
                return;
            _AllCustomContents = value;
            OnPropertyChanged();
        }
    }
    public IReadOnlyList<CustomContentPlayset> AllCustomContentPlaysets
    {
        get => _AllCustomContentPlaysets;
        set
        {
            if (Equals(AllCustomContentPlaysets, value))
                return;
            _AllCustomContentPlaysets = value;
            OnPropertyChanged();
        }
    }
    public CustomContentPlayset? SelectedCustomContentPlayset
    {
        get => _SelectedCustomContentPlayset;
        set
        {
            if (Equals(_SelectedCustomContentPlayset, value))
                return;
            _SelectedCustomContentPlayset = value;
            OnPropertyChanged();
        }
    }

    public IReadOnlyList<ModFile> AllWBMods
    {
        get => _AllWBMods;
        set
        {
            if (Equals(AllWBMods, value))
                return;
            _AllWBMods = value;
            OnPropertyChanged();
        }
    }
    public ModFile? SelectedWBMod
    {
        get => _SelectedWBMod;
        set
        {
            if (Equals(_SelectedWBMod, value))
                return;
            _SelectedWBMod = value;
            OnPropertyChanged();
            if (LauncherConfig != null)
                LauncherConfig.SelectedWBModName =
                    value == null ? string.Empty : value.ModFullName;
        }
    }

    public IReadOnlyList<SkyBoxFile> AllSkyBoxes
    {
        get => _AllSkyBoxes;
        set
        {
            if (Equals(AllSkyBoxes, value))
                return;
            _AllSkyBoxes = value;
            OnPropertyChanged();
        }
    }
    public SkyBoxFile? SelectedSkyBox
    {
        get => _SelectedSkyBox;
        set
        {
            if (Equals(_SelectedSkyBox, value))
                return;
            _SelectedSkyBox = value;
            OnPropertyChanged();
            if (LauncherConfig != null)
                LauncherConfig.SelectedSkyBoxName =
                    value == null ? string.Empty : value.SkyBoxFileName;
        }
    }

    /// <summary>
    /// Each assignment goes through its setter and raises PropertyChanged. Assigning null to a
    /// selection that is already null returns early, so constructing the object never clears the
    /// names saved in LauncherConfig.
    /// </summary>
    public AllModData()
    {
        AllMods = new List<ModFile>();
        SelectedMod = null;
        AllWBMods = new List<ModFile>();
        SelectedWBMod = null;
        AllSkyBoxes = new List<SkyBoxFile>();
        SelectedSkyBox = null;
        AllARCratesMods = new List<ModFile>();
        AllARCratesSupportVersions = new List<string>();
        AllARCampaignMods = new List<ModFile>();
        AllARCampaignSupportVersions = new List<string>();
        AllCustomContents = new List<CustomContentConfig>();
        AllCustomContentPlaysets = new List<CustomContentPlayset>();
    }

    public void Initialize()
    {
        InitMods();
        InitSkyBoxes();
        InitCustomContents();
    }

    public void InitMods()
    {
        // The config's ModFullName values are matched against the combined results from the
        // document folder, the AR mod folder and the world builder folder. Concat is lazy, so the
        // sequence is enumerated once by each of the two Where filters below.
        var allModVersions = ModManager.GetAllModVersions(AppData.DocumentModPath)
            .Concat(
            ModManager.GetAllModVersions(LauncherConfig.ARModFolder, false)
            ).Concat(ModManager.GetAllModVersions(LauncherConfig.ARWBFolder, true));
        
        AllMods = allModVersions.Where(mod => !mod.IsWorldBuilder).ToArray();
        // Restores the saved selection by name. If nothing matches, the first mod is used, and the
        // setter then writes that mod's name back to the config. An empty list leaves the
        // selection null.
        SelectedMod = AllMods.FirstOrDefault(mod => mod.ModFullName == LauncherConfig.SelectedModName) ?? AllMods.FirstOrDefault();
        // Runs after SelectedMod is set. Replacing the sub mod lists raises SelectedLaunchMod
        // again, so it is worked out against the new lists.
        InitSubMods();

        AllWBMods = allModVersions.Where(mod => mod.IsWorldBuilder).ToArray();
        SelectedWBMod = AllWBMods.FirstOrDefault(mod => mod.ModFullName == LauncherConfig.SelectedWBModName) ?? AllWBMods.FirstOrDefault();
    }


    public void InitSubMods()
    {
        AllARCratesMods = ModManager.GetAllSubModVersions("ARCrates");
        // The null-forgiving operator assumes every sub mod returned for these names carries a
        // PatchModFullName.
        AllARCratesSupportVersions = AllARCratesMods.Select(mod => mod.PatchModFullName!).ToArray();
        AllARCampaignMods = ModManager.GetAllSubModVersions("ARCampaign");
        AllARCampaignSupportVersions = AllARCampaignMods.Select(mod => mod.PatchModFullName!).ToArray();
    }

    public void InitSkyBoxes()
    {
        // The list is rebuilt with a single entry whose file name is empty, so a saved empty
        // SelectedSkyBoxName matches it.
        AllSkyBoxes = new List<SkyBoxFile>() { new SkyBoxFile(Properties.Resources.Option_GameDisplaySkyboxNone, "", true) };
        SelectedSkyBox = AllSkyBoxes.FirstOrDefault(mod => mod.SkyBoxFileName == LauncherConfig.SelectedSkyBoxName) ?? AllSkyBoxes.FirstOrDefault();
    }

    public void InitCustomContents()
    {
        var playsets = new List<CustomContentPlayset>();
        AllCustomContents = ModManager.GetAllCustomContentConfigs();
        // Each saved playset is rebuilt in two passes. First, saved entries whose name still
        // matches a known config are added in saved order with their Active flag, and names with
        // no match are dropped. Then every config not yet used is appended as inactive. Example:
        // with configs A, B and C, and saved entries B (active), Z and A (inactive), the result is
        // B at 0 active, A at 1 inactive and C at 2 inactive.
        foreach (var pair in LauncherConfig.CustomContentPlaysets)
        {
            ObservableCollection<CustomContentData> items = new();
            var play = new CustomContentPlayset(pair.Key, items);
            int pos = 0;
            List<CustomContentConfig> contents = new List<CustomContentConfig>();
            foreach (var cfgPair in pair.Value)
            {
                var content = AllCustomContents.FirstOrDefault(x=>x.FullName == cfgPair.Name);
                if (content != null)
                {
                    // A name saved twice adds the same config twice here; SaveCustomContents keeps
                    // only the first of these.
                    items.Add(new CustomContentData(content, cfgPair.Active, play, pos));
                    pos += 1;
                    contents.Add(content);
                }
            }
            // Except uses default equality on the config objects. That works here because both
            // sides come from the same AllCustomContents instances.
            foreach(var item in AllCustomContents.Except(contents))
            {
                items.Add(new CustomContentData(item, false, play, pos));
                pos += 1;
            }
            playsets.Add(play);
        }
        AllCustomContentPlaysets = playsets;
        // Selects the first rebuilt playset, or null if the config has none.
        SelectedCustomContentPlayset = playsets.FirstOrDefault();
    }


    public void AddNewPlayset(string name)
    {
        // If a playset with this name already exists, nothing happens, which also keeps the
        // dictionary keys unique in SaveCustomContents.
        if (!AllCustomContentPlaysets.Any(x => x.Name == name))
        {
            CustomContentPlayset play = new(name);
            int pos = 0;
            foreach (var item in AllCustomContents)
            {
                // A new playset lists every known config as inactive, with consecutive positions
                // from 0.
                play.Items.Add(new CustomContentData(item, false, play, pos));
                pos += 1;
            }

            // Builds a new list instead of adding to the old one, so the setter's reference check
            // sees a change and notifies bindings.
            AllCustomContentPlaysets = AllCustomContentPlaysets.Concat([play]).ToList();
            SelectedCustomContentPlayset = play;
        }
    }

    /// <summary>
    /// Only playsets are written here; the mod, world builder and sky box selections are already
    /// stored by their setters.
    /// </summary>
    public void SaveToConfig()
    {
        SaveCustomContents();
    }

    public void SaveCustomContents()
    {
        Dictionary<string, IList<CustomContentSetting>> playsetSettings = new Dictionary<string, IList<CustomContentSetting>>();
        foreach (var playset in AllCustomContentPlaysets)
        {
            List<CustomContentSetting> items = new List<CustomContentSetting>();
            HashSet<string> set = new HashSet<string>();
            foreach (var item in playset.Items) 
            {
                // HashSet.Add returns false for a FullName already seen, so only the first
                // occurrence is kept, in the playset's item order.
                if (set.Add(item.FullName))
                {
                    items.Add(new CustomContentSetting(item.FullName, item.IsActive));
                }
            }

            // Dictionary.Add throws if two playsets share a name.
            playsetSettings.Add(playset.Name, items);
        }

        // Replaces the whole saved playset map, so playsets that are no longer in
        // AllCustomContentPlaysets are removed from the config.
        LauncherConfig.CustomContentPlaysets = playsetSettings;
    }
}
