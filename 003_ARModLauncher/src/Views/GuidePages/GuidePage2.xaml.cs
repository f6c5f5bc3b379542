/*
 * Second guide page that fades its grid in and fills the readme box from an RTF file in the
 * default resource folder. Either button first fades the grid out and then asks the parent window
 * to go to the next page or to skip all pages.
 */
using System.IO;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using ARModLauncher.Models;

namespace ARModLauncher.Views.GuidePages;

public partial class GuidePage2 : BasePage
{
    public GuidePage2()
    {
        InitializeComponent();
    }
    
    
    private void GuidePage2_OnLoaded(object sender, RoutedEventArgs e)
    {
        // The page starts transparent so it never shows at full opacity before the fade-in begins.
        Grid.Opacity = 0;
        ((Storyboard)Resources["GridFadeIn"]).Begin();
        
        string filename;
        // The readme is always loaded in zh-CN, whatever language was chosen.
        var lang = "zh-CN";
        filename = $@"README.{lang}.rtf";
        // A missing file makes the FileStream constructor throw inside this Loaded handler.
        var path = Path.Combine(AppData.DefaultResourceFolder, filename);
        
        TextRange range = new(ReadmeTextBox.Document.ContentStart, ReadmeTextBox.Document.ContentEnd);

        using FileStream fStream = new(path, FileMode.Open);
        // Load replaces the whole document, because the range spans from its start to its end.
        range.Load(fStream, DataFormats.Rtf);
    }

    private void NextStepButton_OnClick(object sender, RoutedEventArgs e)
    {
        var storyboard = (Storyboard)Resources["GridFadeOut"];
        // Navigation waits for the fade-out's Completed event, and when ParentWindow is null
        // nothing navigates.
        storyboard.Completed += (_, _) => { ParentWindow?.NavigateNextPage(); };
        storyboard.Begin();
    }
    private void SkipButton_Click(object sender, RoutedEventArgs e)
    {
        var storyboard = (Storyboard)Resources["GridFadeOut"];
        storyboard.Completed += (_, _) => { ParentWindow?.SkipAllPage(); };
        storyboard.Begin();
    }
}
