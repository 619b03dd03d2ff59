/*
 * A templated control that displays an AlignerMovementContainer through its Content property. Its
 * look comes entirely from a theme style.
 */
using System.Windows;
using System.Windows.Controls;

namespace DalreMex.ControlThemes
{
    public class StepsBar : Control
    {
        public static readonly DependencyProperty ContentProperty = DependencyProperty.Register("Content", typeof(AlignerMovementContainer), typeof(StepsBar), new FrameworkPropertyMetadata(null));

        public AlignerMovementContainer Content
        {
            get { return (AlignerMovementContainer)GetValue(ContentProperty); }
            set { SetValue(ContentProperty, value); }
        }

        /// <summary>
        /// Overriding the default style key makes WPF look up a theme style keyed on StepsBar
        /// instead of inheriting Control's style.
        /// </summary>
        static StepsBar() => DefaultStyleKeyProperty.OverrideMetadata(typeof(StepsBar), new FrameworkPropertyMetadata(typeof(StepsBar)));
    }
}
