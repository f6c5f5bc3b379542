/*
 * Raises PropertyChanged for AllModData, naming the calling member when no name is passed.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ARModLauncher.Models;

internal partial class AllModData
{
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
