/*
 * Builds the whole main window in code. The constructor loads local state, creates the API client
 * from the stored device id, sizes the window, and puts every screen plus a splash into one root
 * grid. Screens share that grid and are switched by visibility. Once the window has loaded, the
 * splash stays up briefly. Content then loads either directly or after remote VIP and ad settings
 * are pulled, and dispatcher timers drive the clock, heartbeats and config refresh. Smoke-test
 * mode runs the same loading path and then ends the process with an exit code instead of staying
 * open.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Forms.Integration;
using System.Windows.Interop;

namespace PelnoNo
{
    public partial class MainWindow : Window
    {
        // ── SMOKE TEST ──
        private readonly bool _smokeTest;
        /// <summary>
        /// Loaded before the API client is built, because the client is constructed with its
        /// DeviceId. Its PartnerId later chooses between local loading and remote config sync.
        /// </summary>
        private readonly AppLocalState _state;
        private readonly ApiClient _api;
        /// <summary>
        /// Replaced only by a successful referral sync. Otherwise it keeps the defaults of a fresh
        /// VipStatus.
        /// </summary>
        private VipStatus _vipStatus = new VipStatus();
        /// <summary>
        /// Replaced as a whole only when the fetch returns non-null, so a failed or empty fetch
        /// leaves the previous settings in place.
        /// </summary>
        private AdConfigData _adConfig = new AdConfigData();
        private DateTime _lastAdUnlockUtc = DateTime.MinValue;

        // ── WINDOW SCREENS ──
        private Grid _rootGrid;
        /// <summary>
        /// Added to the root grid after every screen, so it draws on top of all of them until
        /// Loaded collapses it.
        /// </summary>
        private Grid _splashOverlay;
        /// <summary>
        /// The only screen BuildLayout leaves visible; the other screens start collapsed.
        /// </summary>
        private Grid _hubScreen;
        private Grid _moviesScreen;
        private Grid _eventsScreen;
        private Grid _tvScreen;
        private Grid _searchScreen;
        private Grid _downloadsScreen;
        private Grid _accountScreen;

        // Hub States
        private List<Border> _hubCards = new List<Border>();
        private List<Border> _hubOkPills = new List<Border>();
        private List<Border> _hubIconCircles = new List<Border>();
        private int _focusedHubIndex;
        private TextBlock _clockText;
        private Button _hubVipBtn;
        private Button _hubDlBtn;

        // Movies States
        private StackPanel _moviesHomeStack;
        private WrapPanel _moviesExploreWrap;
        private ScrollViewer _moviesScroll;
        private StackPanel _moviesFilterPanel;
        private Button _btnFilterGenre, _btnFilterYear, _btnFilterSort;
        /// <summary>
        /// The movie filters start unrestricted, with genre and year at "All" and the sort at
        /// "recommend".
        /// </summary>
        private string _filterGenre = "All";
        private string _filterYear = "All";
        private string _filterSort = "recommend";
        private Button _btnMoreMovies;
        private List<Button> _movieTabBtns = new List<Button>();
        private string _activeMoviesTab = "home";
        private bool _moviesLoaded;
        private int _explorePage = 1;

        // Sports
        private WrapPanel _eventsWrap;
        private List<SportEventItem> _allSports = new List<SportEventItem>();
        private string _sportsFilter = "All";
        private List<Button> _sportsChips = new List<Button>();

        // TV
        private WrapPanel _tvChannelsWrap;
        private WrapPanel _tvCatWrap;
        private TextBox _tvSearchBox;
        private TextBlock _tvCountBadge;
        private List<TvChannelItem> _allTv = new List<TvChannelItem>();
        private string _tvCategory = "All";

        // Search
        private TextBox _searchBox;
        private WrapPanel _searchRecentWrap;
        private WrapPanel _searchResultsWrap;

        // Downloads
        private StackPanel _downloadsStack;

        // Account
        private TextBlock _accVipBadge;
        private TextBlock _accVipTitle;
        private TextBlock _accMyCode;
        private TextBlock _accRefCount;
        private TextBox _claimInput;
        private TextBlock _claimStatus;
        /// <summary>
        /// Nothing sets it yet; while false, Sync VIP and Claim always ask the server.
        /// </summary>
        private bool _isOffline;

        // ── TIMERS ──
        private DispatcherTimer _clockTimer;
        private DispatcherTimer _heartbeatTimer;
        private DispatcherTimer _configTimer;

        // ── MODAL & OVERLAYS STATES ──
        private Grid _detailsOverlay;
        private StackPanel _detailsContent;
        private TextBlock _detailsTypeBadge;
        private MediaDetail _activeDetail;
        private DubData _selectedDub;
        private int _detailSeason = 1;

        private Grid _pickerOverlay;
        private TextBlock _pickerTitleTxt;
        private StackPanel _pickerListStack;

        private Grid _sponsorOverlay;
        private TextBlock _sponsorTitleTxt, _sponsorMsgTxt, _sponsorTimerTxt;
        private Button _sponsorContinueBtn;
        private string _sponsorActiveUrl = "";
        private Action _sponsorOnDone;
        private DispatcherTimer _sponsorTimer;
        private int _sponsorLeftSec = 10;

        private Grid _noticeOverlay;
        private TextBlock _noticeTitleTxt, _noticeMsgTxt;
        private Button _noticeActBtn;
        private string _noticeActUrl = "";
        private bool _noticeShownOnce;

        // ── VIDEO PLAYER UI ──
        private Grid _playerOverlay;
        private WindowsFormsHost _videoHost;
        private System.Windows.Forms.Panel _videoSurface;
        private MpvPlayer _mpv;

        private TextBlock _playerTitleTxt;
        private TextBlock _playerTagTxt;
        private TextBlock _playerTimeTxt;
        private Border _playerToastBorder;
        private TextBlock _playerToastTxt;
        private DispatcherTimer _playerToastTimer;

        // Seekbar Components
        private Grid _seekTrackGrid;
        private Border _seekBufferBorder;
        private Border _seekFillBorder;
        private Border _seekThumb;
        /// <summary>
        /// Closed whenever the window is deactivated, because a WPF Popup is its own top-level
        /// window and would otherwise stay over other applications.
        /// </summary>
        private Popup _bufferPopup;
        private TextBlock _bufferPopupTxt;
        private bool _isSeekingDrag = false;
        private bool _isFullscreen = false;
        
        // Buffer / Time state
        private double _pendingSeekSeconds = 0;
        private double _seekDuration = 0;
        private double _seekPos = 0;
        private double _seekBufferedEnd = 0;

        // Toolbar Controls
        private Slider _volSlider;
        private Button _btnPlayPause, _btnQuality, _btnLanguage, _btnSubtitle, _btnNextEp;
        private Popup _playerMenuPopup;
        private StackPanel _playerMenuStack;
        private TextBlock _playerMenuTitle;
        private DispatcherTimer _playerPollTimer;
        private DispatcherTimer _intervalAdTimer;

        // Tracking current playing state
        private string _playingTitle = "";
        private string _playingDetailPath = "";
        private string _playingSubjectId = "";
        private int _playingSeason = 1;
        private int _playingEpisode = 1;
        private bool _playingIsSeries = false;
        private bool _playingIsLive = false;

        // Tracks
        private string _playingUrl = "";
        private string _playingProxyUrl = "";
        private string _playingLicenseKey = "";
        private Dictionary<string, string> _playingHeaders;
        private int _selectedSubIdx = 0;
        private int _selectedAudioTrackId = -1;
        private List<StreamResourceItem> _playingResources = new List<StreamResourceItem>();
        private List<CaptionTrackItem> _playingCaptions = new List<CaptionTrackItem>();

        private WindowState _prevWinState;
        private WindowStyle _prevWinStyle;

        /// <summary>
        /// The order matters: state must exist before the API client that needs its device id. The
        /// layout must exist before handlers that touch its fields are attached.
        /// </summary>
        public MainWindow(bool smokeTest = false)
        {
            _smokeTest = smokeTest;
            _state = StateStore.Load();
            _api = new ApiClient(_state.DeviceId);

            // The window takes 90% of the work area, clamped to 860–1200 wide and 560–720 high.
            // For example, a 1366×728 work area gives 1229.4 → 1200 wide and 655.2 → 655.2 high,
            // and a 1024×600 area gives 921.6 wide and 540 → 560 high.
            var wa = SystemParameters.WorkArea;
            Title = "QUALALIN Stream — PC Edition";
            Width = Math.Min(1200, Math.Max(860, wa.Width * 0.9));
            Height = Math.Min(720, Math.Max(560, wa.Height * 0.9));
            MinWidth = 840; MinHeight = 540;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            Background = BrushHex("#04060C");
            Foreground = Brushes.White;
            FontFamily = new FontFamily("Segoe UI");

            // SourceInitialized is the earliest point at which the window has a native handle for
            // WindowInteropHelper. Any failure of the native call is swallowed, so the window
            // still opens with its default frame.
            SourceInitialized += (s, ev) =>
            {
                try
                {
                    var hwnd = new WindowInteropHelper(this).Handle;
                    int useDark = 1;
                    // Passes a 4-byte int value of 1 by reference, matching the declared
                    // signature; the returned status is ignored.
                    DwmSetWindowAttribute(hwnd, 20, ref useDark, 4);
                }
                catch { }
            };

            // Content is built first, then the implicit scrollbar style is merged into the
            // window's resources, and then the modals and player are set up.
            BuildLayout();
            ApplyDarkScrollBarTheme();
            InitModalsAndPlayer();

            // PreviewKeyDown tunnels from the window downward, so the handler sees key presses
            // before the focused child control does.
            PreviewKeyDown += MainWindow_PreviewKeyDown;
            Deactivated += (s, ev) => { if (_bufferPopup != null) _bufferPopup.IsOpen = false; };
            // Player cleanup is tied to Closing so it runs whenever the window is closed by any
            // route.
            Closing += (s, ev) => CleanupPlayer();
            Loaded += MainWindow_Loaded;
        }

        /// <summary>
        /// Parses a XAML resource dictionary that holds an implicit style for ScrollBar, which
        /// applies to every scrollbar in this window. Vertical bars are 7 px wide with a reversed
        /// track so the minimum sits at the top. The Orientation trigger turns horizontal bars into
        /// 6 px high bars with normal direction.
        /// </summary>
        private void ApplyDarkScrollBarTheme()
        {
            try
            {
                var xaml = @"
<ResourceDictionary xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation""
                    xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml"">
    <Style TargetType=""{x:Type ScrollBar}"">
        <Setter Property=""Background"" Value=""Transparent""/>
        <Setter Property=""BorderThickness"" Value=""0""/>
        <Setter Property=""Width"" Value=""7""/>
        <Setter Property=""MinWidth"" Value=""7""/>
        <Setter Property=""Template"">
            <Setter.Value>
                <ControlTemplate TargetType=""{x:Type ScrollBar}"">
                    <Grid Background=""Transparent"" Margin=""1"">
                        <Track x:Name=""PART_Track"" IsDirectionReversed=""True"">
                            <Track.Thumb>
                                <Thumb>
                                    <Thumb.Template>
                                        <ControlTemplate TargetType=""{x:Type Thumb}"">
                                            <Border x:Name=""bd"" CornerRadius=""3.5"" Background=""#28FFFFFF""/>
                                            <ControlTemplate.Triggers>
                                                <Trigger Property=""IsMouseOver"" Value=""True"">
                                                    <Setter TargetName=""bd"" Property=""Background"" Value=""#8810B981""/>
                                                </Trigger>
                                                <Trigger Property=""IsDragging"" Value=""True"">
                                                    <Setter TargetName=""bd"" Property=""Background"" Value=""#10B981""/>
                                                </Trigger>
                                            </ControlTemplate.Triggers>
                                        </ControlTemplate>
                                    </Thumb.Template>
                                </Thumb>
                            </Track.Thumb>
                        </Track>
                    </Grid>
                    <ControlTemplate.Triggers>
                        <Trigger Property=""Orientation"" Value=""Horizontal"">
                            <Setter Property=""Width"" Value=""Auto""/>
                            <Setter Property=""MinWidth"" Value=""0""/>
                            <Setter Property=""Height"" Value=""6""/>
                            <Setter Property=""MinHeight"" Value=""6""/>
                            <Setter TargetName=""PART_Track"" Property=""IsDirectionReversed"" Value=""False""/>
                        </Trigger>
                    </ControlTemplate.Triggers>
                </ControlTemplate>
            </Setter.Value>
        </Setter>
    </Style>
</ResourceDictionary>";
                // XamlReader.Parse throws on malformed markup. The empty catch then leaves the
                // default system scrollbars in place rather than stopping construction.
                var dict = (ResourceDictionary)System.Windows.Markup.XamlReader.Parse(xaml);
                Resources.MergedDictionaries.Add(dict);
            }
            catch { }
        }

        /// <summary>
        /// An async void event handler: any exception not caught inside it goes to the dispatcher
        /// rather than to a caller. It starts the clock straight away so the clock text is filled
        /// before the first one-second tick.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            UpdateClock();
            _clockTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _clockTimer.Tick += (s, ev) => UpdateClock();
            _clockTimer.Start();

            // Smoke test waits 1 s, then hands control to RunSmokeTestAsync and skips all of the
            // normal startup below.
            if (_smokeTest)
            {
                await Task.Delay(1000);
                await RunSmokeTestAsync();
                return;
            }

            // The splash stays up for 1.1 s before it is collapsed, regardless of how long loading
            // takes.
            await Task.Delay(1100);
            _splashOverlay.Visibility = Visibility.Collapsed;

            // The comparison lowercases PartnerId, so "LOCAL" or "Local" also take the
            // direct-loading branch, which skips the remote VIP and ad fetches.
            if (_state.PartnerId.ToLower() == "local")
            {
                _ = LoadMoviesHomeAsync();
                _ = LoadEventsAsync(false);
                _ = LoadTvAsync(false);
                RefreshRecentSearchUi();
            }
            else
            {
                await SyncAllConfigsAsync();
            }

            // Sends a heartbeat every 4.5 minutes and once immediately, so the first heartbeat
            // does not wait for the first tick.
            _heartbeatTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(4.5) };
            _heartbeatTimer.Tick += (s, ev) => SendCurrentHeartbeat();
            _heartbeatTimer.Start();
            SendCurrentHeartbeat();

            _configTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(45) };
            // Each tick checks PartnerId again before re-syncing every 45 minutes, so the local
            // mode never performs a remote sync.
            _configTimer.Tick += async (s, ev) => { if (_state.PartnerId.ToLower() != "local") await SyncAllConfigsAsync(); };
            _configTimer.Start();

            // Gives the window keyboard focus so the PreviewKeyDown handler receives keys as soon
            // as startup ends.
            Focus();
        }

        /// <summary>
        /// Sets exit code 1 if loading throws and 0 otherwise. It queues the exit at
        /// ApplicationIdle so pending UI work can finish first. If that never runs within 5 s, the
        /// fallback exits with 2 after a clean load or 1 after a failed one.
        /// </summary>
        private async Task RunSmokeTestAndExitAsync()
        {
            int code = 0;
            try
            {
                if (_state.PartnerId.ToLower() == "local")
                {
                    _ = LoadMoviesHomeAsync(); _ = LoadEventsAsync(false); _ = LoadTvAsync(false); RefreshRecentSearchUi();
                }
                else
                {
                    await SyncAllConfigsAsync();
                }
            }
            catch { code = 1; }

            // ApplicationIdle priority runs the exit only after the dispatcher has drained
            // higher-priority work such as layout and rendering.
            Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() => Environment.Exit(code)));
            await Task.Delay(5000);
            // Reached only if the idle callback has not ended the process within 5 s; a clean load
            // still reports 2 here to mark that timeout.
            Environment.Exit(code == 0 ? 2 : 1);
        }

        /// <summary>
        /// Syncs the VIP status, the ad config and the one-time notice through
        /// CheckNoticeAndAccessAsync, which swallows each failure, so the four content loads below
        /// always run, one after another, even when the server is unreachable.
        /// </summary>
        private async Task SyncAllConfigsAsync()
        {
            await CheckNoticeAndAccessAsync();

            // Each load is awaited before the next starts, so tabs fill in a fixed order: movies,
            // events, TV and recent searches.
            await LoadMoviesHomeAsync();
            await LoadEventsAsync(false);
            await LoadTvAsync(false);
            RefreshRecentSearchUi();
        }

        private void UpdateClock()
        {
            // "hh:mm tt" gives a 12-hour time with a two-digit hour and an AM/PM designator, for
            // example 14:05 shows as "02:05 PM". The null check keeps the timer harmless if the
            // label does not exist.
            if (_clockText != null) _clockText.Text = DateTime.Now.ToString("hh:mm tt");
        }

        private void SendCurrentHeartbeat()
        {
            // Playback counts as active only while the player overlay is visible. Otherwise the
            // heartbeat carries empty title and path strings and a false flag.
            var playing = _playerOverlay != null && _playerOverlay.Visibility == Visibility.Visible;
            _api.SendHeartbeatFireAndForget(playing ? _playingTitle : "", playing ? _playingDetailPath : "", playing);
        }

        /// <summary>
        /// Adds children in drawing order: later grid children render above earlier ones, so the
        /// screens stack in sequence and the splash added last covers everything. Only the hub is
        /// left visible.
        /// </summary>
        private void BuildLayout()
        {
            _rootGrid = new Grid { Background = BrushHex("#04060C") };

            _hubScreen = BuildHubScreen();
            _moviesScreen = BuildMoviesScreen();
            _eventsScreen = BuildEventsScreen();
            _tvScreen = BuildTvScreen();
            _searchScreen = BuildSearchScreen();
            _downloadsScreen = BuildDownloadsScreen();
            _accountScreen = BuildAccountScreen();

            _moviesScreen.Visibility = Visibility.Collapsed;
            _eventsScreen.Visibility = Visibility.Collapsed;
            _tvScreen.Visibility = Visibility.Collapsed;
            _searchScreen.Visibility = Visibility.Collapsed;
            _downloadsScreen.Visibility = Visibility.Collapsed;
            _accountScreen.Visibility = Visibility.Collapsed;

            _rootGrid.Children.Add(_hubScreen);
            _rootGrid.Children.Add(_moviesScreen);
            _rootGrid.Children.Add(_eventsScreen);
            _rootGrid.Children.Add(_tvScreen);
            _rootGrid.Children.Add(_searchScreen);
            _rootGrid.Children.Add(_downloadsScreen);
            _rootGrid.Children.Add(_accountScreen);

            _splashOverlay = BuildSplashOverlay();
            _rootGrid.Children.Add(_splashOverlay);

            Content = _rootGrid;
        }

        /// <summary>
        /// Builds a full-window grid with a radial gradient running from the centre colour to the
        /// edge colour. The circular logo badge and two title lines are centred in a stack on top
        /// of it.
        /// </summary>
        private Grid BuildSplashOverlay()
        {
            var grid = new Grid { Background = new RadialGradientBrush(Hex("#0F231D"), Hex("#030509")) };
            var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };

            var logo = new Border
            {
                Width = 112,
                Height = 112,
                CornerRadius = new CornerRadius(56),
                BorderBrush = BrushHex("#10B981"),
                BorderThickness = new Thickness(2.5),
                Background = BrushHex("#1A10B981"),
                HorizontalAlignment = HorizontalAlignment.Center,
                Child = new TextBlock
                {
                    Text = "▶",
                    FontSize = 44,
                    Foreground = BrushHex("#10B981"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(6, 0, 0, 0)
                }
            };
            stack.Children.Add(logo);

            stack.Children.Add(new TextBlock
            {
                Text = "QUALALIN STREAM",
                FontSize = 30,
                FontWeight = FontWeights.Black,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 20, 0, 6)
            });
            stack.Children.Add(new TextBlock
            {
                Text = "Windows 10 & 11 Edition • 4K & Ultra HD",
                FontSize = 13.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = BrushHex("#10B981"),
                HorizontalAlignment = HorizontalAlignment.Center
            });

            grid.Children.Add(stack);
            return grid;
        }

        // ── STATIC HELPERS ──
        [DllImport("dwmapi.dll", PreserveSig = true)]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

        /// <summary>
        /// ColorConverter accepts "#RRGGBB" or "#AARRGGBB" with alpha first, so eight-digit strings
        /// such as "#1A10B981" give a translucent colour. Malformed strings throw.
        /// </summary>
        private static Color Hex(string h) => (Color)ColorConverter.ConvertFromString(h);
        /// <summary>
        /// Freezing makes the brush immutable, so one instance can be shared between elements and
        /// used from any thread without change notifications.
        /// </summary>
        private static SolidColorBrush BrushHex(string h) { var b = new SolidColorBrush(Hex(h)); b.Freeze(); return b; }

        /// <summary>
        /// Turns WPF path markup into a filled, uniformly stretched square icon of the given size.
        /// Geometry.Parse throws on invalid path data, and Stretch.Uniform keeps the shape's aspect
        /// ratio inside the box.
        /// </summary>
        private static UIElement MakeSvgIcon(string pathData, string hexColor, double size)
        {
            return new Path
            {
                Data = Geometry.Parse(pathData),
                Fill = BrushHex(hexColor),
                Stretch = Stretch.Uniform,
                Width = size,
                Height = size,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
        }
    }
}
