/*
 * Shows a recovered file in a dialog: a decoded picture for photos, a seekable 10-second video
 * sampler for videos, and a text excerpt for everything else. The window builds its layout in the
 * constructor, and the Loaded event starts LoadPreview. Closing the window cancels the shared
 * token, so background decode or extract results that arrive afterwards are dropped, and it
 * releases the media player. Smoke drives the same window off-screen with no owner, waits up to 18
 * seconds for content or playback, then writes a text report and a PNG snapshot.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace AlleZa
{
    public sealed class PreviewWindow : ToolkitPageWindow
    {
        private readonly RecoveredFile file;
        private readonly TextBlock message;
        private readonly Grid body;
        private readonly CancellationTokenSource cancel;
        private MediaElement media;
        private DispatcherTimer timer;
        private bool playing;
        private double stopAt;
        private DateTime openDeadline;

        // Opens a preview off-screen, reports whether it displayed or played, and saves a screenshot.
        public static int Smoke(string path, string report)
        {
            // Builds a minimal RecoveredFile from the file on disk. Fields left unset, such as
            // Category, decide which branch LoadPreview takes.
            var fi = new FileInfo(path);
            var selected = new RecoveredFile { Path = fi.FullName, Name = fi.Name, Length = fi.Length };
            var preview = new PreviewWindow(null, selected);
            // Places the window far off-screen and keeps it out of the taskbar, so the check runs
            // without taking focus.
            preview.WindowStartupLocation=WindowStartupLocation.Manual; preview.Left=-10000; preview.Top=-10000; preview.ShowActivated=false; preview.ShowInTaskbar=false;
            bool worked=false, started=false;
            // The nested dispatcher frame keeps the UI thread pumping messages, so Loaded, the
            // async load and media events all run, until the tick ends it or 18 seconds pass.
            var frame=new DispatcherFrame(); var start=DateTime.UtcNow; var deadline=start.AddSeconds(18);
            var timer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(100)}; timer.Tick+=(s,e)=>{
                // A content Image or TextBox in the body means a photo or text preview was added
                // successfully.
                if(preview.body.Children.OfType<Image>().Any()||preview.body.Children.OfType<TextBox>().Any()) worked=true;
                // For video, playback is started once as soon as a frame size is known. The run
                // counts as worked only when the position has moved past 0.3 seconds, which shows
                // that frames actually advanced.
                if(preview.media!=null && preview.media.NaturalVideoWidth>0){ if(!started){preview.media.Play();started=true;} if(preview.media.Position.TotalSeconds>0.3) worked=true; }
                if(worked||DateTime.UtcNow>deadline) frame.Continue=false;
            };
            // PushFrame blocks here until the tick sets frame.Continue to false.
            preview.Show(); timer.Start(); Dispatcher.PushFrame(frame); timer.Stop();
            // The second line of the report is whatever status or error text the preview showed
            // last.
            File.WriteAllText(report,"Preview displayed/played: "+worked+"\n"+preview.message.Text+"\n");
            var visual=(FrameworkElement)preview.Content;
            // Renders the window's content at 96 DPI using its laid-out size, so the PNG matches
            // what was on screen.
            var bmp=new RenderTargetBitmap((int)preview.ActualWidth,(int)preview.ActualHeight,96,96,System.Windows.Media.PixelFormats.Pbgra32); bmp.Render(visual);
            var enc=new PngBitmapEncoder(); enc.Frames.Add(BitmapFrame.Create(bmp)); using(var fs=File.Create(report+".png")) enc.Save(fs);
            // Returns exit code 0 on success and 1 on failure or timeout; closing the window also
            // runs the cleanup in the Closed handler.
            preview.Close(); return worked ? 0 : 1;
        }

        public PreviewWindow(Window owner, RecoveredFile selected)
        {
            file = selected; Owner = owner; Title = "Preview - " + file.Name; Width = 900; Height = 650;
            MinWidth = 600; MinHeight = 420; WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = new SolidColorBrush(Color.FromRgb(244, 246, 250)); FontFamily = new System.Windows.Media.FontFamily("Segoe UI"); FontSize = 14;
            App.StyleDialog(this, owner);
            message = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 12), Foreground = System.Windows.Media.Brushes.SlateGray };
            body = new Grid(); cancel = new CancellationTokenSource();
            DockPanel root = new DockPanel { Margin = new Thickness(20), Background = Background };
            Content = root;
            StackPanel header = new StackPanel();
            DockPanel.SetDock(header, Dock.Top); root.Children.Add(header);
            header.Children.Add(new TextBlock { Text = file.Name, FontSize = 20, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
            message.Text = file.ContentStatus + " · " + file.Size + "\nPreviewing the scan copy. A successful preview does not verify the whole file."; header.Children.Add(message);
            root.Children.Add(body);
            // The preview loads only after the window is shown, so the dialog appears first while
            // slower decoding continues.
            Loaded += async (s, e) => await LoadPreview();
            Closed += (s, e) =>
            {
                // Cancelling makes any pending decode or extract result be ignored when it returns
                // to the UI thread.
                cancel.Cancel();
                if (timer != null) timer.Stop();
                if (media != null)
                {
                    media.Stop();
                    media.Close();
                    // Clearing Source after Close releases the player's hold on the file.
                    media.Source = null;
                }
            };
        }

        private async Task LoadPreview()
        {
            try
            {
                // Both Safety checks run before the file is opened; anything they throw reaches
                // the general catch and is shown as the message.
                Safety.RequireLocalPath(Path.GetFullPath(file.Path));
                Safety.RejectReparsePoints(file.Path);
                if (file.ContentStatus == "All zeros" || file.ContentStatus == "Empty")
                {
                    message.Text = file.HealthTip + "\nThere is no media content to preview.";
                    return;
                }
                if (file.Category == "Photos")
                {
                    // The limit is 64 × 1024 × 1024 = 67,108,864 bytes of file size, checked
                    // before any decoding starts.
                    if (file.Length > 64L * 1024 * 1024) throw new NotSupportedException("This image exceeds the 64 MiB preview limit.");
                    Func<BitmapImage> render = decodeImage;
                    // Decoding runs on a worker thread. decodeImage freezes the bitmap so the UI
                    // thread can use it.
                    BitmapImage decoded = await Task.Run(render);
                    // If the window closed during decoding, the result is dropped instead of being
                    // added to a closed window.
                    if (cancel.IsCancellationRequested) return;
                    body.Children.Add(new Image{Source=decoded,Stretch=System.Windows.Media.Stretch.Uniform});
                    message.Text = "Image preview decoded. Check for missing areas or visual damage; a thumbnail is not a full integrity check.";
                }
                else if (file.Category == "Videos") LoadVideo();
                else
                {
                    Func<string> render = extractText; string text = await Task.Run(render);
                    if (cancel.IsCancellationRequested) return;
                    body.Children.Add(new TextBox{Text=text,IsReadOnly=true,TextWrapping=TextWrapping.Wrap,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,FontSize=14,Padding=new Thickness(14),Background=System.Windows.Media.Brushes.White,Height=double.NaN,VerticalContentAlignment=VerticalAlignment.Top});
                    message.Text = "Text excerpt only. Layout, images, formulas and macros are not rendered or executed.";
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                message.Text = "Preview unavailable: " + ex.Message + "\nAn unsupported preview format does not prove the file is damaged.";
            }
        }

        private void LoadVideo()
        {
            DockPanel panel = new DockPanel(); body.Children.Add(panel);
            StackPanel toolbar = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
            DockPanel.SetDock(toolbar, Dock.Bottom); panel.Children.Add(toolbar);
            Button play = new Button { Content = "Play 10 seconds", Padding = new Thickness(12, 8, 12, 8), IsEnabled = false };
            Button pause = new Button { Content = "Pause", Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(8, 0, 0, 0) };
            Slider seek = new Slider { Minimum = 0, Maximum = 100, Width = 250, Margin = new Thickness(16, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, IsEnabled = false, ToolTip = "Choose a position, then play a 10-second sample" };
            toolbar.Children.Add(play); toolbar.Children.Add(pause); toolbar.Children.Add(seek);
            // Manual states leave all starting, pausing and stopping to this code instead of to
            // the element's load and unload.
            media = new MediaElement { LoadedBehavior = MediaState.Manual, UnloadedBehavior = MediaState.Manual, Stretch = System.Windows.Media.Stretch.Uniform, Volume = 0.5 };
            panel.Children.Add(media);
            // Starts a 15-second window for opening; the tick handler enforces it until
            // MediaOpened lifts it.
            message.Text = "Opening the local video with Windows media support…"; openDeadline = DateTime.UtcNow.AddSeconds(15);
            // The Play call at the end of LoadVideo starts the open, so the video is paused here
            // at its start. Seeking is enabled only when the duration is known; setting the
            // deadline to MaxValue turns off the open timeout.
            media.MediaOpened += (s, e) => { media.Pause(); play.IsEnabled = true; seek.IsEnabled = media.NaturalDuration.HasTimeSpan; openDeadline=DateTime.MaxValue; message.Text = "Video opened. Choose a position and play a 10-second sample. Unplayed sections remain unchecked."; };
            media.MediaFailed += (s, e) => { playing=false; play.IsEnabled=false; media.Close(); if(timer!=null) timer.Stop(); message.Text="Windows could not preview this video. It may need a different codec, or the copy may be damaged. This alone does not determine file health."; };
            media.MediaEnded += (s, e) => { playing = false; media.Pause(); };
            play.Click += (s, e) => {
                // The slider is a percentage of the duration. For a 600-second video with the
                // slider at 25, playback starts at 150 seconds and stopAt becomes 160. With no
                // known duration it starts at 0.
                double start = media.NaturalDuration.HasTimeSpan ? media.NaturalDuration.TimeSpan.TotalSeconds * seek.Value / 100.0 : 0;
                media.Position = TimeSpan.FromSeconds(start); stopAt = start + 10; playing = true; media.Play(); message.Text = "Playing a sample from " + TimeSpan.FromSeconds(start).ToString(@"hh\:mm\:ss") + ". The rest of the file is not verified.";
            };
            pause.Click += (s, e) => { playing = false; media.Pause(); };
            timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
            timer.Tick += (s, e) =>
            {
                // The tick runs every 200 ms, so a sample can run up to about 0.2 seconds past
                // stopAt before it is paused.
                if (playing && media.Position.TotalSeconds >= stopAt) { media.Pause(); playing = false; message.Text = "Sample finished. You can check another position. This is not a full playback test."; }
                if (DateTime.UtcNow > openDeadline) { media.Close(); timer.Stop(); message.Text = "Windows did not open this video within 15 seconds. Try another media player; file health remains uncertain."; }
            };
            // The timer starts before Source is set, so the open timeout also covers a player that
            // never raises any event.
            timer.Start(); media.Source = new Uri(Path.GetFullPath(file.Path)); media.Play();
        }
        private BitmapImage decodeImage()
        {
            // Checks for cancellation before opening the file, in case the window closed while the
            // task was still waiting to run.
            cancel.Token.ThrowIfCancellationRequested();
            using (var input = File.OpenRead(file.Path))
            {
                BitmapImage image = new BitmapImage();
                // The OnLoad cache option decodes the whole image during EndInit, before the using
                // block disposes the stream.
                image.BeginInit(); image.StreamSource = input; image.CacheOption = BitmapCacheOption.OnLoad;
                // Decoding straight to a width of 1400 pixels keeps memory use bounded for large
                // photos; the height follows the aspect ratio.
                image.DecodePixelWidth = 1400;
                image.EndInit();
                // A frozen bitmap can be handed from the worker thread to the UI thread.
                image.Freeze();
                return image;
            }
        }
        /// <summary>
        /// Passes the window's token so the text extraction can be cancelled when the window
        /// closes.
        /// </summary>
        private string extractText() { return FileHealth.DocumentText(file.Path, cancel.Token); }
    }
}
