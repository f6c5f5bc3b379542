using System.ComponentModel;
using System.Windows.Controls;
using ARModLauncher.Views;

namespace ARModLauncher.Models;

/// <summary>
/// A page of the first-run guide. GuideWindow sets <see cref="ParentWindow"/> when it shows the page.
/// </summary>
public class BasePage : Page, INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    public GuideWindow? ParentWindow { get; set; }

    protected void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
