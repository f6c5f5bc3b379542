using System.Windows;
using System.Windows.Media.Animation;
using ARModLauncher.Models;

namespace ARModLauncher.Views.GuidePages;

/// <summary>
///    第三步：说明页面
/// </summary>
public partial class GuidePage4 : BasePage
{
    public GuidePage4()
    {
        InitializeComponent();
    }

    private void GuidePage4_OnLoaded(object sender, RoutedEventArgs e)
    {
        Grid.Opacity = 0;
        ((Storyboard)Resources["GridFadeIn"]).Begin();
    }

    private void NextStepButton_OnClick(object sender, RoutedEventArgs e)
    {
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
