/*
 * Runs the external PatchApplier tool to apply one patch file to a source file. Progress is taken
 * from the tool's output lines as integers, or null for lines that are not numbers, and non-empty
 * error output is logged. PatchAsync owns the whole run: it writes through a temporary file named
 * after the destination in the temp folder and moves that file over the destination once the
 * process completes. Disposal deletes any temporary file left behind.
 */
using CrazyEditor;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ARModLauncher.Models;

namespace ARModLauncher.Utils;
internal class PatchApplierProcess : ProcessWrapper {
    public override string ProcessPath => Path.Combine(ToolsPath, "PatchApplier.exe");
    public override string Arguments => string.Empty;

    private readonly string _patchPath;
    private readonly string _sourcePath;
    private readonly string _temporaryPath;
    private readonly IProgress<int?> _progress;

    private PatchApplierProcess(string patchPath, string sourcePath, string temporaryPath, IProgress<int?> progress) {
        _patchPath = patchPath;
        _sourcePath = sourcePath;
        _temporaryPath = temporaryPath;
        _progress = progress;
    }

    /// <summary>
    /// Arguments stay empty because the patch, source and temporary paths and the license are
    /// handed to Lyi.LaunchPatchApplier here.
    /// </summary>
    protected override Process CreateAndStartProcess() => Lyi.LaunchPatchApplier(ProcessPath, _patchPath, _sourcePath, _temporaryPath, AppData.OnlineData.License);

    protected override void ParseErrorOutput(string data) {
        if (!string.IsNullOrEmpty(data)) {
            App.LogError($"PatchApplier: {data}");
        }
    }
    protected override void ParseProcessOutput(string output) => _progress.Report(int.TryParse(output, out int result) ? result : null);
    /// <summary>
    /// A failed delete is only logged, so base disposal still runs.
    /// </summary>
    protected override void Dispose(bool disposing) {
        try {
            if (File.Exists(_temporaryPath)) {
                File.Delete(_temporaryPath);
            }
        } catch (Exception e) {
            App.Log($"Failed to delete temporary file {_temporaryPath}: {e}");
        }
        base.Dispose(disposing);
    }

    public static async Task PatchAsync(string patchPath, string sourcePath, string destinationPath, IProgress<int?> progress, CancellationToken cancel) {
        string destinationName = Path.GetFileName(destinationPath);
        // E.g. destination "mod.big" becomes "mod.big.temp" in the temp folder.
        string temporaryName = destinationName + ".temp";
        string temporaryPath = Path.Combine(AppData.LauncherConfig.TempFolder, temporaryName);

        using PatchApplierProcess process = new(patchPath, sourcePath, temporaryPath, progress);
        App.Log($"Launching PatchApplier Process...");
        await process.ExecuteProcessParseProcessOutput(cancel);
        App.Log($"Moving completed file from {temporaryPath} to {destinationPath}");
        // Overwrites any existing destination. If the process run throws, this move is skipped,
        // and disposal at the end of the method removes the temporary file.
        File.Move(temporaryPath, destinationPath, true);
        App.Log($"Patch complete!");
    }
}
