/*
 * Builds and fills MainWindow's sports, live TV, catalog search and downloads screens in code.
 * Each Build method creates a Grid with a header row and a scrolling content row and stores its
 * key panels in fields. The matching Render or Refresh method later clears and refills those
 * panels from data held in fields such as _allSports, _allTv and _state, so a Build method must
 * run before its renderer. TV channels are narrowed by a category chip and a search box, and
 * clicking a match or channel card passes its name and servers to OnPickLiveServers.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace PelnoNo
{
    public partial class MainWindow
    {
        /// <summary>
        /// Rebuilds the match cards from _allSports using the current _sportsFilter, and restyles
        /// the filter chips to match. Any filter value other than "Live Now", "Cricket" or
        /// "Football" lets every event through.
        /// </summary>
        private void RenderEventsGrid()
        {
            // The chip whose Tag equals _sportsFilter is styled as selected; each Tag must be a
            // string or null, since the cast throws otherwise.
            foreach (var c in _sportsChips)
            {
                StyleTabPill(c, (string)c.Tag == _sportsFilter);
            }

            // Clearing first means each call replaces the whole grid instead of adding to it.
            _eventsWrap.Children.Clear();
            foreach (var ev in _allSports)
            {
                // League and title are joined and lowercased so the sport filters below can do
                // simple substring checks on one string.
                string hay = (ev.League + " " + ev.Title).ToLower();
                if (_sportsFilter == "Live Now" && !ev.IsLive) continue;
                // Matching is by substring, so any title containing "test" passes, and an event
                // can also pass both the Cricket and Football filters.
                if (_sportsFilter == "Cricket" && !(hay.Contains("cricket") || hay.Contains("ipl") || hay.Contains("t20") || hay.Contains("odi") || hay.Contains("test"))) continue;
                if (_sportsFilter == "Football" && !(hay.Contains("football") || hay.Contains("soccer") || hay.Contains("epl") || hay.Contains("fc") || hay.Contains("uefa"))) continue;

                // The hover and click handlers below capture evCopy, so each card keeps the event
                // it was built for.
                var evCopy = ev;
                // accentHex is reused for the top bar, the badge text and border, and the hover
                // border, so all of them follow the live state together.
                string accentHex = evCopy.IsLive ? "#EF4444" : "#38BDF8"; // Red for Live, Cyan for Sports

                var card = new Border
                {
                    Width = 368,
                    CornerRadius = new CornerRadius(14),
                    Background = BrushHex("#0D1322"),
                    BorderBrush = BrushHex("#1CFFFFFF"),
                    BorderThickness = new Thickness(1.5),
                    Margin = new Thickness(0, 0, 14, 14),
                    Cursor = System.Windows.Input.Cursors.Hand
                };

                var outerStack = new StackPanel();

                // Colored accent bar at top
                outerStack.Children.Add(new Border
                {
                    Height = 3,
                    CornerRadius = new CornerRadius(14, 14, 0, 0),
                    Background = BrushHex(accentHex),
                    Margin = new Thickness(12, 0, 12, 0)
                });

                var innerStack = new StackPanel { Margin = new Thickness(16, 13, 16, 15) };

                // Top Row: League badge + LIVE indicator
                var topRow = new DockPanel();

                var leagueBadge = new Border
                {
                    CornerRadius = new CornerRadius(5),
                    Background = BrushHex("#14FFFFFF"),
                    Padding = new Thickness(8, 3, 8, 3),
                    Child = new TextBlock { Text = evCopy.League, FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = BrushHex("#CBD5E1") }
                };
                DockPanel.SetDock(leagueBadge, Dock.Left);
                topRow.Children.Add(leagueBadge);

                // Shows "● LIVE NOW" for live events and the event's MatchTime otherwise; the
                // border prefixes the accent with alpha "55", e.g. "#EF4444" becomes "#55EF4444".
                var liveBadge = new Border
                {
                    CornerRadius = new CornerRadius(5),
                    Padding = new Thickness(8, 3, 8, 3),
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Background = evCopy.IsLive ? BrushHex("#38EF4444") : BrushHex("#2038BDF8"),
                    BorderBrush = BrushHex("#55" + accentHex.TrimStart('#')),
                    BorderThickness = new Thickness(1),
                    Child = new TextBlock
                    {
                        Text = evCopy.IsLive ? "● LIVE NOW" : evCopy.MatchTime,
                        FontSize = 10,
                        FontWeight = FontWeights.Black,
                        Foreground = BrushHex(accentHex)
                    }
                };
                DockPanel.SetDock(liveBadge, Dock.Right);
                topRow.Children.Add(liveBadge);

                innerStack.Children.Add(topRow);

                // Title
                innerStack.Children.Add(new TextBlock
                {
                    Text = evCopy.Title,
                    FontSize = 15.5,
                    FontWeight = FontWeights.Bold,
                    Margin = new Thickness(0, 12, 0, 14),
                    TextWrapping = TextWrapping.Wrap,
                    MinHeight = 42
                });

                // Bottom Row: Servers + Watch Pill
                var bottomRow = new DockPanel();
                // Reads evCopy.Servers.Count, so every event must carry a non-null Servers list or
                // building the grid throws.
                var serversText = new TextBlock
                {
                    Text = evCopy.Servers.Count + " Server(s) Available",
                    FontSize = 11.5,
                    Foreground = BrushHex("#94A3B8"),
                    FontWeight = FontWeights.SemiBold,
                    VerticalAlignment = VerticalAlignment.Center
                };
                DockPanel.SetDock(serversText, Dock.Left);
                bottomRow.Children.Add(serversText);

                var watchPill = new Border
                {
                    CornerRadius = new CornerRadius(7),
                    Background = BrushHex("#1E293B"),
                    Padding = new Thickness(11, 5, 11, 5),
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Child = new TextBlock { Text = "▶ Watch", FontSize = 11.5, FontWeight = FontWeights.Bold, Foreground = Brushes.White }
                };
                DockPanel.SetDock(watchPill, Dock.Right);
                bottomRow.Children.Add(watchPill);

                innerStack.Children.Add(bottomRow);
                outerStack.Children.Add(innerStack);
                card.Child = outerStack;

                // Hover colours are set in code; MouseLeave must restore exactly the values used
                // when the card was built, so change both places together.
                card.MouseEnter += (_, __) =>
                {
                    card.BorderBrush = BrushHex(accentHex);
                    card.Background = BrushHex("#141C30");
                    watchPill.Background = BrushHex("#10B981");
                    ((TextBlock)watchPill.Child).Foreground = BrushHex("#022C22");
                };
                card.MouseLeave += (_, __) =>
                {
                    card.BorderBrush = BrushHex("#1CFFFFFF");
                    card.Background = BrushHex("#0D1322");
                    watchPill.Background = BrushHex("#1E293B");
                    ((TextBlock)watchPill.Child).Foreground = Brushes.White;
                };
                // The click passes the event's title and its whole server list; choosing a server
                // is left to OnPickLiveServers.
                card.MouseLeftButtonUp += (_, __) => OnPickLiveServers(evCopy.Title, evCopy.Servers);

                _eventsWrap.Children.Add(card);
            }
            // The empty message appears both when _allSports is empty and when the filter removes
            // every event.
            if (_eventsWrap.Children.Count == 0)
            {
                _eventsWrap.Children.Add(new TextBlock { Text = "No live sports matches found.", Foreground = BrushHex("#64748B") });
            }
        }

        /// <summary>
        /// Builds the TV screen and assigns _tvSearchBox, _tvCountBadge, _tvCatWrap and
        /// _tvChannelsWrap, which LoadTvAsync and RenderTvGrid use, so it must run before either of
        /// them.
        /// </summary>
        private Grid BuildTvScreen()
        {
            var grid = new Grid { Background = BrushHex("#04060C") };
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

            var searchBorder = new Border
            {
                Width = 220,
                CornerRadius = new CornerRadius(8),
                Background = BrushHex("#0F1524"),
                BorderBrush = BrushHex("#24FFFFFF"),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 8, 0)
            };
            var searchGrid = new Grid();
            // The placeholder sits under the TextBox in the same grid cell; it ignores hit testing
            // so clicks reach the box, and the box's transparent background lets it show through.
            var searchPh = new TextBlock
            {
                Text = "Search channels...",
                Foreground = BrushHex("#64748B"),
                FontSize = 12.5,
                Margin = new Thickness(11, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false
            };
            _tvSearchBox = new TextBox
            {
                Padding = new Thickness(10, 6, 10, 6),
                FontSize = 12.5,
                Background = Brushes.Transparent,
                Foreground = Brushes.White,
                BorderThickness = new Thickness(0),
                CaretBrush = Brushes.White,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Every keystroke hides or shows the placeholder and re-filters the channel grid at
            // once, with no debounce.
            _tvSearchBox.TextChanged += (_, __) =>
            {
                searchPh.Visibility = string.IsNullOrEmpty(_tvSearchBox.Text) ? Visibility.Visible : Visibility.Collapsed;
                RenderTvGrid();
            };
            searchGrid.Children.Add(searchPh);
            searchGrid.Children.Add(_tvSearchBox);
            searchBorder.Child = searchGrid;
            actions.Children.Add(searchBorder);

            // Refresh passes true as force to LoadTvAsync, while opening the screen passes false.
            actions.Children.Add(MakeDarkButton("↻ Refresh", async (_, __) => await LoadTvAsync(true)));

            grid.Children.Add(MakeSubHeader("LIVE TV CHANNELS", "Bangla, Sports, Movies, News & Entertainment", actions));

            var contentStack = new StackPanel();
            // Starts empty; RenderTvGrid writes the count or the fallback message here.
            _tvCountBadge = new TextBlock { Text = "", FontSize = 12, Foreground = BrushHex("#64748B"), Margin = new Thickness(0, 0, 0, 10) };
            contentStack.Children.Add(_tvCountBadge);
            _tvCatWrap = new WrapPanel { Margin = new Thickness(0, 0, 0, 12) };
            contentStack.Children.Add(_tvCatWrap);
            _tvChannelsWrap = new WrapPanel();
            contentStack.Children.Add(_tvChannelsWrap);

            var sv = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(28, 18, 28, 28), Content = contentStack };
            Grid.SetRow(sv, 1);
            grid.Children.Add(sv);

            return grid;
        }

        /// <summary>
        /// async void so it can be called as a plain handler; the screen is shown before loading
        /// so the loading text has somewhere to appear.
        /// </summary>
        private async void OpenLiveTvScreen()
        {
            OpenScreen(_tvScreen);
            await LoadTvAsync(false);
        }

        private void RenderTvCatChips(System.Collections.Generic.List<string> cats)
        {
            // The foreach casts every child to Button, so _tvCatWrap must hold only Buttons; the
            // selected chip is the one whose Content text equals _tvCategory exactly.
            foreach (Button btn in _tvCatWrap.Children)
            {
                StyleTabPill(btn, Convert.ToString(btn.Content) == _tvCategory);
            }
        }

        /// <summary>
        /// Filters _allTv by category and by a lowercase name search, falls back to all categories
        /// when a category search finds nothing, writes the count badge, then builds one card per
        /// channel.
        /// </summary>
        private void RenderTvGrid()
        {
            _tvChannelsWrap.Children.Clear();
            // The null check keeps an empty box working; the search is trimmed and lowercased so
            // matching is case-insensitive.
            string search = (_tvSearchBox.Text ?? "").Trim().ToLower();
            var result = new System.Collections.Generic.List<TvChannelItem>();
            bool searchFallback = false;
            foreach (var c in _allTv)
            {
                if (_tvCategory != "All" && !string.Equals(c.Category, _tvCategory, StringComparison.OrdinalIgnoreCase)) continue;
                // c.Name is lowercased here and trimmed later for initials, so every channel needs
                // a non-null Name.
                if (!string.IsNullOrEmpty(search) && !c.Name.ToLower().Contains(search)) continue;
                result.Add(c);
            }

            // Fallback only when a non-"All" category and a search together give nothing; e.g.
            // category "News" and search "star" with no News match lists every channel whose name
            // contains "star".
            if (result.Count == 0 && !string.IsNullOrEmpty(search) && _tvCategory != "All")
            {
                searchFallback = true;
                foreach (var c in _allTv)
                {
                    if (!c.Name.ToLower().Contains(search)) continue;
                    result.Add(c);
                }
            }

            if (searchFallback)
            {
                // With the fallback the badge reads like "No 'star' in News — showing 3 match(es)
                // from All Categories"; the count can be 0, and then the empty message below also
                // shows.
                _tvCountBadge.Text = string.Format("No '{0}' in {1} \u2014 showing {2} match(es) from All Categories",
                    search, _tvCategory, result.Count);
            }
            else
            {
                _tvCountBadge.Text = string.Format("{0} channel(s) available ({1})", result.Count, _tvCategory);
            }

            // Returns before the card loop; the badge has already been set either way.
            if (result.Count == 0)
            {
                _tvChannelsWrap.Children.Add(new TextBlock { Text = "No channels matched your search.", Foreground = BrushHex("#64748B"), Margin = new Thickness(0, 12, 0, 0) });
                return;
            }

            foreach (var c in result)
            {
                // Captured by the click handler so each card opens its own channel.
                var chCopy = c;
                var card = new Border
                {
                    Width = 178,
                    CornerRadius = new CornerRadius(14),
                    Padding = new Thickness(14),
                    Background = BrushHex("#0D1322"),
                    BorderBrush = BrushHex("#1CFFFFFF"),
                    BorderThickness = new Thickness(1.5),
                    Margin = new Thickness(0, 4, 12, 12),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    RenderTransformOrigin = new System.Windows.Point(0.5, 0.5),
                    RenderTransform = new System.Windows.Media.ScaleTransform(1.0, 1.0)
                };

                var stack = new StackPanel();

                var topBar = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
                var liveLbl = new Border
                {
                    CornerRadius = new CornerRadius(4),
                    Background = BrushHex("#22EF4444"),
                    Padding = new Thickness(6, 2, 6, 2),
                    Child = new TextBlock { Text = "● LIVE", FontSize = 9, FontWeight = FontWeights.Black, Foreground = BrushHex("#EF4444") }
                };
                DockPanel.SetDock(liveLbl, Dock.Left);
                topBar.Children.Add(liveLbl);

                // The server count badge is shown only when a channel has more than one server.
                if (chCopy.Servers.Count > 1)
                {
                    var serverCount = new Border
                    {
                        CornerRadius = new CornerRadius(4),
                        Background = BrushHex("#18FFFFFF"),
                        Padding = new Thickness(6, 2, 6, 2),
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Child = new TextBlock { Text = chCopy.Servers.Count + " srv", FontSize = 9, FontWeight = FontWeights.Bold, Foreground = BrushHex("#94A3B8") }
                    };
                    DockPanel.SetDock(serverCount, Dock.Right);
                    topBar.Children.Add(serverCount);
                }
                stack.Children.Add(topBar);

                var infoStack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };

                var logoBorder = new Border
                {
                    Width = 70,
                    Height = 70,
                    CornerRadius = new CornerRadius(14),
                    Background = BrushHex("#17233B"),
                    BorderBrush = BrushHex("#24FFFFFF"),
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(7),
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                var logoContainer = new Grid();
                ImageLoader.ApplyRoundedClip(logoContainer, 10);
                // Uses the first two letters in upper case, e.g. "sky news" gives "SK"; names
                // shorter than two characters show "TV".
                string initials = chCopy.Name.Length >= 2 ? chCopy.Name.Substring(0, 2).ToUpper() : "TV";
                var initialsText = new TextBlock
                {
                    Text = initials,
                    FontSize = 19,
                    FontWeight = FontWeights.Black,
                    Foreground = BrushHex("#10B981"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                logoContainer.Children.Add(initialsText);

                // The image is added after the initials in the same grid cell, so it is drawn over
                // them and the initials remain visible wherever the image doesn't cover.
                var logoImg = new Image { Stretch = Stretch.Uniform };
                ImageLoader.Load(logoImg, chCopy.Logo, 130, initialsText);
                logoContainer.Children.Add(logoImg);
                logoBorder.Child = logoContainer;
                infoStack.Children.Add(logoBorder);

                infoStack.Children.Add(new TextBlock { Text = chCopy.Name, FontSize = 13, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 10, 0, 3), TextTrimming = TextTrimming.CharacterEllipsis });
                infoStack.Children.Add(new TextBlock { Text = chCopy.Category, FontSize = 10.5, Foreground = BrushHex("#10B981"), FontWeight = FontWeights.SemiBold, TextAlignment = TextAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
                stack.Children.Add(infoStack);
                card.Child = stack;

                card.MouseEnter += (_, __) =>
                {
                    // The cast relies on the ScaleTransform set when the card was built; 1.03
                    // enlarges the card by 3%, and MouseLeave sets it back to 1.0.
                    var st = (System.Windows.Media.ScaleTransform)card.RenderTransform;
                    st.ScaleX = 1.03; st.ScaleY = 1.03;
                    card.BorderBrush = BrushHex("#10B981");
                    card.Background = BrushHex("#0F2420");
                };
                card.MouseLeave += (_, __) =>
                {
                    var st = (System.Windows.Media.ScaleTransform)card.RenderTransform;
                    st.ScaleX = 1.0; st.ScaleY = 1.0;
                    card.BorderBrush = BrushHex("#1CFFFFFF");
                    card.Background = BrushHex("#0D1322");
                };
                // Like the sports cards, a click hands the channel name and all its servers to
                // OnPickLiveServers.
                card.MouseLeftButtonUp += (_, __) => OnPickLiveServers(chCopy.Name, chCopy.Servers);

                _tvChannelsWrap.Children.Add(card);
            }
        }

        /// <summary>
        /// Builds the search screen and assigns _searchBox, _searchRecentWrap and
        /// _searchResultsWrap, which ExecuteSearchAsync and RefreshRecentSearchUi write into.
        /// </summary>
        private Grid BuildSearchScreen()
        {
            var grid = new Grid { Background = BrushHex("#04060C") };
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            grid.Children.Add(MakeSubHeader("SEARCH CATALOG", "Search any movie, series, or anime", null));

            var contentStack = new StackPanel();

            var searchRow = new DockPanel { Margin = new Thickness(0, 0, 0, 14) };
            var searchBtn = MakeGreenButton("Search", async (_, __) => await ExecuteSearchAsync());
            // The button is docked right and added first, so the TextBox added last fills the rest
            // of the row.
            DockPanel.SetDock(searchBtn, Dock.Right);
            searchBtn.Margin = new Thickness(10, 0, 0, 0);
            searchRow.Children.Add(searchBtn);

            _searchBox = new TextBox
            {
                Padding = new Thickness(14, 10, 14, 10),
                FontSize = 14,
                Background = BrushHex("#0F1524"),
                Foreground = Brushes.White,
                BorderBrush = BrushHex("#22FFFFFF"),
                CaretBrush = Brushes.White
            };
            // Enter runs the search; typing alone never does, since the search box has no
            // TextChanged handler.
            _searchBox.KeyDown += async (s, e) => { if (e.Key == Key.Enter) await ExecuteSearchAsync(); };
            searchRow.Children.Add(_searchBox);
            contentStack.Children.Add(searchRow);

            _searchRecentWrap = new WrapPanel { Margin = new Thickness(0, 0, 0, 14) };
            contentStack.Children.Add(_searchRecentWrap);
            // Runs only after _searchRecentWrap is assigned, because it clears and fills that
            // panel.
            RefreshRecentSearchUi();

            _searchResultsWrap = new WrapPanel();
            contentStack.Children.Add(_searchResultsWrap);

            var sv = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(28, 18, 28, 28), Content = contentStack };
            Grid.SetRow(sv, 1);
            grid.Children.Add(sv);

            return grid;
        }

        /// <summary>
        /// Rebuilds the recent-search chips from _state.SearchHistory in the order stored there,
        /// replacing any chips already shown.
        /// </summary>
        private void RefreshRecentSearchUi()
        {
            _searchRecentWrap.Children.Clear();
            foreach (var kw in _state.SearchHistory)
            {
                var kwCopy = kw;
                var btn = MakeTabPill(kw, false);
                // The click fills the box and starts ExecuteSearchAsync without awaiting it; that
                // method catches its own request errors, and it rebuilds these chips, replacing
                // the one clicked.
                btn.Click += (_, __) => { _searchBox.Text = kwCopy; ExecuteSearchAsync(); };
                _searchRecentWrap.Children.Add(btn);
            }
        }

        /// <summary>
        /// Builds the downloads screen; the header shows StateStore.DownloadsDir and the button
        /// opens that folder in Explorer.
        /// </summary>
        private Grid BuildDownloadsScreen()
        {
            var grid = new Grid { Background = BrushHex("#04060C") };
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var dirBtn = MakeDarkButton("Open Folder", (_, __) => System.Diagnostics.Process.Start("explorer.exe", StateStore.DownloadsDir));
            grid.Children.Add(MakeSubHeader("OFFLINE DOWNLOADS", "Saved in: " + StateStore.DownloadsDir, dirBtn));

            // _downloadsStack is assigned and set as the ScrollViewer's content before
            // RefreshDownloadsUi runs.
            _downloadsStack = new StackPanel();
            var sv = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(28, 18, 28, 28), Content = _downloadsStack };
            Grid.SetRow(sv, 1);
            grid.Children.Add(sv);

            RefreshDownloadsUi();
            return grid;
        }
    }
}
