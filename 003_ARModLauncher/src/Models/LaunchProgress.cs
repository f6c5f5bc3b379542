/*
 * Stages of a game launch, declared as launching, launched, game exited.
 */
namespace ARModLauncher.Models;

internal enum LaunchProgress
{
    Launching,
    Launched,
    GameExited
}
