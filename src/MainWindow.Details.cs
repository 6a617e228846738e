/*
 * Builds two modal layers in code: a details card for one title, and a generic option picker.
 * Opening a title fetches its detail, stores it in _activeDetail and renders the card. Dub pills,
 * season pills and episode cards re-enter OpenDetailsModal or RenderDetailsModal, which read the
 * shared _activeDetail, _detailSeason and _selectedDub fields. Play and download actions resolve
 * stream resources for every audio version at once, split them into direct MP4 and HLS or licensed
 * entries, and pass PickerOpt lists to ShowPicker. A download writes to a file on a background
 * task; progress is marshalled back to the UI thread and persisted through StateStore. The overlay
 * fields must be assigned before any open or show method runs, because those methods dereference
 * them with the null-forgiving operator.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace PelnoNo
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Builds the dimmed full-window layer with a centred card. The header holds the type badge
        /// and a close button, and the body is a scroll area. Building it assigns _detailsTypeBadge
        /// and _detailsContent, which RenderDetailsModal fills later. The handlers here hide
        /// _detailsOverlay, so the caller must store the returned grid in that field.
        /// </summary>
        private Grid BuildDetailsOverlay()
        {
            Grid overlay = new Grid
            {
                Background = BrushHex("#E602040A"),
            };

            overlay.MouseLeftButtonDown += (s, e) =>
            {
                // OriginalSource is the overlay itself only when the click lands on the bare
                // backdrop. A click anywhere inside the card reports the card or one of its
                // children, so it leaves the modal open.
                if (e.OriginalSource == overlay)
                {
                    _detailsOverlay!.Visibility = Visibility.Collapsed;
                }
            };

            // MaxWidth and MaxHeight cap the card on large windows, while the margins keep a gap
            // around it on small ones.
            Border modalCard = new Border
            {
                Margin = new Thickness(34, 24, 34, 24),
                MaxWidth = 980,
                MaxHeight = 700,
                CornerRadius = new CornerRadius(16),
                Background = BrushHex("#0B101D"),
                BorderBrush = BrushHex("#22FFFFFF"),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(24),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };

            DockPanel mainDock = new DockPanel();

            // Header row
            DockPanel header = new DockPanel { Margin = new Thickness(0, 0, 0, 14) };
            // The last child of a DockPanel fills the remaining space by default. Docking the
            // header to the top and adding the scroll viewer last lets the scroll area take all
            // the height below the header.
            DockPanel.SetDock(header, Dock.Top);

            Button closeBtn = MakeDarkButton("✕  Close", (_, _) => _detailsOverlay!.Visibility = Visibility.Collapsed);
            // The close button is added first and docked right, so the badge that follows gets the
            // remaining width and stays left-aligned.
            DockPanel.SetDock(closeBtn, Dock.Right);
            header.Children.Add(closeBtn);

            Border typeBadgeBorder = new Border
            {
                CornerRadius = new CornerRadius(6),
                Background = BrushHex("#2410B981"),
                BorderBrush = BrushHex("#6610B981"),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(10, 4, 10, 4),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center
            };
            // RenderDetailsModal replaces this text with a series or movie label on every render,
            // so "DETAILS" shows only until the first render.
            _detailsTypeBadge = new TextBlock
            {
                Text = "DETAILS",
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                Foreground = BrushHex("#10B981")
            };
            typeBadgeBorder.Child = _detailsTypeBadge;
            header.Children.Add(typeBadgeBorder);

            mainDock.Children.Add(header);

            // Scroll content holder
            _detailsContent = new StackPanel();
            // The right padding keeps content from running under the vertical scrollbar when it
            // appears.
            ScrollViewer scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Padding = new Thickness(0, 0, 6, 0),
                Content = _detailsContent
            };
            mainDock.Children.Add(scroll);

            modalCard.Child = mainDock;
            overlay.Children.Add(modalCard);
            return overlay;
        }

        /// <summary>
        /// Builds a small rounded label. Colours are hex strings passed to BrushHex, and the right
        /// and bottom margins space the chips when they wrap inside a WrapPanel.
        /// </summary>
        private Border MakeMetaChip(string text, string fgHex, string bgHex)
        {
            return new Border
            {
                CornerRadius = new CornerRadius(6),
                Background = BrushHex(bgHex),
                BorderBrush = BrushHex("#1AFFFFFF"),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(9, 4, 9, 4),
                Margin = new Thickness(0, 0, 8, 6),
                Child = new TextBlock
                {
                    Text = text,
                    FontSize = 11.5,
                    FontWeight = FontWeights.Bold,
                    Foreground = BrushHex(fgHex)
                }
            };
        }

        /// <summary>
        /// Rebuilds the whole card from _activeDetail, _detailSeason and _selectedDub. It clears
        /// the content first, so calling it again after a season change replaces the old controls
        /// instead of stacking duplicates.
        /// </summary>
        private void RenderDetailsModal()
        {
            _detailsContent!.Children.Clear();
            var d = _activeDetail!;

            // A title counts as a series when its type is 2 or it lists any season. A detail with
            // another type but with seasons still gets the series badge and the episode picker.
            bool isSeries = d.SubjectType == 2 || d.Seasons.Count > 0;
            _detailsTypeBadge!.Text = isSeries ? "TV SERIES / ANIME" : "HD MOVIE";

            Border shell = new Border
            {
                CornerRadius = new CornerRadius(14),
                Background = BrushHex("#0E1526"),
                BorderBrush = BrushHex("#16FFFFFF"),
                BorderThickness = new Thickness(1)
            };

            Grid bgGrid = new Grid();
            // A radius of 13, one less than the shell's 14, keeps the clipped content inside the
            // shell's 1-pixel border.
            ImageLoader.ApplyRoundedClip(bgGrid, 13);

            Image backdrop = new Image { Stretch = Stretch.UniformToFill, Opacity = 0.16 };
            ImageLoader.Load(backdrop, d.CoverUrl, 120);
            bgGrid.Children.Add(backdrop);

            // The near-opaque gradient sits over the faint backdrop so the text drawn on top stays
            // readable.
            Border darkGlass = new Border
            {
                Background = new LinearGradientBrush(Hex("#E00A101E"), Hex("#F20B101D"), 90)
            };
            bgGrid.Children.Add(darkGlass);

            Grid mainGrid = new Grid { Margin = new Thickness(18) };
            // There are three columns: 204 for the poster (matching posterShell.Width), a 22-pixel
            // gap, and a star column that takes the remaining width for the info stack.
            mainGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(204) });
            mainGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(22) });
            mainGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // 1. Left Portrait Poster
            Border posterShell = new Border
            {
                Width = 204,
                Height = 294,
                CornerRadius = new CornerRadius(12),
                Background = BrushHex("#131C31"),
                BorderBrush = BrushHex("#4010B981"),
                BorderThickness = new Thickness(1.5),
                VerticalAlignment = VerticalAlignment.Top
            };

            Grid posterGrid = new Grid();
            ImageLoader.ApplyRoundedClip(posterGrid, 11);

            // The title text is added before the image, so the loaded cover is drawn on top of it.
            // The same TextBlock is also passed to ImageLoader.Load.
            TextBlock posterPlaceholder = new TextBlock
            {
                Text = d.Title,
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                Foreground = BrushHex("#64748B"),
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(14)
            };
            posterGrid.Children.Add(posterPlaceholder);

            Image posterImg = new Image { Stretch = Stretch.UniformToFill };
            ImageLoader.Load(posterImg, d.CoverUrl, 260, posterPlaceholder);
            posterGrid.Children.Add(posterImg);

            posterShell.Child = posterGrid;
            Grid.SetColumn(posterShell, 0);
            mainGrid.Children.Add(posterShell);

            // 2. Details Side Column
            StackPanel info = new StackPanel();

            info.Children.Add(new TextBlock
            {
                Text = d.Title,
                FontSize = 23,
                FontWeight = FontWeights.Bold,
                TextWrapping = TextWrapping.Wrap
            });

            WrapPanel metaRow = new WrapPanel { Margin = new Thickness(0, 10, 0, 10) };
            // The rating chip is always added, even when the rating is empty. The year and country
            // chips appear only when those strings are non-empty.
            metaRow.Children.Add(MakeMetaChip("★ " + d.Rating, "#FFD700", "#1FFFD700"));
            if (!string.IsNullOrEmpty(d.Year)) metaRow.Children.Add(MakeMetaChip(d.Year, "#E2E8F0", "#14FFFFFF"));
            if (!string.IsNullOrEmpty(d.Country)) metaRow.Children.Add(MakeMetaChip(d.Country, "#38BDF8", "#1A38BDF8"));
            // The audio chip reflects _selectedDub, which this file reads but never assigns.
            if (_selectedDub != null) metaRow.Children.Add(MakeMetaChip("Audio: " + _selectedDub.Name, "#10B981", "#2010B981"));
            info.Children.Add(metaRow);

            // An empty description is replaced with a fixed promotional line, so the block never
            // renders blank.
            info.Children.Add(new TextBlock
            {
                Text = string.IsNullOrEmpty(d.Description) ? "Stream in Full HD on QUALALIN Stream." : d.Description,
                FontSize = 13,
                LineHeight = 19,
                Foreground = BrushHex("#CBD5E1"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 16)
            });

            // Dub Tabs Wrap
            if (d.Dubs != null && d.Dubs.Count > 1)
            {
                // The language tabs appear only when more than one version exists, because a
                // single version offers no choice.
                info.Children.Add(new TextBlock
                {
                    Text = "SELECT AUDIO / LANGUAGE VERSION",
                    FontSize = 11,
                    FontWeight = FontWeights.Bold,
                    Foreground = BrushHex("#94A3B8"),
                    Margin = new Thickness(0, 0, 0, 8)
                });

                WrapPanel dubWrap = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
                foreach (var dub in d.Dubs)
                {
                    // Each pill's click lambda captures this per-iteration copy together with
                    // isSel as computed at render time.
                    var dubCopy = dub;
                    // A pill is marked selected when its SubjectId matches the title shown, or
                    // when its name matches _selectedDub. An empty SubjectId never counts as a
                    // match.
                    bool isSel = (!string.IsNullOrEmpty(dubCopy.SubjectId) && dubCopy.SubjectId == d.SubjectId) || (_selectedDub != null && dubCopy.Name == _selectedDub.Name);
                    var pill = MakeTabPill(dubCopy.Name, isSel);
                    pill.Click += (_, _) =>
                    {
                        // Clicking the version already shown does nothing, which avoids refetching
                        // the same detail.
                        if (isSel) return;
                        // The dub's own DetailPath is used first. Failing that, the current
                        // detail's path is used when the dub is the title shown. Otherwise the
                        // path is left empty, and OpenDetailsModal falls back to the dub's
                        // SubjectId.
                        string dubPath = !string.IsNullOrEmpty(dubCopy.DetailPath) ? dubCopy.DetailPath : (dubCopy.SubjectId == d.SubjectId ? d.DetailPath : "");
                        // Passing the current dub list lets OpenDetailsModal keep the same tabs on
                        // the detail it fetches next.
                        OpenDetailsModal(dubPath, dubCopy.SubjectId, d.Dubs);
                    };
                    dubWrap.Children.Add(pill);
                }
                info.Children.Add(dubWrap);
            }

            // Primary Actions
            WrapPanel actions = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
            // The start episode is the first entry of the selected season, or 1 for movies and
            // for empty seasons. For example, Episodes = [3, 4, 5] gives 3.
            SeasonData startSeason = isSeries ? d.Seasons.Find(s => s.SeasonNumber == _detailSeason) : null;
            int startEp = (startSeason != null && startSeason.Episodes.Count > 0) ? startSeason.Episodes[0] : 1;

            // The label is fixed when the card is rendered, but the click lambda reads
            // _detailSeason when it runs. A season change re-renders the card, which keeps the two
            // in step.
            Button playBtn = MakeGreenButton(
                isSeries ? $"▶  Play S{_detailSeason} E{startEp}" : "▶  Watch Now in HD",
                (_, _) => PreparePlayEpisode(_detailSeason, startEp)
            );
            playBtn.Padding = new Thickness(20, 10, 20, 10);
            playBtn.Margin = new Thickness(0, 0, 10, 8);
            actions.Children.Add(playBtn);

            // Download targets the same season and episode as the play button beside it.
            Button dlBtn = MakeDarkButton("↓  Download MP4", (_, _) => PrepareDownloadEpisode(_detailSeason, startEp));
            dlBtn.Padding = new Thickness(16, 10, 16, 10);
            dlBtn.Margin = new Thickness(0, 0, 0, 8);
            actions.Children.Add(dlBtn);

            info.Children.Add(actions);

            Grid.SetColumn(info, 2);
            mainGrid.Children.Add(info);

            bgGrid.Children.Add(mainGrid);
            shell.Child = bgGrid;
            _detailsContent.Children.Add(shell);

            // 3. Seasons & Episode Picker
            if (isSeries && d.Seasons.Count > 0)
            {
                _detailsContent.Children.Add(new Border
                {
                    Height = 1,
                    Background = BrushHex("#14FFFFFF"),
                    Margin = new Thickness(0, 18, 0, 14)
                });

                _detailsContent.Children.Add(new TextBlock
                {
                    Text = "Seasons & Episodes",
                    FontSize = 15.5,
                    FontWeight = FontWeights.Bold,
                    Margin = new Thickness(0, 0, 0, 10)
                });

                WrapPanel seasonsRow = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
                // activeS starts as the first season and is replaced by the season whose number
                // equals _detailSeason. If no season matches, say _detailSeason is 1 while the
                // seasons are 2 and 3, the first season's episodes are shown and no pill is
                // highlighted.
                SeasonData activeS = d.Seasons[0];
                foreach (var s in d.Seasons)
                {
                    var sCopy = s;
                    if (s.SeasonNumber == _detailSeason) activeS = s;

                    var pill = MakeTabPill($"Season {sCopy.SeasonNumber}", sCopy.SeasonNumber == _detailSeason);
                    pill.Click += (_, _) =>
                    {
                        // Changing the shared season field and then re-rendering updates the
                        // highlighted pill, the episode cards and the play button label together.
                        _detailSeason = sCopy.SeasonNumber;
                        RenderDetailsModal();
                    };
                    seasonsRow.Children.Add(pill);
                }
                _detailsContent.Children.Add(seasonsRow);

                WrapPanel epRow = new WrapPanel();
                foreach (var ep in activeS.Episodes)
                {
                    // This copy is captured by both the download icon and the card click, so each
                    // card keeps its own episode number.
                    int epNum = ep;
                    Border epCard = new Border
                    {
                        Width = 114,
                        CornerRadius = new CornerRadius(10),
                        Background = BrushHex("#131B2E"),
                        BorderBrush = BrushHex("#1CFFFFFF"),
                        BorderThickness = new Thickness(1),
                        Margin = new Thickness(0, 0, 10, 10),
                        Padding = new Thickness(10, 8, 8, 8)
                    };

                    DockPanel epDock = new DockPanel();

                    Border dlIconBtn = new Border
                    {
                        Width = 26,
                        Height = 26,
                        CornerRadius = new CornerRadius(6),
                        Background = BrushHex("#14FFFFFF"),
                        Cursor = System.Windows.Input.Cursors.Hand,
                        ToolTip = "Download MP4",
                        Child = new TextBlock
                        {
                            Text = "↓",
                            FontSize = 12,
                            FontWeight = FontWeights.Bold,
                            Foreground = BrushHex("#94A3B8"),
                            HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Center
                        }
                    };

                    dlIconBtn.MouseEnter += (_, _) => dlIconBtn.Background = BrushHex("#2810B981");
                    dlIconBtn.MouseLeave += (_, _) => dlIconBtn.Background = BrushHex("#14FFFFFF");
                    dlIconBtn.MouseLeftButtonUp += (s, e) =>
                    {
                        // The icon sits inside epCard, and MouseLeftButtonUp bubbles up to it.
                        // Marking the event handled stops the card's play handler from also
                        // running when only a download was wanted.
                        e.Handled = true;
                        PrepareDownloadEpisode(_detailSeason, epNum);
                    };
                    DockPanel.SetDock(dlIconBtn, Dock.Right);
                    epDock.Children.Add(dlIconBtn);

                    StackPanel epContent = new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        VerticalAlignment = VerticalAlignment.Center,
                        Cursor = System.Windows.Input.Cursors.Hand
                    };

                    epContent.Children.Add(new TextBlock
                    {
                        Text = "▶",
                        FontSize = 10.0,
                        Foreground = BrushHex("#10B981"),
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(0, 0, 6, 0)
                    });

                    epContent.Children.Add(new TextBlock
                    {
                        Text = $"Ep {epNum}",
                        FontSize = 12.5,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = Brushes.White,
                        VerticalAlignment = VerticalAlignment.Center
                    });

                    epDock.Children.Add(epContent);
                    epCard.Child = epDock;

                    epCard.MouseEnter += (_, _) =>
                    {
                        epCard.BorderBrush = BrushHex("#10B981");
                        epCard.Background = BrushHex("#14243B");
                    };
                    epCard.MouseLeave += (_, _) =>
                    {
                        epCard.BorderBrush = BrushHex("#1CFFFFFF");
                        epCard.Background = BrushHex("#131B2E");
                    };
                    // Clicking anywhere else on the card plays the episode in the season currently
                    // stored in _detailSeason.
                    epCard.MouseLeftButtonUp += (_, _) => PreparePlayEpisode(_detailSeason, epNum);

                    epRow.Children.Add(epCard);
                }
                _detailsContent.Children.Add(epRow);
            }
        }

        /// <summary>
        /// The active detail is taken once into d, so the closures below keep working on this title
        /// even if _activeDetail changes before they run. All resolution happens inside the
        /// callback passed to CheckSponsorGate, so no request is made until that callback is
        /// invoked.
        /// </summary>
        private async void PreparePlayEpisode(int se, int ep)
        {
            if (_activeDetail == null) return;
            var d = _activeDetail;

            CheckSponsorGate("details", d.Title, async () =>
            {
                var resources = await ResolveResourcesWithFallbackAsync(d, se, ep);
                // An empty resource list stops here with a warning, and the details overlay is
                // left open.
                if (resources.Count == 0)
                {
                    MessageBox.Show("No MP4 streaming links found for this configuration.", "Resolution Issue", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var options = new List<PickerOpt>();

                // -- 1. Option Category: DIRECT MP4 RESOURCES --
                var mp4Streams = resources.Where(r => string.IsNullOrEmpty(r.LicenseKey) && !ApiClient.IsHlsUrl(r.Url)).ToList();
                // A direct MP4 source has no license key and a URL that IsHlsUrl rejects. At most
                // 16 are listed. Size is shown in MB, so 734003200 bytes / 1048576 gives "(700.0
                // MB)", and a size of 0 shows nothing.
                foreach (var src in mp4Streams.Take(16))
                {
                    var srcCopy = src;
                    options.Add(new PickerOpt
                    {
                        Left = "🎬  " + srcCopy.QualityLabel + (srcCopy.Size > 0 ? $" ({(srcCopy.Size / (1024.0 * 1024.0)):F1} MB)" : ""),
                        Right = "▶ Watch",
                        Action = () =>
                        {
                            // Series get a playlist of every episode in season se, or just [ep]
                            // when that season is missing. Movies get an empty playlist. Dub
                            // fields fall back to the title's own SubjectId and empty strings when
                            // no dub is selected.
                            if (d.SubjectType == 2 || d.Seasons.Count > 0)
                            {
                                SeasonData? currSeason = d.Seasons.FirstOrDefault(s => s.SeasonNumber == se);
                                List<int> epsList = currSeason?.Episodes ?? new List<int> { ep };
                                _currentPlaylist = epsList.Select(eNum => new WatchHistoryEntry
                                {
                                    SubjectId = d.SubjectId,
                                    DetailPath = d.DetailPath,
                                    Title = d.Title,
                                    CoverUrl = d.CoverUrl,
                                    SeasonNum = se,
                                    EpisodeNum = eNum,
                                    DubSubjectId = _selectedDub?.SubjectId ?? d.SubjectId,
                                    DubName = _selectedDub?.Name ?? "",
                                    DubLanguage = _selectedDub?.Language ?? ""
                                }).ToList();
                            }
                            else
                            {
                                _currentPlaylist = new List<WatchHistoryEntry>();
                            }
                            // The playlist is assigned before playback starts, so
                            // StartDetailPlaying sees the list for this title rather than the
                            // previous one.
                            StartDetailPlaying(d, se, ep, srcCopy.Url, resources);
                        }
                    });
                }

                // -- 2. Option Category: PREMIUM HLS / m3u8 RESOURCES --
                var hlsStreams = resources.Where(r => !string.IsNullOrEmpty(r.LicenseKey) || ApiClient.IsHlsUrl(r.Url)).ToList();
                // This filter is the exact complement of the MP4 filter, so each resource appears
                // in one group only. At most 10 are listed, tagged [DRM] when a license key exists
                // and [HLS] otherwise.
                foreach (var hSrc in hlsStreams.Take(10))
                {
                    var hSrcCopy = hSrc;
                    options.Add(new PickerOpt
                    {
                        Left = "⚡  " + hSrcCopy.QualityLabel + (string.IsNullOrEmpty(hSrcCopy.LicenseKey) ? " [HLS]" : " [DRM]"),
                        Right = "▶ Watch",
                        Action = () =>
                        {
                            if (d.SubjectType == 2 || d.Seasons.Count > 0)
                            {
                                SeasonData? currSeason = d.Seasons.FirstOrDefault(s => s.SeasonNumber == se);
                                List<int> epsList = currSeason?.Episodes ?? new List<int> { ep };
                                _currentPlaylist = epsList.Select(eNum => new WatchHistoryEntry
                                {
                                    SubjectId = d.SubjectId,
                                    DetailPath = d.DetailPath,
                                    Title = d.Title,
                                    CoverUrl = d.CoverUrl,
                                    SeasonNum = se,
                                    EpisodeNum = eNum,
                                    DubSubjectId = _selectedDub?.SubjectId ?? d.SubjectId,
                                    DubName = _selectedDub?.Name ?? "",
                                    DubLanguage = _selectedDub?.Language ?? ""
                                }).ToList();
                            }
                            else
                            {
                                _currentPlaylist = new List<WatchHistoryEntry>();
                            }
                            StartDetailPlaying(d, se, ep, hSrcCopy.Url, resources);
                        }
                    });
                }

                if (options.Count == 0)
                {
                    MessageBox.Show("No valid MP4 or HLS links available.", "Playback Unavailable", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The details overlay is hidden before the picker opens. Closing the picker
                // without choosing does not bring the details back.
                _detailsOverlay!.Visibility = Visibility.Collapsed;
                ShowPicker($"Play S{se} E{ep}", options);

            }); // End Sponsor Gate Wrapper
        }

        /// <summary>
        /// Unlike play, download runs without the gate. It offers only direct MP4 sources, up to
        /// 20, and the first message box covers the case where nothing resolved at all.
        /// </summary>
        private async void PrepareDownloadEpisode(int se, int ep)
        {
            if (_activeDetail == null) return;
            var d = _activeDetail;

            var resources = await ResolveResourcesWithFallbackAsync(d, se, ep);
            if (resources.Count == 0)
            {
                MessageBox.Show("No downloadable MP4 sources found.", "Download Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The MP4 filter is the same one play uses, so licensed and HLS sources are never
            // offered for download.
            var mp4Streams = resources.Where(r => string.IsNullOrEmpty(r.LicenseKey) && !ApiClient.IsHlsUrl(r.Url)).ToList();
            if (mp4Streams.Count == 0)
            {
                MessageBox.Show("Direct download unavailable. Only premium MP4 direct links can be downloaded.", "Download Unavailable", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var options = new List<PickerOpt>();
            foreach (var src in mp4Streams.Take(20))
            {
                var srcCopy = src;
                // The quality text, such as "S1 E3 720p", becomes the download's Quality and part
                // of its file name, so each resolution gets its own file. Size is passed as the
                // fallback total for progress.
                options.Add(new PickerOpt
                {
                    Left = "🎬  " + srcCopy.QualityLabel,
                    Right = "↓ Download",
                    Action = () => StartDownloadTask(d.Title, $"S{se} E{ep} {srcCopy.QualityLabel}", d.CoverUrl, srcCopy.Url, srcCopy.Size)
                });
            }

            _detailsOverlay!.Visibility = Visibility.Collapsed;
            ShowPicker($"Download Resolution S{se} E{ep}", options);
        }

        /// <summary>
        /// Keeps one history entry per title, newest first. Any entry whose DetailPath or SubjectId
        /// matches is removed before the new one goes to index 0. The list is cut to 25 entries, so
        /// 26 entries after insertion triggers RemoveRange(25, 1), and the state is saved to disk.
        /// </summary>
        private void SaveWatchHistory(MediaDetail d, int se, int ep, bool isSeries)
        {
            _state.WatchHistory.RemoveAll(x => x.DetailPath == d.DetailPath || x.SubjectId == d.SubjectId);
            _state.WatchHistory.Insert(0, new WatchHistoryEntry
            {
                SubjectId = d.SubjectId,
                DetailPath = d.DetailPath,
                Title = d.Title,
                CoverUrl = d.CoverUrl,
                SeasonNum = se,
                EpisodeNum = ep,
                IsSeries = isSeries,
                DubSubjectId = _selectedDub != null ? _selectedDub.SubjectId : d.SubjectId,
                DubName = _selectedDub != null ? _selectedDub.Name : "",
                DubLanguage = _selectedDub != null ? _selectedDub.Language : ""
            });
            if (_state.WatchHistory.Count > 25) _state.WatchHistory.RemoveRange(25, _state.WatchHistory.Count - 25);
            StateStore.Save(_state);
        }

        /// <summary>
        /// Each character that is invalid in a file name becomes a space, and the result is
        /// trimmed. "Alien: Part 2" with quality "S1 E3" becomes "Alien  Part 2 [S1 E3].mp4" in the
        /// downloads folder. Because FileMode.Create is used, an existing file with the same name
        /// is overwritten.
        /// </summary>
        private void StartDownloadTask(string title, string quality, string coverUrl, string url, long expectedSize)
        {
            string sanitizedTitle = title;
            foreach (char c in Path.GetInvalidFileNameChars()) sanitizedTitle = sanitizedTitle.Replace(c, ' ');
            string filePath = Path.Combine(StateStore.DownloadsDir, $"{sanitizedTitle.Trim()} [{quality}].mp4");

            // The Id comes from the current Unix time in milliseconds.
            DownloadEntry dl = new DownloadEntry
            {
                Id = $"dl_{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}",
                Title = title,
                Quality = quality,
                CoverUrl = coverUrl,
                Url = url,
                FilePath = filePath,
                TotalBytes = expectedSize,
                Progress = 0,
                Status = "downloading"
            };

            // The entry is inserted and saved before any bytes are fetched, so it appears at once
            // with the status "downloading".
            _state.Downloads.Insert(0, dl);
            StateStore.Save(_state);

            // The transfer runs on a pool thread and is not awaited. Every change to dl and every
            // save goes through Dispatcher.Invoke, so the shared state is only touched on the UI
            // thread.
            Task.Run(async () =>
            {
                // ResponseHeadersRead makes GetAsync return once the headers arrive, so the body
                // is streamed to disk instead of being buffered in memory. A non-success status
                // throws from EnsureSuccessStatusCode into the catch below.
                try
                {
                    using HttpResponseMessage resp = await _api.Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                    resp.EnsureSuccessStatusCode();
                    // The total comes from Content-Length, falling back to the expected size when
                    // the header is absent or not positive. If both are 0, no progress updates are
                    // sent until completion.
                    long totalBytes = (resp.Content.Headers.ContentLength ?? expectedSize);
                    if (totalBytes <= 0) totalBytes = expectedSize;

                    using Stream input = await resp.Content.ReadAsStreamAsync();
                    using FileStream output = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None, 16384);

                    // A 16 KB chunk size matches the FileStream buffer given above.
                    byte[] buffer = new byte[16384];
                    long downloaded = 0;
                    int read;
                    int lastPct = 0;

                    while ((read = await input.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        await output.WriteAsync(buffer, 0, read);
                        downloaded += read;

                        if (totalBytes > 0)
                        {
                            // The percentage is computed with integer division, so 5242880
                            // downloaded of 104857600 gives 5. A save happens only when the
                            // percentage rises by at least one whole point, which limits disk
                            // writes and list refreshes to about one per percent.
                            int pct = (int)((downloaded * 100L) / totalBytes);
                            if (pct - lastPct >= 1 || pct >= 100)
                            {
                                lastPct = pct;
                                Dispatcher.Invoke(() =>
                                {
                                    dl.Progress = pct;
                                    dl.TotalBytes = totalBytes;
                                    StateStore.Save(_state);
                                    RefreshDownloadsUi();
                                });
                            }
                        }
                    }

                    // Once the stream ends, the download is marked "completed" at 100 whether or
                    // not a total was ever known.
                    Dispatcher.Invoke(() =>
                    {
                        dl.Progress = 100;
                        dl.Status = "completed";
                        StateStore.Save(_state);
                        RefreshDownloadsUi();
                    });
                }
                catch (Exception ex)
                {
                    // Any failure, including an HTTP error status, a network drop or a file error,
                    // sets the status to "failed" with the exception message as its Error, saves
                    // the state, refreshes the list and shows the message on the UI thread.
                    Dispatcher.Invoke(() =>
                    {
                        dl.Status = "failed";
                        dl.Error = ex.Message;
                        StateStore.Save(_state);
                        RefreshDownloadsUi();
                        MessageBox.Show($"Download failed: {ex.Message}", "Download Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    });
                }
            });
        }

        // --- Picker ---
        private Grid BuildPickerOverlay()
        {
            // Builds the picker layer as a fixed-width card. Building it assigns _pickerTitleTxt
            // and _pickerListStack, which ShowPicker rewrites on each call, and the caller must
            // store the returned grid as _pickerOverlay.
            Grid overlay = new Grid
            {
                Background = BrushHex("#E002040A")
            };

            overlay.MouseLeftButtonDown += (s, e) =>
            {
                // As with the details overlay, only a click on the bare backdrop closes the
                // picker.
                if (e.OriginalSource == overlay) _pickerOverlay!.Visibility = Visibility.Collapsed;
            };

            Border card = new Border
            {
                Width = 440,
                CornerRadius = new CornerRadius(14),
                Background = BrushHex("#0F1524"),
                BorderBrush = BrushHex("#24FFFFFF"),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(20),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };

            StackPanel stack = new StackPanel();
            DockPanel dock = new DockPanel { Margin = new Thickness(0, 0, 0, 14) };
            // The close button is docked right, so the title takes the rest of the row and trims
            // with an ellipsis when it is too long.
            Button closeBtn = MakeDarkButton("✕", (_, _) => _pickerOverlay!.Visibility = Visibility.Collapsed);
            DockPanel.SetDock(closeBtn, Dock.Right);
            dock.Children.Add(closeBtn);

            _pickerTitleTxt = new TextBlock
            {
                Text = "Select",
                FontSize = 15,
                FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 0, 10, 0)
            };
            dock.Children.Add(_pickerTitleTxt);
            stack.Children.Add(dock);

            _pickerListStack = new StackPanel();
            stack.Children.Add(_pickerListStack);
            card.Child = stack;
            overlay.Children.Add(card);
            return overlay;
        }

        /// <summary>
        /// Replaces all rows on each call and then shows the picker. Each row shows Left as the
        /// main text and Right as a green action hint.
        /// </summary>
        private void ShowPicker(string title, List<PickerOpt> options)
        {
            _pickerTitleTxt!.Text = title;
            _pickerListStack!.Children.Clear();
            foreach (var opt in options)
            {
                // Each row's click handler captures this per-iteration copy, so it runs its own
                // option's Action.
                var optCopy = opt;
                Border rowCard = new Border
                {
                    Background = BrushHex("#151F35"),
                    BorderBrush = BrushHex("#1CFFFFFF"),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(14, 11, 14, 11),
                    Margin = new Thickness(0, 0, 0, 8),
                    Cursor = System.Windows.Input.Cursors.Hand
                };

                DockPanel rowDock = new DockPanel();
                TextBlock rRight = new TextBlock
                {
                    Text = optCopy.Right,
                    Foreground = BrushHex("#10B981"),
                    FontWeight = FontWeights.Bold,
                    VerticalAlignment = VerticalAlignment.Center
                };
                DockPanel.SetDock(rRight, Dock.Right);
                rowDock.Children.Add(rRight);

                rowDock.Children.Add(new TextBlock
                {
                    Text = optCopy.Left,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = Brushes.White,
                    VerticalAlignment = VerticalAlignment.Center
                });
                rowCard.Child = rowDock;

                rowCard.MouseEnter += (_, _) =>
                {
                    rowCard.Background = BrushHex("#1E2C4A");
                    rowCard.BorderBrush = BrushHex("#10B981");
                };
                rowCard.MouseLeave += (_, _) =>
                {
                    rowCard.Background = BrushHex("#151F35");
                    rowCard.BorderBrush = BrushHex("#1CFFFFFF");
                };
                rowCard.MouseLeftButtonUp += (_, _) =>
                {
                    // The picker is hidden before the action runs. An action that opens another
                    // overlay or dialog is therefore not left behind the picker.
                    _pickerOverlay!.Visibility = Visibility.Collapsed;
                    optCopy.Action();
                };

                _pickerListStack.Children.Add(rowCard);
            }
            // An empty options list still opens the picker, showing only the title and the close
            // button.
            _pickerOverlay!.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Null or empty server lists are ignored. A single server goes straight through
        /// CheckSponsorGate with no picker. Several servers produce one row each, labelled by
        /// Label, and the gate runs only after a row is chosen.
        /// </summary>
        private void OnPickLiveServers(string title, List<StreamServerItem> servers)
        {
            if (servers == null || servers.Count == 0) return;
            if (servers.Count == 1)
            {
                var s = servers[0];
                CheckSponsorGate("livetv", title, () => PlayUrlDirectly(title, s.Url, s.LicenseKey, s.Headers, isLive: true));
                return;
            }

            var opts = new List<PickerOpt>();
            foreach (var srv in servers)
            {
                var sCopy = srv;
                opts.Add(new PickerOpt
                {
                    Left = sCopy.Label,
                    Right = "▶ Watch",
                    Action = delegate
                    {
                        CheckSponsorGate("livetv", title, () => PlayUrlDirectly(title, sCopy.Url, sCopy.LicenseKey, sCopy.Headers, isLive: true));
                    }
                });
            }
            ShowPicker(title + " — Select Server", opts);
        }

        /// <summary>
        /// A null host is ignored. Hidden, unlike Collapsed, keeps the video surface's layout space
        /// reserved, so the surrounding layout does not shift when it is toggled.
        /// </summary>
        private void SetVideoSurfaceVisible(bool visible)
        {
            if (_videoHost != null)
            {
                _videoHost.Visibility = visible ? Visibility.Visible : Visibility.Hidden;
            }
        }
    }
}
