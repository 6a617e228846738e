/*
 * Fills the window's screens from `_api`: the movie home page with a banner, a resume row built
 * from watch history and up to ten feed rows; a paged catalog grid; live sports; and live TV with
 * category chips made from the channel list. Each loader clears its container, shows a loading
 * text, and on failure replaces it with the exception message, though the catalog pager ignores
 * errors. Sports and TV load on opening only while their lists are empty, and the refresh buttons
 * pass true for force. The search button and the Enter key both run ExecuteSearchAsync.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PelnoNo
{
    public partial class MainWindow : Window
    {
        private async Task LoadMoviesHomeAsync()
        {
            // Clearing first means a reload replaces the rows rather than stacking new ones under
            // the old.
            _moviesHomeStack.Children.Clear();
            var loading = new TextBlock { Text = "Loading catalog...", Foreground = BrushHex("#64748B"), Margin = new Thickness(0, 20, 0, 0) };
            _moviesHomeStack.Children.Add(loading);

            try
            {
                var sections = await _api.GetHomeFeedAsync(false);
                // The flag is set only after the feed returns, so a failed fetch leaves it
                // unchanged.
                _moviesLoaded = true;
                _moviesHomeStack.Children.Clear();

                // Featured banner
                var banner = BuildHeroSpotlight(sections);
                // BuildHeroSpotlight can return null, and then the page starts with the rows and
                // has no banner.
                if (banner != null) _moviesHomeStack.Children.Add(banner);

                // Continue Watching row (loaded directly from client state)
                if (_state.WatchHistory.Count > 0)
                {
                    var historyList = new List<MediaItem>();
                    foreach (var h in _state.WatchHistory)
                    {
                        // Each history entry becomes a card. For a series, the rating slot shows
                        // the episode, so season 2 episode 5 gives "S2E5"; a movie shows "Resume".
                        // SubjectType is 2 for a series and 1 otherwise.
                        historyList.Add(new MediaItem
                        {
                            SubjectId = h.SubjectId,
                            DetailPath = h.DetailPath,
                            Title = h.Title,
                            CoverUrl = h.CoverUrl,
                            Rating = h.IsSeries ? $"S{h.SeasonNum}E{h.EpisodeNum}" : "Resume",
                            Year = "History",
                            SubjectType = h.IsSeries ? 2 : 1
                        });
                    }
                    _moviesHomeStack.Children.Add(BuildCarouselRow("Continue Watching", historyList));
                }

                // Carousel rows for the first sections of the home feed
                int maxRows = Math.Min(10, sections.Count);
                // Caps the page at ten feed rows: a feed of 14 sections shows ten, and one of 3
                // shows three.
                for (int i = 0; i < maxRows; i++)
                {
                    _moviesHomeStack.Children.Add(BuildCarouselRow(sections[i].Title, sections[i].Subjects));
                }
            }
            catch (Exception ex)
            {
                _moviesHomeStack.Children.Clear();
                _moviesHomeStack.Children.Add(new TextBlock { Text = "Error: " + ex.Message, Foreground = BrushHex("#EF4444") });
            }
        }

        /// <summary>
        /// With reset true the grid is emptied and paging restarts at page 1; with false the next
        /// page is appended to the cards already shown.
        /// </summary>
        private async Task ReloadMoviesAsync(bool reset)
        {
            if (reset)
            {
                _explorePage = 1;
                _moviesExploreWrap.Children.Clear();
            }

            // The active tab is read as a category id. A non-numeric tab or "0" leaves 0, which
            // falls back to category 1.
            int.TryParse(_activeMoviesTab, out int catId);
            if (catId == 0) catId = 1;

            try
            {
                var items = await _api.FilterCatalogAsync(_explorePage, catId, _filterGenre, _filterYear, _filterSort);
                foreach (var item in items)
                {
                    _moviesExploreWrap.Children.Add(BuildMediaCard(item));
                }
                // The page advances only after a successful fetch, so a failed call retries the
                // same page next time.
                _explorePage++;
                // A page of fewer than 18 items hides the More button.
                _btnMoreMovies.Visibility = items.Count >= 18 ? Visibility.Visible : Visibility.Collapsed;
            }
            catch { }
        }

        private async void BtnRefreshSports_Click(object sender, RoutedEventArgs e)
        {
            await LoadEventsAsync(true);
        }

        private async void BtnSports_Click(object sender, RoutedEventArgs e)
        {
            OpenScreen(_eventsScreen);
            // Reopening the screen reuses the sports list already held, so the fetch runs only
            // while it is empty.
            if (_allSports.Count == 0) await LoadEventsAsync(false);
        }

        private async Task LoadEventsAsync(bool force)
        {
            _eventsWrap.Children.Clear();
            var loading = new TextBlock { Text = "Loading live sports matches...", Foreground = BrushHex("#94A3B8") };
            _eventsWrap.Children.Add(loading);

            try
            {
                // The field is replaced only when the call succeeds, and RenderEventsGrid draws
                // from it.
                _allSports = await _api.GetLiveSportsAsync(force);
                RenderEventsGrid();
            }
            catch (Exception ex)
            {
                _eventsWrap.Children.Clear();
                _eventsWrap.Children.Add(new TextBlock { Text = "Error: " + ex.Message, Foreground = BrushHex("#EF4444") });
            }
        }

        private async void BtnRefreshTv_Click(object sender, RoutedEventArgs e)
        {
            await LoadTvAsync(true);
        }

        private async void BtnTv_Click(object sender, RoutedEventArgs e)
        {
            OpenScreen(_tvScreen);
            if (_allTv.Count == 0) await LoadTvAsync(false);
        }

        private async Task LoadTvAsync(bool force)
        {
            _tvChannelsWrap.Children.Clear();
            _tvCountBadge.Text = "Fetching channel playlist...";
            var loading = new TextBlock { Text = "Loading Live TV channels...", Foreground = BrushHex("#94A3B8") };
            _tvChannelsWrap.Children.Add(loading);

            try
            {
                _allTv = await _api.GetLiveTvAsync(force);
                var cats = new List<string>();
                // Collects the distinct non-empty categories, which are then sorted ignoring case
                // and placed after "All".
                foreach (var ch in _allTv)
                {
                    if (!string.IsNullOrEmpty(ch.Category) && !cats.Contains(ch.Category))
                        cats.Add(ch.Category);
                }
                cats.Sort(StringComparer.OrdinalIgnoreCase);

                var finalCats = new List<string> { "All" };
                finalCats.AddRange(cats);
                // If the previous selection is not in the new list, the filter falls back to
                // "All".
                if (!finalCats.Contains(_tvCategory)) _tvCategory = "All";

                _tvCatWrap.Children.Clear();
                foreach (var cat in finalCats)
                {
                    // Each pill's handler keeps its own category to assign when clicked.
                    var catCopy = cat;
                    var pill = MakeTabPill(cat, cat == _tvCategory);
                    // A click stores the category, then redraws the chips and the channel grid for
                    // it.
                    pill.Click += (s, ev) =>
                    {
                        _tvCategory = catCopy;
                        RenderTvCatChips(finalCats);
                        RenderTvGrid();
                    };
                    _tvCatWrap.Children.Add(pill);
                }

                RenderTvGrid();
            }
            catch (Exception ex)
            {
                _tvChannelsWrap.Children.Clear();
                _tvChannelsWrap.Children.Add(new TextBlock { Text = "Error: " + ex.Message, Foreground = BrushHex("#EF4444") });
            }
        }

        private async void BtnSearch_Click(object sender, RoutedEventArgs e)
        {
            await ExecuteSearchAsync();
        }

        private async void TxtMainSearch_KeyDown(object sender, KeyEventArgs e)
        {
            // Only Return starts a search; other keys do nothing here.
            if (e.Key == Key.Return)
            {
                await ExecuteSearchAsync();
            }
        }
    }
}
