/*
 * Runs a six-page first-start wizard inside one Frame. The current page number is kept in
 * _pageIndex, and each page is loaded by building its type name from that number. Pages move
 * forward freely but can't go back past page 2. Skipping jumps straight to the last page. Closing
 * saves the launcher settings and relaunches the launcher.
 */
using System;
using System.Windows;
using ARModLauncher.Properties;
using System.Windows.Controls;
using ARModLauncher.Models;
using HandyControl.Controls;

namespace ARModLauncher.Views
{
    /// <summary>
    /// GuideWindow.xaml 的交互逻辑
    /// </summary>
    public partial class GuideWindow : HandyControl.Controls.Window
    {
        // 限制向后翻页的页面
        private int _pageIndex;
        private const int _pageCount = 6;
        /// <summary>
        /// Prev stops at index 2: from page 3 it goes back to page 2, and on page 2 or 1 it does
        /// nothing.
        /// </summary>
        private const int _pageAllowBack = 2;

        public GuideWindow()
        {
            InitializeComponent();
            // _pageIndex starts at 0, so this first call shows GuidePage1.
            NavigateNextPage();
        }

        // 指定类型导航
        private void Navigate(string path)
        {
            string typeName = "ARModLauncher.Views.GuidePages." + path;
            // A type name with no assembly is looked up only in the calling assembly and the core
            // library; if no page type is found, the Frame keeps its old content.
            var type = Type.GetType(typeName);
            if (type != null)
            {
                var assembly = type.Assembly;
                var page = assembly.CreateInstance(typeName) as Page;

                Frame.Content = page;

                // 反射方式设置 ParentWindow 属性
                var properties = type.GetProperties();

                // A page that has a ParentWindow property gets this window, so it can call the
                // navigation and close methods here.
                foreach (var property in properties)
                {
                    if (property.Name != "ParentWindow")
                    {
                        continue;
                    }
                    property.SetValue(page, this, null);
                    break;
                }
            }
        }

        public void NavigateNextPage()
        {
            if (_pageIndex >= _pageCount)
            {
                return;
            }
            _pageIndex++;
            Navigate($"GuidePage{_pageIndex}");
        }

        public void NavigatePrevPage()
        {
            if (_pageIndex <= _pageAllowBack)
            {
                return;
            }
            _pageIndex--;
            Navigate($"GuidePage{_pageIndex}");
        }

        public void CloseWindow()
        {
            AppData.LauncherConfig.ShowWizardWindow = false;
            AppData.LauncherConfig.CreateDirectories();
            AppData.LauncherConfig.Save(AppData.LauncherConfigPath);
            App.Current.Shutdown();
            // DelayedStart makes the new process wait for this one to release the instance mutex,
            // and the new process is elevated if the saved settings ask for it.
            EntryPoint.Restart(
                new Options()
                {
                    DelayedStart = true
                },
                AppData.LauncherConfig.RunAsAdmin
            );
        }

        public void SkipAllPage()
        {
            // _pageIndex moves to the last page too, so later Next and Prev count from it.
            _pageIndex = _pageCount;
            Navigate($"GuidePage{_pageCount}");
        }

        private void GuideWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            Title = Properties.Resources.PubConstStrName;
            Mica.EnableWindowEffects(sender, this);
        }
    }
}
