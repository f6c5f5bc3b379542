// Stand-in for the unserved Microsoft.NodejsTools.SharedProject SystemUtility: starts programs, files and links without
// administrator rights, through the (unelevated) Windows shell when this process is elevated.
using System.Diagnostics;
using System.Security.Principal;

namespace Microsoft.NodejsTools.SharedProject;

public static class SystemUtility
{
    /// <summary>
    /// Starts a program unelevated; returns 0 when it was handed on, 1 otherwise.
    /// </summary>
    public static int ExecuteProcessUnElevated(string process, string args, string currentDirectory = "")
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = process,
            Arguments = args,
            WorkingDirectory = currentDirectory,
            UseShellExecute = true
        };
        return startInfo.ShellExecuteUnElevated() ? 0 : 1;
    }

    /// <summary>
    /// Opens the file, folder or link of <paramref name="startInfo"/> unelevated. Not elevated, it is started as it is;
    /// elevated, it goes through explorer.exe (no arguments) or a restricted-token runas (with arguments).
    /// </summary>
    public static bool ShellExecuteUnElevated(this ProcessStartInfo startInfo)
    {
        if (!IsElevated())
        {
            startInfo.UseShellExecute = true;
            using var process = Process.Start(startInfo);
            return true;
        }

        var handOver = string.IsNullOrEmpty(startInfo.Arguments)
            ? new ProcessStartInfo("explorer.exe", Quote(startInfo.FileName))
            : new ProcessStartInfo("runas.exe", $"/trustlevel:0x20000 {Quote(Quote(startInfo.FileName) + " " + startInfo.Arguments)}");
        handOver.UseShellExecute = false;
        handOver.WorkingDirectory = startInfo.WorkingDirectory;
        using var handOverProcess = Process.Start(handOver);
        return handOverProcess is not null;
    }

    private static bool IsElevated()
    {
        if (!OperatingSystem.IsWindows())
            return false;
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    private static string Quote(string text) => "\"" + text.Replace("\"", "\\\"") + "\"";
}
