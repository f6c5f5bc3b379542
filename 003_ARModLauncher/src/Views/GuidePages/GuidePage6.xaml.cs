using System.Windows;
using System.Windows.Media.Animation;
using ARModLauncher.Models;

namespace ARModLauncher.Views.GuidePages;

/// <summary>
///    完成页面：保存设置并重启启动器
/// </summary>
public partial class GuidePage6 : BasePage
{
    public GuidePage6()
    {
        InitializeComponent();
    }

    private void GuidePage6_OnLoaded(object sender, RoutedEventArgs e)
    {
        Grid.Opacity = 0;
        ((Storyboard)Resources["GridFadeIn"]).Begin();
    }

    private void PrevStepButton_OnClick(object sender, RoutedEventArgs e)
    {
        var storyboard = (Storyboard)Resources["GridFadeOut"];
        storyboard.Completed += (_, _) => { ParentWindow?.NavigatePrevPage(); };
        storyboard.Begin();
    }

    private void FinishButton_OnClick(object sender, RoutedEventArgs e)
    {
        ParentWindow?.CloseWindow();
    }
}
