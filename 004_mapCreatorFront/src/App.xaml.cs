using System;
using System.Data;
using System.Windows;
using System.Diagnostics;
using Microsoft.Win32;

namespace mapCreatorFront
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// The installer is started but not awaited, and the process exits at once. The main window
        /// is never shown in that run, so the user has to start the app again after installing.
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            if (!checkWebview2()) {
                MessageBox.Show("缺少运行库，稍微将安装必要的组件，然后请您手动重新启动地图制作器");
                installWebview2();
                Environment.Exit(0);
            } else
            {
                var win = new MainWindow();
                win.Show();
            }
        }
        /// <summary>
        /// Returns true when the WebView2 runtime version value "pv" exists under the client key,
        /// either machine-wide or for the current user. Registry.GetValue yields null when the key
        /// or the value is absent.
        /// </summary>
        private bool checkWebview2()
        {
            // Check the local machine key first, if that is found we are done.
            if (Environment.Is64BitOperatingSystem) {
                // On a 64-bit OS the machine-wide entry sits under WOW6432Node.
                object oLocalMachine =
                    Registry.GetValue(
                        @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}",
                        "pv", null);
                if (oLocalMachine != null)
                    return true;

                // If the local machine key was not found, check the current user key.
                // If the entry is provided there, it means that the app was installed for this user
                // only and is not available to any other user on the device.
                object oCurrentUser =
                    Registry.GetValue(
                        @"HKEY_CURRENT_USER\Software\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}",
                        "pv", null);

                if (oCurrentUser != null)
                    return true;

                // Nothing has been found.
            }
            else
            {
                // Check the local machine key first, if that is found we are done.
                object oLocalMachine =
                    Registry.GetValue(
                        @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}",
                        "pv", null);
                if (oLocalMachine != null)
                    return true;

                // If the local machine key was not found, check the current user key.
                // If the entry is provided there, it means that the app was installed for this user
                // only and is not available to any other user on the device.
                object oCurrentUser =
                    Registry.GetValue(
                        @"HKEY_CURRENT_USER\Software\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}",
                        "pv", null);

                if (oCurrentUser != null)
                    return true;

                // Nothing has been found.
            }
            return false;
        }
        private void installWebview2()
        {
            Process process = new Process();
            // This relative path is resolved against the working directory, so the app must be
            // started from its own folder.
            process.StartInfo.FileName = @"./runtimeLib/MicrosoftEdgeWebview2Setup.exe";
            process.Start();
        }
    }
}
