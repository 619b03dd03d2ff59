/*
 * A toolbar button whose icon is driven by dependency properties. Changes to IsChecked,
 * ActiveCanvas or InactiveCanvas all run OnIconChanged, which recomputes Content. IsActive is
 * stored for the window to set and read, but has no callback and never affects the icon.
 */
using System.Windows;
using System.Windows.Controls;

namespace DalreMex.CustomUIs
{
    /// <summary>
    /// Toolbar button that shows a canvas icon and keeps a checked and an active state, which the
    /// window sets itself. Checked (or with no inactive icon) it shows ActiveCanvas, else InactiveCanvas.
    /// </summary>
    public class GalronexToolBarCanvasButton : Button
    {
        public static readonly DependencyProperty IsCheckedProperty =
            DependencyProperty.Register(nameof(IsChecked), typeof(bool), typeof(GalronexToolBarCanvasButton), new PropertyMetadata(false, OnIconChanged));

        public static readonly DependencyProperty ActiveCanvasProperty =
            DependencyProperty.Register(nameof(ActiveCanvas), typeof(Canvas), typeof(GalronexToolBarCanvasButton), new PropertyMetadata(null, OnIconChanged));

        public static readonly DependencyProperty InactiveCanvasProperty =
            DependencyProperty.Register(nameof(InactiveCanvas), typeof(Canvas), typeof(GalronexToolBarCanvasButton), new PropertyMetadata(null, OnIconChanged));

        /// <summary>
        /// Registered without metadata, so it defaults to false and has no change callback.
        /// </summary>
        public static readonly DependencyProperty IsActiveProperty =
            DependencyProperty.Register(nameof(IsActive), typeof(bool), typeof(GalronexToolBarCanvasButton));

        public bool IsChecked
        {
            get { return (bool)GetValue(IsCheckedProperty); }
            set { SetValue(IsCheckedProperty, value); }
        }

        public bool IsActive
        {
            get { return (bool)GetValue(IsActiveProperty); }
            set { SetValue(IsActiveProperty, value); }
        }

        public Canvas ActiveCanvas
        {
            get { return (Canvas)GetValue(ActiveCanvasProperty); }
            set { SetValue(ActiveCanvasProperty, value); }
        }

        public Canvas InactiveCanvas
        {
            get { return (Canvas)GetValue(InactiveCanvasProperty); }
            set { SetValue(InactiveCanvasProperty, value); }
        }

        private static void OnIconChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var button = (GalronexToolBarCanvasButton)d;
            // For example, unchecked with InactiveCanvas set shows InactiveCanvas, while with
            // InactiveCanvas null it shows ActiveCanvas whatever IsChecked is.
            var icon = button.IsChecked || button.InactiveCanvas == null ? button.ActiveCanvas : button.InactiveCanvas;
            // When the chosen canvas is null, the button keeps whatever Content it already had.
            if (icon != null)
                button.Content = icon;
        }
    }
}
