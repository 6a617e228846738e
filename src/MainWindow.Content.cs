/*
 * Builds the movies-and-series home content and the live sports events screen as code-built WPF
 * trees. The spotlight, carousel rows and media cards all open the details modal with an item's
 * DetailPath and SubjectId. The shared fields are _moviesScroll, _activeMoviesTab, _eventsWrap,
 * _sportsFilter and _sportsChips, and BuildEventsScreen must run before the events loaders because
 * it creates _eventsWrap.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace PelnoNo
{
    public partial class MainWindow
    {
        // ─── MOVIES & SERIES SCREENS HANDLERS ───

        private Border BuildHeroSpotlight(List<HomeSectionItem> sections)
        {
            // Gathers up to six items that have a cover URL, skipping any SubjectId already taken,
            // in section order. For example, four usable items in the first section and five in
            // the second give the first four plus two from the second.
            var pool = new List<MediaItem>();
            foreach (var sec in sections)
            {
                foreach (var it in sec.Subjects)
                {
                    if (!string.IsNullOrEmpty(it.CoverUrl) && pool.Count < 6 && !pool.Exists(x => x.SubjectId == it.SubjectId))
                        pool.Add(it);
                }
                // Stops scanning the remaining sections once six are collected.
                if (pool.Count >= 6) break;
            }

            // With no covered item anywhere, the caller gets null instead of an empty banner.
            if (pool.Count == 0) return null;
            // The slide index is captured by the buttons, the poster click, renderSlide and the
            // timer, so they all share one current slide.
            int curIdx = 0;

            var spotlight = new Border { Height = 278, CornerRadius = new CornerRadius(16), Margin = new Thickness(0, 0, 0, 24), BorderBrush = BrushHex("#28FFFFFF"), BorderThickness = new Thickness(1), Background = BrushHex("#080D19") };
            // The clip radius is 15 so the content sits just inside the border's 16 radius and 1px
            // stroke.
            var wrGrid = new Grid(); ImageLoader.ApplyRoundedClip(wrGrid, 15);

            // Grid children draw in insertion order, so the dimmed cover goes first, the gradient
            // overlay above it, and the text and poster last.
            var spotBg = new Image { Stretch = Stretch.UniformToFill, Opacity = 0.24 };
            wrGrid.Children.Add(spotBg);
            var spotOverlay = new Border { Background = new LinearGradientBrush(new GradientStopCollection { new GradientStop(Hex("#FA060A14"), 0), new GradientStop(Hex("#CC0A1121"), 0.55), new GradientStop(Hex("#EA060A14"), 1) }, 0) };
            wrGrid.Children.Add(spotOverlay);

            var wrInner = new Grid { Margin = new Thickness(28, 22, 28, 22) };
            // Three columns: stretching text on the left, a fixed 24px gap, and a 168px poster
            // column.
            wrInner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            wrInner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
            wrInner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(168) });

            var spotLeftPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            var spotTagRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
            spotTagRow.Children.Add(new Border { CornerRadius = new CornerRadius(5), Background = BrushHex("#3010B981"), BorderBrush = BrushHex("#8010B981"), BorderThickness = new Thickness(1), Padding = new Thickness(9, 3, 9, 3), Margin = new Thickness(0, 0, 10, 0), Child = new TextBlock { Text = "FEATURED SPOTLIGHT", FontSize = 10.5, FontWeight = FontWeights.Bold, Foreground = BrushHex("#10B981") } });
            // Left empty here and filled by renderSlide with the rating, year and type.
            var spotMetaTb = new TextBlock { Text = "", FontSize = 12, FontWeight = FontWeights.Bold, Foreground = BrushHex("#FFD700"), VerticalAlignment = VerticalAlignment.Center };
            spotTagRow.Children.Add(spotMetaTb);
            spotLeftPanel.Children.Add(spotTagRow);

            var spotTitleTb = new TextBlock { Text = "", FontSize = 27, FontWeight = FontWeights.Black, TextWrapping = TextWrapping.Wrap, MaxHeight = 76, TextTrimming = TextTrimming.CharacterEllipsis };
            spotLeftPanel.Children.Add(spotTitleTb);
            // This description is fixed and does not change from slide to slide.
            var spotDescTb = new TextBlock { Text = "Ultra HD stream with multi-language dubbing & custom subtitle support.", FontSize = 13, Foreground = BrushHex("#CBD5E1"), Margin = new Thickness(0, 8, 0, 16) };
            spotLeftPanel.Children.Add(spotDescTb);

            var spotActionsRow = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // pool[curIdx] is read when the click happens, so the button opens whichever slide is
            // showing at that moment.
            var playNowBtn = MakeGreenButton("▶  Watch Now", (s, ev) => OpenDetailsModal(pool[curIdx].DetailPath, pool[curIdx].SubjectId));
            playNowBtn.Padding = new Thickness(20, 10, 20, 10);
            playNowBtn.Margin = new Thickness(0, 0, 12, 0);
            spotActionsRow.Children.Add(playNowBtn);

            // Created with no handler because their Click handlers are attached further down, once
            // renderSlide exists.
            var prevBtn = MakeDarkButton("◀", null); prevBtn.Padding = new Thickness(11, 9, 11, 9); prevBtn.Margin = new Thickness(0, 0, 6, 0);
            var nextBtn = MakeDarkButton("▶", null); nextBtn.Padding = new Thickness(11, 9, 11, 9); nextBtn.Margin = new Thickness(0, 0, 12, 0);
            spotActionsRow.Children.Add(prevBtn);
            spotActionsRow.Children.Add(nextBtn);

            var dotsPanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            var dots = new List<Border>();
            // One indicator dot per pooled item, kept in dots so renderSlide can restyle them by
            // index.
            for (int di = 0; di < pool.Count; di++)
            {
                var d = new Border { Width = 8, Height = 8, CornerRadius = new CornerRadius(4), Background = BrushHex("#38FFFFFF"), Margin = new Thickness(0, 0, 6, 0) };
                dots.Add(d);
                dotsPanel.Children.Add(d);
            }
            spotActionsRow.Children.Add(dotsPanel);
            spotLeftPanel.Children.Add(spotActionsRow);

            Grid.SetColumn(spotLeftPanel, 0);
            wrInner.Children.Add(spotLeftPanel);

            var spotRightWrap = new Border { Width = 160, Height = 230, CornerRadius = new CornerRadius(12), Background = BrushHex("#0E1526"), BorderBrush = BrushHex("#4410B981"), BorderThickness = new Thickness(1.5), Cursor = Cursors.Hand };
            var spotPosterGrid = new Grid(); ImageLoader.ApplyRoundedClip(spotPosterGrid, 11);
            var spotPosterImg = new Image { Stretch = Stretch.UniformToFill };
            spotPosterGrid.Children.Add(spotPosterImg);
            spotRightWrap.Child = spotPosterGrid;
            spotRightWrap.MouseLeftButtonUp += (s, ev) => OpenDetailsModal(pool[curIdx].DetailPath, pool[curIdx].SubjectId);

            Grid.SetColumn(spotRightWrap, 2);
            wrInner.Children.Add(spotRightWrap);

            wrGrid.Children.Add(wrInner);
            spotlight.Child = wrGrid;

            // Pushes the current item into the title, meta line, dots and both images. Calling it
            // is the only way a slide change becomes visible.
            Action renderSlide = () =>
            {
                var item = pool[curIdx];
                spotTitleTb.Text = item.Title;
                // SubjectType 2 is labelled Series, and every other value is labelled Movie.
                spotMetaTb.Text = $"★ {item.Rating}   •   {item.Year}   •   {(item.SubjectType == 2 ? "Series" : "Movie")}";
                for (int dIdx = 0; dIdx < dots.Count; dIdx++)
                {
                    // The active dot widens from 8 to 20 and turns green, while the others return
                    // to the faint style.
                    dots[dIdx].Width = (dIdx == curIdx) ? 20 : 8;
                    dots[dIdx].Background = (dIdx == curIdx) ? BrushHex("#10B981") : BrushHex("#38FFFFFF");
                }
                // The same cover URL feeds both the dimmed background and the poster, with a
                // different third argument for each.
                ImageLoader.Load(spotBg, item.CoverUrl, 120);
                ImageLoader.Load(spotPosterImg, item.CoverUrl, 220);
            };

            // Adding pool.Count before the modulo keeps the index non-negative. At index 0 with
            // six items, (0 - 1 + 6) % 6 = 5, which wraps to the last slide.
            prevBtn.Click += (s, ev) => { curIdx = (curIdx - 1 + pool.Count) % pool.Count; renderSlide(); };
            nextBtn.Click += (s, ev) => { curIdx = (curIdx + 1) % pool.Count; renderSlide(); };

            // Draws the first slide right away so the banner is never returned blank.
            renderSlide();

            // Advances the slide every six seconds.
            var sliderTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
            sliderTimer.Tick += (s, ev) =>
            {
                // A tick only moves the slide while the movies screen is visible, the home tab is
                // active and the details overlay is hidden. Otherwise the tick does nothing and
                // the timer keeps running.
                if (_moviesScreen.Visibility == Visibility.Visible && _activeMoviesTab == "home" && _detailsOverlay.Visibility != Visibility.Visible)
                {
                    curIdx = (curIdx + 1) % pool.Count;
                    renderSlide();
                }
            };
            sliderTimer.Start();

            return spotlight;
        }

        /// <summary>
        /// Builds a titled row with arrow buttons above a horizontal scroller of media cards.
        /// </summary>
        private StackPanel BuildCarouselRow(string title, List<MediaItem> items)
        {
            var row = new StackPanel { Margin = new Thickness(0, 0, 0, 24) };
            var cards = new StackPanel { Orientation = Orientation.Horizontal };
            // Caps the row at 16 cards, and a shorter list simply builds fewer.
            int count = Math.Min(16, items.Count);
            for (int i = 0; i < count; i++) cards.Children.Add(BuildMediaCard(items[i]));

            var hScroll = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled, Padding = new Thickness(0, 0, 0, 6), Content = cards };
            // Shift plus the wheel scrolls the row sideways by the wheel delta. Without Shift, the
            // wheel is forwarded to _moviesScroll at 75% of the delta, so a delta of 120 scrolls
            // the page up by 90. If _moviesScroll is null the event is left unhandled.
            hScroll.PreviewMouseWheel += (s, e) =>
            {
                if ((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
                {
                    hScroll.ScrollToHorizontalOffset(hScroll.HorizontalOffset - e.Delta);
                    e.Handled = true;
                }
                else if (_moviesScroll != null)
                {
                    _moviesScroll.ScrollToVerticalOffset(_moviesScroll.VerticalOffset - e.Delta * 0.75);
                    e.Handled = true;
                }
            };

            var rowHeader = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
            var navButtons = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // Docking the buttons right and adding the title last lets the title fill the rest of
            // the header.
            DockPanel.SetDock(navButtons, Dock.Right);
            // Each arrow moves the row 480px, and the back arrow clamps at offset 0.
            var prevBtn = MakeDarkButton("◀", (s, e) => hScroll.ScrollToHorizontalOffset(Math.Max(0, hScroll.HorizontalOffset - 480)));
            prevBtn.Padding = new Thickness(9, 4, 9, 4);
            prevBtn.Margin = new Thickness(0, 0, 6, 0);
            var nextBtn = MakeDarkButton("▶", (s, e) => hScroll.ScrollToHorizontalOffset(hScroll.HorizontalOffset + 480));
            nextBtn.Padding = new Thickness(9, 4, 9, 4);
            navButtons.Children.Add(prevBtn);
            navButtons.Children.Add(nextBtn);
            rowHeader.Children.Add(navButtons);
            rowHeader.Children.Add(new TextBlock { Text = title, FontSize = 17, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center });

            row.Children.Add(rowHeader);
            row.Children.Add(hScroll);
            return row;
        }

        private Border BuildMediaCard(MediaItem item)
        {
            // The centred render origin makes the 1.03 hover scale grow evenly from the middle.
            // The hover handlers cast RenderTransform, so it must stay a ScaleTransform.
            var wrCard = new Border { Width = 166, CornerRadius = new CornerRadius(12), Background = BrushHex("#0D1322"), BorderBrush = BrushHex("#1AFFFFFF"), BorderThickness = new Thickness(1.5), Margin = new Thickness(0, 4, 14, 12), Cursor = Cursors.Hand, RenderTransformOrigin = new Point(0.5, 0.5), RenderTransform = new ScaleTransform(1, 1) };
            var cInner = new StackPanel();
            var posterGrid = new Grid { Height = 232, Background = BrushHex("#131C31") };
            ImageLoader.ApplyRoundedClip(posterGrid, 10);
            // The title text sits under the poster image as a placeholder and is also passed to
            // ImageLoader.Load.
            var posterPlaceholder = new TextBlock { Text = item.Title, FontSize = 12, FontWeight = FontWeights.Bold, Foreground = BrushHex("#64748B"), TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12) };
            posterGrid.Children.Add(posterPlaceholder);

            var posterImg = new Image { Stretch = Stretch.UniformToFill };
            ImageLoader.Load(posterImg, item.CoverUrl, 210, posterPlaceholder);
            posterGrid.Children.Add(posterImg);

            // A 90-degree gradient darkens the bottom 54px of the poster.
            var posterOverlay = new Border { Height = 54, VerticalAlignment = VerticalAlignment.Bottom, Background = new LinearGradientBrush(Colors.Transparent, Hex("#D90D1322"), 90) };
            posterGrid.Children.Add(posterOverlay);

            // isSeries picks the badge colour and both the badge and meta labels.
            bool isSeries = item.SubjectType == 2;
            var badge = new Border { CornerRadius = new CornerRadius(5), Background = isSeries ? BrushHex("#CC059669") : BrushHex("#CC1D4ED8"), Padding = new Thickness(6, 2, 6, 2), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(7), Child = new TextBlock { Text = isSeries ? "SERIES" : "MOVIE", FontSize = 9.5, FontWeight = FontWeights.Black, Foreground = System.Windows.Media.Brushes.White } };
            posterGrid.Children.Add(badge);

            var ratingBadge = new Border { CornerRadius = new CornerRadius(5), Background = BrushHex("#E6060913"), BorderBrush = BrushHex("#55FFD700"), BorderThickness = new Thickness(1), Padding = new Thickness(6, 2, 6, 2), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(7), Child = new TextBlock { Text = "★ " + item.Rating, FontSize = 10, FontWeight = FontWeights.Bold, Foreground = BrushHex("#FFD700") } };
            posterGrid.Children.Add(ratingBadge);

            cInner.Children.Add(posterGrid);
            
            var metaRow = new StackPanel { Margin = new Thickness(10, 8, 10, 10) };
            metaRow.Children.Add(new TextBlock { Text = item.Title, FontSize = 12.5, FontWeight = FontWeights.Bold, TextTrimming = TextTrimming.CharacterEllipsis });
            var yearText = new TextBlock { Text = $"{item.Year}  •  {(isSeries ? "Series" : "Movie")}", FontSize = 11, Foreground = BrushHex("#94A3B8"), Margin = new Thickness(0, 2, 0, 0) };
            metaRow.Children.Add(yearText);
            cInner.Children.Add(metaRow);

            wrCard.Child = cInner;
            wrCard.MouseEnter += (s, ev) => { ((ScaleTransform)wrCard.RenderTransform).ScaleX = 1.03; ((ScaleTransform)wrCard.RenderTransform).ScaleY = 1.03; wrCard.BorderBrush = BrushHex("#10B981"); wrCard.Background = BrushHex("#141F38"); };
            wrCard.MouseLeave += (s, ev) => { ((ScaleTransform)wrCard.RenderTransform).ScaleX = 1.0; ((ScaleTransform)wrCard.RenderTransform).ScaleY = 1.0; wrCard.BorderBrush = BrushHex("#1AFFFFFF"); wrCard.Background = BrushHex("#0D1322"); };
            // Clicking the card opens the details modal for this item.
            wrCard.MouseLeftButtonUp += (s, ev) => OpenDetailsModal(item.DetailPath, item.SubjectId);

            return wrCard;
        }

        // ─── LIVE EVENTS GRID SCREEN BUILDER ───
        private Grid BuildEventsScreen()
        {
            // Two rows: an auto-height header with the filter controls, and a scroller that fills
            // the rest.
            var grd = new Grid { Background = BrushHex("#020408") };
            grd.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grd.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var statsRow = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // "All" starts selected because it is the only chip that passes true to MakeTabPill.
            var filters = new string[] { "All", "Live Now", "Cricket", "Football" };
            foreach (var f in filters)
            {
                // Each click handler captures its own chip label.
                string flt = f;
                var btn = MakeTabPill(f, f == "All");
                btn.Margin = new Thickness(0, 0, 8, 0);
                btn.Tag = flt;
                // Changing the filter only re-renders the events already loaded and does not
                // fetch.
                btn.Click += (s, e) => { _sportsFilter = flt; RenderEventsGrid(); };
                // Chips are kept in _sportsChips.
                _sportsChips.Add(btn);
                statsRow.Children.Add(btn);
            }

            // Refresh passes force=true, so the cache is bypassed.
            var refreshBtn = MakeDarkButton("↻ Refresh", async (s, ev) => await LoadEventsAsync(true));
            refreshBtn.Margin = new Thickness(4, 0, 0, 0);
            statsRow.Children.Add(refreshBtn);

            grd.Children.Add(MakeSubHeader("LIVE & UPCOMING EVENTS", "Live Cricket, Football & Global Sports Streaming", statsRow));

            // This assignment creates _eventsWrap, which OpenEventsScreen and LoadEventsAsync both
            // use.
            _eventsWrap = new WrapPanel();
            var sc = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(28, 18, 28, 28), Content = _eventsWrap };
            Grid.SetRow(sc, 1);
            grd.Children.Add(sc);

            return grd;
        }

        private async void OpenEventsScreen()
        {
            // Shows only the events screen.
            OpenScreen(_eventsScreen);

            // Loads only when the wrap is empty, as on the first open, and that load may be served
            // from the cache.
            if (_eventsWrap.Children.Count == 0) await LoadEventsAsync(false);
        }

    }
}
