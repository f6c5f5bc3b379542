/*
 * Network helpers: a JSON POST that reports failures as its return text, a download dispatcher
 * that picks torrent or direct HTTP by the configured channel, and two feed readers. Both readers
 * fetch the feed with Aria2Download into the configured temp folder under the URL's file name and
 * parse it with FeedReader. One then builds RssData from the feed; the other searches it for a
 * patch torrent that leads from an installed version to a new one.
 */
using ARModLauncher.Models;
using CodeHollow.FeedReader;
using System;
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ARModLauncher.Utils;

internal static class NetUtils {
    /// <summary>
    /// On any failure, including a non-success status, the error text is returned in place of a
    /// response body, so the caller gets a string either way.
    /// </summary>
    public static async Task<string> ApiPostAsync(string url, string json) {
        try {
            using var client = new HttpClient();
            var content = new StringContent(json);
            // Replaces StringContent's default text/plain content type.
            content.Headers.ContentType = new("application/json");
            var response = await client.PostAsync(url, content);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync();
        } catch (Exception e) {
            string message = "Error when post to API: " + e.Message;
            App.LogError(message);
            return message;
        }
    }

    public static async Task DownloadAsync(RssData data, string outputDirectory, string targetFile, IProgress<int?> downloadProgress, IProgress<string?> speedProgress, CancellationToken cancel) {
        switch (AppData.LauncherConfig.DownloadChannel) {
            case DownloadChannel.BT:
                App.Log($"Downloading {targetFile} from torrent link {data.DirectLink}.torrent to {outputDirectory}...");
                // The torrent URL is the direct link plus ".torrent", e.g. a link ending "mod.7z"
                // becomes one ending "mod.7z.torrent".
                await Aria2BTDownload.DownloadAsync(data.DirectLink + ".torrent", outputDirectory, targetFile, downloadProgress, speedProgress, cancel);
                break;
            case DownloadChannel.HTTP:
                App.Log($"Downloading {targetFile} from direct link {data.DirectLink} to {outputDirectory}...");
                await Aria2Download.DownloadAsync(data.DirectLink, outputDirectory, targetFile, downloadProgress, speedProgress, cancel);
                break;
            default:
                throw new NotImplementedException($"DownloadChannel {AppData.LauncherConfig.DownloadChannel} not implemented");
        }
    }

    public static async Task<RssData> ReadRSSAsync(string feedUrl, string id, string targetPath, IProgress<int?> downloadProgress, IProgress<string?> speedProgress, CancellationToken cancel) {
        string fileName = Path.GetFileName(new Uri(feedUrl).AbsolutePath);
        string feedXmlLocalPath = Path.Combine(AppData.LauncherConfig.TempFolder, fileName);
        string aria2TempPath = Aria2DownloadBase.GetAria2TemporaryFile(feedXmlLocalPath);
        // An older copy and aria2's temporary file are removed first so the parsed feed comes from
        // this download.
        if (File.Exists(feedXmlLocalPath)) File.Delete(feedXmlLocalPath);
        if (File.Exists(aria2TempPath)) File.Delete(aria2TempPath);

        await Aria2Download.DownloadAsync(feedUrl, AppData.LauncherConfig.TempFolder, fileName, downloadProgress, speedProgress, cancel);
        // Null is reported once the download ends, before parsing starts.
        downloadProgress.Report(null);
        var feed = await FeedReader.ReadFromFileAsync(feedXmlLocalPath);
        return RssData.Parse(feed, id, targetPath);
    }

    public static async Task<Tuple<RssData?, string?>> ReadLyixAsync(string feedUrl, string modId, string patchFolder, List<string> installedVersions, string newModVersion, IProgress<int?> downloadProgress, IProgress<string?> speedProgress, CancellationToken cancel) {
        string fileName = Path.GetFileName(new Uri(feedUrl).AbsolutePath);
        string feedXmlLocalPath = Path.Combine(AppData.LauncherConfig.TempFolder, fileName);
        string aria2TempPath = Aria2DownloadBase.GetAria2TemporaryFile(feedXmlLocalPath);
        if (File.Exists(feedXmlLocalPath)) File.Delete(feedXmlLocalPath);
        if (File.Exists(aria2TempPath)) File.Delete(aria2TempPath);

        await Aria2Download.DownloadAsync(feedUrl, AppData.LauncherConfig.TempFolder, fileName, downloadProgress, speedProgress, cancel);
        downloadProgress.Report(null);
        var feed = await FeedReader.ReadFromFileAsync(feedXmlLocalPath);

        var lyixItemsList = new List<FeedItem>();
        // Matches lyix patch torrents ending at newModVersion, e.g. with newModVersion "1.23A" it
        // matches "Armor Rush_1.22B_1.23A.lyix.torrent".
        var regex = $@"Armor Rush_[1-9].[0-9][0-9][0-9A-Z]_{newModVersion}.lyix.torrent";
        foreach (var item in feed.Items) {
            if (Regex.IsMatch(item.Title, regex)) {
                lyixItemsList.Add(item);
            }
        }

        List<string> expectedLyixTitles = new();
        foreach (var version in installedVersions) {
            // string.Replace swaps the pattern's literal version placeholder for an installed
            // version, giving an exact title: installed "1.22B" yields "Armor
            // Rush_1.22B_1.23A.lyix.torrent".
            expectedLyixTitles.Add(regex.Replace("[1-9].[0-9][0-9][0-9A-Z]", version));
        }

        //找到所需的Lyix
        FeedItem? resultItem = lyixItemsList.FirstOrDefault(i => expectedLyixTitles.Contains(i.Title));
        //未找到，Lyix为null
        RssData? lyix = null;
        string? oldVersion = null;
        //找到了
        if (resultItem is not null) {
            // Of the items matching any installed version, the first in feed order is used; its
            // link without ".torrent" becomes the RssData link.
            lyix = new RssData(resultItem.Link.Replace(".torrent", ""), resultItem.Description);
            // Stripping the prefix and suffix leaves the source version, e.g. "1.22B".
            oldVersion = resultItem.Title.Replace("Armor Rush_", "").Replace($"_{newModVersion}.lyix.torrent", "");
        }
        // Both values are null when no installed version has a matching patch.
        return new Tuple<RssData?, string?>(lyix, oldVersion);
    }
}
