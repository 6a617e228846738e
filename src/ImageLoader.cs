/*
 * Loads cover pictures into WPF Image elements and clips containers to rounded corners. WPF fetches
 * an http picture on its own download thread, so Load returns at once and the picture appears when
 * it arrives; a placeholder shown until then is hidden as soon as the picture is there.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PelnoNo
{
    public static class ImageLoader
    {
        /// <summary>
        /// An empty or malformed URL leaves the image empty and the placeholder showing, and a
        /// failed download does the same. decodeWidth keeps the decoded bitmap small.
        /// </summary>
        public static void Load(Image img, string url, int decodeWidth, UIElement placeholder = null)
        {
            if (img == null || string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out Uri uri)) return;
            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.UriSource = uri;
                bmp.DecodePixelWidth = decodeWidth;
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.EndInit();
                img.Source = bmp;
                if (placeholder == null) return;
                if (bmp.IsDownloading) bmp.DownloadCompleted += (s, e) => placeholder.Visibility = Visibility.Collapsed;
                else placeholder.Visibility = Visibility.Collapsed;
            }
            catch { }
        }

        /// <summary>
        /// Rebuilds the clip on every size change, so the rounded corners follow the element.
        /// </summary>
        public static void ApplyRoundedClip(FrameworkElement element, double radius)
        {
            element.SizeChanged += (s, e) =>
                element.Clip = new RectangleGeometry(new Rect(0, 0, element.ActualWidth, element.ActualHeight), radius, radius);
        }
    }
}
