using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace TrueGlassInstaller
{
    // Page transitions; durations and delays are in seconds
    public static class Animations
    {
        /// <summary>
        /// Brings in the first page shown: it fades in while sliding Offset pixels from the right.
        /// </summary>
        public static void GridIntro(Grid Root, Grid Page, double Duration, double Offset, double Delay)
        {
            FadeIn(Page, Offset, Duration, Delay);
        }

        /// <summary>
        /// Fades the page left away and hides it, while the next page fades in sliding from Root's right edge.
        /// </summary>
        public static void GridSwitch(Grid Root, Grid From, Grid To, double Duration, double Delay)
        {
            DoubleAnimation fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromSeconds(Duration)) { BeginTime = TimeSpan.FromSeconds(Delay) };
            fadeOut.Completed += (sender, e) => From.Visibility = Visibility.Hidden;
            From.BeginAnimation(UIElement.OpacityProperty, fadeOut);

            FadeIn(To, Root.ActualWidth, Duration, Delay);
        }

        private static void FadeIn(Grid Page, double Offset, double Duration, double Delay)
        {
            TranslateTransform slide = new TranslateTransform(Offset, 0);
            Page.RenderTransform = slide;
            Page.Opacity = 0;
            Page.Visibility = Visibility.Visible;

            Page.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromSeconds(Duration)) { BeginTime = TimeSpan.FromSeconds(Delay) });
            slide.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(Offset, 0, TimeSpan.FromSeconds(Duration)) { BeginTime = TimeSpan.FromSeconds(Delay) });
        }
    }
}
