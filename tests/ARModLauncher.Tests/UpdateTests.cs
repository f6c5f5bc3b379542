/*
 * Update tests use a local HttpListener that serves byte arrays from _files, keyed by unescaped
 * URL path. The requests come from aria2c downloads, RSS feed reads and the BattleNet version
 * check. The constructor starts the server and then initializes AppData in a temporary data
 * folder. Tests add files to _files before anything is requested. Other tests cover parsing feed
 * items into direct links, picking an incremental patch or the full package for a mod update, and
 * unpacking a zstd-compressed tar.
 */
using System.Formats.Tar;
using System.Net;
using System.Text;
using ARModLauncher.Models;
using ARModLauncher.Utils;
using CodeHollow.FeedReader;
using ZstdSharp;

using Xunit;

namespace ARModLauncher.Tests;

/// <summary>
/// Feed parsing, aria2c downloads from a server on 127.0.0.1, the BattleNet update decision and the
/// choice between the incremental patch and the full mod package.
/// </summary>
[Collection("AppData")]
public class UpdateTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("arml-update-").FullName;
    private readonly HttpListener _server = new();
    /// <summary>
    /// Tests fill this dictionary before a request is made. Paths not in it get 404.
    /// </summary>
    private readonly Dictionary<string, byte[]> _files = new();
    private readonly string _baseUrl;

    public UpdateTests()
    {
        // A free port: bind a socket to port 0, read the port, release it.
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // The trailing slash is needed for the HttpListener prefix, and it lets tests append
        // relative paths such as "files/mod.bin".
        _baseUrl = $"http://127.0.0.1:{port}/";
        _server.Prefixes.Add(_baseUrl);
        _server.Start();
        // The serve loop runs unawaited for the life of the test instance.
        _ = ServeAsync();
        AppData.DefaultDataFolder = Path.Combine(_folder, "LauncherData");
        AppData.DocumentModPath = Path.Combine(_folder, "Documents");
        AppData.Initialize();
        // The HTTP download channel is selected so downloads go to the links this server answers.
        AppData.LauncherConfig.DownloadChannel = DownloadChannel.HTTP;
    }

    private async Task ServeAsync()
    {
        while (_server.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _server.GetContextAsync();
            }
            catch (Exception)
            {
                // Once Dispose closes the listener, GetContextAsync throws, and returning here
                // ends the loop.
                return;
            }

            // Unescaping lets names with spaces match their keys, e.g.
            // "/corona/mod/Armor%20Rush_1.24.zst" becomes "/corona/mod/Armor Rush_1.24.zst".
            var path = Uri.UnescapeDataString(context.Request.Url!.AbsolutePath);
            if (path == "/slow")
            {
                // Never answers in time: the client has to give up.
                _ = Task.Delay(30_000).ContinueWith(_ => context.Response.Abort());
                continue;
            }
            if (_files.TryGetValue(path, out var body))
            {
                // The length is set before the body is written, so the client gets the full size
                // up front.
                context.Response.ContentLength64 = body.Length;
                await context.Response.OutputStream.WriteAsync(body);
            }
            else
            {
                // The aria2 test expects this 404 to come back as InvalidOperationException.
                context.Response.StatusCode = 404;
            }
            context.Response.Close();
        }
    }

    public void Dispose()
    {
        // The server is closed first so the serve loop stops before the folder goes away.
        _server.Close();
        Directory.Delete(_folder, true);
    }

    /// <summary>
    /// Each item's description is "sha1 of" plus its title, so the parse test can tell which item
    /// was taken.
    /// </summary>
    private static string FeedXml(params (string Title, string Link)[] items) =>
        "<?xml version=\"1.0\" encoding=\"UTF-8\"?><rss version=\"2.0\"><channel><title>feed</title>"
        + string.Concat(items.Select(i => $"<item><title>{i.Title}</title><link>{i.Link}</link><description>sha1 of {i.Title}</description></item>"))
        + "</channel></rss>";

    [Fact]
    public void Parse_takes_the_item_of_the_project_and_path_without_torrent()
    {
        // The two items have the same title and differ only in the project segment of their links.
        var feed = FeedReader.ReadFromString(FeedXml(
            ("ARModLauncherSetup.exe.torrent", "http://files/other/launcher/ARModLauncherSetup.exe.torrent"),
            ("ARModLauncherSetup.exe.torrent", "http://files/corona/launcher/ARModLauncherSetup.exe.torrent")));

        // The item under "corona" is chosen, and ".torrent" is dropped from its link to give the
        // direct link.
        var data = RssData.Parse(feed, "corona", "launcher/ARModLauncherSetup.exe");

        Assert.NotNull(data);
        Assert.Equal("http://files/corona/launcher/ARModLauncherSetup.exe", data.DirectLink);
        Assert.Equal("sha1 of ARModLauncherSetup.exe.torrent", data.Description);
        Assert.Null(RssData.Parse(feed, "corona", "launcher/Missing.exe"));
    }

    [Fact]
    public async Task Feed_file_downloads_over_http_through_aria2()
    {
        // A fixed seed makes the 300,000 bytes the same on every run.
        var content = new byte[300_000];
        new Random(3).NextBytes(content);
        _files["/files/mod.bin"] = content;
        var reports = new List<int?>();

        // SyncProgress calls the handler at once on the reporting thread, so reports is complete
        // when the await returns.
        await new RssData(_baseUrl + "files/mod.bin", "").DownloadAsync(_folder, "mod.bin",
            new SyncProgress<int?>(reports.Add), new SyncProgress<string?>(_ => { }), CancellationToken.None);

        Assert.Equal(content, File.ReadAllBytes(Path.Combine(_folder, "mod.bin")));
        Assert.Equal(100, reports.Last());
        // aria2's temporary file next to the target must be gone after a finished download.
        Assert.False(File.Exists(Aria2DownloadBase.GetAria2TemporaryFile(Path.Combine(_folder, "mod.bin"))));
    }

    [Fact]
    public async Task Aria2Download_of_a_missing_file_throws()
    {
        await Assert.ThrowsAsync<InvalidOperationException>(() => Aria2Download.DownloadAsync(_baseUrl + "files/none.bin", _folder, "none.bin",
            new SyncProgress<int?>(_ => { }), new SyncProgress<string?>(_ => { }), CancellationToken.None));
    }

    [Fact]
    public async Task Cancelling_a_download_stops_aria2()
    {
        // The token fires after 500 ms, while /slow still has not answered.
        using var cancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(500));
        var watch = System.Diagnostics.Stopwatch.StartNew();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Aria2Download.DownloadAsync(_baseUrl + "slow", _folder, "slow.bin",
            new SyncProgress<int?>(_ => { }), new SyncProgress<string?>(_ => { }), cancel.Token));

        // The 10-second bound is well under the server's 30 seconds, so only cancellation can end
        // the call in time.
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task Update_takes_the_patch_from_an_installed_version()
    {
        ServeFeed();

        // The feed has patches to 1.24 from 1.22 and from 1.23A. Only 1.23A is installed, so its
        // patch is chosen and 1.10 is passed over.
        var (data, fromVersion) = await ModManager.FindModUpdateAsync(new ModFile("1.24"), ["1.10", "1.23A"],
            new SyncProgress<int?>(_ => { }), new SyncProgress<string?>(_ => { }), CancellationToken.None);

        Assert.Equal("1.23A", fromVersion);
        Assert.Equal(_baseUrl + "corona/patch/Armor Rush_1.23A_1.24.lyix", data!.DirectLink);
    }

    [Fact]
    public async Task Update_without_a_fitting_patch_takes_the_full_package()
    {
        ServeFeed();

        // No patch in the feed starts at 1.10, so the full 1.24 package is returned and
        // fromVersion is null.
        var (data, fromVersion) = await ModManager.FindModUpdateAsync(new ModFile("1.24"), ["1.10"],
            new SyncProgress<int?>(_ => { }), new SyncProgress<string?>(_ => { }), CancellationToken.None);

        Assert.Null(fromVersion);
        Assert.Equal(_baseUrl + "corona/mod/Armor Rush_1.24.zst", data!.DirectLink);
    }

    private void ServeFeed()
    {
        // AppData's static feed address and project id are pointed at this server. "corona"
        // matches the project segment in the links below.
        AppData.ZenvaLorTorrentFeedUrl = _baseUrl + "feed.xml";
        AppData.ZenvaLorTorrentFeedCoronaId = "corona";
        // The 1.22 patch is served but not installed, so a patch has to start at an installed
        // version to be chosen.
        _files["/feed.xml"] = Encoding.UTF8.GetBytes(FeedXml(
            ("Armor Rush_1.22_1.24.lyix.torrent", _baseUrl + "corona/patch/Armor Rush_1.22_1.24.lyix.torrent"),
            ("Armor Rush_1.23A_1.24.lyix.torrent", _baseUrl + "corona/patch/Armor Rush_1.23A_1.24.lyix.torrent"),
            ("Armor Rush_1.24.zst.torrent", _baseUrl + "corona/mod/Armor Rush_1.24.zst.torrent")));
    }

    [Fact]
    public void Full_package_is_a_zstd_tar_unpacked_into_the_version_folder()
    {
        var packagePath = Path.Combine(_folder, "Armor Rush_1.24.zst");
        // The usings are disposed inner first: the tar writer, then the zstd stream, then the
        // file, which completes the archive before it is read.
        using (var file = File.Create(packagePath))
        using (var zstd = new CompressionStream(file))
        using (var tar = new TarWriter(zstd))
        {
            var entry = new PaxTarEntry(TarEntryType.RegularFile, "Armor Rush_1.24.lyi") { DataStream = new MemoryStream([1, 2, 3]) };
            tar.WriteEntry(entry);
        }

        var modFolder = Path.Combine(_folder, "Armor Rush_1.24");
        // The package's single entry should land directly inside the version folder.
        ModManager.ExtractModPackage(packagePath, modFolder);

        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(modFolder, "Armor Rush_1.24.lyi")));
    }

    [Fact]
    public async Task BattleNet_older_than_the_served_version_needs_an_update()
    {
        AppData.BattleNetUpdateUrl = _baseUrl + "battlenet/version.json";
        // The server reports live content 1.2 against the saved 1.1.9, and 1.1.9 is older than
        // 1.2.
        _files["/battlenet/version.json"] = Encoding.UTF8.GetBytes("{\"liveContentVersion\":\"1.2\",\"downloadUrl\":\"http://127.0.0.1/live.zip\"}");
        Directory.CreateDirectory(AppData.BattleNetPath);
        // An empty file is created at BattleNet.DllPath before the check.
        File.WriteAllText(BattleNet.DllPath, "");
        AppData.LauncherConfig.BattleNetVersion = "1.1.9";

        Assert.Equal(BattleNetUpdateKind.NeedUpdate, await new BattleNetUpdater().CheckUpdateKindAsync());
    }

    /// <summary>
    /// Unlike Progress&lt;T&gt;, this wrapper posts nothing to a synchronization context, so
    /// reports arrive in order before the awaited call returns.
    /// </summary>
    private sealed class SyncProgress<T>(Action<T> handler) : IProgress<T>
    {
        public void Report(T value) => handler(value);
    }
}
