/*
 * Opens a process by id with limited query access and checks its exit code to tell whether it is
 * still running.
 */
using System.Diagnostics.CodeAnalysis;
using PInvoke;

namespace ARModLauncher.Utils;

internal static class ProcessUtils {

    public static Kernel32.SafeObjectHandle OpenProcess(int processId) {
        var handle = Kernel32.OpenProcess(Kernel32.ProcessAccess.PROCESS_QUERY_LIMITED_INFORMATION, false, processId);
        try {
            // The last error is read right after OpenProcess, before other calls can overwrite it.
            var error = Kernel32.GetLastError();
            if (handle.IsInvalid)
                throw new Win32Exception(error, "Cannot open process");

            return handle;
        } catch {
            // The handle is disposed before rethrowing so a failed open leaks nothing.
            handle.Dispose();
            throw;
        }
    }

    public static bool HasExited(this Kernel32.SafeObjectHandle process) {
        const int stillActive = 259;
        if (!Kernel32.GetExitCodeProcess(process.DangerousGetHandle(), out int exitCode))
            throw new Win32Exception(Kernel32.GetLastError(), "Cannot determine if process has exited");

        // Any exit code other than stillActive counts as exited.
        return exitCode != stillActive;
    }

}
