// Stand-in for the unserved package HandyControl: desktop-wide notifications shown as small windows that close by themselves.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using HandyControl.Data;

namespace HandyControl.Controls;

public static class Growl
{
    public static void InfoGlobal(GrowlInfo growlInfo) => ShowGlobal(growlInfo, Brushes.SteelBlue);

    public static void SuccessGlobal(GrowlInfo growlInfo) => ShowGlobal(growlInfo, Brushes.SeaGreen);

    private static void ShowGlobal(GrowlInfo growlInfo, Brush accent)
    {
        var dispatcher = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
        dispatcher.Invoke(() =>
        {
            var text = new StackPanel { Margin = new Thickness(12) };
            text.Children.Add(new TextBlock { Text = growlInfo.Message, TextWrapping = TextWrapping.Wrap, MaxWidth = 300 });
            if (growlInfo.ShowDateTime)
                text.Children.Add(new TextBlock { Text = DateTime.Now.ToString("T"), Foreground = Brushes.Gray });

            var window = new System.Windows.Window
            {
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                SizeToContent = SizeToContent.WidthAndHeight,
                ShowInTaskbar = false,
                ShowActivated = false,
                Topmost = true,
                BorderBrush = accent,
                BorderThickness = new Thickness(0, 0, 0, 3)
            };
            var content = new DockPanel();
            if (growlInfo.ShowCloseButton)
            {
                var close = new Button { Content = "×", Margin = new Thickness(4), VerticalAlignment = VerticalAlignment.Top };
                close.Click += (_, _) => window.Close();
                DockPanel.SetDock(close, Dock.Right);
                content.Children.Add(close);
            }
            content.Children.Add(text);
            window.Content = content;
            window.Loaded += (_, _) =>
            {
                var area = SystemParameters.WorkArea;
                window.Left = area.Right - window.ActualWidth - 10;
                window.Top = area.Top + 10;
            };

            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(growlInfo.WaitTime) };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                window.Close();
            };
            window.Show();
            timer.Start();
        });
    }
}
