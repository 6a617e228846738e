/*
 * Builds the hub, the first screen the window shows, and the movies-and-series screen. The hub has
 * a top bar with the clock and the Search, Downloads and VIP buttons, and three large cards for
 * movies and series, live sports and live TV; the arrow keys, hover and SetHubFocus move the focus
 * between them, and Enter or a click opens one. The movies screen holds the home rows, the explore
 * filters, the explore grid and its More button in one scroll viewer, switched by SelectMoviesTab.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PelnoNo
{
    public partial class MainWindow
    {
        private Grid BuildHubScreen()
        {
            var grid = new Grid { Background = new RadialGradientBrush(Hex("#0B1A18"), Hex("#04060C")) };
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            // Top bar: brand on the left, then the clock and the three buttons docked right.
            var topBar = new DockPanel { Margin = new Thickness(28, 20, 28, 0) };
            var rightSp = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(rightSp, Dock.Right);
            _clockText = new TextBlock { FontSize = 15, FontWeight = FontWeights.Bold, Foreground = BrushHex("#CBD5E1"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 16, 0) };
            rightSp.Children.Add(_clockText);
            var searchBtn = MakeDarkButton("⌕ Search", (s, ev) => { OpenScreen(_searchScreen); _searchBox.Focus(); });
            searchBtn.Margin = new Thickness(0, 0, 8, 0);
            rightSp.Children.Add(searchBtn);
            _hubDlBtn = MakeDarkButton("↓ Downloads", (s, ev) => { OpenScreen(_downloadsScreen); RefreshDownloadsUi(); });
            _hubDlBtn.Margin = new Thickness(0, 0, 8, 0);
            rightSp.Children.Add(_hubDlBtn);
            // UpdateVipUi relabels this button with the plan or the referral code.
            _hubVipBtn = MakeGreenButton("★ Free VIP", (s, ev) => OpenScreen(_accountScreen));
            rightSp.Children.Add(_hubVipBtn);
            topBar.Children.Add(rightSp);

            var brand = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            brand.Children.Add(new TextBlock { Text = "QUALALIN STREAM", FontSize = 22, FontWeight = FontWeights.Black });
            brand.Children.Add(new TextBlock { Text = "Movies, series, live sports & TV", FontSize = 12, Foreground = BrushHex("#94A3B8") });
            topBar.Children.Add(brand);
            grid.Children.Add(topBar);

            // The three cards, in the order of _focusedHubIndex: 0 movies, 1 sports, 2 TV.
            var cardsRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            var tiles = new[]
            {
                new { Title = "Movies & Series", Sub = "Dubbed versions, seasons & downloads", Icon = "M2,4 H22 V20 H2 Z M9,8 L16,12 L9,16 Z", Open = (Action)OpenMoviesScreen },
                new { Title = "Live Sports Events", Sub = "Cricket, football & more, live now", Icon = "M12,2 A10,10 0 1 1 11.99,2 Z M12,7 L16.5,10.3 L14.8,15.6 H9.2 L7.5,10.3 Z", Open = (Action)OpenEventsScreen },
                new { Title = "Live TV", Sub = "News, sports & entertainment channels", Icon = "M2,4 H22 V17 H2 Z M4,6 V15 H20 V6 Z M7,19 H17 V21 H7 Z", Open = (Action)OpenLiveTvScreen }
            };
            for (int i = 0; i < tiles.Length; i++)
            {
                int idx = i;
                var tile = tiles[i];
                var card = new Border { Width = 250, Height = 280, CornerRadius = new CornerRadius(18), BorderThickness = new Thickness(2), Margin = new Thickness(12), Padding = new Thickness(22), Cursor = System.Windows.Input.Cursors.Hand };
                var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                var circle = new Border { Width = 84, Height = 84, CornerRadius = new CornerRadius(42), HorizontalAlignment = HorizontalAlignment.Center, Child = MakeSvgIcon(tile.Icon, "#10B981", 40) };
                stack.Children.Add(circle);
                stack.Children.Add(new TextBlock { Text = tile.Title, FontSize = 19, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 18, 0, 6) });
                stack.Children.Add(new TextBlock { Text = tile.Sub, FontSize = 12, Foreground = BrushHex("#94A3B8"), TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center });
                var okPill = new Border { CornerRadius = new CornerRadius(8), Background = BrushHex("#10B981"), Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 16, 0, 0), HorizontalAlignment = HorizontalAlignment.Center, Child = new TextBlock { Text = "OK  ▶  Open", FontSize = 11.5, FontWeight = FontWeights.Bold, Foreground = BrushHex("#022C22") } };
                stack.Children.Add(okPill);
                card.Child = stack;

                card.MouseEnter += (s, ev) => SetHubFocus(idx);
                card.MouseLeftButtonUp += (s, ev) => tile.Open();

                _hubCards.Add(card);
                _hubIconCircles.Add(circle);
                _hubOkPills.Add(okPill);
                cardsRow.Children.Add(card);
            }
            Grid.SetRow(cardsRow, 1);
            grid.Children.Add(cardsRow);

            SetHubFocus(0);
            return grid;
        }

        /// <summary>
        /// Marks card i as focused: a green border and icon circle, and its OK pill shown. The other
        /// cards return to the plain style with the pill hidden.
        /// </summary>
        private void SetHubFocus(int i)
        {
            _focusedHubIndex = i;
            for (int c = 0; c < _hubCards.Count; c++)
            {
                bool on = c == i;
                _hubCards[c].Background = BrushHex(on ? "#0F2420" : "#0D1322");
                _hubCards[c].BorderBrush = BrushHex(on ? "#10B981" : "#1CFFFFFF");
                _hubIconCircles[c].Background = BrushHex(on ? "#3310B981" : "#14FFFFFF");
                _hubOkPills[c].Visibility = on ? Visibility.Visible : Visibility.Hidden;
            }
        }

        private Grid BuildMoviesScreen()
        {
            var grid = new Grid { Background = BrushHex("#04060C") };
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            // The tab Tags are what SelectMoviesTab compares: "home", or the subject type "1"/"2".
            var tabs = new StackPanel { Orientation = Orientation.Horizontal };
            foreach (var t in new[] { new[] { "Home", "home" }, new[] { "Movies", "1" }, new[] { "Series", "2" } })
            {
                var pill = MakeTabPill(t[0], t[1] == _activeMoviesTab);
                pill.Tag = t[1];
                pill.Margin = new Thickness(0, 0, 8, 0);
                pill.Click += (s, ev) => SelectMoviesTab((string)pill.Tag);
                _movieTabBtns.Add(pill);
                tabs.Children.Add(pill);
            }
            grid.Children.Add(MakeSubHeader("MOVIES & SERIES", "Featured rows, explore by genre, year and sort", tabs));

            var content = new StackPanel { Margin = new Thickness(28, 18, 28, 28) };
            _moviesHomeStack = new StackPanel();
            content.Children.Add(_moviesHomeStack);

            // Each filter button opens a picker whose first entry clears that filter.
            _moviesFilterPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 16), Visibility = Visibility.Collapsed };
            var years = new List<string> { "All" };
            for (int y = DateTime.Now.Year; y > DateTime.Now.Year - 12; y--) years.Add(y.ToString());
            _btnFilterGenre = MakeDarkButton("Genre: All ▾", (s, ev) => ShowFilterPicker("Select Genre", new List<string> { "All", "Action", "Adventure", "Animation", "Comedy", "Crime", "Drama", "Fantasy", "Horror", "Romance", "Sci-Fi", "Thriller" }, ApplyGenreFilter));
            _btnFilterYear = MakeDarkButton("Year: All ▾", (s, ev) => ShowFilterPicker("Select Year", years, ApplyYearFilter));
            _btnFilterSort = MakeDarkButton("Sort: recommend ▾", (s, ev) => ShowFilterPicker("Sort By", new List<string> { "recommend", "latest", "rating" }, ApplySortFilter));
            foreach (var b in new[] { _btnFilterGenre, _btnFilterYear, _btnFilterSort })
            {
                b.Margin = new Thickness(0, 0, 8, 0);
                _moviesFilterPanel.Children.Add(b);
            }
            content.Children.Add(_moviesFilterPanel);

            _moviesExploreWrap = new WrapPanel { Visibility = Visibility.Collapsed };
            content.Children.Add(_moviesExploreWrap);
            _btnMoreMovies = MakeDarkButton("Load More", (s, ev) => LoadMoreExplore());
            _btnMoreMovies.HorizontalAlignment = HorizontalAlignment.Center;
            _btnMoreMovies.Visibility = Visibility.Collapsed;
            content.Children.Add(_btnMoreMovies);

            _moviesScroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = content };
            Grid.SetRow(_moviesScroll, 1);
            grid.Children.Add(_moviesScroll);
            return grid;
        }

        /// <summary>
        /// Lists the values in the picker; choosing one hands it to apply.
        /// </summary>
        private void ShowFilterPicker(string title, List<string> values, Action<string> apply)
        {
            var opts = new List<PickerOpt>();
            foreach (var v in values)
            {
                var vCopy = v;
                opts.Add(new PickerOpt { Left = vCopy, Right = "Select", Action = () => apply(vCopy) });
            }
            ShowPicker(title, opts);
        }
    }
}
