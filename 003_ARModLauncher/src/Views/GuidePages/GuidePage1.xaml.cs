using System.Windows;
using System.Windows.Media.Animation;
using ARModLauncher.Models;

namespace ARModLauncher.Views.GuidePages;

/// <summary>
///    语系选择页面
/// </summary>
public partial class GuidePage1 : BasePage
{
    private bool _isUIEnabled;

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
    
    public LauncherLang Chs => LauncherLang.CHS;
    public LauncherLang Eng => LauncherLang.ENG;

    public GuidePage1()
    {
        InitializeComponent();
        IsUIEnabled = false;
        DataContext = this;
        // Non-Chinese text uses 28 instead of the XAML default of 32.
        if (!IsChinese())
        {
            WelcomeBackText.FontSize = 28;
        }
    }
    
    private void GuidePage1_OnLoaded(object sender, RoutedEventArgs e)
    {
        var storyboard = (Storyboard)Resources["ShowLogoAnimation"];
        // Buttons stay disabled until the logo fade-in finishes.
        storyboard.Completed += (_, _) => { IsUIEnabled = true; };
        storyboard.Begin();
    }

    private void ChineseButton_Click(object sender, RoutedEventArgs e)
    {
        App.ChangeLanguage(LauncherLang.CHS);
        NextStep();
    }

    private void EnglishButton_Click(object sender, RoutedEventArgs e)
    {
        App.ChangeLanguage(LauncherLang.ENG);
        NextStep();
    }

    private void NextStep()
    {
        // Disabling the buttons during the fade-out stops a second click from starting another
        // navigation.
        IsUIEnabled = false;
        var storyboard = (Storyboard)Resources["GridFadeOut"];
        storyboard.Completed += (_, _) => { ParentWindow?.NavigateNextPage(); };
        storyboard.Begin();
    }

    private static bool IsChinese()
    {
        // A null resource culture counts as Chinese. Both "zh" and any "zh-*" name match,
        // case-insensitively.
        var cultureName = Properties.Resources.Culture?.Name ?? "zh";
        if (cultureName.StartsWith("zh-", StringComparison.OrdinalIgnoreCase))
            return true;
        if (cultureName.Equals("zh", StringComparison.OrdinalIgnoreCase))
            return true;
        return false;
    }
    
    private void SkipButton_Click(object sender, RoutedEventArgs e)
    {
        IsUIEnabled = false;
        var storyboard = (Storyboard)Resources["GridFadeOut"];
        storyboard.Completed += (_, _) => { ParentWindow?.SkipAllPage(); };
        storyboard.Begin();
    }
}
