/*
 * Models for custom content entries and the playsets that order them. CustomContentConfig is the
 * JSON-backed descriptor of one entry, with test defaults that deserialized values replace.
 * CustomContentData copies a config into bindable properties, puts placeholder text in place of
 * empty descriptions, and raises change events for derived properties such as FullName,
 * DisplayName and IsNotFirst/IsNotLast whenever their sources change. Each data item keeps a
 * reference to its owning CustomContentPlayset and its own position in that playset's Items.
 * MoveUp and MoveDown rely on that stored Index matching the real position, and they update both
 * swapped items to keep it so.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;

using ARModLauncher.Utils;
using ARModLauncher.ViewModels;
using System.Text.Json.Serialization;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization.Metadata;

namespace ARModLauncher.Models
{
    // 自定义选项
    public class CustomContentConfig : JSONSettings<CustomContentConfig>
    {
        public string Id { get; set; }

        public string Version { get; set; }

        public string DisplayName_CN { get; set; }

        public string DisplayName_EN { get; set; }

        public string FilePath { get; set; }

        public string Desc_CN { get; set; }

        public string Desc_EN { get; set; }

        /// <summary>
        /// Computed from Id and Version, so it is left out of the JSON; for the defaults it reads
        /// "Test Module_1.0".
        /// </summary>
        [JsonIgnore]
        public string FullName
        {
            get { return this.Id + "_" + this.Version; }
        }

        /// <summary>
        /// These values stand only until the JSON base fills in loaded values; an empty FilePath
        /// and empty descriptions are the starting state.
        /// </summary>
        public CustomContentConfig() : base()
        {
            Id = "Test Module";
            Version = "1.0";
            DisplayName_CN = "测试模块";
            DisplayName_EN = "Test Module";
            FilePath = "";
            Desc_CN = "";
            Desc_EN = "";
        }

        public override String ToString()
        {
            // Serializes the public settable properties; FullName is skipped because of
            // JsonIgnore.
            return JsonSerializer.Serialize<CustomContentConfig>(this);
        }
    }

    /// <summary>
    /// Bindable view of one content entry inside a playset, whose Index must equal its position in
    /// parent.Items for the move commands and the IsNotFirst/IsNotLast flags to be correct.
    /// </summary>
    public class CustomContentData : INotifyPropertyChanged
    {
        private string _id;
        private string _version;
        private string _displayName_cn;
        private string _displayName_en;
        private string _displayDesc_cn;
        private string _displayDesc_en;
        private string _filePath;
        private int _index;
        public CustomContentPlayset parent;

        public string Id
        {
            get { return _id; }
            set
            {
                // Ordinal comparison, so a value that differs only in case still counts as a
                // change, while an identical value raises no events.
                if (String.Equals(_id, value, StringComparison.Ordinal))
                {
                    return;
                }
                _id = value;
                // FullName is derived from Id, so listeners bound to it must be told as well.
                RaisePropertyChanged("FullName");
                RaisePropertyChanged("Id");
            }
        }

        public string Version
        {
            get { return _version; }
            set
            {
                if (String.Equals(_version, value, StringComparison.Ordinal))
                {
                    return;
                }
                _version = value;
                RaisePropertyChanged("FullName");
                // Version feeds both FullName and VersionText ("1.0" becomes "v1.0").
                RaisePropertyChanged("VersionText");
                RaisePropertyChanged("Version");
            }
        }

        public string DisplayName_CN
        {
            get { return _displayName_cn; }
            set
            {
                if (String.Equals(_displayName_cn, value, StringComparison.Ordinal))
                {
                    return;
                }
                _displayName_cn = value;
                // DisplayName picks between the two language variants, so either variant changing
                // must refresh it.
                RaisePropertyChanged("DisplayName");
                RaisePropertyChanged("DisplayName_CN");
            }
        }

        public string DisplayName_EN
        {
            get { return _displayName_en; }
            set
            {
                if (String.Equals(_displayName_en, value, StringComparison.Ordinal))
                {
                    return;
                }
                _displayName_en = value;
                RaisePropertyChanged("DisplayName");
                RaisePropertyChanged("DisplayName_EN");
            }
        }

        public string DisplayDesc_CN
        {
            get { return _displayDesc_cn; }
            set
            {
                if (String.Equals(_displayDesc_cn, value, StringComparison.Ordinal))
                {
                    return;
                }
                _displayDesc_cn = value;
                RaisePropertyChanged("DisplayDesc");
                RaisePropertyChanged("DisplayDesc_CN");
            }
        }

        public string DisplayDesc_EN
        {
            get { return _displayDesc_en; }
            set
            {
                if (String.Equals(_displayDesc_en, value, StringComparison.Ordinal))
                {
                    return;
                }
                _displayDesc_en = value;
                RaisePropertyChanged("DisplayDesc");
                RaisePropertyChanged("DisplayDesc_EN");
            }
        }

        public string FilePath
        {
            get { return _filePath; }
            set
            {
                if (String.Equals(_filePath, value, StringComparison.Ordinal))
                {
                    return;
                }
                _filePath = value;
                RaisePropertyChanged("FilePath");
            }
        }

        public int Index
        {
            get { return _index; }
            set
            {
                if (_index == value)
                {
                    return;
                }
                _index = value;
                // Both boundary flags depend on Index, so they are re-announced whenever it moves.
                RaisePropertyChanged("IsNotFirst");
                RaisePropertyChanged("IsNotLast");
                RaisePropertyChanged("Index");
            }
        }

        public bool IsNotFirst
        {
            get { return Index > 0; }
        }

        public bool IsNotLast
        {
            // Reads the parent's current count on every access, but a change notification for this
            // flag is raised only from the Index setter, not when Items grows or shrinks.
            get { return Index < parent.Items.Count - 1; }
        }

        private bool _isActive;

        public bool IsActive
        {
            get { return _isActive; }
            set 
            {
                if (_isActive == value)
                {
                    return;
                }
                _isActive = value;
                RaisePropertyChanged("IsActive");
            }
        }

        public string FullName
        {
            get { return this.Id + "_" + this.Version; }
        }

        public string VersionText
        {
            get { return "v" + this.Version; }
        }

        public string DisplayName
        {
            // The launcher language is read each time the property is read; CHS picks the Chinese
            // text and any other language picks English. Switching language raises no event from
            // this class.
            get { return AppData.LauncherConfig.LauncherLanguage == LauncherLang.CHS ? DisplayName_CN : DisplayName_EN; }
        }

        public string DisplayDesc
        {
            get { return AppData.LauncherConfig.LauncherLanguage == LauncherLang.CHS ? DisplayDesc_CN : DisplayDesc_EN; }
        }

        public ActionCommand MoveUpPlaysetItem { get; }

        public ActionCommand MoveDownPlaysetItem { get; }

        public CustomContentData(CustomContentConfig cfg, bool isActive, CustomContentPlayset playset, int index)
        {
            // parent is assigned first so that IsNotLast can be read as soon as Index is set.
            this.parent = playset;

            // With index 0 the setter returns early, because the field already holds 0.
            this.Index = index;
            this.Id = cfg.Id;
            this.Version = cfg.Version;
            this.DisplayName_CN = cfg.DisplayName_CN;
            this.DisplayName_EN = cfg.DisplayName_EN;
            // Null or empty descriptions are replaced by a fixed placeholder in each language, so
            // DisplayDesc is never blank for an entry built here.
            if (String.IsNullOrEmpty(cfg.Desc_CN))
            {
                this.DisplayDesc_CN = "暂无说明";
            }
            else
            {
                this.DisplayDesc_CN = cfg.Desc_CN;
            }
            if (String.IsNullOrEmpty(cfg.Desc_EN))
            {
                this.DisplayDesc_EN = "No description yet";
            }
            else
            {
                this.DisplayDesc_EN = cfg.Desc_EN;
            }
            this.FilePath = cfg.FilePath;
            this.IsActive = isActive;

            this.MoveUpPlaysetItem = new ActionCommand(MoveUp);
            this.MoveDownPlaysetItem = new ActionCommand(MoveDown);
        }

        public override String ToString()
        {
            return JsonSerializer.Serialize<CustomContentData>(this);
        }

        // Move an item in the playset LIST a position upwards or downwards
        #region Move items in Playset
        public void MoveUp()
        {
            // Remove finds this item by reference equality, since the class does not override
            // Equals.
            var itemsList = parent.Items;
            if (itemsList == null)
            {
                return;
            }
            // The first item cannot move up, and an Index past the end of the list is ignored.
            if (Index <= 0 || Index >= itemsList.Count)
            {
                return;
            }
            // Example: with four items and Index 2, removing and inserting at 1 puts this item at
            // position 1. Index becomes 1, and the item now at position 2 (the one that used to be
            // at 1) has its Index raised to 2.
            itemsList.Remove(this);
            itemsList.Insert(Index - 1, this);
            Index--;
            itemsList[Index + 1].Index++;
        }

        public void MoveDown()
        {
            var itemsList = parent.Items;
            if (itemsList == null)
            {
                return;
            }
            // The last item (Index equal to Count - 1) cannot move down.
            if (Index < 0 || Index >= itemsList.Count - 1)
            {
                return;
            }
            // Example: with four items and Index 1, after removal three remain, and inserting at 2
            // places this item after its old neighbour. Index becomes 2, and the neighbour now at
            // position 1 has its Index lowered from 2 to 1.
            itemsList.Remove(this);
            itemsList.Insert(Index + 1, this);
            Index++;
            itemsList[Index - 1].Index--;
        }
        #endregion

        public event PropertyChangedEventHandler? PropertyChanged;
        public void RaisePropertyChanged(String propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// Pairs a content name with an active flag; because it is a record, two settings are equal
    /// when both fields match.
    /// </summary>
    public record CustomContentSetting
    {
        private string _name;
        private bool _active;

        public string Name { get => _name; set => _name = value; }
        public bool Active { get => _active; set => _active = value; }

        public CustomContentSetting(string name, bool active)
        {
            Name = name;
            Active = active;
        }
    }

    public class CustomContentPlayset
    {
        public string Name { get; set; }
        /// <summary>
        /// Items is the list that every CustomContentData in this playset indexes into and
        /// reorders.
        /// </summary>
        public ObservableCollection<CustomContentData> Items { get; set; }
        public CustomContentPlayset(string name)
        {
            this.Name = name;
            this.Items = new ObservableCollection<CustomContentData>();
        }

        public CustomContentPlayset(string name, ObservableCollection<CustomContentData> items)
        {
            this.Name = name;
            // The passed collection is stored as is, not copied, so later changes through either
            // reference affect the same list.
            this.Items = items;
        }
    }
}
