/*
 * Two-state visibility flag, where Show is 0 and Hidden is 1.
 */
namespace ARModLauncher.ViewModels;

internal enum SimpleStatus
{
    Show,
    Hidden
}
