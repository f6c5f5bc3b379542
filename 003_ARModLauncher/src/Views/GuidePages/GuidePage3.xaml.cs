/*
 * Third page of the setup guide, where the user picks and checks the game folder before moving on.
 * The path starts as the registry value and can be replaced by typing, by the file browser or by
 * the re-check button. ChangeBorderContent judges the path each time, fills the bound tip box,
 * shows or hides the Steam checkbox and sets UseDSoundDll and CanContinue. On the next step the
 * path is saved to the launcher config and, if it differs from the registry value, the app is
 * restarted with the path and language encoded in Options.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Text;
using Microsoft.Win32;
using Microsoft.NodejsTools.SharedProject;
using Panuon.UI.Silver;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using ARModLauncher.Models;
using ARModLauncher.Utils;
using HandyControl.Tools;
using MessageBox = System.Windows.Forms.MessageBox;
using Thread = System.Threading.Thread;

namespace ARModLauncher.Views.GuidePages;

public partial class GuidePage3 : BasePage
{
    /// <summary>
    /// Backing fields for the bound properties below; each setter raises OnPropertyChanged only
    /// when the value actually changes.
    /// </summary>
    private string _gamePath;
    private string _borderIcon;
    private string _borderTitle;
    private string _borderText;
    private bool _canContinue;
    private bool _isUIEnabled;

    public string GamePath
    {
        get => _gamePath;
        set
        {
            // Ordinal comparison, so a change in letter case alone still counts as new and
            // notifies.
            if (string.Equals(_gamePath, value, StringComparison.Ordinal)) return;
            _gamePath = value;
            OnPropertyChanged(nameof(GamePath));
        }
    } // 追踪用户输入

    public string BorderIcon
    {
        get => _borderIcon;
        set
        {
            if (string.Equals(_borderIcon, value, StringComparison.Ordinal)) return;
            _borderIcon = value;
            OnPropertyChanged(nameof(BorderIcon));
        }
    }
    public string BorderTitle
    {
        get => _borderTitle;
        set
        {
            if (string.Equals(_borderTitle, value, StringComparison.Ordinal)) return;
            _borderTitle = value;
            OnPropertyChanged(nameof(BorderTitle));
        }
    }
    public string BorderText
    {
        get => _borderText;
        set
        {
            if (string.Equals(_borderText, value, StringComparison.Ordinal)) return;
            _borderText = value;
            OnPropertyChanged(nameof(BorderText));
        }
    }
    
    public bool CanContinue
    {
        get => _canContinue;
        set
        {
            if (_canContinue == value) return;
            _canContinue = value;
            OnPropertyChanged(nameof(CanContinue));
        }
    }
    
    public bool IsUIEnabled
    {
        get => _isUIEnabled;
        set
        {
            if (_isUIEnabled == value) return;
            _isUIEnabled = value;
            OnPropertyChanged(nameof(IsUIEnabled));
        }
    }
    
    /// <summary>
    /// InitializeComponent must run first because ChangeBorderContent touches the named Border and
    /// CheckBoxSteamAppID elements. A missing registry value becomes an empty string, which the
    /// first check then shows as the error state.
    /// </summary>
    public GuidePage3()
    {
        InitializeComponent();
        GamePath = Ra3Utils.GetGamePathFromRegistry() ?? string.Empty; // 默认获取游戏路径
        CanContinue = false;
        IsUIEnabled = false;
        DataContext = this;

        ChangeBorderContent();
        
    }
    
    
    private void GuidePage3_OnLoaded(object sender, RoutedEventArgs e)
    {
        // The grid starts fully transparent and the controls stay disabled until the fade-in
        // storyboard completes.
        Grid.Opacity = 0;
        var storyboard = (Storyboard)Resources["GridFadeIn"];
        storyboard.Completed += (_, _) => { IsUIEnabled = true; };
        storyboard.Begin();
    }

    private void NextStepButton_OnClick(object sender, RoutedEventArgs e)
    {
        // The chosen path is stored in the launcher config before any restart decision.
        AppData.LauncherConfig.GamePath = GamePath;
        
        // The Steam AppID file is written only when the game needs one and the checkbox is ticked.
        // ChangeBorderContent ticks it by default in that case.
        if (Ra3Utils.DoesRA3NeedSteamAppID(GamePath))
        {
            if (CheckBoxSteamAppID.IsChecked.GetValueOrDefault())
                Ra3Utils.GenerateSteamAppID(GamePath);
        }

        // A path that differs from the registry value, including when the registry has none, leads
        // to a restart carrying the new setup values.
        if (GamePath != Ra3Utils.GetGamePathFromRegistry())
        {
            Options options = new()
            {
                RestartedAsAdmin = true,
                SetupGamePathBase64 = Convert.ToBase64String(Encoding.Default.GetBytes(Path.GetFullPath(GamePath))),
                SetupGameLanguage = AppData.LauncherConfig.GameLanguage == GameLang.ENG ? "english" : "chinese_t"
            };

            EntryPoint.Restart(options, true);
        }

        // Controls are disabled while the fade-out runs, and navigation happens only once it
        // completes.
        IsUIEnabled = false;
        var storyboard = (Storyboard)Resources["GridFadeOut"];
        storyboard.Completed += (_, _) => { ParentWindow?.NavigateNextPage(); };
        storyboard.Begin();
    }

    private void PrevStepButton_OnClick(object sender, RoutedEventArgs e)
    {
        IsUIEnabled = false;
        var storyboard = (Storyboard)Resources["GridFadeOut"];
        storyboard.Completed += (_, _) => { ParentWindow?.NavigatePrevPage(); };
        storyboard.Begin();
    }

    /// <summary>
    /// Opens the step tutorial address with the "open" verb through
    /// SystemUtility.ShellExecuteUnElevated.
    /// </summary>
    private void Hyperlink_OnClick(object sender, RoutedEventArgs e)
    {
        ProcessStartInfo info = new()
        {
            FileName = AppData.GuideStep2TutorialUrl,
            Verb = "open"
        };
        SystemUtility.ShellExecuteUnElevated(info);
    }

    private void TextBoxGamePath_OnTextChanged(object sender, TextChangedEventArgs e)
    {
        ChangeBorderContent();
    }

    /// <summary>
    /// The branches are checked in order. A valid path that needs a Steam AppID takes the first
    /// branch and gets UseDSoundDll set to false, even if the DSound check would also match. An
    /// invalid path leaves UseDSoundDll untouched and blocks continuing.
    /// </summary>
    private void ChangeBorderContent()
    {
        if (Ra3Utils.IsRA3PathValid(GamePath))
        {
            
            if (Ra3Utils.DoesRA3NeedSteamAppID(GamePath))
            {
                BorderIcon = "\uE946";
                BorderTitle = Properties.Resources.Message_GameVersionSteamTitle;
                BorderText = Properties.Resources.Message_GameVersionSteamDesc;
                Border.Style = ResourceHelper.GetResource<Style>("BorderTipInfo");
                CheckBoxSteamAppID.Visibility = Visibility.Visible;
                CheckBoxSteamAppID.IsChecked = true;
                // The Steam case turns the DSound option off; only the second branch turns it on.
                AppData.LauncherConfig.UseDSoundDll = false;
            }
            else if (Ra3Utils.DoesRA3NeedDSoundDll(GamePath))
            {
                BorderIcon = "\uE946";
                BorderTitle = Properties.Resources.Message_GameVersionOriginTitle;
                BorderText = Properties.Resources.Message_GameVersionOriginDesc;
                Border.Style = ResourceHelper.GetResource<Style>("BorderTipWarning");
                AppData.LauncherConfig.UseDSoundDll = true;
                CheckBoxSteamAppID.Visibility = Visibility.Hidden;
            }
            else
            {
                BorderIcon = "\uE930";
                BorderTitle = Properties.Resources.XAMLGuideStep2BorderTitleSuccess;
                BorderText = Properties.Resources.XAMLGuideStep2BorderTextSuccess;
                Border.Style = ResourceHelper.GetResource<Style>("BorderTipSuccess");
                CheckBoxSteamAppID.Visibility = Visibility.Hidden;
                AppData.LauncherConfig.UseDSoundDll = false;
            }

            CanContinue = true;
            return;
        }

        BorderIcon = "\uEA39";
        BorderTitle = Properties.Resources.XAMLGuideStep2BorderTitleError;
        BorderText = Properties.Resources.XAMLGuideStep2BorderTextError;
        CanContinue = false;
        Border.Style = ResourceHelper.GetResource<Style>("BorderTipDanger");
        CheckBoxSteamAppID.Visibility = Visibility.Hidden;
    }

    private void ButtonBrowse_OnClick(object sender, RoutedEventArgs e)
    {
        OpenFileDialog dialog = new()
        {
            DefaultExt = "RA3.exe",
            Filter = Properties.Resources.Option_RA3AllFiles
        };

        if (dialog.ShowDialog().GetValueOrDefault())
        {
            // The folder holding the picked file is used as the game path. For example, picking
            // C:\Games\RA3\RA3.exe gives C:\Games\RA3, which passes only if RA3.exe exists there.
            var ra3Dir = Directory.GetParent(dialog.FileName)?.FullName;
            if (ra3Dir == null || !File.Exists(Path.Combine(ra3Dir, "RA3.exe")))
            {
                App.ShowMessageBox(Properties.Resources.Option_InvalidPathway, Properties.Resources.Error_General, MessageBoxIcon.Error);
                App.LogError($"Selected new RA3 Path is invalid: {ra3Dir}");
                return;
            }

            GamePath = ra3Dir;
        }

        // Runs even when the dialog is cancelled or the path is rejected, so the tip box is
        // redrawn for the current GamePath.
        ChangeBorderContent();
    }

    private void ButtonReCheck_OnClick(object sender, RoutedEventArgs e)
    {
        // Reloads the registry path, using an empty string when none is found.
        GamePath = Ra3Utils.GetGamePathFromRegistry() ?? string.Empty;
    }

    private void SkipButton_Click(object sender, RoutedEventArgs e)
    {
        // Unlike the other navigation buttons, Skip leaves IsUIEnabled as it is while the fade-out
        // runs.
        var storyboard = (Storyboard)Resources["GridFadeOut"];
        storyboard.Completed += (_, _) => { ParentWindow?.SkipAllPage(); };
        storyboard.Begin();
    }
}
