/*
 * Declares two attached properties, an image and a text, both owned by the button type, with
 * static get and set accessors that read and write them on any dependency object, so XAML can
 * attach a picture and a caption to an element; the constructor only loads the markup.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Media;

namespace DalreMex 
{
    /// <summary>
    /// Interaction logic for ToothButton.xaml
    /// </summary>
    public partial class ToothButton
    {
        /// <summary>
        /// The metadata sets no default value, so reading Image or Text from an element where it
        /// was never set returns null.
        /// </summary>
        public  static readonly DependencyProperty ImageProperty = 
            DependencyProperty.RegisterAttached("Image", typeof (ImageSource), typeof (ToothButton), new FrameworkPropertyMetadata());
        public  static readonly DependencyProperty TextProperty = 
            DependencyProperty.RegisterAttached("Text", typeof (string), typeof (ToothButton), new FrameworkPropertyMetadata());

        public static ImageSource GetImage(DependencyObject obj)
        {
            return  (ImageSource) obj.GetValue(ImageProperty);
        }

        public static void SetImage(DependencyObject obj, ImageSource value)
        {
            obj.SetValue(ImageProperty, value);
        }

        public static string GetText(DependencyObject obj)
        {
            return (string)obj.GetValue(TextProperty);
        }

        public static void SetText(DependencyObject obj, string value)
        {
            obj.SetValue(TextProperty, value);
        }

        public ToothButton()
        {
            InitializeComponent();
        }
    }
}
