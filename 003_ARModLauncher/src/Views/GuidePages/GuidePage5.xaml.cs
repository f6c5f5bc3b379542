using System.Windows;
using System.Windows.Media.Animation;
using ARModLauncher.Models;

namespace ARModLauncher.Views.GuidePages;

/// <summary>
///    第四步：4GB 补丁页面
/// </summary>
public partial class GuidePage5 : BasePage
{
    public GuidePage5()
    {
        InitializeComponent();
        // The patch is recommended, so the box starts ticked.
        CheckBox4GBPatch.IsChecked = true;
    }

    private void GuidePage5_OnLoaded(object sender, RoutedEventArgs e)
    {
        Grid.Opacity = 0;
        ((Storyboard)Resources["GridFadeIn"]).Begin();
    }

    private void NextStepButton_OnClick(object sender, RoutedEventArgs e)
    {
        // The game is patched (or restored) only when the choice differs from its current state.
        var gamePath = AppData.LauncherConfig.GamePath;
        var install = CheckBox4GBPatch.IsChecked.GetValueOrDefault();
        if (Ra3Utils.IsRA3PathValid(gamePath) && install != Game4GBPatchInstaller.CheckGamePatch(gamePath))
        {
            Game4GBPatchInstaller.InstallGamePatch(gamePath, install);
        }

        var storyboard = (Storyboard)Resources["GridFadeOut"];
        storyboard.Completed += (_, _) => { ParentWindow?.NavigateNextPage(); };
        storyboard.Begin();
    }

    private void PrevStepButton_OnClick(object sender, RoutedEventArgs e)
    {
        var storyboard = (Storyboard)Resources["GridFadeOut"];
        storyboard.Completed += (_, _) => { ParentWindow?.NavigatePrevPage(); };
        storyboard.Begin();
    }

    private void SkipButton_Click(object sender, RoutedEventArgs e)
    {
        var storyboard = (Storyboard)Resources["GridFadeOut"];
        storyboard.Completed += (_, _) => { ParentWindow?.SkipAllPage(); };
        storyboard.Begin();
    }
}
