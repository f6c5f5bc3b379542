/*
 * Runs the launcher's main window: a slideshow of local artwork or a downloaded news image, an
 * auto-hiding change-image button, and minimise/restore around game launches. On load it scans the
 * artwork folder in the background, subscribes to the view model's and the config's property
 * changes, calls BattleNet.Ping and runs the view model's Init command. Every image change goes
 * through Queue, which chains loads so only one slide transition runs at a time. Each transition
 * awaits fade storyboards through BeginStoryBoardAsync, which turns a storyboard's Completed event
 * into a Task.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ARModLauncher.Models;
using ARModLauncher.ViewModels;
using ARModLauncher.Utils;
using Microsoft.WindowsAPICodePack.Dialogs;
using Directory = System.IO.Directory;
using HandyControl.Controls;
using System.Windows.Media.Effects;

namespace ARModLauncher.Views
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : HandyControl.Controls.Window
    {
        /// <summary>
        /// Three-second countdown started when the pointer leaves the auto-hide area; its tick
        /// hides the change-image button and then stops the timer.
        /// </summary>
        private readonly DispatcherTimer _timer;
        /// <summary>
        /// Tail of the chain built by Queue; null until the first load is queued, and every later
        /// load waits for it.
        /// </summary>
        private Task _currentLoadingTask;
        private DispatcherTimer _doubleClickTimer = null!;
        /// <summary>
        /// True while the pointer is inside the auto-hide grid, so entering again does not replay
        /// the show animation.
        /// </summary>
        private bool _isInArea;
        /// <summary>
        /// Set only when the window was minimised because the game launched, so a window the user
        /// minimised is not restored when the status returns to Normal.
        /// </summary>
        private bool _wasMinimizedForGame;

        public MainWindow()
        {
            InitializeComponent();
            _isInArea = false;
            _timer = new DispatcherTimer
            {
                Interval = new TimeSpan(0, 0, 0, 3)
            };
            _timer.Tick += OnTimerTick;
        }

        [DllImport("User32.dll", ExactSpelling = true)]
        private static extern int GetDoubleClickTime();

        private void ButtonMinimize_Click(object sender = null, RoutedEventArgs e = null)
        {
            Minimize();
        }

        private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

        /// <summary>
        /// The window position is saved only after the HideWindow animation finishes; Left and Top
        /// are truncated to whole pixels.
        /// </summary>
        private async void ButtonClose_Click(object sender, RoutedEventArgs e)
        {
            var hideWindowStoryBoard = (Storyboard)Resources["HideWindow"];
            await BeginStoryBoardAsync(hideWindowStoryBoard);
            AppData.LauncherConfig.WindowPositionX = (int)this.Left;
            AppData.LauncherConfig.WindowPositionY = (int)this.Top;
            Close();
        }

        private void Open_Option_Tab(object sender, RoutedEventArgs e)
        {
            var optionWindow = new OptionWindow();
            optionWindow.ShowDialog();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            StartLoadLocalImageList();

            ((INotifyPropertyChanged)DataContext).PropertyChanged += OnPropertyChanged;

            // Acts only on ShowNews changes. Turning it on shows the news image if online data
            // exists and the board is not already visible. Turning it off, or having no data,
            // switches to a local image only when the news board is currently showing.
            AppData.LauncherConfig.PropertyChanged += (a, eventArgs) =>
            {
                if (eventArgs.PropertyName == "ShowNews")
                {
                    if (AppData.LauncherConfig.ShowNews  &&  AppData.OnlineData != null)
                    {
                        if (gridNewsBoard.Visibility != Visibility.Visible)
                            Queue(() => LoadNewsImageAsync(AppData.OnlineData!));
                    }
                    else if (gridNewsBoard.Visibility == Visibility.Visible)
                    {
                        Queue(LoadBackgroundImageAsync);
                    }
                }
            };

            BattleNet.Ping();

            // The view model's start-up (online data, licence, game path, updates) runs once the window is shown.
            ((MainClient)DataContext).Init.Execute(null);
        }

        /// <summary>
        /// Reacts only to Status changes from a MainClient. GameLaunched minimises the window.
        /// Normal restores it if that minimise happened, and may refresh the slide.
        /// </summary>
        private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var main = sender as MainClient;
            if (main != null  &&  e.PropertyName == nameof(MainClient.Status))
            {
                App.Log($"Current Status: {main.Status}, " +
                              $"wasMinimizedForGame: {_wasMinimizedForGame}, " +
                              $"isMinimized: {WindowState == WindowState.Minimized}");
                switch (main.Status)
                {
                    case MainStatus.GameLaunched:
                        Minimize();
                        _wasMinimizedForGame = true;
                        break;

                    case MainStatus.Normal:
                        // Both conditions are needed: the flag proves the minimise came from a
                        // game launch, and the state check skips windows the user already
                        // restored.
                        if (_wasMinimizedForGame  &&  WindowState == WindowState.Minimized)
                        {
                            App.Log("Restoring Window");
                            _wasMinimizedForGame = false;
                            Activate();
                            WindowState = WindowState.Normal;
                        }

                        // _lastImagedLoadTime starts at MinValue, so the first Normal always
                        // reloads. If the last image appeared 3 seconds ago, elapsed is 3, below
                        // 5, and nothing is queued.
                        var elapsed = DateTimeOffset.UtcNow - _lastImagedLoadTime;
                        if (elapsed.TotalSeconds >= 5)
                        {
                            if (AppData.LauncherConfig.ShowNews && main.OnlineData != null)
                            {
                                if (gridNewsBoard.Visibility != Visibility.Visible)
                                    Queue(() => LoadNewsImageAsync(main.OnlineData!));
                            }
                            else
                            {
                                Queue(LoadBackgroundImageAsync);
                            }
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// The first call starts then at once. Later calls attach it with ContinueWith, which runs
        /// whether the previous load succeeded or faulted. Unwrap makes the stored tail complete
        /// when the inner load finishes, not merely when it starts, so the next load waits for the
        /// whole transition.
        /// </summary>
        private void Queue(Func<Task> then)
        {
            if (_currentLoadingTask == null)
            {
                _currentLoadingTask = then();
            }
            else
            {
                _currentLoadingTask = _currentLoadingTask.ContinueWith(_ => then(),
                                                                       TaskContinuationOptions.ExecuteSynchronously).Unwrap();
            }
        }

        private void Minimize(object sender = null, RoutedEventArgs e = null)
        {
            WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Written by the thread-pool scan in StartLoadLocalImageList while the UI thread reads it,
        /// hence a concurrent collection.
        /// </summary>
        private readonly ConcurrentBag<string> _diskImages = new ConcurrentBag<string>();
        /// <summary>
        /// Shuffled deck of images still to show; drawn from the end and refilled from _diskImages
        /// only when empty, so each image appears once per round.
        /// </summary>
        private readonly List<string> _imageFileNames = new List<string>();
        private DateTimeOffset _lastImagedLoadTime = DateTimeOffset.MinValue;

        /// <summary>
        /// Runs on the thread pool so the window does not wait for the folder listing. The
        /// extension is lower-cased first, so "A.PNG" counts as ".png".
        /// </summary>
        private void StartLoadLocalImageList()
        {
            Task.Run(() =>
            {
                _diskImages.Clear();
                foreach (var fileName in Directory.EnumerateFiles(AppData.ArtworkFolder))
                {
                    var extension = Path.GetExtension(fileName)?.ToLowerInvariant();
                    if (extension == ".jpg" || extension == ".png" || extension == ".bmp")
                        _diskImages.Add(fileName);
                }
            });
        }

        private async Task LoadBackgroundImageAsync()
        {
            // no image? wait background read for at most 2 sec
            if (_imageFileNames.Count == 0)
            {
                // Gives the background scan at most two one-second waits. If the folder has no
                // matching files, the deck stays empty and the method returns without changing the
                // slide.
                for (int i = 0; i != 2  &&  _diskImages.Count == 0; ++i)
                    await Task.Delay(TimeSpan.FromSeconds(1));

                // fill list
                var rand = new Random();
                // Inserting at a random index from 0 to Count inclusive builds a random order.
                // With two entries already placed, the third lands at index 0, 1 or 2.
                foreach (var fileName in _diskImages)
                    _imageFileNames.Insert(rand.Next(_imageFileNames.Count + 1), fileName);
            }

            if (_imageFileNames.Count == 0)
                return; // no image file, return

            var offset = _imageFileNames.Count - 1;
            var name = _imageFileNames[offset];
            _imageFileNames.RemoveAt(offset);
            // Entries come from Directory.EnumerateFiles; when such an entry is rooted,
            // Path.Combine returns it unchanged.
            var path = Path.Combine(AppData.ArtworkFolder, name);
            await ChangeImageSlideAsync(path);

            // The news board is hidden even if the local image failed to load.
            gridNewsBoard.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// The news image is cached in ImagesFolder under the news title plus ".png" and downloaded
        /// only when that file is missing. If it cannot be shown, a local background is loaded
        /// instead, and that also hides the board.
        /// </summary>
        private async Task LoadNewsImageAsync(OnlineData data)
        {
            var localFileName = data.NewsTitle + ".png";
            var localPath = Path.Combine(AppData.LauncherConfig.ImagesFolder, localFileName);
            var downloadURL = data.NewsImageURL;

            if (!await ChangeImageSlideAsync(localPath, downloadURL))
            {
                await LoadBackgroundImageAsync();

                return;
            }

            gridNewsBoard.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Returns true only when an image was actually displayed. A download is attempted only if
        /// the file is missing and a URL was given. A non-success HTTP status writes no file and
        /// ends in false at the final return. Any exception while downloading returns false at
        /// once.
        /// </summary>
        private async Task<bool> ChangeImageSlideAsync(string localPath, string downloadURL = null)
        {
            if (!File.Exists(localPath) && downloadURL != null)
            {
                try
                {
                    using (var client = new HttpClient())
                    {
                        var response = await client.GetAsync(downloadURL);

                        if (response.IsSuccessStatusCode)
                        {
                            using (var fileStream = File.Create(localPath))
                                (await response.Content.ReadAsStreamAsync()).CopyTo(fileStream);
                        }
                    }
                }
                catch (Exception e)
                {
                    App.LogError($"Exception in 'ChangeImageSlideAsync.DownloadTask' : {e}");
                    App.LogError($"Will abort image loading");

                    return false;
                }
            }

            if (File.Exists(localPath))
            {
                try
                {
                    await ChangeImageSlide(localPath);
                }
                catch (Exception e)
                {
                    App.LogError($"Exception in 'ChangeImageSlideAsync' : {e}");
                    App.LogError("Ignore and continue.");

                    // Only downloaded images are deleted, so a broken cached download is fetched
                    // again next time; local artwork is never deleted.
                    if (downloadURL != null)
                    {
                        App.Log($"Since the faulty image has a downloadURL, the potentially corrupted local one will be deleted:\r\n{localPath}");
                        try { File.Delete(localPath); } catch { }
                    }

                    return false;
                }

                GC.Collect();

                return true;
            }

            return false;
        }

        /// <summary>
        /// Fading out the current slide and decoding the new file run concurrently. If decoding
        /// throws, WhenAll rethrows, the slide source is left unchanged, and the finally block
        /// still disposes the stream. FileShare.ReadWrite lets the file be opened while another
        /// handle has it open for writing.
        /// </summary>
        private async Task ChangeImageSlide(string imagePath)
        {
            var hideStoryBoard = (Storyboard)Resources["HideImageSlide"];

            BitmapImage? bitmap = null;
            var stream = File.Open(imagePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

            try
            {
                await Task.WhenAll(
                    // hide the current one
                    BeginStoryBoardAsync(hideStoryBoard),
                    // asynchronously create new image
                    Task.Run(() =>
                    {
                        try
                        {
                            // The bitmap is built on a pool thread and frozen, which lets the UI
                            // thread use it when assigning imageSlide.Source.
                            bitmap = new BitmapImage();
                            bitmap.BeginInit();
                            // OnLoad decodes the whole image in EndInit, before the stream is disposed.
                            bitmap.CacheOption = BitmapCacheOption.OnLoad;
                            bitmap.StreamSource = stream;
                            bitmap.EndInit();
                            bitmap.Freeze();
                        }
                        catch (Exception e)
                        {
                            App.LogError($"Exception in 'ChangeImageSlideAsync/bitmap' : {e}");
                            throw;
                        }
                    }));

                imageSlide.Source = bitmap;

                // show the current image
                var showStoryBoard = (Storyboard)Resources["ShowImageSlide"];
                await BeginStoryBoardAsync(showStoryBoard);

                // Stamped only after the show animation completes, so the five-second check in
                // OnPropertyChanged counts from when the image is fully visible.
                _lastImagedLoadTime = DateTimeOffset.UtcNow;
            }
            finally
            {
                await stream.DisposeAsync();
            }
        }

        /// <summary>
        /// The handler detaches itself on completion, so the shared storyboard resources, which are
        /// started many times, do not gather handlers.
        /// </summary>
        private Task BeginStoryBoardAsync(Storyboard storyBoard)
        {
            var completionSource = new TaskCompletionSource<object>();
            storyBoard.Completed += OnCompletedHandler;
            storyBoard.Begin(this);

            return completionSource.Task;

            void OnCompletedHandler(object sender, EventArgs e)
            {
                try
                {
                    storyBoard.Completed -= OnCompletedHandler;
                    completionSource.SetResult(null);
                }
                catch (Exception exception)
                {
                    completionSource.SetException(exception);
                }
            }
        }

        /// <summary>
        /// A manual change waits behind any load already running or queued.
        /// </summary>
        private void ButtonChangeImage_OnClick(object sender, RoutedEventArgs routedEventArgs)
        {
            Queue(LoadBackgroundImageAsync);
        }

        /// <summary>
        /// Entering while the hide countdown runs cancels it and forces the button fully visible.
        /// The show animation plays only when coming from outside with the button fully hidden.
        /// </summary>
        private async void GridAutoHideControl_OnMouseEnter(object sender, MouseEventArgs e)
        {
            if (_timer.IsEnabled)
            {
                _timer.Stop();
                buttonChangeImage.Opacity = 1;
            }

            if (!_isInArea && buttonChangeImage.Opacity == 0)
            {
                var showControlStoryBoard = (Storyboard)Resources["ShowControl"];
                await BeginStoryBoardAsync(showControlStoryBoard);
            }

            _isInArea = true;
        }

        /// <summary>
        /// Starts the three-second countdown unless it is already running; re-entering before it
        /// fires cancels the hide.
        /// </summary>
        private void GridAutoHideControl_OnMouseLeave(object sender, MouseEventArgs e)
        {
            _isInArea = false;
            if (!_timer.IsEnabled)
                _timer.Start();
        }

        /// <summary>
        /// The timer is stopped only after the hide animation ends.
        /// </summary>
        private async void OnTimerTick(object sender, EventArgs e)
        {
            var hideControlStoryBoard = (Storyboard)Resources["HideControl"];
            await BeginStoryBoardAsync(hideControlStoryBoard);
            _timer.Stop();
        }
    }
}
