/*
 * Starts one-off eased WPF animations: a centred scale on an element, an opacity fade, and a brush
 * colour change. Each runs from a given start value to an end value over a duration in
 * milliseconds, using an ease-in-out cubic curve. Every call builds new animation objects, so
 * starting one on a property that is already animating replaces that animation. When it finishes,
 * the property keeps its end value.
 */
using System;

using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Media;

namespace SwotLauncher
{
    public static class AnimationHelpers
    {
        public static void ApplyScaleAnimation(FrameworkElement element, double from, double to, double durationMs)
        {
            var easing = new CubicEase { EasingMode = EasingMode.EaseInOut };
            
            // Animazione scala X e Y
            var scaleAnimX = new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(durationMs))
            {
                EasingFunction = easing
            };
            
            var scaleAnimY = new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(durationMs))
            {
                EasingFunction = easing
            };
            
            // Imposta il centro dell'elemento come centrale
            element.RenderTransformOrigin = new Point(0.5, 0.5);
            
            // Imposta i transform
            var scaleTransform = new ScaleTransform(1.0, 1.0);
            element.RenderTransform = scaleTransform;
            
            // Avvia le animazioni
            scaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnimX);
            scaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnimY);
        }

        public static void ApplyFadeAnimation(UIElement element, double from, double to, double durationMs)
        {
            var easing = new CubicEase { EasingMode = EasingMode.EaseInOut };
            var fadeAnim = new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(durationMs))
            {
                EasingFunction = easing
            };
            
            element.BeginAnimation(UIElement.OpacityProperty, fadeAnim);
        }

        public static void ApplyColorAnimation(SolidColorBrush brush, Color from, Color to, double durationMs)
        {
            var easing = new CubicEase { EasingMode = EasingMode.EaseInOut };
            var colorAnim = new ColorAnimation(from, to, TimeSpan.FromMilliseconds(durationMs))
            {
                EasingFunction = easing
            };
            
            // A frozen brush, such as one of the shared Brushes values, cannot be animated, so the
            // caller must pass a brush that can still be changed.
            brush.BeginAnimation(SolidColorBrush.ColorProperty, colorAnim);
        }
    }
}
