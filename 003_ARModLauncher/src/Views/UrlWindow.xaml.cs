/*
 * Shows a message dialog whose caption, message, icon, color and button text are bound to the
 * window itself, followed by a block of hyperlinks chosen by UrlType and launcher language. The
 * constructor builds two commands, loads the XAML, sets DataContext to this and then fills the
 * bound properties. Each property raises PropertyChanged only when its value actually changes. The
 * action button records MessageBoxResult.Yes in ReturnValue and closes the window, so callers read
 * ReturnValue after the dialog has closed. The log button opens and locates the file at
 * AppData.LogPath.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using ARModLauncher.Models;
using ARModLauncher.Utils;
using ARModLauncher.ViewModels;

namespace ARModLauncher.Views
{
    public partial class UrlWindow : INotifyPropertyChanged
    {
        /// <summary>
        /// Backing fields for the bound properties below; the shown code sets each one only through
        /// its property, so bindings hear about every change.
        /// </summary>
        private ActionCommand _ButtonActionCommand;

        private ActionCommand _ButtonOpenLogCommand;

        private string _Caption;

        private string _Message;

        private string _CaptionIcon;

        private string _ButtonContent;

        private SolidColorBrush _Color;

        /// <summary>
        /// Stays None unless TakeAction runs, so a dialog closed any other way reports None.
        /// </summary>
        public MessageBoxResult ReturnValue = MessageBoxResult.None;

        private UrlType _UrlType;

        public ActionCommand ButtonActionCommand
        {
            get
            {
                return _ButtonActionCommand;
            }
            set
            {
                if (object.Equals(_ButtonActionCommand, value))
                {
                    return;
                }
                _ButtonActionCommand = value;
                OnPropertyChanged();
            }
        }

        public ActionCommand ButtonOpenLogCommand
        {
            get
            {
                return _ButtonOpenLogCommand;
            }
            set
            {
                if (object.Equals(_ButtonOpenLogCommand, value))
                {
                    return;
                }
                _ButtonOpenLogCommand = value;
                OnPropertyChanged();
            }
        }

        public string Caption
        {
            get
            {
                return _Caption;
            }
            set
            {
                // Strings are compared ordinally, so a value that differs only in case still
                // counts as a change and notifies.
                if (string.Equals(_Caption, value, System.StringComparison.Ordinal))
                {
                    return;
                }
                _Caption = value;
                OnPropertyChanged();
            }
        }

        public string Message
        {
            get
            {
                return _Message;
            }
            set
            {
                if (string.Equals(_Message, value, System.StringComparison.Ordinal))
                {
                    return;
                }
                _Message = value;
                OnPropertyChanged();
            }
        }

        public string CaptionIcon
        {
            get
            {
                return _CaptionIcon;
            }
            set
            {
                if (string.Equals(_CaptionIcon, value, System.StringComparison.Ordinal))
                {
                    return;
                }
                _CaptionIcon = value;
                OnPropertyChanged();
            }
        }

        public string ButtonContent
        {
            get
            {
                return _ButtonContent;
            }
            set
            {
                if (string.Equals(_ButtonContent, value, System.StringComparison.Ordinal))
                {
                    return;
                }
                _ButtonContent = value;
                OnPropertyChanged();
            }
        }

        public SolidColorBrush Color
        {
            get
            {
                return _Color;
            }
            set
            {
                if (object.Equals(_Color, value))
                {
                    return;
                }
                _Color = value;
                OnPropertyChanged();
            }
        }

        public UrlType UrlType
        {
            get
            {
                return _UrlType;
            }
            set
            {
                if (_UrlType == value)
                {
                    return;
                }
                _UrlType = value;
                OnPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// icon picks both the caption glyph and the color from LauncherFixer's dictionaries.
        /// downloadLink is the first link shown in every layout, and IsBigFont raises the text size
        /// to 16.
        /// </summary>
        public UrlWindow(string title, string message, LauncherFixer.MsgType icon, UrlHyperLinkLibrary downloadLink, string buttonContent, UrlType type, bool IsBigFont)
        {
            // The commands are assigned before DataContext is set, so the bindings read them once
            // the window becomes its own DataContext.
            ButtonActionCommand = new ActionCommand(() =>
            {
                TakeAction();
            });
            ButtonOpenLogCommand = new ActionCommand(() =>
            {
                FsUtils.OpenAndLocateFile(AppData.LogPath);
            });
            InitializeComponent();
            // Setting DataContext after InitializeComponent lets the XAML bindings resolve against
            // this window, and the assignments below then reach them through PropertyChanged.
            DataContext = this;
            Caption = title;
            Message = message;
            CaptionIcon = LauncherFixer.IconDictionary[icon];
            ButtonContent = buttonContent;
            UrlType = type;
            Color = LauncherFixer.ColorDictionary[icon];
            if (IsBigFont)
            {
                textBlock.FontSize = 16.0;
            }
            // Each link is added as an inline followed by a LineBreak, so the links stack one per
            // line.
            textBlock.Inlines.Add(CreateHypeyLink(downloadLink));
            textBlock.Inlines.Add(new LineBreak());
            // When LauncherLanguage is CHS, LauncherUpdate adds the launcher changelog plus the
            // WingCloudLink and BaiduCloudLink entries. StableModUpdate uses a changelog link
            // built from OnlineData.NewsURL in place of the launcher changelog. InsiderModUpdate
            // adds nothing extra.
            if (AppData.LauncherConfig.LauncherLanguage == LauncherLang.CHS)
            {
                switch (type)
                {
                    case UrlType.LauncherUpdate:
                        textBlock.Inlines.Add(CreateHypeyLink(AppData.LauncherChangelogLink));
                        textBlock.Inlines.Add(new LineBreak());
                        textBlock.Inlines.Add(CreateHypeyLink(AppData.WingCloudLink));
                        textBlock.Inlines.Add(new LineBreak());
                        textBlock.Inlines.Add(CreateHypeyLink(AppData.BaiduCloudLink));
                        textBlock.Inlines.Add(new LineBreak());
                        break;
                    case UrlType.StableModUpdate:
                        {
                            UrlHyperLinkLibrary linkLibrary = new UrlHyperLinkLibrary(Properties.Resources.Main_ModChangelog, AppData.OnlineData.NewsURL);
                            textBlock.Inlines.Add(CreateHypeyLink(linkLibrary));
                            textBlock.Inlines.Add(new LineBreak());
                            textBlock.Inlines.Add(CreateHypeyLink(AppData.WingCloudLink));
                            textBlock.Inlines.Add(new LineBreak());
                            textBlock.Inlines.Add(CreateHypeyLink(AppData.BaiduCloudLink));
                            textBlock.Inlines.Add(new LineBreak());
                            break;
                        }
                    case UrlType.InsiderModUpdate:
                        break;
                }
                // In the CHS layout every type, InsiderModUpdate included, ends with the
                // Main_QQGroup label and each entry of QQGroupLinkList, separated by spaces, on
                // one line.
                textBlock.Inlines.Add(new System.Windows.Documents.Run(Properties.Resources.Main_QQGroup));
                foreach (UrlHyperLinkLibrary qqGroupLink in AppData.QQGroupLinkList)
                {
                    textBlock.Inlines.Add(CreateHypeyLink(qqGroupLink));
                    textBlock.Inlines.Add(new Run(" "));
                }
                textBlock.Inlines.Add(new LineBreak());
                // Returning here keeps the CHS layout from also receiving the links meant for
                // other languages below.
                return;
            }
            // Every other language gets the same shape with the _EN changelogs, ModdbLink and
            // DiscordLink, and no group-link line.
            switch (type)
            {
                case UrlType.LauncherUpdate:
                    textBlock.Inlines.Add(CreateHypeyLink(AppData.LauncherChangelogLink_EN));
                    textBlock.Inlines.Add(new LineBreak());
                    textBlock.Inlines.Add(CreateHypeyLink(AppData.ModdbLink));
                    textBlock.Inlines.Add(new LineBreak());
                    textBlock.Inlines.Add(CreateHypeyLink(AppData.DiscordLink));
                    textBlock.Inlines.Add(new LineBreak());
                    break;
                case UrlType.StableModUpdate:
                    {
                        UrlHyperLinkLibrary linkLibrary = new UrlHyperLinkLibrary(Properties.Resources.Main_ModChangelog, AppData.OnlineData.NewsURL_EN);
                        textBlock.Inlines.Add(CreateHypeyLink(linkLibrary));
                        textBlock.Inlines.Add(new LineBreak());
                        textBlock.Inlines.Add(CreateHypeyLink(AppData.ModdbLink));
                        textBlock.Inlines.Add(new LineBreak());
                        textBlock.Inlines.Add(CreateHypeyLink(AppData.DiscordLink));
                        textBlock.Inlines.Add(new LineBreak());
                        break;
                    }
                case UrlType.InsiderModUpdate:
                    break;
            }
        }

        /// <summary>
        /// The link shows linkLibrary.Name and runs its NavigateCommand on click; no NavigateUri is
        /// set, so opening the target is left to that command.
        /// </summary>
        private static Hyperlink CreateHypeyLink(UrlHyperLinkLibrary linkLibrary)
        {
            return new Hyperlink(new Run(linkLibrary.Name))
            {
                Command = linkLibrary.NavigateCommand
            };
        }

        /// <summary>
        /// Bound through ButtonActionCommand; it marks the dialog as accepted before closing, so
        /// the caller sees Yes in ReturnValue.
        /// </summary>
        private void TakeAction()
        {
            ReturnValue = MessageBoxResult.Yes;
            Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Mica.EnableWindowEffects(sender, this);
        }

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters call this with no
        /// argument.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
