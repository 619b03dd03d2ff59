/*
 * Turns mouse clicks on tagged shapes and images into a view choice raised through the ViewChanged
 * event, highlights the shape or center image under the mouse, and forwards four button clicks to
 * handlers of matching names on the application's main window. The clicked element's Tag string
 * alone selects the view, so tags in the markup must match the names handled in the switch.
 */
using System;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;

namespace DalreMex
{
    /// <summary>
    /// Interaction logic for View3DControl.xaml
    /// </summary>
    public partial class View3DControl
    {

        /// <summary>
        /// Subscribers receive the chosen view; the event is raised only from the mouse-down
        /// handler.
        /// </summary>
        public delegate void ViewChangedHandler(Views SelectedView);
        public event ViewChangedHandler ViewChanged;


        public View3DControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The hover outline turns yellow on enter and back to black on leave, with a new brush
        /// created each time.
        /// </summary>
        private void Rectangle_MouseEnter(object sender, MouseEventArgs e)
        {
            (sender as Rectangle).Stroke = new SolidColorBrush(Colors.Yellow);
        }

        private void Rectangle_MouseLeave(object sender, MouseEventArgs e)
        {
            (sender as Rectangle).Stroke = new SolidColorBrush(Colors.Black);
        }

        /// <summary>
        /// Public so mouse-down from any tagged element can be routed here; an element whose Tag is
        /// not a string raises nothing.
        /// </summary>
        public void Rectangle_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var rectangle = sender as FrameworkElement;
            String StringTag = null;

            if (rectangle != null)
            {
                StringTag = rectangle.Tag as String;
            }
            else
            {
                var image = sender as Image;
                if (image != null)
                {
                    StringTag = image.Tag as String;

                }
            }

            if (StringTag != null)

            {
                // A tag string outside the seven cases keeps this starting value, so for example a
                // tag of "TopView" raises FrontView.
                var SelectedView = Views.FrontView;

                switch (StringTag)
                {
                    case "FrontView":
                        SelectedView = Views.FrontView;
                        break;
                    case "LeftView":
                        SelectedView = Views.LeftView;
                        break;
                    case "RightView":
                        SelectedView = Views.RightView;
                        break;
                    case "LowerRightView":
                        SelectedView = Views.LowerRightView;
                        break;
                    case "LowerLeftView":
                        SelectedView = Views.LowerLeftView;
                        break;
                    case "BackView":
                        SelectedView = Views.BackView;
                        break;
                    case "Center3D":
                        SelectedView = Views.Center3D;
                        break;
                }

                ViewChanged(SelectedView);
            }
        }



        public enum Views
        {
            FrontView,
            LeftView,
            RightView,
            LowerRightView,
            LowerLeftView,
            BackView,
            Center3D
        };

        private void Center3D_MouseEnter(object sender, MouseEventArgs e)
        {
            // The yellow and plain image files swapped on enter and leave must exist under Images
            // with these exact names, spaces included.
            Center3D.Source = new BitmapImage(new Uri("Images/center image yellow.png", UriKind.Relative));
        }

        private void Center3D_MouseLeave(object sender, MouseEventArgs e)
        {
            Center3D.Source = new BitmapImage(new Uri("Images/center image.png", UriKind.Relative));
        }

        /// <summary>
        /// Each of these four handlers casts the current main window to MainWindow and calls its
        /// handler of the matching name with the same sender and arguments, so the control only
        /// works when that window type is the application's main window.
        /// </summary>
        private void UpperViewBn_Click(object sender, RoutedEventArgs e)
        {
            ((MainWindow)Application.Current.MainWindow).UpperViewBN_Click(sender, e);
        }

        private void FrontViewBn_Click(object sender, RoutedEventArgs e)
        {
            ((MainWindow)Application.Current.MainWindow).FrontViewBN_Click(sender, e);
        }

        private void LowerViewBn_Click(object sender, RoutedEventArgs e)
        {
            ((MainWindow)Application.Current.MainWindow).LowerViewBN_Click(sender, e);
        }

        private void SideBySideBn_Click(object sender, RoutedEventArgs e)
        {
            ((MainWindow)Application.Current.MainWindow).SideBySideBn_Click(sender, e);
        }

    }
}
