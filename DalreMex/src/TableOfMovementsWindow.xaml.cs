/*
 * Returns the popped-out movements table to the main window when this window closes. It finds the
 * host grid through the same named-grid walk as the staging window, moves the first Border from
 * MainGrid into it, resets the main window's buttons and visibility, and clears the main window's
 * reference to this window.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace DalreMex
{
    /// <summary>
    /// Interaction logic for TableOfMovementsWindow.xaml
    /// </summary>
    public partial class TableOfMovementsWindow : Window
    {
        public TableOfMovementsWindow()
        {
            InitializeComponent();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // The final target grid differs from the staging window's, and any missing name makes
            // First throw.
            var newHost = ((MainWindow)Application.Current.MainWindow).NewUIGrid.Children.OfType<Grid>().First(p => p.Name == "NewUIGridInternal")
                .Children.OfType<Grid>().First(p => p.Name == "GridCenter").Children.OfType<Grid>().First(p => p.Name == "CenterGrid")
                .Children.OfType<Grid>().First(p => p.Name == "RightSideGrid").Children.OfType<Grid>().First(p => p.Name == "GridTableOfMovementsBoltonTransparency");
            // First throws if MainGrid has no Border.
            var border = MainGrid.Children.OfType<Border>().First();
            MainGrid.Children.Remove(border);
            // Add appends the border after the host's existing children.
            newHost.Children.Add(border);
            ((MainWindow)Application.Current.MainWindow).TableOfMovementsBorderCloseButton.Visibility = Visibility.Visible;
            ((MainWindow)Application.Current.MainWindow).PopOutTableOfMovementsBn.Visibility = Visibility.Visible;
            ((MainWindow)Application.Current.MainWindow).TableOfMovementsBorder.Visibility = Visibility.Collapsed;
            ((MainWindow)Application.Current.MainWindow).ShowTableOfMovementsButton.IsChecked = false;
            ((MainWindow)Application.Current.MainWindow).TableOfMovementsWindow = null;
        }
    }
}
