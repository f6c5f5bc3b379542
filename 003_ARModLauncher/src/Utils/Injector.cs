using System;
using System.Diagnostics;
using System.IO;

namespace ARModLauncher.Utils;

/// <summary>
/// Finds the running game for the DLL injection. The injection itself is done by native payloads
/// loaded through EasyHook, host programs that are not part of this build: here nothing is
/// injected.
/// </summary>
internal static class Injector
{
    private static bool? _easyHookFound;

    /// <summary>
    /// Looks once for the EasyHook library among the tools and logs whether it is there.
    /// </summary>
    public static bool TryGetEasyHook()
    {
        if (_easyHookFound is null)
        {
            _easyHookFound = File.Exists(Path.Combine(ProcessWrapper.ToolsPath, "EasyHook.dll"));
            App.Log(_easyHookFound.Value
                ? "EasyHook found in " + ProcessWrapper.ToolsPath
                : "EasyHook not found in " + ProcessWrapper.ToolsPath + ", no DLL will be injected");
        }

        return _easyHookFound.Value;
    }

    /// <summary>
    /// The first running game process (ra3_1.12.game), or null. The other processes looked at are
    /// disposed.
    /// </summary>
    public static Process? FindFirstRa3Process()
    {
        Process? found = null;
        foreach (var process in Process.GetProcesses())
        {
            if (found is null && process.ProcessName.StartsWith("ra3_1.12", StringComparison.OrdinalIgnoreCase))
            {
                found = process;
            }
            else
            {
                process.Dispose();
            }
        }

        return found;
    }
}
