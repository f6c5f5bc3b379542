/*
 * Code-behind for the options window. It can open on a chosen tab and applies window effects on
 * load. It lets the window be dragged and closed, and it reorders the view model's
 * SelectedPlaysetItems when rows of PlaysetDataView are dragged.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ARModLauncher.Models;
using ARModLauncher.ViewModels;

namespace ARModLauncher.Views
{
    /// <summary>
    /// OptionWindow.xaml 的交互逻辑
    /// </summary>
    public partial class OptionWindow
    {
        /// <summary>
        /// Null when the DataContext is not a ViewModels.Options, which turns the drop handlers
        /// into no-ops.
        /// </summary>
        internal ViewModels.Options options
        {
            get
            {
                return DataContext as ViewModels.Options;
            }
        }

        public OptionWindow(int? indexOfTab = null)
        {
            InitializeComponent();
            if (indexOfTab != null)
            {
                // Without an argument the tab selected by the XAML stays in place.
                Tabs.SelectedIndex = indexOfTab.GetValueOrDefault();
            }
        }

        private void OptionWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            Mica.EnableWindowEffects(sender, this);
            BattleNet.Ping();
        }

        private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

        private void ButtonClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void PlaysetDataView_OnPreviewMouseMove(object? sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                e.GetDragItem(sender, out object? data);
                // DoDragDrop carries the item found under the pointer as the payload that the drop
                // handlers read back.
                _ = DragDrop.DoDragDrop(PlaysetDataView, data, DragDropEffects.Move);
            }
        }

        private void PlaysetDataView_DropPrev(object? sender, DragEventArgs e)
        {
            if (e.GetDragItem(sender, out object? from, out object? to))
            {
                // pre 0 inserts the dragged item before the row it was dropped on.
                options?.SelectedPlaysetItems?.ChangeItemIndex(from, to, 0);
            }
        }

        private void PlaysetDataView_DropNext(object? sender, DragEventArgs e)
        {
            if (e.GetDragItem(sender, out object? from, out object? to))
            {
                // pre 1 inserts it after that row.
                options?.SelectedPlaysetItems?.ChangeItemIndex(from, to, 1);
            }
        }
    }
}
