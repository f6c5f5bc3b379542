using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ARModLauncher.Models;

namespace ARModLauncher.Utils;

/// <summary>
/// Runs aria2c (tools\aria2c.exe on Windows, aria2c from PATH elsewhere) and turns its summary
/// lines, e.g. "[#626b5e 1.0MiB/2.8MiB(35%) CN:1 DL:519KiB ETA:3s]", into a percentage and a
/// speed text.
/// </summary>
internal abstract class Aria2DownloadBase : ProcessWrapper {
    private static readonly Regex SummaryRegex = new(@"\((\d+)%\).*DL:([^\s\]]+)", RegexOptions.Compiled);

    public override string ProcessPath => OperatingSystem.IsWindows() ? Path.Combine(ToolsPath, "aria2c.exe") : "aria2c";

    protected readonly string OutputDirectory;
    protected readonly string TargetFile;
    private readonly IProgress<int?> _downloadProgress;
    private readonly IProgress<string?> _speedProgress;

    protected Aria2DownloadBase(string outputDirectory, string targetFile, IProgress<int?> downloadProgress, IProgress<string?> speedProgress) {
        OutputDirectory = outputDirectory;
        TargetFile = targetFile;
        _downloadProgress = downloadProgress;
        _speedProgress = speedProgress;
    }

    /// <summary>
    /// aria2 keeps its resume data beside the file, in "&lt;file&gt;.aria2". While it exists the
    /// download is unfinished.
    /// </summary>
    public static string GetAria2TemporaryFile(string file) => file + ".aria2";

    /// <summary>
    /// Options shared by both kinds: the target, no renaming, resuming, and a summary every second.
    /// </summary>
    protected string CommonArguments {
        get {
            var arguments = $"--dir=\"{OutputDirectory}\" --allow-overwrite=true --auto-file-renaming=false --continue=true "
                            + "--summary-interval=1 --enable-color=false --console-log-level=warn";
            if (AppData.EnableAria2LogFile)
                arguments += $" --log=\"{Path.Combine(OutputDirectory, "aria2.log")}\" --log-level=info";
            return arguments;
        }
    }

    protected override void ParseProcessOutput(string output) {
        var match = SummaryRegex.Match(output);
        if (!match.Success)
            return;
        _downloadProgress.Report(int.Parse(match.Groups[1].Value));
        _speedProgress.Report($"{match.Groups[2].Value}/s");
    }

    protected async Task RunAsync(CancellationToken cancel) {
        Directory.CreateDirectory(OutputDirectory);
        await ExecuteProcessParseProcessOutput(cancel);
        _downloadProgress.Report(100);
    }
}

/// <summary>
/// Plain HTTP download of one URL to OutputDirectory\TargetFile.
/// </summary>
internal class Aria2Download : Aria2DownloadBase {
    private readonly string _url;

    private Aria2Download(string url, string outputDirectory, string targetFile, IProgress<int?> downloadProgress, IProgress<string?> speedProgress)
        : base(outputDirectory, targetFile, downloadProgress, speedProgress) {
        _url = url;
    }

    public override string Arguments => $"{CommonArguments} --out=\"{TargetFile}\" \"{_url}\"";

    public static async Task DownloadAsync(string url, string outputDirectory, string targetFile, IProgress<int?> downloadProgress, IProgress<string?> speedProgress, CancellationToken cancel) {
        using var download = new Aria2Download(url, outputDirectory, targetFile, downloadProgress, speedProgress);
        await download.RunAsync(cancel);
    }
}

/// <summary>
/// BitTorrent download (with the web seeds the torrent lists): the .torrent is fetched into memory
/// and its single file is written as OutputDirectory\TargetFile. Seeding stops when it is done.
/// </summary>
internal class Aria2BTDownload : Aria2DownloadBase {
    private readonly string _torrentUrl;

    private Aria2BTDownload(string torrentUrl, string outputDirectory, string targetFile, IProgress<int?> downloadProgress, IProgress<string?> speedProgress)
        : base(outputDirectory, targetFile, downloadProgress, speedProgress) {
        _torrentUrl = torrentUrl;
    }

    public override string Arguments => $"{CommonArguments} --follow-torrent=mem --seed-time=0 --index-out=1=\"{TargetFile}\" \"{_torrentUrl}\"";

    public static async Task DownloadAsync(string torrentUrl, string outputDirectory, string targetFile, IProgress<int?> downloadProgress, IProgress<string?> speedProgress, CancellationToken cancel) {
        using var download = new Aria2BTDownload(torrentUrl, outputDirectory, targetFile, downloadProgress, speedProgress);
        await download.RunAsync(cancel);
    }
}
