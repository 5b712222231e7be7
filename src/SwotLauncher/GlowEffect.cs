/*
 * Defines an attached bool property that gives a UIElement a glow. Setting it to true replaces the
 * element's Effect with a new DropShadowEffect. Setting it to false clears Effect entirely,
 * including an effect that did not come from here. Targets that are not UIElements are ignored.
 * The default is false, so setting false first does nothing.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace SwotLauncher
{
    public static class GlowEffect
    {
        public static readonly DependencyProperty IsEnabledProperty =
            DependencyProperty.RegisterAttached("IsEnabled", typeof(bool), typeof(GlowEffect), 
                new PropertyMetadata(false, OnIsEnabledChanged));

        public static bool GetIsEnabled(DependencyObject obj)
        {
            return (bool)obj.GetValue(IsEnabledProperty);
        }

        public static void SetIsEnabled(DependencyObject obj, bool value)
        {
            obj.SetValue(IsEnabledProperty, value);
        }

        private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is UIElement element)
            {
                if ((bool)e.NewValue)
                {
                    // A shadow depth of zero keeps the shadow centred under the element, so the
                    // blur spreads evenly on all sides as a halo.
                    var glow = new DropShadowEffect
                    {
                        Color = (Color)ColorConverter.ConvertFromString("#3300f2fe"),
                        BlurRadius = 15,
                        ShadowDepth = 0
                    };
                    element.Effect = glow;
                }
                else
                {
                    element.Effect = null;
                }
            }
        }
    }
}
