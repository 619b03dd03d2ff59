/*
 * Returns the popped-out staging table to the main window when this window closes. It walks the
 * main window's named child grids down to the bar-table host and moves the first Border out of
 * this window's MainGrid into that host. It then makes the main window's close and pop-out buttons
 * visible, collapses its splitter and border, unchecks the show button, and clears its reference
 * to this window.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace DalreMex
{
    /// <summary>
    /// Interaction logic for StagingTableWindow.xaml
    /// </summary>
    public partial class StagingTableWindow : Window
    {
        public StagingTableWindow()
        {
            InitializeComponent();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Each First throws if no child grid has that name, so the main window must keep this
            // exact nesting and these names.
            var newHost = ((MainWindow)Application.Current.MainWindow).NewUIGrid.Children.OfType<Grid>().First(p => p.Name == "NewUIGridInternal")
                .Children.OfType<Grid>().First(p => p.Name == "GridCenter").Children.OfType<Grid>().First(p => p.Name == "CenterGrid")
                .Children.OfType<Grid>().First(p => p.Name == "RightSideGrid").Children.OfType<Grid>().First(p => p.Name == "GridBarTableOfMovements");
            var border = MainGrid.Children.OfType<Border>().First();
            // The border must leave MainGrid before insertion, because a WPF element can have only
            // one parent.
            MainGrid.Children.Remove(border);
            // Index 0 places the border before any of the host's existing children.
            newHost.Children.Insert(0, border);
            ((MainWindow)Application.Current.MainWindow).BarTableOfMovBorderCloseButton.Visibility = Visibility.Visible;
            ((MainWindow)Application.Current.MainWindow).PopOutBarSequencingTableBn.Visibility = Visibility.Visible;
            ((MainWindow)Application.Current.MainWindow).BarTableOfMovementsBorder.Visibility = Visibility.Collapsed;
            ((MainWindow)Application.Current.MainWindow).ShowBarTableOfMovementsButton.IsChecked = false;
            ((MainWindow)Application.Current.MainWindow).BarTabeOfMovementsSplitter.Visibility = Visibility.Collapsed;
            ((MainWindow)Application.Current.MainWindow).StagingTableWindow = null;
        }
    }
}
