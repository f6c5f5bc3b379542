/*
 * Shows a prompt with a message, a text box and two buttons whose labels come from an InputInfo,
 * and leaves the answer in returnValue for the caller to read after the window closes. The window
 * is its own DataContext, so the XAML binds to InputInfo and to the two commands. The setters of
 * those commands raise PropertyChanged.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using HandyControl.Controls;
using System.Windows;
using ARModLauncher.ViewModels;
using ARModLauncher.Models;

namespace ARModLauncher.Views
{
    /// <summary>
    /// InputWindow.xaml 的交互逻辑
    /// </summary>
    public partial class InputWindow : HandyControl.Controls.Window, INotifyPropertyChanged
    {
        public InputInfo InputInfo { get; }

        private ActionCommand? _buttonActionCommand;
        public ActionCommand? ButtonActionCommand
        {
            get => _buttonActionCommand;
            set
            {
                // Assigning the same command again raises no change notification.
                if (Equals(_buttonActionCommand, value)) return;
                _buttonActionCommand = value;
                OnPropertyChanged();
            }
        }

        private ActionCommand? _buttonNoActionCommand;

        public ActionCommand? ButtonNoActionCommand
        {
            get => _buttonNoActionCommand;
            set
            {
                if (Equals(_buttonNoActionCommand, value)) return;
                _buttonNoActionCommand = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Holds the typed text only when the confirm button closed the window; cancelling, or
        /// closing the window any other way, leaves it empty.
        /// </summary>
        public string returnValue;

        public event PropertyChangedEventHandler? PropertyChanged;

        public InputWindow(InputInfo input)
        {
            InputInfo = input;
            ButtonActionCommand = new ActionCommand(() => TakeAction());
            ButtonNoActionCommand = new ActionCommand(() => TakeNoAction(true));
            returnValue = string.Empty;
            InitializeComponent();
            DataContext = this;
        }

        void TakeNoAction(bool close = false)
        {
            returnValue = string.Empty;
            if (close)
            {
                Close();
            }
        }

        void TakeAction()
        {
            // The text is copied before Close so the caller can still read it once the window is
            // gone.
            returnValue = inputText.Text;
            Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Mica.EnableWindowEffects(sender, this);
        }

        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    // 传参数类
    public class InputInfo
    {
        /// <summary>
        /// Read-only values set once in the constructor and read by the window's bindings for the
        /// prompt text and the two button labels.
        /// </summary>
        public string Message { get; }
        public string ButtonContent { get; }
        public string ButtonNoContent { get; }

        public InputInfo(string message, string buttonContent, string buttonNoContent)
        {
            Message = message;
            ButtonContent = buttonContent;
            ButtonNoContent = buttonNoContent;
        }
    }
}
