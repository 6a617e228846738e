/*
 * Runs a startup self-test and keeps the movies area in step with user choices. The self-test
 * loads the feeds and checks that the movies home list did not render an error. It then tries a
 * dub switch on a catalog search hit and checks that the player's pause flag flips. It writes an
 * OK or FAIL line to smoke_result.txt and shuts the app down with exit code 0 or 1. The other
 * methods sync membership, ad settings and a one-time notice, apply explore filters and switch
 * movie tabs.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Media.Animation;

namespace PelnoNo
{
    public partial class MainWindow : Window
    {
        private async Task RunSmokeTestAsync()
        {
            // Any exception from any step, including the checks below, lands in the catch, so the
            // result file is written on every path.
            try
            {
                var home = await _api.GetHomeFeedAsync(false);
                await LoadMoviesHomeAsync();
                await LoadEventsAsync(force: false);
                await LoadTvAsync(force: false);
                // The cast in the message is sound: with children present, this throws only when
                // the first child is a TextBlock whose text starts with "Error:".
                if (_moviesHomeStack.Children.Count == 0 || (_moviesHomeStack.Children[0] is TextBlock tb && tb.Text.StartsWith("Error:")))
                    throw new Exception("MoviesHome UI error: " + (_moviesHomeStack.Children.Count > 0 ? ((TextBlock)_moviesHomeStack.Children[0]).Text : "empty"));
                var catalog = await _api.SearchCatalogAsync("Naruto Shippuden");
                // Stays 0 unless the search hits, the first detail lists at least two dubs, and
                // the second dub's detail loads, which sets it to 1.
                int dubTitles = 0;
                if (catalog.Count > 0)
                {
                    var d1 = await _api.GetDetailAsync(catalog[0].DetailPath, catalog[0].SubjectId);
                    if (d1 != null && d1.Dubs.Count > 1)
                    {
                        var d2 = await _api.GetDetailAsync(d1.Dubs[1].DetailPath ?? "", d1.Dubs[1].SubjectId);
                        if (d2 != null) dubTitles = 1;
                    }
                }
                var player = new MpvPlayer(_videoSurface.Handle);
                player.SetPaused(true);
                var p1 = player.IsPaused();
                var p2 = player.TogglePause();
                var p3 = player.IsPaused();
                player.Dispose();
                // Passes only when p1 is true and both p2 and p3 are false, so the forced pause
                // must register and the toggle must report and leave the player unpaused.
                if (!p1 || p2 || p3)
                    throw new Exception($"Pause flag test failed: p1={p1} p2={p2} p3={p3}");
                var result = $"NATIVE_SMOKE_OK hubCards={_hubCards.Count} sections={home.Count} liveTv={_allTv.Count} dubSwitch={dubTitles} pauseToggle=OK refCode={_vipStatus.ReferralCode} mpv=OK deviceId={_state.DeviceId}";
                File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "smoke_result.txt"), result);
                // Exit code 0 means success; the catch exits with 1 and writes the exception text.
                Application.Current.Shutdown(0);
            }
            catch (Exception ex)
            {
                File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "smoke_result.txt"), "NATIVE_SMOKE_FAIL: " + ex);
                Application.Current.Shutdown(1);
            }
        }

        private async Task CheckNoticeAndAccessAsync()
        {
            // Each step has its own try, so a failed referral sync does not block the ad or notice
            // fetch, and on failure the previous _vipStatus or _adConfig stays.
            try
            {
                _vipStatus = await _api.SyncReferralAsync();
                UpdateVipUi();
            }
            catch { }

            try
            {
                _adConfig = await _api.GetAdConfigAsync();
            }
            catch { }

            if (!_noticeShownOnce)
            {
                try
                {
                    var notice = await _api.GetPopupNoticeAsync();
                    if (notice != null && notice.Enabled && (!string.IsNullOrEmpty(notice.Title) || !string.IsNullOrEmpty(notice.Message)))
                    {
                        // The flag is set only for an enabled notice with a title or message, so
                        // an empty notice or a failed fetch is retried on the next call.
                        _noticeShownOnce = true;
                        ShowNoticePopup(notice);
                    }
                }
                catch { }
            }
        }

        private async void ApplyGenreFilter(string val)
        {
            // The field is set before the reload is awaited, so the grid load runs after the new
            // genre is in place; the year and sort filters follow the same order.
            _filterGenre = val;
            _btnFilterGenre.Content = "Genre: " + val + " ▾";
            await ReloadMoviesAsync(true);
        }

        private async void ApplyYearFilter(string val)
        {
            _filterYear = val;
            _btnFilterYear.Content = "Year: " + val + " ▾";
            await ReloadMoviesAsync(true);
        }

        private async void ApplySortFilter(string val)
        {
            _filterSort = val;
            _btnFilterSort.Content = "Sort: " + val + " ▾";
            await ReloadMoviesAsync(true);
        }

        private async void LoadMoreExplore()
        {
            // Passes false, unlike the filters and tab switch, which pass true.
            await ReloadMoviesAsync(false);
        }

        private async void OpenMoviesScreen()
        {
            OpenScreen(_moviesScreen);
            // The screen is shown first, and the home list loads only while _moviesLoaded is
            // false.
            if (!_moviesLoaded)
                await LoadMoviesHomeAsync();
        }

        private async void SelectMoviesTab(string tab)
        {
            _activeMoviesTab = tab;
            foreach (var btn in _movieTabBtns)
                StyleTabPill(btn, (string)btn.Tag == tab);

            bool isHome = tab == "home";
            _moviesHomeStack.Visibility = isHome ? Visibility.Visible : Visibility.Collapsed;
            _moviesFilterPanel.Visibility = isHome ? Visibility.Collapsed : Visibility.Visible;
            _moviesExploreWrap.Visibility = isHome ? Visibility.Collapsed : Visibility.Visible;
            // Collapsed on every tab switch.
            _btnMoreMovies.Visibility = Visibility.Collapsed;

            if (isHome)
            {
                if (!_moviesLoaded)
                    await LoadMoviesHomeAsync();
            }
            else
            {
                // Every non-home tab reloads the grid with true, even when it is already selected.
                await ReloadMoviesAsync(true);
            }
        }
    }
}
