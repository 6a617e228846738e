/*
 * Builds and refreshes the downloads list, the VIP account screen, shared sub-headers and flat
 * buttons, and wires keyboard shortcuts and the modal overlays onto the main window. Screens are
 * plain Grids that are toggled by visibility through OpenScreen, and every sub-header's back
 * button returns to the hub through it. The account screen stores its text blocks in fields that
 * UpdateVipUi later rewrites from _vipStatus, so the screen must be built before any VIP refresh
 * runs. Buttons share one code-built flat template whose brushes follow the button's own
 * properties, which lets the mouse-hover handlers recolour them directly. The key handler depends
 * on InitModalsAndPlayer having created the overlays, because it reads their visibility.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms.Integration;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace PelnoNo
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Rebuilds the downloads list from scratch on every call from _state.Downloads. It is used
        /// for the first render and again after each deletion, so no row is ever patched in place.
        /// </summary>
        private void RefreshDownloadsUi()
        {
            // Invoke runs the whole rebuild on the UI thread, so a caller on another thread waits
            // until the new rows exist.
            this.Dispatcher.Invoke(() =>
            {
                // Clearing first means repeated calls never leave duplicate rows behind.
                _downloadsStack.Children.Clear();
                // With an empty list, only the hint text is shown and the loop is skipped.
                if (_state.Downloads.Count == 0)
                {
                    _downloadsStack.Children.Add(new TextBlock
                    {
                        Text = "No downloads yet. Open any Movie or Series to download MP4!",
                        Foreground = BrushHex("#64748B")
                    });
                    return;
                }

                // Each lambda below captures its own dl, so a row's Play and Delete buttons always
                // act on that row's entry.
                foreach (var dl in _state.Downloads)
                {
                    var b = new Border
                    {
                        Background = BrushHex("#0F1524"), BorderBrush = BrushHex("#14FFFFFF"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(14), Margin = new Thickness(0, 0, 0, 10)
                    };
                    var panel = new DockPanel();
                    // The button strip is docked right and added to the DockPanel first. The text
                    // stack, added last, then fills the remaining width to its left.
                    var btns = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                    DockPanel.SetDock(btns, Dock.Right);

                    // Play appears only for a finished download whose file is still on disk. A
                    // completed entry whose file has gone shows Delete alone.
                    if (dl.Status == "completed" && File.Exists(dl.FilePath))
                    {
                        // The local file path is handed to the player in place of a URL, and
                        // "(Offline)" is appended to the title.
                        var playB = MakeGreenButton("▶ Play Offline", (s, ev) => PlayUrlDirectly(dl.Title + " (Offline)", dl.FilePath, "", null, false));
                        playB.Margin = new Thickness(0, 0, 8, 0);
                        btns.Children.Add(playB);
                    }
                    btns.Children.Add(MakeDarkButton("Delete", (s, ev) =>
                    {
                        // Any exception from deleting the file is swallowed, so the entry is still
                        // removed from state and saved even when the file cannot be deleted.
                        try { if (File.Exists(dl.FilePath)) File.Delete(dl.FilePath); } catch { }
                        _state.Downloads.Remove(dl);
                        StateStore.Save(_state);
                        // Calling the refresh again redraws the list without the removed row and
                        // shows the empty hint once the last one is gone.
                        RefreshDownloadsUi();
                    }));
                    panel.Children.Add(btns);

                    var stack = new StackPanel { Margin = new Thickness(0, 0, 16, 0) };
                    stack.Children.Add(new TextBlock { Text = $"{dl.Title} ({dl.Quality})", FontSize = 14, FontWeight = FontWeights.Bold });
                    // Status text is chosen as follows: "completed" gives the ready mark, "failed"
                    // gives "! " plus the error, and any other status shows the percentage. For
                    // example, Progress 42 gives "↓ 42%".
                    string statusLine = dl.Status == "completed" ? "✓ Ready Offline" : (dl.Status == "failed" ? "! " + dl.Error : $"↓ {dl.Progress}%");
                    stack.Children.Add(new TextBlock { Text = statusLine, FontSize = 12, Foreground = BrushHex("#94A3B8"), Margin = new Thickness(0, 3, 0, 4) });
                    // The progress bar is added only for "downloading", not for other unfinished
                    // statuses that still show a percentage.
                    if (dl.Status == "downloading")
                    {
                        stack.Children.Add(new System.Windows.Controls.ProgressBar { Value = dl.Progress, Maximum = 100, Height = 6, Foreground = BrushHex("#10B981"), Background = BrushHex("#1E293B") });
                    }

                    panel.Children.Add(stack);
                    b.Child = panel;
                    _downloadsStack.Children.Add(b);
                }
            });
        }

        /// <summary>
        /// Builds the account page with a header row over a two-card content row. It assigns the
        /// _acc*, _claimInput and _claimStatus fields that UpdateVipUi and the claim handler later
        /// write to.
        /// </summary>
        private System.Windows.Controls.Grid BuildAccountScreen()
        {
            var grid = new System.Windows.Controls.Grid { Background = BrushHex("#04060C") };
            // Row 0 (Auto) holds the sub-header and row 1 (star) holds the cards.
            grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });
            grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = new System.Windows.GridLength(1, GridUnitType.Star) });

            var syncBtn = MakeDarkButton("↻ Sync VIP", async (s, ev) =>
            {
                // When offline, no request is made and the panel is only redrawn from the cached
                // status.
                if (_isOffline) { UpdateVipUi(); return; }
                // A failed sync keeps the previous _vipStatus, so it never blanks the panel.
                try { _vipStatus = await _api.SyncReferralAsync(); } catch { }
                UpdateVipUi();
            });
            grid.Children.Add(MakeSubHeader("VIP PASS & ACCOUNT", "Ad-Free VIP status synced with QUALALIN Server", syncBtn));

            // The three columns are two equal star-width cards split by a fixed 20-pixel gutter,
            // which is why the right card goes in column 2.
            var layout = new System.Windows.Controls.Grid { Margin = new Thickness(28, 22, 28, 28), VerticalAlignment = VerticalAlignment.Top };
            layout.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, GridUnitType.Star) });
            layout.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(20) });
            layout.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, GridUnitType.Star) });

            // Left Panel: VIP Status & Code
            var leftCard = new Border
            {
                CornerRadius = new CornerRadius(16), Padding = new Thickness(22), Background = BrushHex("#0F1524"), BorderBrush = BrushHex("#55FFD700"), BorderThickness = new Thickness(1.5)
            };
            var leftStack = new StackPanel();
            // The placeholder texts here match the free-plan branch of UpdateVipUi, so the card
            // looks the same before and after a non-premium sync.
            _accVipBadge = new TextBlock { Text = "FREE PLAN", FontSize = 11, FontWeight = FontWeights.Black, Foreground = BrushHex("#FFD700") };
            leftStack.Children.Add(_accVipBadge);
            _accVipTitle = new TextBlock { Text = "Unlock 3-Day Ad-Free VIP", FontSize = 20, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 6, 0, 6) };
            leftStack.Children.Add(_accVipTitle);
            leftStack.Children.Add(new TextBlock { Text = "Share your code or send this code to Admin to unlock VIP:", FontSize = 12.5, Foreground = BrushHex("#94A3B8"), TextWrapping = TextWrapping.Wrap });
            
            var codeBorder = new Border
            {
                CornerRadius = new CornerRadius(10), Background = BrushHex("#55000000"), BorderBrush = BrushHex("#44FFD700"), BorderThickness = new Thickness(1), Padding = new Thickness(14), Margin = new Thickness(0, 14, 0, 12)
            };
            var codePanel = new DockPanel();
            // The button copies from _vipStatus rather than from the label, and it does nothing
            // while the code is empty.
            var copyCodeBtn = MakeGreenButton("Copy Code", (s, ev) => { if (!string.IsNullOrEmpty(_vipStatus.ReferralCode)) System.Windows.Clipboard.SetText(_vipStatus.ReferralCode); });
            DockPanel.SetDock(copyCodeBtn, Dock.Right);
            codePanel.Children.Add(copyCodeBtn);
            // "------" is the placeholder code, and UpdateVipUi also tests for it when labelling
            // the hub button.
            _accMyCode = new TextBlock { Text = "------", FontFamily = new System.Windows.Media.FontFamily("Consolas"), FontSize = 24, FontWeight = FontWeights.Black, Foreground = BrushHex("#FFD700"), VerticalAlignment = VerticalAlignment.Center };
            codePanel.Children.Add(_accMyCode);
            codeBorder.Child = codePanel;
            leftStack.Children.Add(codeBorder);

            _accRefCount = new TextBlock { Text = "Total Friends Invited: 0", FontSize = 12.5, Foreground = BrushHex("#94A3B8") };
            leftStack.Children.Add(_accRefCount);

            leftCard.Child = leftStack;
            System.Windows.Controls.Grid.SetColumn(leftCard, 0);
            layout.Children.Add(leftCard);

            // Right Panel: Claim Friend's Code
            var rightCard = new Border
            {
                CornerRadius = new CornerRadius(16), Padding = new Thickness(22), Background = BrushHex("#0F1524"), BorderBrush = BrushHex("#14FFFFFF"), BorderThickness = new Thickness(1)
            };
            var rightStack = new StackPanel();
            rightStack.Children.Add(new TextBlock { Text = "★ Claim Friend's Code", FontSize = 18, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 8) });
            
            var inputRow = new DockPanel();
            var claimBtn = MakeGreenButton("Claim VIP", async (s, ev) =>
            {
                // The input is normalised before sending, so " abc12 " is sent as "ABC12". Blank
                // input returns without any message.
                string code = _claimInput.Text.Trim().ToUpper();
                if (string.IsNullOrEmpty(code)) return;
                // The offline check comes before the status line changes, so no request is
                // attempted and a red hint is shown instead.
                if (_isOffline) { _claimStatus.Text = "Claiming requires internet."; _claimStatus.Foreground = BrushHex("#F87171"); return; }
                _claimStatus.Text = "Verifying server...";
                // The reply reads "OK:" or "ERR:" followed by the message; a failed request reads
                // as an error with its own message.
                string res;
                try { res = await _api.ClaimReferralAsync(code); } catch (Exception ex) { res = "ERR:" + ex.Message; }
                bool success = res.StartsWith("OK:");
                string msg = success ? res.Substring(3) : res.Substring(4);
                if (success)
                {
                    _claimStatus.Text = msg;
                    _claimStatus.Foreground = BrushHex("#10B981");
                    _claimInput.Text = "";
                    // After a successful claim the VIP status is fetched again, so the badge, the
                    // days left and the hub button reflect the new grant.
                    try { _vipStatus = await _api.SyncReferralAsync(); } catch { }
                    UpdateVipUi();
                }
                else
                {
                    // On failure the server's message is shown in red and the input is kept, so
                    // the code can be corrected and retried.
                    _claimStatus.Text = msg;
                    _claimStatus.Foreground = BrushHex("#F87171");
                }
            });
            DockPanel.SetDock(claimBtn, Dock.Right);
            claimBtn.Margin = new Thickness(10, 0, 0, 0);
            inputRow.Children.Add(claimBtn);

            // The claim button is added to the DockPanel before the text box, so the box, as last
            // child, stretches across the space left of the button.
            _claimInput = new TextBox
            {
                Padding = new Thickness(10, 8, 10, 8), FontSize = 14, FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                Background = BrushHex("#060913"), Foreground = System.Windows.Media.Brushes.White, BorderBrush = BrushHex("#22FFFFFF"), CaretBrush = System.Windows.Media.Brushes.White
            };
            inputRow.Children.Add(_claimInput);
            rightStack.Children.Add(inputRow);

            _claimStatus = new TextBlock { Text = "", FontSize = 12.5, Margin = new Thickness(0, 8, 0, 14), TextWrapping = TextWrapping.Wrap };
            rightStack.Children.Add(_claimStatus);

            rightStack.Children.Add(new TextBlock { Text = "Windows Device Telemetry", FontSize = 13.5, FontWeight = FontWeights.Bold, Foreground = BrushHex("#10B981"), Margin = new Thickness(0, 8, 0, 6) });
            // These lines are filled once at build time from _api and _state and are never
            // refreshed afterwards.
            rightStack.Children.Add(new TextBlock { Text = "Model: " + _api.DeviceModel, FontSize = 12, Foreground = BrushHex("#CBD5E1") });
            rightStack.Children.Add(new TextBlock { Text = "OS: " + _api.OsVersion, FontSize = 12, Foreground = BrushHex("#CBD5E1") });
            rightStack.Children.Add(new TextBlock { Text = "App: " + _api.AppVersionLabel, FontSize = 12, Foreground = BrushHex("#CBD5E1") });
            rightStack.Children.Add(new TextBlock { Text = "ID: " + _state.DeviceId, FontSize = 11.5, Foreground = BrushHex("#64748B") });

            rightCard.Child = rightStack;
            System.Windows.Controls.Grid.SetColumn(rightCard, 2);
            layout.Children.Add(rightCard);

            System.Windows.Controls.Grid.SetRow(layout, 1);
            grid.Children.Add(layout);
            return grid;
        }

        /// <summary>
        /// Copies _vipStatus into the account labels and the hub's VIP button. It expects
        /// BuildAccountScreen and the hub button to have run already, since it writes to their
        /// fields without null checks.
        /// </summary>
        private void UpdateVipUi()
        {
            // While no status has been loaded yet, the build-time placeholders are left as they
            // are.
            if (_vipStatus == null) return;
            _accMyCode.Text = _vipStatus.ReferralCode;
            _accRefCount.Text = "Total Friends Invited: " + _vipStatus.TotalReferrals;
            // Premium shows the days remaining in two places. For example, DaysLeft 2 gives "★ VIP
            // (2d)" on the hub.
            if (_vipStatus.IsPremium)
            {
                _hubVipBtn.Content = $"★ VIP ({_vipStatus.DaysLeft}d)";
                _accVipBadge.Text = $"★ VIP ACTIVE ({_vipStatus.DaysLeft} DAYS LEFT)";
                _accVipTitle.Text = "Ad-Free VIP Experience Active";
            }
            else
            {
                // A real referral code is advertised on the hub button, while the "------"
                // placeholder falls back to the generic label.
                _hubVipBtn.Content = _vipStatus.ReferralCode != "------" ? "CODE: " + _vipStatus.ReferralCode : "★ Free VIP";
                _accVipBadge.Text = "FREE PLAN";
                _accVipTitle.Text = "Unlock 3-Day Ad-Free VIP";
            }
        }

        /// <summary>
        /// Hides all seven top-level screens and then shows only the target, so exactly one of them
        /// is visible after the call.
        /// </summary>
        private void OpenScreen(System.Windows.Controls.Grid target)
        {
            _hubScreen.Visibility = Visibility.Collapsed;
            _moviesScreen.Visibility = Visibility.Collapsed;
            _eventsScreen.Visibility = Visibility.Collapsed;
            _tvScreen.Visibility = Visibility.Collapsed;
            _searchScreen.Visibility = Visibility.Collapsed;
            _downloadsScreen.Visibility = Visibility.Collapsed;
            _accountScreen.Visibility = Visibility.Collapsed;
            target.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Builds the header strip placed in row 0 of a screen grid. It holds an optional
        /// right-hand element, a back-to-hub button and a title with a subtitle.
        /// </summary>
        private System.Windows.Controls.Border MakeSubHeader(string title, string sub, UIElement rightEl)
        {
            var border = new Border { Background = BrushHex("#060913"), BorderBrush = BrushHex("#12FFFFFF"), BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(24, 14, 24, 14) };
            var dock = new DockPanel();
            // The right element is added first because DockPanel docks children in order. Had it
            // been added after the left stack, the last-child fill would have taken the whole
            // width.
            if (rightEl != null)
            {
                var rightSp = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
                rightSp.Children.Add(rightEl);
                DockPanel.SetDock(rightSp, Dock.Right);
                dock.Children.Add(rightSp);
            }

            var leftSp = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(leftSp, Dock.Left);

            // Every sub-header's back button leads to the hub, whichever screen it sits on.
            var backBtn = MakeDarkButton("← Hub", (s, ev) => OpenScreen(_hubScreen));
            backBtn.Margin = new Thickness(0, 0, 14, 0);
            leftSp.Children.Add(backBtn);

            var textSp = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            textSp.Children.Add(new TextBlock { Text = title, FontSize = 17, FontWeight = FontWeights.Black });
            // The subtitle is trimmed with an ellipsis rather than wrapped, so the header keeps a
            // single height.
            textSp.Children.Add(new TextBlock { Text = sub, FontSize = 11.5, Foreground = BrushHex("#94A3B8"), TextTrimming = TextTrimming.CharacterEllipsis });
            leftSp.Children.Add(textSp);

            dock.Children.Add(leftSp);
            border.Child = dock;
            System.Windows.Controls.Grid.SetRow(border, 0);
            return border;
        }

        /// <summary>
        /// Builds a button template in code that draws one rounded Border around centred content in
        /// place of the default chrome. A new template is made on every call, and the radius is
        /// fixed when it is built.
        /// </summary>
        private static System.Windows.Controls.ControlTemplate BuildFlatButtonTemplate(double radius)
        {
            var border = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.Border));
            // TemplatedParent bindings tie the border's brushes, thickness and padding to the
            // button's own properties. Setting b.Background in a hover handler therefore repaints
            // the border immediately.
            border.SetBinding(System.Windows.Controls.Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            border.SetBinding(System.Windows.Controls.Border.BorderBrushProperty, new System.Windows.Data.Binding("BorderBrush") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            border.SetBinding(System.Windows.Controls.Border.BorderThicknessProperty, new System.Windows.Data.Binding("BorderThickness") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            border.SetBinding(System.Windows.Controls.Border.PaddingProperty, new System.Windows.Data.Binding("Padding") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            border.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new System.Windows.CornerRadius(radius));

            var presenter = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.ContentPresenter));
            presenter.SetValue(System.Windows.Controls.ContentPresenter.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
            presenter.SetValue(System.Windows.Controls.ContentPresenter.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
            // The ContentPresenter inside the border shows the button's Content, centred both
            // ways.
            border.AppendChild(presenter);

            return new System.Windows.Controls.ControlTemplate(typeof(System.Windows.Controls.Button)) { VisualTree = border };
        }

        /// <summary>
        /// Creates the translucent secondary button. On hover it turns to a green tint, and on
        /// leave it restores exactly the brushes set here, so both places must be changed together.
        /// </summary>
        private System.Windows.Controls.Button MakeDarkButton(string text, System.Windows.RoutedEventHandler onClick)
        {
            var b = new System.Windows.Controls.Button
            {
                Content = text,
                Background = BrushHex("#14FFFFFF"),
                Foreground = BrushHex("#E2E8F0"),
                BorderBrush = BrushHex("#24FFFFFF"),
                BorderThickness = new System.Windows.Thickness(1),
                Padding = new System.Windows.Thickness(13, 7, 13, 7),
                FontSize = 12.5,
                FontWeight = System.Windows.FontWeights.SemiBold,
                Cursor = System.Windows.Input.Cursors.Hand,
                Template = BuildFlatButtonTemplate(8)
            };
            b.MouseEnter += (s, ev) => { b.Background = BrushHex("#2410B981"); b.BorderBrush = BrushHex("#10B981"); };
            b.MouseLeave += (s, ev) => { b.Background = BrushHex("#14FFFFFF"); b.BorderBrush = BrushHex("#24FFFFFF"); };
            // A null handler is allowed and gives a button that only reacts to hover.
            if (onClick != null) b.Click += onClick;
            return b;
        }

        /// <summary>
        /// Creates the solid green primary button. Hover only lightens the background, and the zero
        /// border thickness makes BorderBrush invisible.
        /// </summary>
        private System.Windows.Controls.Button MakeGreenButton(string text, System.Windows.RoutedEventHandler onClick)
        {
            var b = new System.Windows.Controls.Button
            {
                Content = text,
                Background = BrushHex("#10B981"),
                Foreground = BrushHex("#022C22"),
                BorderBrush = BrushHex("#10B981"),
                BorderThickness = new System.Windows.Thickness(0),
                Padding = new System.Windows.Thickness(15, 8, 15, 8),
                FontSize = 12.5,
                FontWeight = System.Windows.FontWeights.Bold,
                Cursor = System.Windows.Input.Cursors.Hand,
                Template = BuildFlatButtonTemplate(8)
            };
            b.MouseEnter += (s, ev) => { b.Background = BrushHex("#34D399"); };
            b.MouseLeave += (s, ev) => { b.Background = BrushHex("#10B981"); };
            if (onClick != null) b.Click += onClick;
            return b;
        }

        /// <summary>
        /// Creates a filter pill, styles it as active or inactive, and adds hover highlighting for
        /// the border.
        /// </summary>
        private System.Windows.Controls.Button MakeTabPill(string text, bool active)
        {
            var b = new System.Windows.Controls.Button
            {
                Content = text,
                Padding = new System.Windows.Thickness(14, 6, 14, 6),
                FontSize = 12.0,
                FontWeight = System.Windows.FontWeights.Bold,
                Margin = new System.Windows.Thickness(0, 0, 8, 8),
                Cursor = System.Windows.Input.Cursors.Hand,
                BorderThickness = new System.Windows.Thickness(1),
                Template = BuildFlatButtonTemplate(8)
            };

            StyleTabPill(b, active);

            b.MouseEnter += (s, ev) => {
                // An active pill is recognised by its dark foreground, so hover changes only the
                // borders of inactive pills and leaves the active fill alone.
                if (b.Foreground != BrushHex("#022C22")) b.BorderBrush = BrushHex("#8010B981");
            };
            b.MouseLeave += (s, ev) => {
                if (b.Foreground != BrushHex("#022C22")) b.BorderBrush = BrushHex("#18FFFFFF");
            };
            return b;
        }

        /// <summary>
        /// Applies the active or inactive colour set to the background, foreground and border. The
        /// active set reuses the primary green, and its dark foreground is what the pill hover
        /// handlers look for.
        /// </summary>
        private void StyleTabPill(System.Windows.Controls.Button b, bool active)
        {
            b.Background = active ? BrushHex("#10B981") : BrushHex("#11192C");
            b.Foreground = active ? BrushHex("#022C22") : BrushHex("#CBD5E1");
            b.BorderBrush = active ? BrushHex("#10B981") : BrushHex("#18FFFFFF");
        }

        /// <summary>
        /// Runs in the preview phase, so it sees keys before the focused control does. Setting
        /// e.Handled stops that control from receiving them.
        /// </summary>
        private void MainWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+K is checked first, so it opens search even while the player overlay is
            // showing.
            if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control && e.Key == Key.K)
            {
                OpenScreen(_searchScreen);
                _searchBox.Focus();
                e.Handled = true;
                return;
            }

            // While the player is visible, only Esc, Space, the arrows and F are taken. Every
            // other key returns unhandled and skips the hub and overlay logic below.
            if (_playerOverlay != null && _playerOverlay.Visibility == Visibility.Visible)
            {
                if (e.Key == Key.Escape)
                {
                    ClosePlayer();
                    e.Handled = true;
                    return;
                }
                if (e.Key == Key.Space)
                {
                    TogglePausePlayer();
                    e.Handled = true;
                    return;
                }
                // The arrows seek by 10 seconds only when a player instance exists. Otherwise they
                // fall through to the unhandled return.
                if (e.Key == Key.Right && _mpv != null)
                {
                    _mpv.SeekRelative(10.0);
                    e.Handled = true;
                    return;
                }
                if (e.Key == Key.Left && _mpv != null)
                {
                    _mpv.SeekRelative(-10.0);
                    e.Handled = true;
                    return;
                }
                if (e.Key == Key.F)
                {
                    ToggleFullscreen();
                    e.Handled = true;
                    return;
                }
                return;
            }

            // Esc closes the topmost layer first, in this order: picker, then details, then going
            // back to the hub. Pressing Esc on the hub with nothing open does nothing.
            if (e.Key == Key.Escape)
            {
                if (_pickerOverlay.Visibility == Visibility.Visible)
                {
                    _pickerOverlay.Visibility = Visibility.Collapsed;
                    e.Handled = true;
                    return;
                }
                if (_detailsOverlay.Visibility == Visibility.Visible)
                {
                    _detailsOverlay.Visibility = Visibility.Collapsed;
                    e.Handled = true;
                    return;
                }
                if (_hubScreen.Visibility != Visibility.Visible)
                {
                    OpenScreen(_hubScreen);
                    e.Handled = true;
                }
                return;
            }

            // Hub navigation is ignored while the details overlay is open, so the arrows do not
            // move the tile focus behind it.
            if (_hubScreen.Visibility == Visibility.Visible && _detailsOverlay.Visibility != Visibility.Visible)
            {
                if (e.Key == Key.Right)
                {
                    // The index cycles through the three tiles. Right turns 2 into 0, and Left
                    // adds 2 instead of subtracting 1 to stay non-negative, so 0 becomes 2.
                    SetHubFocus((_focusedHubIndex + 1) % 3);
                    e.Handled = true;
                    return;
                }
                if (e.Key == Key.Left)
                {
                    SetHubFocus((_focusedHubIndex + 2) % 3);
                    e.Handled = true;
                    return;
                }
                if (e.Key == Key.Return)
                {
                    // Index 0 opens movies, 1 opens events, and any other value opens live TV.
                    if (_focusedHubIndex == 0) OpenMoviesScreen();
                    else if (_focusedHubIndex == 1) OpenEventsScreen();
                    else OpenLiveTvScreen();
                    e.Handled = true;
                    return;
                }
            }
        }

        /// <summary>
        /// Creates the five overlays, starts them collapsed and appends them to the root grid. This
        /// must run before key handling, which reads the picker and details overlays without null
        /// checks.
        /// </summary>
        private void InitModalsAndPlayer()
        {
            _detailsOverlay = BuildDetailsOverlay();
            _pickerOverlay = BuildPickerOverlay();
            _sponsorOverlay = BuildSponsorOverlay();
            _noticeOverlay = BuildNoticeOverlay();
            _playerOverlay = BuildPlayerOverlay();

            _detailsOverlay.Visibility = Visibility.Collapsed;
            _pickerOverlay.Visibility = Visibility.Collapsed;
            _sponsorOverlay.Visibility = Visibility.Collapsed;
            _noticeOverlay.Visibility = Visibility.Collapsed;
            _playerOverlay.Visibility = Visibility.Collapsed;

            // The order of adding sets the stacking, because later Grid children draw above
            // earlier ones at equal ZIndex. The player therefore covers notice, sponsor, picker
            // and details.
            _rootGrid.Children.Add(_detailsOverlay);
            _rootGrid.Children.Add(_pickerOverlay);
            _rootGrid.Children.Add(_sponsorOverlay);
            _rootGrid.Children.Add(_noticeOverlay);
            _rootGrid.Children.Add(_playerOverlay);
        }
    }
}
