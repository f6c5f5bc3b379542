/*
 * Builds the main window and a WebView2 environment that lets file pages read other local files.
 * It then loads h5/index.html from the working directory and registers mapBridge and fileUtil as
 * host objects for the page's scripts.
 */
using System.IO;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using mapCreatorFront.Core;
namespace mapCreatorFront
{
    public partial class MainWindow : Window
    {
        MapBridge mapBridge = new MapBridge();
        public MainWindow()
        {
            InitializeComponent();
            InitializeAsync();
            this.Title = "地图制作器_v" + Application.ResourceAssembly.GetName().Version.ToString();
        }
        async void InitializeAsync() {
            var options = new CoreWebView2EnvironmentOptions("--allow-file-access-from-files");
            var env = await CoreWebView2Environment.CreateAsync(null, null, options);

            await webView.EnsureCoreWebView2Async(env);
            webView.CoreWebView2.WebMessageReceived += OnWebMessageReceived;
            
            // The page and both bridge objects resolve relative paths against the same current
            // directory, so the app must start in the folder that holds h5, scripts and plugins.
            webView.CoreWebView2.Navigate("file:///" + Directory.GetCurrentDirectory() + "/h5/index.html");
            mapBridge.init(webView);
            webView.CoreWebView2.AddHostObjectToScript("fileUtil", new FileUtil());
        }
        void OnWebMessageReceived(object sender,CoreWebView2WebMessageReceivedEventArgs args)
        {
            try
            {
            } catch (System.Exception e)
            {
                System.Console.WriteLine(e);
                throw;
            }
        }
    }
}
