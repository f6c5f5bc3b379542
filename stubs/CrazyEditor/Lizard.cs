// Stand-in for the native core CrazyEditor: the machine identifier sent with the licence requests.
using Microsoft.Win32;

namespace CrazyEditor;

public static class Lizard
{
    /// <summary>
    /// The machine's own id: the Windows MachineGuid, or /etc/machine-id elsewhere.
    /// </summary>
    public static string Uuid()
    {
        if (OperatingSystem.IsWindows())
        {
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid") as string ?? string.Empty;
        }

        return File.ReadAllText("/etc/machine-id").Trim();
    }
}
