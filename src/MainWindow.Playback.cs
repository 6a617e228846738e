/*
 * Runs the in-window video player. Launching a stream fills shared "playing" fields (URL, proxy,
 * license key, headers, resources, captions, selected dub) and shows the player overlay with a
 * loading message. For series it may fetch detail data to pick a default dub, then loads the media
 * and starts the poll and sponsor-interval timers. The quality, language and subtitle menus each
 * build option rows whose actions change those shared fields and reload or retarget the player;
 * one popup builder draws all three. A 250 ms poll keeps the seek bar, time text, status tag and
 * buffering popup in step with the player, and a 30 s timer pauses non-premium playback for a
 * sponsor gate once the configured interval has passed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.WebSockets;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Linq;

namespace PelnoNo
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Predicate passed as a method group when LaunchNativePlayer picks the default dub.
        /// </summary>
        private static bool IsOriginalDub(DubData x) => x.IsOriginal;

        /// <summary>
        /// True when the season's number equals the season held in _detailSeason.
        /// </summary>
        private bool MatchesDetailSeason(SeasonData s) => s.SeasonNumber==_detailSeason;

        /// <summary>
        /// One row of a player menu. Left is the visible label and is also compared with the menu's
        /// active label; Right is an optional dimmer tag docked at the right edge; Action runs
        /// after the popup closes.
        /// </summary>
        private class PickerOpt
        {
            public string Left;
            public string Right;
            public Action Action;
        }

        /// <summary>
        /// Converts seconds to pixel widths for the buffered and played bars and places the thumb.
        /// Both fractions are clamped to 0..1, and the buffered fraction never drops below the
        /// played one. Example: width 400, pos 30, dur 120, buffered end 60 gives a 100 px fill, a
        /// 200 px buffer bar and a thumb left edge of 93.
        /// </summary>
        private void UpdateProgressBarVisual(double pos, double dur, double bufferedEndSec)
        {
            // The poll timer may tick before these seek bar parts exist, so the method returns
            // quietly until all four are present.
            if (_seekTrackGrid == null || _seekFillBorder == null || _seekThumb == null || _seekBufferBorder == null) return;
            
            double w = _seekTrackGrid.ActualWidth;
            // Before layout the track width is zero and there is nothing to size.
            if (w <= 0) return;
            
            double posFrac = dur > 0 ? Math.Max(0, Math.Min(1.0, pos / dur)) : 0;
            // A duration of zero or less, as reported before load or for live streams, collapses
            // both bars to zero width.
            double bufFrac = dur > 0 ? Math.Max(posFrac, Math.Min(1.0, bufferedEndSec / dur)) : 0;
            
            double posPx = posFrac * w;
            double bufPx = bufFrac * w;
            
            _seekBufferBorder.Width = bufPx;
            _seekFillBorder.Width = posPx;
            
            // The thumb is treated as 14 px wide and centred on the position. It is clamped so it
            // stays inside the track at 0 % and at 100 %.
            double thumbLeft = Math.Max(0, Math.Min(w - 14, posPx - 7));
            _seekThumb.Margin = new Thickness(thumbLeft, 0, 0, 0);
        }

        /// <summary>
        /// Each call stops the previous timer and starts a new one, so rapid toasts replace each
        /// other and the last message stays a full three seconds.
        /// </summary>
        private void ShowPlayerToast(string msg)
        {
            _playerToastTxt.Text = msg;
            _playerToastBorder.Visibility = Visibility.Visible;
            if (_playerToastTimer != null) _playerToastTimer.Stop();
            _playerToastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            _playerToastTimer.Tick += (s, e) => {
                _playerToastTimer.Stop();
                _playerToastBorder.Visibility = Visibility.Collapsed;
            };
            _playerToastTimer.Start();
        }

        /// <summary>
        /// Rebuilds the shared popup's rows on every open, then anchors the popup to the pressed
        /// button. A row is active when its Left equals activeLabel, ignoring case; active rows get
        /// the green style and a check mark, and they keep that background on hover. A click closes
        /// the popup before running the action, so a toast the action shows is not covered by the
        /// menu.
        /// </summary>
        private void ShowPlayerMenu(UIElement targetBtn, string title, List<PickerOpt> items, string activeLabel)
        {
            _playerMenuTitle.Text = title.ToUpper();
            _playerMenuStack.Children.Clear();
            
            if (items.Count == 0)
            {
                _playerMenuStack.Children.Add(new TextBlock { 
                    Text = "No options available", 
                    FontSize = 12, 
                    Foreground = BrushHex("#64748B"), 
                    Margin = new Thickness(8, 6, 8, 6) 
                });
            }
            else
            {
                foreach (var opt in items)
                {
                    // An empty activeLabel highlights nothing, even if some option also has an
                    // empty label.
                    bool active = !string.IsNullOrEmpty(activeLabel) && string.Equals(opt.Left, activeLabel, StringComparison.OrdinalIgnoreCase);
                    
                    var row = new Border {
                        CornerRadius = new CornerRadius(8),
                        Background = active ? BrushHex("#2410B981") : BrushHex("#0D1322"),
                        BorderBrush = active ? BrushHex("#6610B981") : System.Windows.Media.Brushes.Transparent,
                        BorderThickness = new Thickness(1),
                        Padding = new Thickness(10, 8, 10, 8),
                        Margin = new Thickness(0, 0, 0, 4),
                        Cursor = System.Windows.Input.Cursors.Hand
                    };
                    
                    var dock = new DockPanel();
                    
                    // The right tag is added and docked before the left label because a
                    // DockPanel's last child fills the space that remains.
                    if (!string.IsNullOrEmpty(opt.Right))
                    {
                        var rTxt = new TextBlock {
                            Text = opt.Right,
                            FontSize = 11,
                            FontWeight = FontWeights.Bold,
                            Foreground = active ? BrushHex("#10B981") : BrushHex("#64748B"),
                            VerticalAlignment = VerticalAlignment.Center,
                            Margin = new Thickness(10, 0, 0, 0)
                        };
                        DockPanel.SetDock(rTxt, Dock.Right);
                        dock.Children.Add(rTxt);
                    }
                    
                    var lTxt = new TextBlock {
                        Text = (active ? "✓  " : "") + opt.Left,
                        FontSize = 12.5,
                        FontWeight = active ? FontWeights.Bold : FontWeights.SemiBold,
                        Foreground = active ? BrushHex("#10B981") : System.Windows.Media.Brushes.White,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    dock.Children.Add(lTxt);
                    
                    row.Child = dock;
                    
                    // Each hover handler captures its own row's active flag, so only inactive rows
                    // change colour.
                    row.MouseEnter += (s, ev) => { if (!active) row.Background = BrushHex("#182238"); };
                    row.MouseLeave += (s, ev) => { if (!active) row.Background = BrushHex("#0D1322"); };
                    row.MouseLeftButtonUp += (s, ev) => {
                        _playerMenuPopup.IsOpen = false;
                        opt.Action.Invoke();
                    };
                    
                    _playerMenuStack.Children.Add(row);
                }
            }
            
            _playerMenuPopup.PlacementTarget = targetBtn;
            _playerMenuPopup.IsOpen = true;
        }

        /// <summary>
        /// Lists every stream resource of the current title by quality label, with its size. The
        /// active row is found through the quality button's Tag, which the chosen action updates
        /// along with the caption. Picking a row saves the current position, switches the playing
        /// URL and proxy, and reloads the media with the same license key and headers.
        /// </summary>
        private void OpenQualityMenu()
        {
            var items = new List<PickerOpt>();
            string activeLabel = Convert.ToString(_btnQuality.Tag ?? "");
            
            foreach (var r in _playingResources)
            {
                var rCopy = r;
                double sizeMb = rCopy.Size / 1024.0 / 1024.0;
                // A size of zero or less gives an empty tag. For example, 734003200 bytes shows as
                // "700 MB".
                string sizeStr = rCopy.Size > 0 ? string.Format("{0:0} MB", sizeMb) : "";
                
                items.Add(new PickerOpt {
                    Left = rCopy.QualityLabel,
                    Right = sizeStr,
                    Action = () => {
                        if (_mpv == null) return;
                        double curPos = _mpv.GetTimePos();
                        // Positions of two seconds or less are not resumed. The poll timer applies
                        // _pendingSeekSeconds once the reloaded media reports a duration.
                        if (curPos > 2) _pendingSeekSeconds = curPos;
                        
                        _playingUrl = rCopy.Url;
                        _playingProxyUrl = rCopy.ProxyUrl;
                        _btnQuality.Content = "⚙ " + rCopy.QualityLabel + " ▾";
                        _btnQuality.Tag = rCopy.QualityLabel;
                        _mpv.LoadMedia(rCopy.Url, _playingLicenseKey, _playingHeaders);
                        ShowPlayerToast("Quality: " + rCopy.QualityLabel);
                    }
                });
            }
            
            ShowPlayerMenu(_btnQuality, "Video Quality", items, activeLabel);
        }

        /// <summary>
        /// Builds dub rows first and embedded audio-track rows after them. When both exist, the
        /// selected dub supplies the active label.
        /// </summary>
        private void OpenLanguageMenu()
        {
            var items = new List<PickerOpt>();
            string activeLabel = "";
            
            // Dub rows appear only for non-live titles that offer more than one dub.
            if (!_playingIsLive && _activeDetail != null && _activeDetail.Dubs != null && _activeDetail.Dubs.Count > 1)
            {
                activeLabel = _selectedDub != null ? _selectedDub.Name : "";
                
                foreach (var dub in _activeDetail.Dubs)
                {
                    var dubCopy = dub;
                    items.Add(new PickerOpt {
                        Left = dubCopy.Name,
                        Right = "Dub",
                        Action = () => {
                            SwitchPlayerDubAsync(dubCopy);
                        }
                    });
                }
            }
            
            if (_mpv != null)
            {
                var audioTracks = _mpv.GetTracks("audio");
                // Audio tracks are listed when there are several, or when there are no dub rows,
                // so a single-track title still gets a non-empty menu. A selected track marks the
                // active label only if no dub already did.
                if (audioTracks.Count > 1 || items.Count == 0)
                {
                    foreach (var a in audioTracks)
                    {
                        var trCopy = a;
                        string lbl = "Track " + trCopy.Id + ": " + trCopy.Label;
                        if (trCopy.Selected && string.IsNullOrEmpty(activeLabel)) activeLabel = lbl;
                        
                        items.Add(new PickerOpt {
                            Left = lbl,
                            Right = "Track",
                            Action = () => {
                                _selectedAudioTrackId = trCopy.Id;
                                _mpv.SetAudioTrack(trCopy.Id);
                                _btnLanguage.Content = "Audio: " + trCopy.Label + " ▾";
                                ShowPlayerToast("Audio Track: " + trCopy.Label);
                            }
                        });
                    }
                }
            }
            
            ShowPlayerMenu(_btnLanguage, "Audio / Dubbing Language", items, activeLabel);
        }

        /// <summary>
        /// Switches the current title to another dubbed version. It shows a loading message,
        /// resolves a detail path for the dub, fetches that version's detail, then its resources
        /// and captions for the playing episode, replaces the shared playing state on the UI thread
        /// and reloads the player. Every failure path ends in a toast rather than an exception.
        /// </summary>
        private async void SwitchPlayerDubAsync(DubData dub)
        {
            try
            {
                double currentPos = _mpv != null ? _mpv.GetTimePos() : 0;
                
                await Dispatcher.InvokeAsync(() => {
                    if (_playerOverlay != null)
                    {
                        _playerOverlay.Visibility = Visibility.Visible;
                        if (_sponsorOverlay != null)
                        {
                            _sponsorOverlay.Visibility = Visibility.Visible;
                            // The sponsor overlay's 2.5 px-high border acts as its progress bar.
                            // When that bar exists, its Tag receives a command string with a
                            // duration and a message; when it does not, the overlay's children are
                            // replaced by a plain centred text.
                            var bar = _sponsorOverlay.Children.OfType<Border>().FirstOrDefault(b => b.Height == 2.5);
                            if (bar != null) bar.Tag = "setDur:3:Loading Dubbed Stream...";
                            else {
                                _sponsorOverlay.Children.Clear();
                                _sponsorOverlay.Children.Add(new TextBlock { 
                                    Text = "Loading Dubbed Stream...", 
                                    Foreground = System.Windows.Media.Brushes.White, 
                                    FontSize = 16, FontWeight = FontWeights.Bold, 
                                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center, 
                                    VerticalAlignment = System.Windows.VerticalAlignment.Center 
                                });
                            }
                        }
                    }
                });

                string slugToUse = dub.DetailPath;
                
                // If this dub has no detail path, fall back to its parent dub's path (search by dub name)
                if (string.IsNullOrEmpty(slugToUse))
                {
                    // Drops the first parenthesised part from the name to get the parent dub name.
                    // For example, "Hindi (HQ) Dub" becomes "Hindi" + " Dub", which is then
                    // trimmed to "Hindi Dub".
                    string parentDubName = dub.Name;
                    int bracketIdx = parentDubName.IndexOf('(');
                    if (bracketIdx >= 0)
                    {
                        int closeIdx = parentDubName.IndexOf(')', bracketIdx);
                        if (closeIdx >= 0)
                        {
                            parentDubName = parentDubName.Substring(0, bracketIdx).Trim() + parentDubName.Substring(closeIdx + 1);
                            parentDubName = parentDubName.Trim();
                        }
                    }
                    
                    if (_activeDetail != null && _activeDetail.Dubs != null)
                    {
                        // A dub matches on a case-insensitive name or on equal Normalize results.
                        // A match without a detail path leaves slugToUse empty, which leads to the
                        // "not found" toast.
                        var match = _activeDetail.Dubs.FirstOrDefault(d => string.Equals(d.Name, parentDubName, StringComparison.OrdinalIgnoreCase) || 
                                                                           Normalize(d.Name) == Normalize(parentDubName));
                        if (match != null && !string.IsNullOrEmpty(match.DetailPath))
                        {
                            slugToUse = match.DetailPath;
                        }
                    }
                }
                
                if (string.IsNullOrEmpty(slugToUse))
                {
                    await Dispatcher.InvokeAsync(() => ShowPlayerToast("Dub not found on source."));
                    return;
                }
                
                Debug.WriteLine("[VERBOSE] SwitchPlayerDubAsync: name=" + dub.Name + ", path=" + slugToUse);
                var dDetail = await _api.GetDetailAsync(slugToUse, dub.SubjectId);
                // The dub's streams and captions are those of the episode that is playing. A dub
                // with no detail or no stream fails with the toast.
                var resources = dDetail == null ? new List<StreamResourceItem>() : await _api.GetResourcesAsync(dDetail.SubjectId, dDetail.DetailPath, _playingSeason, _playingEpisode);
                if (resources.Count == 0)
                {
                    await Dispatcher.InvokeAsync(() => ShowPlayerToast("Failed to fetch dubbed stream details."));
                    return;
                }
                var captions = await _api.GetCaptionsAsync(dDetail.SubjectId, dDetail.DetailPath, _playingSeason, _playingEpisode);
                
                await Dispatcher.InvokeAsync(() => {
                    _playingResources = resources;
                    _playingLicenseKey = "";
                    _playingCaptions = captions;
                    _selectedDub = dub;
                    
                    // A dub switch always starts at the first listed quality.
                    _playingUrl = resources[0].Url;
                    _playingProxyUrl = resources[0].ProxyUrl;
                    
                    if (_mpv != null)
                    {
                        _mpv.LoadMedia(_playingUrl, _playingLicenseKey, _playingHeaders);
                        // As with a quality switch, the poll timer seeks back to the captured
                        // position once the new dub reports a duration.
                        if (currentPos > 2) _pendingSeekSeconds = currentPos;
                        // Tracks are polled right after loading so the audio and subtitle menus
                        // reflect the new stream.
                        _mpv.PollTracks();
                        ShowPlayerToast("Switched Audio Dub: " + dub.Name);
                    }
                    
                    // The subtitle update also resets _selectedSubIdx to 0, so a caption chosen
                    // for the previous dub is no longer marked as selected.
                    UpdatePlayerLanguageButtonState();
                    UpdatePlayerSubtitleButtonState();
                });
            }
            catch (Exception ex)
            {
                Debug.WriteLine("[VERBOSE] SwitchPlayerDubAsync exception: " + ex.Message);
                await Dispatcher.InvokeAsync(() => ShowPlayerToast("Failed to load dubbed stream."));
            }
        }

        /// <summary>
        /// Builds an Off row, then the title's caption files, then embedded subtitle tracks.
        /// _selectedSubIdx encodes the choice: 0 is off, 1..n is caption n-1 of _playingCaptions,
        /// and 100 plus a track id is an embedded track.
        /// </summary>
        private void OpenSubtitleMenu()
        {
            var items = new List<PickerOpt>();
            string activeLabel = _selectedSubIdx == 0 ? "Off" : "";
            
            items.Add(new PickerOpt {
                Left = "Off",
                Right = "",
                Action = () => {
                    _selectedSubIdx = 0;
                    if (_mpv != null) _mpv.ClearSubtitles();
                    _btnSubtitle.Content = "CC Off ▾";
                    ShowPlayerToast("Subtitles: Off");
                }
            });
            
            for (int i = 0; i < _playingCaptions.Count; i++)
            {
                // idx is declared inside the loop so each action captures its own number; the
                // second caption, for example, stores 2.
                int idx = i + 1;
                var cap = _playingCaptions[i];
                if (_selectedSubIdx == idx) activeLabel = cap.Label;
                
                items.Add(new PickerOpt {
                    Left = cap.Label,
                    Right = cap.Lang.ToUpper(),
                    Action = () => {
                        _selectedSubIdx = idx;
                        if (_mpv != null) _mpv.AddSubtitle(cap.Url);
                        _btnSubtitle.Content = "CC " + cap.Label + " ▾";
                        ShowPlayerToast("Subtitle: " + cap.Label);
                    }
                });
            }
            
            if (_mpv != null)
            {
                var subTracks = _mpv.GetTracks("sub");
                foreach (var sub in subTracks)
                {
                    var trCopy = sub;
                    string lbl = "Embedded: " + trCopy.Label;
                    items.Add(new PickerOpt {
                        Left = lbl,
                        Right = "Track",
                        Action = () => {
                            // The offset of 100 keeps embedded ids apart from caption numbers:
                            // track 3 is stored as 103.
                            _selectedSubIdx = 100 + trCopy.Id;
                            _mpv.SetSubtitleTrack(trCopy.Id);
                            _btnSubtitle.Content = "CC " + trCopy.Label + " ▾";
                            ShowPlayerToast("Subtitle: " + trCopy.Label);
                        }
                    });
                }
            }
            
            ShowPlayerMenu(_btnSubtitle, "Subtitles / Captions", items, activeLabel);
        }

        /// <summary>
        /// Three states: the selected dub name (or "Language") when several dubs exist, a plain
        /// "Audio" button for other non-live titles, and hidden for live streams.
        /// </summary>
        private void UpdatePlayerLanguageButtonState()
        {
            bool hasDubs = !_playingIsLive && _activeDetail != null && _activeDetail.Dubs != null && _activeDetail.Dubs.Count > 1;
            
            if (hasDubs)
            {
                string name = _selectedDub != null ? _selectedDub.Name : "Language";
                _btnLanguage.Content = name + " ▾";
                _btnLanguage.Visibility = Visibility.Visible;
            }
            else if (!_playingIsLive)
            {
                _btnLanguage.Content = "Audio ▾";
                _btnLanguage.Visibility = Visibility.Visible;
            }
            else
            {
                _btnLanguage.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Always resets the selection to off and restores the default caption. hasCaps is already
        /// false for every live stream, so the button is hidden for all live streams and shown for
        /// all others.
        /// </summary>
        private void UpdatePlayerSubtitleButtonState()
        {
            _selectedSubIdx = 0;
            bool hasCaps = !_playingIsLive && _playingCaptions != null && _playingCaptions.Count > 0;
            _btnSubtitle.Content = "CC Subtitles ▾";
            _btnSubtitle.Visibility = (_playingIsLive && !hasCaps) ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Plays a bare URL with no resource list or detail lookup, as season 1 episode 1 and not a
        /// series. Sources starting with "http" get a relay proxy address with the escaped source
        /// URL in its query; other URLs get an empty proxy.
        /// </summary>
        private void PlayUrlDirectly(string title, string url, string licenseKey, Dictionary<string, string> headers, bool isLive)
        {
            string proxyUrl = url.StartsWith("http") ? "https://media-relay.example/fetch?source_url=" + Uri.EscapeDataString(url) : "";
            LaunchNativePlayer(title, url, proxyUrl, licenseKey, headers, new List<StreamResourceItem>(), "", "", 1, 1, false, isLive);
        }

        /// <summary>
        /// Order of work: reset the shared state, show the overlay and loading message, create the
        /// player if needed, set the buttons, fetch series detail and a title's captions, then
        /// Initialize, LoadMedia and PollTracks, set the buttons again, start the timers and send a
        /// heartbeat. The buttons are set before the awaits so the overlay is correct at once, and
        /// set again afterwards so the dub list and captions fetched meanwhile are reflected.
        /// </summary>
        private async void LaunchNativePlayer(string title, string url, string proxyUrl, string licenseKey, Dictionary<string, string> headers, List<StreamResourceItem> resources, string subjectId, string detailPath, int se, int ep, bool isSeries, bool isLive)
        {
            _playingTitle = title ?? "Video";
            _playingUrl = url;
            _playingProxyUrl = proxyUrl;
            _playingLicenseKey = licenseKey;
            _playingHeaders = headers ?? new Dictionary<string, string>();
            _playingIsLive = isLive;
            _playingSubjectId = subjectId;
            _playingDetailPath = detailPath;
            _playingSeason = se;
            _playingEpisode = ep;
            _playingIsSeries = isSeries;
            _playingResources = resources ?? new List<StreamResourceItem>();
            _playingCaptions = new List<CaptionTrackItem>();
            _selectedSubIdx = 0;
            _selectedAudioTrackId = 0;
            _selectedDub = null;
            // A launch for another title than the detail on record, such as an offline file, drops
            // that detail, so the language menu does not list the previous title's dubs.
            if (!isSeries && _activeDetail != null && _activeDetail.SubjectId != subjectId) _activeDetail = null;
            
            _playerTitleTxt.Text = _playingTitle;
            _btnNextEp.Visibility = isSeries ? Visibility.Visible : Visibility.Collapsed;
            _playerOverlay.Visibility = Visibility.Visible;
            
            if (_sponsorOverlay != null)
            {
                _sponsorOverlay.Visibility = Visibility.Visible;
                var bar = _sponsorOverlay.Children.OfType<Border>().FirstOrDefault(b => b.Height == 2.5);
                if (bar != null) bar.Tag = "setDur:3:Loading HD Stream...";
                else {
                    _sponsorOverlay.Children.Clear();
                    _sponsorOverlay.Children.Add(new TextBlock { Text = "Loading HD Stream...", Foreground = System.Windows.Media.Brushes.White, FontSize = 16, FontWeight = FontWeights.Bold, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center });
                }
            }
            
            // The player object is created once and reused across launches; only CleanupPlayer
            // disposes it.
            if (_mpv == null) _mpv = new MpvPlayer(_videoSurface.Handle);
            
            UpdatePlayerLanguageButtonState();
            UpdatePlayerSubtitleButtonState();
            _btnPlayPause.Content = "⏸ Pause";
            Focus();
            
            if (isSeries)
            {
                try
                {
                    _activeDetail = null;
                    // Any failure here is swallowed, and playback goes on with _activeDetail left
                    // null, so no dub rows appear.
                    var dp = await _api.GetDetailAsync(detailPath, subjectId);
                    if (dp != null)
                    {
                        _activeDetail = dp;
                        _activeDetail.CurrentSeason = se;
                        _activeDetail.CurrentEpisodeNumber = ep;
                        
                        if (_activeDetail.Dubs != null && _activeDetail.Dubs.Count > 0)
                        {
                            // The default is the first dub marked as original, or the first dub in
                            // the list when none is.
                            _selectedDub = _activeDetail.Dubs.FirstOrDefault(IsOriginalDub) ?? _activeDetail.Dubs[0];
                            if (!IsOriginalDub(_selectedDub))
                            {
                                var origMatch = _activeDetail.Dubs.FirstOrDefault(x => IsOriginalDub(x) || x.IsOriginal || string.Equals(x.Name, "Original", StringComparison.OrdinalIgnoreCase) || string.Equals(x.Name, "Raw", StringComparison.OrdinalIgnoreCase));
                                if (origMatch != null) _selectedDub = origMatch;
                            }
                        }
                    }
                }
                catch {}
            }
            // GetCaptionsAsync swallows its own failures and gives an empty list.
            if (!isLive && !string.IsNullOrEmpty(subjectId)) _playingCaptions = await _api.GetCaptionsAsync(subjectId, detailPath, se, ep);
            
            // Initialize runs on every launch, always before LoadMedia.
            _mpv.Initialize();
            _mpv.LoadMedia(url, licenseKey, headers);
            _mpv.PollTracks();
            
            UpdatePlayerLanguageButtonState();
            UpdatePlayerSubtitleButtonState();
            
            StartPlayerTimers();
            SendCurrentHeartbeat();
        }

        /// <summary>
        /// Replaces both player timers. Stopping the old ones first keeps a relaunch from leaving
        /// two timers ticking.
        /// </summary>
        private void StartPlayerTimers()
        {
            if (_playerPollTimer != null) _playerPollTimer.Stop();
            _playerPollTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            _playerPollTimer.Tick += (s, ev) => {
                if (_mpv == null || _playerOverlay.Visibility != Visibility.Visible) return;
                double pos = _mpv.GetTimePos();
                double dur = _mpv.GetDuration();
                double buffer = _mpv.GetBufferedAheadSeconds();
                bool isBuffering = _mpv.IsBuffering();
                int bufferingPct = _mpv.GetBufferingPercent();
                bool paused = _mpv.IsPaused();
                
                // A pending resume position is applied only once a duration is known. It is
                // clamped to one second before the end: a pending 500 on a 300 s stream seeks to
                // 299.
                if (dur > 0 && _pendingSeekSeconds > 2)
                {
                    double seekTarget = Math.Min(dur - 1, _pendingSeekSeconds);
                    _pendingSeekSeconds = 0;
                    _mpv.SeekAbsolute(seekTarget);
                }
                
                _seekDuration = dur;
                // The buffered end is the current position plus the seconds already buffered ahead
                // of it.
                _seekBufferedEnd = pos + buffer;
                
                // While _isSeekingDrag is set, neither _seekPos nor the bar is overwritten, and
                // the time text shows _seekPos instead of the player's position.
                if (dur > 0 && !_isSeekingDrag)
                {
                    _seekPos = Math.Min(dur, Math.Max(0, pos));
                    UpdateProgressBarVisual(_seekPos, dur, _seekBufferedEnd);
                }
                else if (dur <= 0)
                {
                    UpdateProgressBarVisual(0, 0, 0);
                }
                
                _playerTimeTxt.Text = string.Format("{0} / {1}", FmtSec(_isSeekingDrag ? _seekPos : pos), dur > 0 ? FmtSec(dur) : "LIVE");
                _btnPlayPause.Content = paused ? "▶ Play" : "⏸ Pause";
                
                // Less than one second ahead shows "Buffering..."; otherwise the value is rounded,
                // so 12.6 s shows "Buffer +13s".
                string bufferStatus = buffer >= 1.0 ? string.Format("Buffer +{0}s", (int)Math.Round(buffer)) : "Buffering...";
                // The loading state is never shown while paused. It appears while playing when
                // there is no duration yet or when the player reports buffering.
                bool showLoadingHud = (!paused) && ((dur <= 0) || isBuffering);
                
                if (showLoadingHud)
                {
                    _playerTagTxt.Text = bufferingPct > 0 ? string.Format("LOADING / BUFFERING {0}%", bufferingPct) : "LOADING VIDEO STREAM...";
                    // The buffering popup opens only while this window is active and the sponsor
                    // overlay is not visible. Window_Deactivated closes it when focus leaves.
                    if (_bufferPopup != null && IsActive && _sponsorOverlay.Visibility != Visibility.Visible)
                    {
                        _bufferPopupTxt.Text = bufferingPct > 0 ? string.Format("Buffering video... {0}%", bufferingPct) : "Loading video stream...";
                        _bufferPopup.IsOpen = true;
                    }
                }
                else
                {
                    if (_bufferPopup != null && _bufferPopup.IsOpen) _bufferPopup.IsOpen = false;
                    
                    if (paused)
                    {
                        _playerTagTxt.Text = "⏸ PAUSED  •  " + bufferStatus;
                    }
                    else if (_playingIsLive)
                    {
                        _playerTagTxt.Text = "● LIVE  •  " + bufferStatus;
                    }
                    else
                    {
                        _playerTagTxt.Text = "▶ HD STREAM  •  " + bufferStatus;
                    }
                }
            };
            _playerPollTimer.Start();
            
            if (_intervalAdTimer != null) _intervalAdTimer.Stop();
            // The check runs every 30 s, so a sponsor break can start up to 30 s after its
            // interval falls due.
            _intervalAdTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
            _intervalAdTimer.Tick += (s, ev) => {
                if (_playerOverlay.Visibility != Visibility.Visible) return;
                if (_vipStatus != null && _vipStatus.IsPremium) return;
                if (_adConfig != null && _adConfig.Enabled && _adConfig.Placements.TryGetValue("player_interval", out var place) && place.Enabled)
                {
                    // The placement's own interval is used when it is positive; otherwise the
                    // global playback interval applies.
                    int mins = place.IntervalMinutes > 0 ? place.IntervalMinutes : _adConfig.PlaybackIntervalMinutes;
                    // The first eligible tick starts the clock, so the first break comes at least
                    // one full interval after that tick.
                    if (_lastAdUnlockUtc == DateTime.MinValue) _lastAdUnlockUtc = DateTime.UtcNow;
                    if ((DateTime.UtcNow - _lastAdUnlockUtc).TotalMinutes >= mins)
                    {
                        if (_bufferPopup != null) _bufferPopup.IsOpen = false;
                        if (_mpv != null) _mpv.SetPaused(true);
                        // Playback is paused before the gate opens, and the callback passed to
                        // CheckSponsorGate resumes it.
                        CheckSponsorGate("player_interval", _playingTitle, () => { if (_mpv != null) _mpv.SetPaused(false); });
                    }
                }
            };
            _intervalAdTimer.Start();
        }

        /// <summary>
        /// Advances to episode number + 1 within the current season. It returns silently at the end
        /// of a season or when data is missing, and any error is swallowed.
        /// </summary>
        private async void PlayNextEpisode()
        {
            try
            {
                if (_activeDetail == null || !_activeDetail.IsSeries) return;
                int curS = _activeDetail.CurrentSeason;
                int curE = _activeDetail.CurrentEpisodeNumber;
                
                var seasonInfo = _activeDetail.Seasons.FirstOrDefault(s => s.SeasonNumber == curS);
                if (seasonInfo == null) return;
                if (!seasonInfo.Episodes.Contains(curE + 1)) return;
                
                // The episode number is updated before the relaunch; LaunchNativePlayer sets it
                // again from its ep argument after fetching detail.
                _activeDetail.CurrentEpisodeNumber = curE + 1;
                await Dispatcher.InvokeAsync(() => {
                    if (_mpv != null) _mpv.Stop();
                    // PlayEpisode resolves the next episode's streams and relaunches the player
                    // through its sponsor gate.
                    PlayEpisode(curS, curE + 1);
                });
            }
            catch {}
        }

        private void TogglePausePlayer()
        {
            if (_mpv != null)
            {
                // TogglePause returns the new paused state, which drives both the button caption
                // and the toast.
                bool p = _mpv.TogglePause();
                _btnPlayPause.Content = p ? "▶ Play" : "⏸ Pause";
                ShowPlayerToast(p ? "⏸ Paused" : "▶ Playing");
            }
        }

        /// <summary>
        /// Saves the window style and state before switching to a borderless maximised window, and
        /// restores both on exit. The style is set before the state on entry and restored first on
        /// exit.
        /// </summary>
        private void ToggleFullscreen()
        {
            if (!_isFullscreen)
            {
                _prevWinState = WindowState;
                _prevWinStyle = WindowStyle;
                WindowStyle = WindowStyle.None;
                WindowState = WindowState.Maximized;
                _isFullscreen = true;
            }
            else
            {
                WindowStyle = _prevWinStyle;
                WindowState = _prevWinState;
                _isFullscreen = false;
            }
        }

        /// <summary>
        /// Closes the popups, leaves fullscreen, stops both timers and the player, hides the
        /// overlay, then sends a heartbeat. The player object is kept so the next launch can reuse
        /// it.
        /// </summary>
        private void ClosePlayer()
        {
            if (_bufferPopup != null) _bufferPopup.IsOpen = false;
            if (_playerMenuPopup != null) _playerMenuPopup.IsOpen = false;
            
            if (_isFullscreen) ToggleFullscreen();
            
            if (_playerPollTimer != null) _playerPollTimer.Stop();
            if (_intervalAdTimer != null) _intervalAdTimer.Stop();
            if (_mpv != null) _mpv.Stop();
            
            _playerOverlay.Visibility = Visibility.Collapsed;
            SendCurrentHeartbeat();
        }

        /// <summary>
        /// Called from Window_Closing. Setting the field to null makes the next launch create a
        /// fresh player.
        /// </summary>
        private void CleanupPlayer()
        {
            if (_mpv != null)
            {
                _mpv.Dispose();
                _mpv = null;
            }
        }

        private static string FmtSec(double s)
        {
            // Negative or NaN input is treated as zero. Under an hour the format is mm:ss, so 75
            // gives "01:15"; from an hour on it is h:mm:ss, so 3725 gives "1:02:05".
            if (s < 0 || double.IsNaN(s)) s = 0;
            TimeSpan t = TimeSpan.FromSeconds(s);
            return t.TotalHours >= 1 ? t.ToString(@"h\:mm\:ss") : t.ToString(@"mm\:ss");
        }
        
        // ====== Startup flow ======
        private void Window_SourceInitialized(object sender,EventArgs e)
        {
            try
            {
                // Sets DWM attribute 20 to 1 on this window's handle, which exists once
                // SourceInitialized fires. Any failure is ignored.
                IntPtr h=new WindowInteropHelper(this).Handle;
                int v=1;
                DwmSetWindowAttribute(h,20,ref v,sizeof(int));
            }
            catch {}
        }

        private async void MainWindow_Loaded(object sender,EventArgs e)
        {
            // The splash hides after 550 ms whether or not the config sync has finished.
            var splashTimer=new System.Windows.Threading.DispatcherTimer { Interval=TimeSpan.FromMilliseconds(550) };
            splashTimer.Tick+=(s,ev)=>{ splashTimer.Stop();_splashOverlay.Visibility=Visibility.Collapsed; };
            splashTimer.Start();
            
            UpdateClock();
            _clockTimer=new System.Windows.Threading.DispatcherTimer { Interval=TimeSpan.FromSeconds(15) };
            _clockTimer.Tick+=clockTimer_Tick;
            _clockTimer.Start();
            
            // The first sync is awaited, so the first heartbeat, the heartbeat timer and the
            // config timer all start only after it completes.
            await SyncAllConfigsAsync();
            // The startup heartbeat sends empty values and false, unlike the later timer ticks
            // that go through SendCurrentHeartbeat.
            _api.SendHeartbeatFireAndForget("","",false);
            _heartbeatTimer=new System.Windows.Threading.DispatcherTimer { Interval=TimeSpan.FromSeconds(30) };
            _heartbeatTimer.Tick+=heartbeatTimer_Tick;
            _heartbeatTimer.Start();
            
            _configTimer=new System.Windows.Threading.DispatcherTimer { Interval=TimeSpan.FromSeconds(25) };
            _configTimer.Tick+=configTimer_Tick;
            _configTimer.Start();
            
            // The smoke test runs only after all startup timers are running.
            if (_smokeTest) await RunSmokeTestAndExitAsync();
        }

        private void Window_Deactivated(object sender,EventArgs e)
        {
            // The poll tick reopens this popup only while IsActive is true, so it stays closed
            // until focus returns.
            if (_bufferPopup != null) _bufferPopup.IsOpen = false;
        }

        private void Window_Closing(object sender,System.ComponentModel.CancelEventArgs e)
        {
            // Disposes the player so it does not outlive the window.
            CleanupPlayer();
        }

        private void clockTimer_Tick(object sender,EventArgs e)
        {
            UpdateClock();
        }

        private void heartbeatTimer_Tick(object sender,EventArgs e)
        {
            SendCurrentHeartbeat();
        }

        private async void configTimer_Tick(object sender,EventArgs e)
        {
            // Re-syncs all configs every 25 s. The sponsor interval check reads _adConfig and
            // _vipStatus on its next tick.
            await SyncAllConfigsAsync();
        }
    }
}
