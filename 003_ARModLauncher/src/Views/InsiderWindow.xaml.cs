/*
 * Shows AppData.Uuid, copies it to the clipboard when the label is clicked, and sends it with the
 * typed account and password to the updateUUID endpoint of the launcher API. Whatever the server
 * answers is shown, then the launcher shuts down and restarts.
 */
using ARModLauncher.Models;
using ARModLauncher.Utils;
using HandyControl.Controls;
using HandyControl.Data;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;

namespace ARModLauncher.Views
{
    /// <summary>
    /// InsiderWindow.xaml 的交互逻辑
    /// </summary>
    public partial class InsiderWindow : HandyControl.Controls.Window
    {
        private readonly string _uuid;
        public InsiderWindow()
        {
            InitializeComponent();
            // A missing UUID falls back to a resource string, which is then what gets shown,
            // copied and posted.
            _uuid = AppData.Uuid ?? Properties.Resources.ErrorWithAngleBrackets;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            labelUuid.Content = _uuid;
            Mica.EnableWindowEffects(sender, this);
        }

        private void LabelUuid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Clipboard.SetDataObject(_uuid);
            Growl.SuccessGlobal(new GrowlInfo() { ShowDateTime = false, Message = Properties.Resources.TextTranslationUseCopiedToClipboard ?? ""});
        }

        private async void ButtonActivate_Click(object sender, RoutedEventArgs e)
        {
            // The button stays disabled for the rest of the window's life, since the launcher
            // restarts after the reply.
            buttonActivate.IsEnabled = false;
            var api = AppData.ApiUrl + "/launcher/api.php?do=updateUUID";
            // The request body is a JSON object with the fields qq, psw and uuid.
            var postData = JsonSerializer.Serialize(new { qq = textBoxAccount.Text, psw = textBoxPassword.Password, uuid = _uuid });
            var result = await NetUtils.ApiPostAsync(api, postData);

            // The result is shown whatever it is, and the launcher restarts once it is closed.
            App.ShowMessageBox($"Result: {result}", Panuon.UI.Silver.MessageBoxIcon.Info);
            Application.Current.Shutdown();
            EntryPoint.Restart(
                new Options()
                {
                    DelayedStart = true
                },
                AppData.LauncherConfig.RunAsAdmin
            );
        }
    }
}
