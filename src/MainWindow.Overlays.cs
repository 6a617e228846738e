/*
 * Builds the sponsor and notice overlays. CheckSponsorGate runs its callback at once for VIP
 * devices and disabled ads; otherwise the sponsor card counts down the configured seconds, offers
 * the sponsor link and enables Continue at zero. The same overlay doubles as a short loading screen
 * for the player: its 2.5 px bar answers a "setDur:N:text" Tag by showing the text, filling over N
 * seconds and then hiding the overlay. It sits above the player, whose video host is hidden while
 * the overlay shows because the host would otherwise draw over it.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace PelnoNo
{
    public partial class MainWindow
    {
        private Border _sponsorCard;
        private TextBlock _sponsorLoadingTxt;
        private string _sponsorVideoTitle = "";

        private Grid BuildSponsorOverlay()
        {
            var overlay = new Grid { Background = BrushHex("#F002040A") };
            // Above the player overlay, which is added to the root grid later.
            Panel.SetZIndex(overlay, 10);

            _sponsorCard = new Border { Width = 460, CornerRadius = new CornerRadius(16), Background = BrushHex("#0F1524"), BorderBrush = BrushHex("#55FFD700"), BorderThickness = new Thickness(1.5), Padding = new Thickness(24), VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
            var stack = new StackPanel();
            _sponsorTitleTxt = new TextBlock { FontSize = 19, FontWeight = FontWeights.Bold, Foreground = BrushHex("#FFD700"), TextWrapping = TextWrapping.Wrap };
            stack.Children.Add(_sponsorTitleTxt);
            _sponsorMsgTxt = new TextBlock { FontSize = 13, Foreground = BrushHex("#CBD5E1"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 14) };
            stack.Children.Add(_sponsorMsgTxt);
            _sponsorTimerTxt = new TextBlock { FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = BrushHex("#94A3B8"), Margin = new Thickness(0, 0, 0, 16) };
            stack.Children.Add(_sponsorTimerTxt);

            var btns = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            var sponsorBtn = MakeGreenButton("Open Sponsor", (s, ev) =>
            {
                _api.RecordAdEventFireAndForget("sponsor_click", _sponsorVideoTitle);
                try { Process.Start(_sponsorActiveUrl); } catch { }
            });
            sponsorBtn.Margin = new Thickness(0, 0, 8, 0);
            btns.Children.Add(sponsorBtn);
            _sponsorContinueBtn = MakeDarkButton("Continue ▶", (s, ev) =>
            {
                _sponsorTimer?.Stop();
                _sponsorOverlay.Visibility = Visibility.Collapsed;
                SetVideoSurfaceVisible(true);
                _lastAdUnlockUtc = DateTime.UtcNow;
                _sponsorOnDone?.Invoke();
            });
            btns.Children.Add(_sponsorContinueBtn);
            stack.Children.Add(btns);
            _sponsorCard.Child = stack;
            overlay.Children.Add(_sponsorCard);

            _sponsorLoadingTxt = new TextBlock { FontSize = 16, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
            overlay.Children.Add(_sponsorLoadingTxt);

            // The loading bar: the player sets its Tag to "setDur:N:text".
            var bar = new Border { Height = 2.5, Width = 0, Background = BrushHex("#10B981"), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
            DependencyPropertyDescriptor.FromProperty(TagProperty, typeof(Border)).AddValueChanged(bar, (s, ev) =>
            {
                var parts = Convert.ToString(bar.Tag).Split(new[] { ':' }, 3);
                if (parts.Length < 3 || parts[0] != "setDur" || !double.TryParse(parts[1], out double secs)) return;
                _sponsorCard.Visibility = Visibility.Collapsed;
                _sponsorLoadingTxt.Text = parts[2];
                _sponsorLoadingTxt.Visibility = Visibility.Visible;
                SetVideoSurfaceVisible(false);
                var fill = new DoubleAnimation(0, _rootGrid.ActualWidth, TimeSpan.FromSeconds(secs));
                fill.Completed += (s2, ev2) =>
                {
                    // A sponsor break that opened meanwhile keeps the overlay and the hidden video.
                    bar.BeginAnimation(WidthProperty, null);
                    bar.Tag = null;
                    _sponsorLoadingTxt.Visibility = Visibility.Collapsed;
                    if (_sponsorCard.Visibility == Visibility.Visible) return;
                    overlay.Visibility = Visibility.Collapsed;
                    SetVideoSurfaceVisible(true);
                };
                bar.BeginAnimation(WidthProperty, fill);
            });
            overlay.Children.Add(bar);
            return overlay;
        }

        /// <summary>
        /// Runs onDone at once for a VIP device, with ads disabled, or when this placement is
        /// disabled; a placement the config does not list counts as enabled. Otherwise the sponsor
        /// card shows and onDone runs when Continue is pressed after the countdown.
        /// </summary>
        private void CheckSponsorGate(string placement, string title, Action onDone)
        {
            AdPlacementCfg place = null;
            if ((_vipStatus != null && _vipStatus.IsPremium) || _adConfig == null || !_adConfig.Enabled
                || (_adConfig.Placements.TryGetValue(placement, out place) && !place.Enabled))
            {
                onDone();
                return;
            }

            _sponsorOnDone = onDone;
            _sponsorVideoTitle = title;
            _sponsorActiveUrl = place != null && !string.IsNullOrEmpty(place.Url) ? place.Url : _adConfig.SponsorUrl;
            _sponsorTitleTxt.Text = _adConfig.DialogTitle;
            _sponsorMsgTxt.Text = _adConfig.DialogMessage;
            _sponsorLeftSec = _adConfig.DurationSeconds;
            _sponsorTimerTxt.Text = $"Continue in {_sponsorLeftSec}s";
            _sponsorContinueBtn.IsEnabled = false;
            _sponsorCard.Visibility = Visibility.Visible;
            _sponsorLoadingTxt.Visibility = Visibility.Collapsed;
            _sponsorOverlay.Visibility = Visibility.Visible;
            if (_bufferPopup != null) _bufferPopup.IsOpen = false;
            SetVideoSurfaceVisible(false);

            _sponsorTimer?.Stop();
            _sponsorTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _sponsorTimer.Tick += (s, ev) =>
            {
                _sponsorLeftSec--;
                if (_sponsorLeftSec > 0)
                {
                    _sponsorTimerTxt.Text = $"Continue in {_sponsorLeftSec}s";
                    return;
                }
                _sponsorTimer.Stop();
                _sponsorTimerTxt.Text = "Thanks for your support! You can continue now.";
                _sponsorContinueBtn.IsEnabled = true;
            };
            _sponsorTimer.Start();
        }

        private Grid BuildNoticeOverlay()
        {
            var overlay = new Grid { Background = BrushHex("#E002040A") };
            var card = new Border { Width = 440, CornerRadius = new CornerRadius(14), Background = BrushHex("#0F1524"), BorderBrush = BrushHex("#24FFFFFF"), BorderThickness = new Thickness(1), Padding = new Thickness(22), VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
            var stack = new StackPanel();
            _noticeTitleTxt = new TextBlock { FontSize = 18, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap };
            stack.Children.Add(_noticeTitleTxt);
            _noticeMsgTxt = new TextBlock { FontSize = 13, Foreground = BrushHex("#CBD5E1"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 18) };
            stack.Children.Add(_noticeMsgTxt);

            var btns = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            _noticeActBtn = MakeGreenButton("Open", (s, ev) => { try { Process.Start(_noticeActUrl); } catch { } });
            _noticeActBtn.Margin = new Thickness(0, 0, 8, 0);
            btns.Children.Add(_noticeActBtn);
            btns.Children.Add(MakeDarkButton("Close", (s, ev) => _noticeOverlay.Visibility = Visibility.Collapsed));
            stack.Children.Add(btns);
            card.Child = stack;
            overlay.Children.Add(card);
            return overlay;
        }

        /// <summary>
        /// The action button shows only when the notice carries an action URL.
        /// </summary>
        private void ShowNoticePopup(NoticePopupData notice)
        {
            _noticeTitleTxt.Text = notice.Title;
            _noticeMsgTxt.Text = notice.Message;
            _noticeActUrl = notice.ActionUrl;
            _noticeActBtn.Content = notice.ButtonText;
            _noticeActBtn.Visibility = string.IsNullOrEmpty(notice.ActionUrl) ? Visibility.Collapsed : Visibility.Visible;
            _noticeOverlay.Visibility = Visibility.Visible;
        }
    }
}
