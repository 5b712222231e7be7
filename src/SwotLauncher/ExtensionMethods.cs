using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace SwotLauncher
{
    public static class ExtensionMethods
    {
        public static void StartPulseAnimation(this FrameworkElement element)
        {
            // Pulses scale between 0.95 and 1.0 every second, reversing, forever.
            var storyboard = new Storyboard();
            
            // Crea animazione di scala pulsante
            var scaleAnimX = new DoubleAnimation(0.95, 1.0, TimeSpan.FromMilliseconds(1000))
            {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
            };
            
            var scaleAnimY = new DoubleAnimation(0.95, 1.0, TimeSpan.FromMilliseconds(1000))
            {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
            };
            
            Storyboard.SetTarget(scaleAnimX, element);
            Storyboard.SetTarget(scaleAnimY, element);
            // Paths resolve against RenderTransform, so the ScaleTransform below must be in place
            // before Begin.
            Storyboard.SetTargetProperty(scaleAnimX, new PropertyPath("RenderTransform.ScaleX"));
            Storyboard.SetTargetProperty(scaleAnimY, new PropertyPath("RenderTransform.ScaleY"));
            
            storyboard.Children.Add(scaleAnimX);
            storyboard.Children.Add(scaleAnimY);
            
            // Overwrites any existing RenderTransform on the element.
            element.RenderTransform = new ScaleTransform(1.0, 1.0);
            element.RenderTransformOrigin = new Point(0.5, 0.5);
            
            // Begin runs after the transform is set; the storyboard is kept in the element's
            // resources and begun controllable, so StopPulseAnimation can stop it.
            element.Resources["PulseStoryboard"] = storyboard;
            storyboard.Begin(element, true);
        }

        public static void StopPulseAnimation(this FrameworkElement element)
        {
            // Stops the pulse storyboard and removes the animated transform, leaving the element at
            // normal scale.
            (element.Resources["PulseStoryboard"] as Storyboard)?.Stop(element);
            element.Resources.Remove("PulseStoryboard");
            element.RenderTransform = null;
        }
    }
}
