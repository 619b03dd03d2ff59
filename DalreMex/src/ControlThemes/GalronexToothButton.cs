/*
 * A WPF button for a single tooth that carries four Canvas drawings as dependency properties, one
 * for each state named in the comments beside them, plus an IsActive flag. The class has no logic
 * of its own. Because these are dependency properties, a style or template can bind to them and a
 * trigger can swap the shown canvas when the button's state changes.
 */
using System.Windows.Controls;
using System.Windows;

namespace DalreMex.ControlThemes
{
    /// <summary>
    /// All four canvases default to null, so a template that displays one of them shows nothing
    /// until a canvas is assigned.
    /// </summary>
    class GalronexToothButton : Button
    {
        //Normal de un diente
        public static readonly DependencyProperty ActiveCanvasProperty = DependencyProperty.Register("ActiveCanvas", typeof(Canvas), typeof(GalronexToothButton), new UIPropertyMetadata(null));

        /// <summary>
        /// WPF sets dependency properties from XAML and bindings without calling this wrapper, so
        /// the getter and setter must stay limited to GetValue and SetValue.
        /// </summary>
        public Canvas ActiveCanvas
        {
            get { return (Canvas)GetValue(ActiveCanvasProperty); }
            set { SetValue(ActiveCanvasProperty, value); }
        }

        //Cuando el diente esta desactivado
        public static readonly DependencyProperty InactiveCanvasProperty = DependencyProperty.Register("InactiveCanvas", typeof(Canvas), typeof(GalronexToothButton), new UIPropertyMetadata(null));

        public Canvas InactiveCanvas
        {
            get { return (Canvas)GetValue(InactiveCanvasProperty); }
            set { SetValue(InactiveCanvasProperty, value); }
        }


        //cuanuod no existe el diente
        public static readonly DependencyProperty DisabledCanvasProperty = DependencyProperty.Register("DisabledCanvas", typeof(Canvas), typeof(GalronexToothButton), new UIPropertyMetadata(null));

        public Canvas DisabledCanvas
        {
            get { return (Canvas)GetValue(DisabledCanvasProperty); }
            set { SetValue(DisabledCanvasProperty, value); }
        }

        //Canvas cuando oprimes el diente
        public static readonly DependencyProperty PressedCanvasProperty = DependencyProperty.Register("PressedCanvas", typeof(Canvas), typeof(GalronexToothButton), new UIPropertyMetadata(null));

        public Canvas PressedCanvas
        {
            get { return (Canvas)GetValue(PressedCanvasProperty); }
            set { SetValue(PressedCanvasProperty, value); }
        }

        /// <summary>
        /// Defaults to false, so a tooth counts as inactive until it is set.
        /// </summary>
        public static readonly DependencyProperty IsActiveProperty = DependencyProperty.Register("IsActive", typeof(bool), typeof(ToothButton), new UIPropertyMetadata(false));

        /// <summary>
        /// Same rule as the canvas wrappers: any extra logic placed here would be skipped when the
        /// value comes from a binding.
        /// </summary>
        public bool IsActive
        {
            get { return (bool)GetValue(IsActiveProperty); }
            set { SetValue(IsActiveProperty, value); }
        }
    }
}
