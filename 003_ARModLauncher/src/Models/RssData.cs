using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ARModLauncher.Utils;
using CodeHollow.FeedReader;

namespace ARModLauncher.Models;

/// <summary>
/// One file offered by the torrent feed. Each feed item links to "&lt;file&gt;.torrent"; the file
/// itself is served over HTTP at the same address without ".torrent".
/// </summary>
internal class RssData {
    public string DirectLink { get; }
    public string Description { get; }

    public RssData(string directLink, string description) {
        DirectLink = directLink;
        Description = description;
    }

    /// <summary>
    /// Finds the item of project <paramref name="id"/> whose path is <paramref name="targetPath"/>:
    /// id "corona" and path "launcher/Setup.exe" match the link ".../corona/launcher/Setup.exe.torrent".
    /// Returns null when the feed has no such item.
    /// </summary>
    public static RssData? Parse(Feed feed, string id, string targetPath) {
        var suffix = $"/{id.Trim('/')}/{targetPath.TrimStart('/')}";
        var item = feed.Items.FirstOrDefault(i => i.Link is not null
            && StripTorrent(i.Link).EndsWith(suffix, StringComparison.OrdinalIgnoreCase));
        return item is null ? null : new RssData(StripTorrent(item.Link), item.Description ?? string.Empty);
    }

    private static string StripTorrent(string link) =>
        link.EndsWith(".torrent", StringComparison.OrdinalIgnoreCase) ? link[..^".torrent".Length] : link;

    /// <summary>
    /// Downloads the file into <paramref name="outputDirectory"/> through the configured channel
    /// (BT or HTTP).
    /// </summary>
    public Task DownloadAsync(string outputDirectory, string targetFile, IProgress<int?> downloadProgress, IProgress<string?> speedProgress, CancellationToken cancel) =>
        NetUtils.DownloadAsync(this, outputDirectory, targetFile, downloadProgress, speedProgress, cancel);
}
