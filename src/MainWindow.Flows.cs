/*
 * Runs the main window's search, referral-claim, title-details and playback flows. Each one awaits
 * the _api client and then rebuilds part of the WPF tree. Search first records the query in a
 * capped, most-recent-first history that is persisted through StateStore. Opening details loads a
 * title, may switch to the language version found in watch history, and stores the result in
 * _activeDetail and _selectedDub. PlayEpisode relies on that shared state having been set by
 * OpenDetailsModal, resolves streams with a dub fallback, and plays only through the sponsor-gate
 * callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Security.Cryptography;
using System.Net.Http;

namespace PelnoNo
{
    public partial class MainWindow : Window
    {
        private async Task ExecuteSearchAsync()
        {
            // Null text becomes empty and is trimmed, so a blank or all-space box returns without
            // touching history or results.
            string q = (_searchBox.Text ?? "").Trim();
            if (string.IsNullOrEmpty(q)) return;

            // Removing any earlier copy before inserting at index 0 moves a repeated query to the
            // front instead of duplicating it; for example, [a,b,c] plus b becomes [b,a,c].
            _state.SearchHistory.RemoveAll(h => h == q);
            _state.SearchHistory.Insert(0, q);
            // Caps history at 12 entries by dropping the oldest from the tail; with 13 items,
            // RemoveRange(12, 1) removes the last one.
            if (_state.SearchHistory.Count > 12) _state.SearchHistory.RemoveRange(12, _state.SearchHistory.Count - 12);
            // History is saved before the network call, so the query is kept even if the search
            // fails.
            StateStore.Save(_state);
            RefreshRecentSearchUi();

            // The placeholder stays while the search is awaited, and every later branch clears it
            // first.
            _searchResultsWrap.Children.Clear();
            _searchResultsWrap.Children.Add(new TextBlock { Text = "Searching...", Foreground = BrushHex("#94A3B8") });

            try {
                List<MediaItem> results = await _api.SearchCatalogAsync(q);
                _searchResultsWrap.Children.Clear();
                if (results.Count == 0) {
                    _searchResultsWrap.Children.Add(new TextBlock { Text = "No results found.", Foreground = BrushHex("#64748B") });
                } else {
                    foreach (MediaItem item in results) _searchResultsWrap.Children.Add(BuildMediaCard(item));
                }
            } catch (Exception ex) {
                // Any exception from the search replaces the results with its message rather than
                // propagating.
                _searchResultsWrap.Children.Clear();
                _searchResultsWrap.Children.Add(new TextBlock { Text = "Error: " + ex.Message, Foreground = BrushHex("#EF4444") });
            }
        }

        private async void SubmitReferralClaimAsync()
        {
            // Codes are trimmed and upper-cased, and anything shorter than four characters is
            // rejected without calling the API.
            string code = (_claimInput.Text ?? "").Trim().ToUpper();
            if (code.Length < 4) { _claimStatus.Text = "Enter valid 6-digit code."; return; }

            string res = await _api.ClaimReferralAsync(code);
            // A reply starting with "OK:" shows the text after that prefix in the success colour;
            // any other reply has its first four characters stripped and shows in the error
            // colour.
            _claimStatus.Text = res.StartsWith("OK:") ? res.Substring(3) : res.Substring(4);
            _claimStatus.Foreground = BrushHex(res.StartsWith("OK:") ? "#10B981" : "#EF4444");

            // Configs are resynced after every claim attempt, whether it succeeded or not.
            await SyncAllConfigsAsync();
        }

        public async void OpenDetailsModal(string detailPath, string subjectId, List<DubData> preserveDubs = null)
        {
            _detailsOverlay.Visibility = Visibility.Visible;
            _detailsContent.Children.Clear();
            // A non-null preserveDubs marks a language switch rather than a fresh open, which
            // changes the loading text here and skips the history lookup below.
            _detailsTypeBadge.Text = (preserveDubs != null) ? "SWITCHING AUDIO..." : "LOADING...";
            _detailsContent.Children.Add(new TextBlock { Text = (preserveDubs != null) ? "Switching language version..." : "Loading title details...", FontSize = 14, Foreground = BrushHex("#94A3B8"), Margin = new Thickness(12, 36, 12, 36) });

            try {
                MediaDetail details = await _api.GetDetailAsync(detailPath ?? "", subjectId ?? "");
                if (details == null) {
                    _detailsContent.Children.Clear();
                    _detailsContent.Children.Add(new TextBlock { Text = "Details unavailable right now.", Foreground = BrushHex("#EF4444"), Margin = new Thickness(12) });
                    return;
                }

                // When the fetched title lists no dubs, the caller's list is kept so language
                // options survive the switch.
                if (details.Dubs == null || details.Dubs.Count == 0) {
                    if (preserveDubs != null && preserveDubs.Count > 0) details.Dubs = preserveDubs;
                }

                // Only on a fresh open with more than one language: if history for this title
                // recorded a different dub, that dub's detail replaces the primary and inherits
                // the primary's dub list when it has none.
                if (preserveDubs == null && details.Dubs != null && details.Dubs.Count > 1) {
                    WatchHistoryEntry hist = _state.WatchHistory.Find(h => h.DetailPath == details.DetailPath || h.SubjectId == details.SubjectId);
                    if (hist != null && !string.IsNullOrEmpty(hist.DubSubjectId) && hist.DubSubjectId != details.SubjectId) {
                        DubData pick = details.Dubs.Find(x => x.SubjectId == hist.DubSubjectId);
                        if (pick != null) {
                            _selectedDub = pick;
                            string path = !string.IsNullOrEmpty(pick.DetailPath) ? pick.DetailPath : "";
                            MediaDetail audioDet = await _api.GetDetailAsync(path, pick.SubjectId);
                            // Preserve primary details if the targeted language detail is unavailable
                            if (audioDet != null) {
                                if (audioDet.Dubs == null || audioDet.Dubs.Count == 0) audioDet.Dubs = details.Dubs;
                                details = audioDet;
                            }
                        }
                    }
                }

                _activeDetail = details;
                _selectedDub = null;
                if (details.Dubs != null && details.Dubs.Count > 0) {
                    // The final selection is the dub matching the shown SubjectId, else en-US,
                    // else the first dub.
                    _selectedDub = details.Dubs.Find(x => x.SubjectId == details.SubjectId) ?? details.Dubs.Find(x => x.Language == "en-US") ?? details.Dubs[0];
                }

                // If the previously chosen season is absent from this title, it falls back to the
                // first listed season, or to 1 when there are none.
                bool hasCurrentSeason = details.Seasons.Exists(s => s.SeasonNumber == _detailSeason);
                if (!hasCurrentSeason) _detailSeason = details.Seasons.Count > 0 ? details.Seasons[0].SeasonNumber : 1;

                RenderDetailsModal();
            } catch (Exception ex) {
                _detailsContent.Children.Clear();
                _detailsContent.Children.Add(new TextBlock { Text = "Error: " + ex.Message, Foreground = BrushHex("#EF4444"), Margin = new Thickness(12) });
            }
        }

        private async Task<List<StreamResourceItem>> ResolveResourcesWithFallbackAsync(MediaDetail d, int se, int ep)
        {
            // The title's own subject is tried first; only an empty result walks the other dubs in
            // order, skipping blank ids and the primary itself.
            List<StreamResourceItem> resources = await _api.GetResourcesAsync(d.SubjectId, d.DetailPath, se, ep);
            if (resources.Count == 0 && d.Dubs != null) {
                foreach (DubData dub in d.Dubs) {
                    if (string.IsNullOrEmpty(dub.SubjectId) || dub.SubjectId == d.SubjectId) continue;
                    // A dub without its own path borrows the primary's path.
                    string dubPath = !string.IsNullOrEmpty(dub.DetailPath) ? dub.DetailPath : d.DetailPath;
                    resources = await _api.GetResourcesAsync(dub.SubjectId, dubPath, se, ep);
                    if (resources.Count > 0) {
                        // The first dub that returns streams becomes the selected dub; if none do,
                        // the last empty list is returned.
                        _selectedDub = dub;
                        break;
                    }
                }
            }
            return resources;
        }

        public async void PlayEpisode(int se, int ep)
        {
            if (_activeDetail == null) return;
            // Captured locally so that a change to _activeDetail during the awaits does not affect
            // this playback.
            MediaDetail d = _activeDetail;
            try {
                List<StreamResourceItem> resources = await ResolveResourcesWithFallbackAsync(d, se, ep);
                if (resources.Count == 0) { MessageBox.Show("No playable video stream found for this episode/language yet.", "QUALALIN Stream"); return; }

                // A title counts as a series when SubjectType is 2 or any season exists, which
                // adds a suffix such as "Title — S1E3".
                bool isSeries = (d.SubjectType == 2 || d.Seasons.Count > 0);
                string title = isSeries ? (d.Title + " — S" + se + "E" + ep) : d.Title;

                // Prefers the first stream at 720 resolution, otherwise the first resource.
                StreamResourceItem pref = resources[0];
                foreach (var x in resources) {
                    if (x.Resolution == 720) { pref = x; break; }
                }

                // Closing the overlay, saving history and launching the player happen only inside
                // the callback given to CheckSponsorGate.
                CheckSponsorGate("player_start", title, () => {
                    _detailsOverlay.Visibility = Visibility.Collapsed;
                    SaveWatchHistory(d, se, ep, isSeries);
                    LaunchNativePlayer(title, pref.Url, pref.ProxyUrl, "", null, resources, d.SubjectId, d.DetailPath, se, ep, isSeries, false);
                });
            } catch (Exception ex) {
                // Failures while resolving streams are shown in a message box instead of
                // propagating from this async void method.
                MessageBox.Show("Stream error: " + ex.Message, "QUALALIN Stream");
            }
        }
    }
}
