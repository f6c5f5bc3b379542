/*
 * Start-up tests run against the static AppData, which is why the class sits in the "AppData"
 * collection: xUnit runs tests of one collection one after another. Each test gets its own
 * temporary folder as the launcher's data folder. Some tests write a saved configuration or online
 * data first, then call AppData.Initialize, then sometimes CompleteInitializationAsync against
 * VersionInfoServer, and check what state results. MainClient's start-up is reached through
 * reflection on an object built without its constructor.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using ARModLauncher.BackgroundTasks;
using ARModLauncher.Models;
using ARModLauncher.ViewModels;

namespace ARModLauncher.Tests;

/// <summary>
/// Start-up as EntryPoint.Main and MainClient run it: the configuration in JSON, AppData.Initialize in a temporary
/// data folder, and AppData.CompleteInitializationAsync against a local server.
/// </summary>
[Collection("AppData")]
public class StartupTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets a fresh, empty folder.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("arml-startup-").FullName;

    public StartupTests()
    {
        // Initialize is left to each test, so a test can first write a saved configuration to the
        // paths under this folder.
        AppData.DefaultDataFolder = Path.Combine(_folder, "LauncherData");
        AppData.DocumentModPath = Path.Combine(_folder, "Documents");
    }

    public void Dispose()
    {
        // The recursive delete also removes the log, configuration and downloaded files the test
        // created.
        Directory.Delete(_folder, true);
    }

    [Fact]
    public void LauncherConfigIsSavedAndLoadedBack()
    {
        var path = Path.Combine(_folder, "LauncherConfig.json");
        // Every property set here is compared after the reload, including ShowWizardWindow, which
        // is true on a first run.
        var config = new LauncherConfig
        {
            ShowWizardWindow = false,
            GamePath = @"D:\Red Alert 3",
            LauncherLanguage = LauncherLang.ENG,
            SelectedSpMode = ARSpMode.Crates,
            Channel = Channel.Insider,
            BGMWeight = 0.4f,
            BGMDevice = new BgmDevice("Speakers", "device-1"),
            DataFolder = Path.Combine(_folder, "UserData"),
            CustomContentPlaysets = new() { ["Playset"] = new List<CustomContentSetting> { new("Units_1.0", true), new("Maps_2.0", false) } }
        };

        config.Save(path);
        var loaded = LauncherConfig.Load(path);

        Assert.False(loaded.ShowWizardWindow);
        Assert.Equal(@"D:\Red Alert 3", loaded.GamePath);
        Assert.Equal(LauncherLang.ENG, loaded.LauncherLanguage);
        Assert.Equal(ARSpMode.Crates, loaded.SelectedSpMode);
        Assert.Equal(Channel.Insider, loaded.Channel);
        Assert.Equal(0.4f, loaded.BGMWeight);
        Assert.Equal(new BgmDevice("Speakers", "device-1"), loaded.BGMDevice);
        Assert.Equal(config.CustomContentPlaysets["Playset"], loaded.CustomContentPlaysets["Playset"]);
        // ARModFolder is worked out from DataFolder, not read from the file: "<temp>/UserData"
        // gives "<temp>/UserData/Armor Rush".
        Assert.Equal(Path.Combine(_folder, "UserData", "Armor Rush"), loaded.ARModFolder);
        // The folders derived from DataFolder are not stored.
        Assert.DoesNotContain(nameof(LauncherConfig.ARModFolder), File.ReadAllText(path));
    }

    [Fact]
    public void FirstRunGetsTheDefaultsAndTheGuide()
    {
        // Nothing was saved beforehand, so Initialize has to create a default configuration and
        // all folders.
        AppData.Initialize();

        Assert.True(AppData.LauncherConfig.ShowWizardWindow);
        Assert.All(AppData.Folders, folder => Assert.True(Directory.Exists(folder)));
        Assert.True(Directory.Exists(AppData.LauncherConfig.ARModFolder));
        Assert.True(Directory.Exists(AppData.LauncherConfig.TempFolder));
        Assert.True(File.Exists(AppData.LogPath));
        // Nothing has contacted a server yet, so the online data does not claim a connection.
        Assert.False(AppData.OnlineData.IsConnectedToInternet);
    }

    [Fact]
    public void InitializeLoadsTheSavedConfigurationAndOnlineData()
    {
        var userData = Path.Combine(_folder, "UserData");
        // Both files are written before Initialize, so Initialize must read them instead of
        // creating defaults.
        new LauncherConfig { ShowWizardWindow = false, DataFolder = userData }.Save(AppData.LauncherConfigPath);
        new OnlineData { License = "licence", NewsTitle = "Saved news" }.Save(AppData.OnlineDataPath);

        AppData.Initialize();

        Assert.False(AppData.LauncherConfig.ShowWizardWindow);
        // The folder is made under the saved DataFolder, which shows that derived folders follow
        // the loaded configuration.
        Assert.True(Directory.Exists(Path.Combine(userData, "Armor Rush WB")));
        Assert.Equal("Saved news", AppData.OnlineData.NewsTitle);
        Assert.NotNull(AppData.AllModData);
    }

    [Fact]
    public async Task DownloadedLicenceIsRefusedSoStartupIsNotAuthorized()
    {
        AppData.Initialize();
        // Insider is set so the test can see it switched back to Stable once authorization fails.
        AppData.LauncherConfig.Channel = Channel.Insider;
        // The server answers every path with this JSON, and it records which path was asked for.
        using var server = new VersionInfoServer("""{"License":"licence-blob","NewsTitle":"Online news","LauncherVersion":"9.9.9.9"}""");
        AppData.ApiUrl = server.Url;

        var result = await AppData.CompleteInitializationAsync();

        // The licence blob is refused, but the rest of the download is still taken, as the checks
        // below show.
        Assert.Equal(InitResult.NotAuthorized, result);
        Assert.Equal("/raw/branch/master/ARModLauncher-VersionInfo.txt", server.RequestedPath);
        Assert.False(AppData.IsInsider);
        Assert.False(string.IsNullOrEmpty(AppData.Uuid));
        Assert.True(AppData.OnlineData.IsConnectedToInternet);
        Assert.Equal("Online news", AppData.OnlineData.NewsTitle);
        // The downloaded copy is kept for offline starts, and a non-insider is moved to the stable channel.
        Assert.Equal("licence-blob", OnlineData.Load(AppData.OnlineDataPath).License);
        // The configuration is reloaded from disk to show that the channel change was saved, not
        // only set in memory.
        Assert.Equal(Channel.Stable, LauncherConfig.Load(AppData.LauncherConfigPath).Channel);
    }

    [Fact]
    public async Task OfflineStartKeepsTheSavedOnlineDataAndIsNotAuthorized()
    {
        new OnlineData { License = "licence", NewsTitle = "Saved news" }.Save(AppData.OnlineDataPath);
        AppData.Initialize();
        // Nothing listens on this port, so the request fails and start-up runs as offline.
        AppData.ApiUrl = "http://127.0.0.1:" + FreePort();

        var result = await AppData.CompleteInitializationAsync();

        Assert.Equal(InitResult.NotAuthorized, result);
        Assert.False(AppData.OnlineData.IsConnectedToInternet);
        // With the download failed, the news saved before Initialize stays in place.
        Assert.Equal("Saved news", AppData.OnlineData.NewsTitle);
    }

    [Fact]
    public async Task MainClientTakesTheOnlineDataThatInitializationDownloaded()
    {
        new OnlineData { NewsTitle = "Saved news" }.Save(AppData.OnlineDataPath);
        AppData.Initialize();
        using var server = new VersionInfoServer("""{"NewsTitle":"Online news"}""");
        AppData.ApiUrl = server.Url;
        // Built without its constructor, which needs the running WPF application.
        var client = (MainClient)RuntimeHelpers.GetUninitializedObject(typeof(MainClient));
        // GetUninitializedObject runs no constructor and no field initializers, so initQueue is
        // set here by hand.
        client.initQueue = new();

        // InitializeApp is non-public. Invoke returns its Task as object, so it is cast back and
        // awaited.
        await (Task)typeof(MainClient).GetMethod("InitializeApp", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(client, null)!;

        // The saved news said "Saved news", so this value can only come from the server's answer.
        Assert.Equal("Online news", client.OnlineData.NewsTitle);
    }

    private static int FreePort()
    {
        // Port 0 lets the system pick a free port. The listener is stopped right away, so only the
        // number is kept.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Answers every request on 127.0.0.1 with the given JSON.
    /// </summary>
    private sealed class VersionInfoServer : IDisposable
    {
        private readonly HttpListener _listener = new();

        public VersionInfoServer(string json)
        {
            // The prefix needs a trailing slash for HttpListener. Url is kept without it so
            // callers can use it as a base address.
            Url = $"http://127.0.0.1:{FreePort()}";
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            // The answer loop runs in the background and is never awaited. It ends once Dispose
            // closes the listener.
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    var context = await _listener.GetContextAsync();
                    // Only the last request's path is kept, and the licence test checks it.
                    RequestedPath = context.Request.Url!.AbsolutePath;
                    var body = Encoding.UTF8.GetBytes(json);
                    context.Response.ContentType = "application/json";
                    await context.Response.OutputStream.WriteAsync(body);
                    // Closing the response sends it and frees the context for the next request.
                    context.Response.Close();
                }
            });
        }

        public string Url { get; }

        public string? RequestedPath { get; private set; }

        public void Dispose() => _listener.Close();
    }
}
