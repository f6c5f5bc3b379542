/*
 * Shows a message described by an AutoFixInfo and records in ReturnValue which button the user
 * pressed. The constructor creates three commands, loads the XAML and binds the window to itself.
 * It then styles the action button from the string form of the info's color, and hides the No
 * button or enlarges the text when the info's flags ask for it. The action command sets Yes and
 * the no command sets No, and both close the window, while the log command opens the log file's
 * location. Callers read ReturnValue after the window closes.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.ComponentModel;
using PropertyChanged;
using ARModLauncher.Models;
using ARModLauncher.Utils;
using System.Windows.Controls;
using ARModLauncher.ViewModels;
using HandyControl.Tools;

namespace ARModLauncher.Views
{
    [AddINotifyPropertyChangedInterface]
    public partial class MessageWindow : HandyControl.Controls.Window, INotifyPropertyChanged
    {
        public AutoFixInfo AutoFixInfo { get; }
        public ActionCommand ButtonActionCommand { get; set; }
        public ActionCommand ButtonNoActionCommand { get; set; }
        public ActionCommand ButtonOpenLogCommand { get; set; }
        /// <summary>
        /// Stays None if the window is closed without using the Yes or No command.
        /// </summary>
        public MessageBoxResult ReturnValue = MessageBoxResult.None;

        public event PropertyChangedEventHandler PropertyChanged;

        public MessageWindow(AutoFixInfo autoFixInfo)
        {
            AutoFixInfo = autoFixInfo;
            ButtonActionCommand = new ActionCommand(() => { TakeAction(); });
            ButtonNoActionCommand = new ActionCommand(() => { TakeNoAction(true); });
            ButtonOpenLogCommand = new ActionCommand(() =>
            {
                FsUtils.OpenAndLocateFile(AppData.LogPath);
            });

            // Must run before the named controls buttonAction, buttonNo and textBlock are touched
            // below.
            InitializeComponent();

            // Bindings to the commands and to AutoFixInfo resolve against this window.
            DataContext = this;
            
            // Only "#FFDFC78D" gets the Light style; every other color, including unlisted ones,
            // gets ARButtonAnimationStyle.
            switch (AutoFixInfo.Color.ToString())
            {
                case "#FFDB3340":
                    buttonAction.Style = HandyControl.Tools.ResourceHelper.GetResource<Style>("ARButtonAnimationStyle");
                    break;
                case "#FFE9AF20":
                    buttonAction.Style = HandyControl.Tools.ResourceHelper.GetResource<Style>("ARButtonAnimationStyle");
                    break;
                case "#FFDFC78D":
                    buttonAction.Style = HandyControl.Tools.ResourceHelper.GetResource<Style>("ARButtonAnimationStyleLight");
                    break;
                case "#FF2DB84D":
                    buttonAction.Style = HandyControl.Tools.ResourceHelper.GetResource<Style>("ARButtonAnimationStyle");
                    break;
                case "#FF00BCD4":
                    buttonAction.Style = HandyControl.Tools.ResourceHelper.GetResource<Style>("ARButtonAnimationStyle");
                    break;
                default:
                    buttonAction.Style = HandyControl.Tools.ResourceHelper.GetResource<Style>("ARButtonAnimationStyle");
                    break;
            }
            
            // When the lookup returns the same Style instance, every color except the Light-style
            // one ends up with white text.
            if (AutoFixInfo.Color.ToString() == "#FFDB3340" || buttonAction.Style == HandyControl.Tools.ResourceHelper.GetResource<Style>("ARButtonAnimationStyle"))
            {
                buttonAction.Foreground = new SolidColorBrush(Colors.White);
            }

            if (AutoFixInfo.IsYesOnly)
            {
                // Hidden keeps the button's layout space, unlike Collapsed.
                buttonNo.Visibility = Visibility.Hidden;
            }

            if (AutoFixInfo.IsBigFont)
            {
                textBlock.FontSize = 16;
            }
        }

        /// <summary>
        /// With close false only No is recorded; the constructor's command always passes true.
        /// </summary>
        void TakeNoAction(bool close = false)
        {
            ReturnValue = MessageBoxResult.No;
            if (close)
            {
                this.Close();
            }
        }

        void TakeAction()
        {
            ReturnValue = MessageBoxResult.Yes;
            this.Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Hands the loaded window to the Mica helper to apply its window effects.
            Mica.EnableWindowEffects(sender, this);
        }
    }
}
