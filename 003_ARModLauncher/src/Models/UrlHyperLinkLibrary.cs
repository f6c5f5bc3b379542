using System.Diagnostics;
using ARModLauncher.ViewModels;
using Microsoft.NodejsTools.SharedProject;

namespace ARModLauncher.Models;

/// <summary>
/// A named web link; its command opens the address in the default browser, unelevated.
/// </summary>
public class UrlHyperLinkLibrary
{
    public UrlHyperLinkLibrary(string name, string url)
    {
        Name = name;
        Url = url;
        NavigateCommand = new ActionCommand(() => new ProcessStartInfo
        {
            FileName = Url,
            UseShellExecute = true
        }.ShellExecuteUnElevated());
    }

    public string Name { get; }

    public string Url { get; }

    public System.Windows.Input.ICommand NavigateCommand { get; }
}
