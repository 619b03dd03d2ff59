/*
 * Defines a templated WPF control that exposes a tooth label and two boolean flags as dependency
 * properties, plus a bubbling decimal ValueChanged event. The static constructor registers the
 * properties, creates the class-level ShowDelayCommand binding and points the default style at
 * this type. Executing ShowDelayCommand on an instance flips its DelayGridVisibility flag, which a
 * template can bind to.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DalreMex.Controls
{
    public class AlignerBarControl : UserControl
    {
        /// <summary>
        /// Left unassigned here; the static constructor fills these before any instance or property
        /// wrapper can read them.
        /// </summary>
        private static readonly DependencyProperty ToothNameProperty;
        private static readonly DependencyProperty DelayGridVisibilityProperty;
        private static readonly DependencyProperty HasSecuencializationProperty;
        private const string DefaulTextValue = "Tooth";
        private const bool DefaultVisibility = false;
        private const bool DefaultBool = false;

        /// <summary>
        /// Handlers receive old and new decimal values, and the event bubbles from this control up
        /// through its ancestors.
        /// </summary>
        private static readonly RoutedEvent ValueChangedEvent = EventManager.RegisterRoutedEvent(
        "ValueChanged", RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<decimal>), typeof(AlignerBarControl));

        public event RoutedPropertyChangedEventHandler<decimal> ValueChanged
        {
            add { AddHandler(ValueChangedEvent, value); }
            remove { RemoveHandler(ValueChangedEvent, value); }
        }

        [System.ComponentModel.Category("AlignerBarControl")]
        public string ToothName
        {
            get { return (string)this.GetValue(ToothNameProperty); }
            set { this.SetValue(ToothNameProperty, value); }
        }
        [System.ComponentModel.Category("AlignerBarControl")]
        public bool DelayGridVisibility
        {
            get { return (bool)this.GetValue(DelayGridVisibilityProperty); }
            set { this.SetValue(DelayGridVisibilityProperty, value); }
        }

        [System.ComponentModel.Category("AlignerBarControl")]
        public bool HasSecuencialization
        {
            get { return (bool)this.GetValue(HasSecuencializationProperty); }
            set { this.SetValue(HasSecuencializationProperty, value); }
        }

        public static RoutedCommand ShowDelayCommand { get; set; }

        protected static void OnShowDelayCommand(object sender, ExecutedRoutedEventArgs e)
        {
            // A class binding passes the receiving element as sender; any other sender gives null
            // and the command does nothing.
            AlignerBarControl clml = sender as AlignerBarControl;
            if (clml != null)
                clml.onShow();
        }

        protected void onShow()
        {
            // From the false default, the first execution sets true and the second sets false
            // again.
            DelayGridVisibility = !DelayGridVisibility;
        }

        static AlignerBarControl()
        {
            ToothNameProperty = DependencyProperty.Register("ToothName", typeof(string), typeof(AlignerBarControl), new PropertyMetadata(DefaulTextValue));
            DelayGridVisibilityProperty = DependencyProperty.Register("DelayGridVisibility", typeof(bool), typeof(AlignerBarControl), new PropertyMetadata(DefaultVisibility));
            HasSecuencializationProperty = DependencyProperty.Register("HasSecuencialization", typeof(bool), typeof(AlignerBarControl), new PropertyMetadata(DefaultBool));

            // The command is created before it is bound; the class binding keeps this instance, so
            // a command later assigned through the public setter has no handler.
            InitializeCommands();
            // WPF then looks up a style keyed by this type, so the control's look comes from a
            // theme template.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(AlignerBarControl), new FrameworkPropertyMetadata(typeof(AlignerBarControl)));
        }

        private static void InitializeCommands()
        {
            ShowDelayCommand = new RoutedCommand("ShowDelayCommand", typeof(AlignerBarControl));
            CommandManager.RegisterClassCommandBinding(typeof(AlignerBarControl), new CommandBinding(ShowDelayCommand, OnShowDelayCommand));
        }
    }
}
