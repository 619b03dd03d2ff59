using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;


namespace DalreMex
{
    /// <summary>
    /// Interaction logic for NewSetupWindow.xaml
    /// </summary>
    public partial class NewSetupWindow : Window
    {
        /// <summary>
        /// Starts with the IsSetup/IsSetupPrep choice panel hidden, so both button handlers skip
        /// the checkbox rule unless the panel is later made visible.
        /// </summary>
        public NewSetupWindow()
        {
            InitializeComponent();
            SetupSetupPrepSP.Visibility = Visibility.Hidden;


            // For portal "weltera" with a null or "Doctor" role, the edit button is hidden and
            // NewSetupBn is moved to column 0 spanning two columns, so it fills the row alone.
            if (App.Portal == "weltera")
            {
                if (App.UserRole == null || App.UserRole == "Doctor")
                {
                    EditCurrentSetupBn.Visibility = Visibility.Hidden;
                    Grid.SetColumnSpan(NewSetupBn, 2);
                    Grid.SetColumn(NewSetupBn, 0);
                }
            }
        }
        
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a window opened with ShowDialog, which then returns
            // false.
            this.DialogResult = false;
        }
        /// <summary>
        /// Set just before the dialog closes with true: true from NewSetupBn, false from
        /// EditCurrentSetupBn, so it is meaningful only after ShowDialog returns true.
        /// </summary>
        public bool NewSetup
        {
            get;
            set;
        }

        /// <summary>
        /// Compared with the name box on every text change; if left null, any text differs from it.
        /// </summary>
        public string CurrentSetupName
        {
            get;
            set;
        }

        public int RevisionNumber
        {
            get;
            set;
        }
        private void NewSetupBn_Click(object sender, RoutedEventArgs e)
        {
            // While the panel is visible, IsSetup or IsSetupPrep must be checked, with a null
            // IsChecked counted as unchecked; otherwise both borders turn red and the dialog stays
            // open.
            if (SetupSetupPrepSP.Visibility == Visibility.Visible)
            {
                if ((IsSetup.IsChecked == null || IsSetup.IsChecked == false) && (IsSetupPrep.IsChecked == null || IsSetupPrep.IsChecked == false))
                {
                    IsSetup.BorderBrush = new SolidColorBrush(Colors.Red);
                    IsSetupPrep.BorderBrush = new SolidColorBrush(Colors.Red);
                    return;
                }
            }

            this.NewSetup = true;
            this.DialogResult = true;
        }

        private void EditCurrentSetupBn_Click(object sender, RoutedEventArgs e)
        {
            // Same checkbox rule as NewSetupBn_Click, but NewSetup ends false.
            if (SetupSetupPrepSP.Visibility == Visibility.Visible)
            {
                if ((IsSetup.IsChecked == null || IsSetup.IsChecked == false) && (IsSetupPrep.IsChecked == null || IsSetupPrep.IsChecked == false))
                {
                    IsSetup.BorderBrush = new SolidColorBrush(Colors.Red);
                    IsSetupPrep.BorderBrush = new SolidColorBrush(Colors.Red);
                    return;
                }
            }

            this.NewSetup = false;
            this.DialogResult = true;
        }

        /// <summary>
        /// Clears the red marking left by a rejected button click.
        /// </summary>
        private void IsSetup_Click(object sender, RoutedEventArgs e)
        {
            IsSetup.BorderBrush = new SolidColorBrush(Colors.Black);
            IsSetupPrep.BorderBrush = new SolidColorBrush(Colors.Black);
        }

        private void NewSetupNameTb_TextChanged(object sender,TextChangedEventArgs e)
        {
            var revisionList = ((MainWindow)Application.Current.MainWindow).MainViewModel.CloudRevisions;

            var currentSetup = ((MainWindow)Application.Current.MainWindow).MainViewModel.CurrentSetup;

            // A name clashes when a non-prep revision of another setup has that exact Alias; with
            // current setup "S1" and a "S2" revision aliased "A", typing "A" shows "A already
            // exists.", while the current setup's own alias raises no warning.
            if (revisionList.Where(p => !p.Value.IsSetupPrep).Any(
                p => p.Value.SetupName != currentSetup && NewSetupNameTb.Text == p.Value.Alias))
            {
                MaxLenghTb.Visibility = Visibility.Visible;
                MaxLenghTb.Text = NewSetupNameTb.Text + " already exists.";
            }
            else
            {
                MaxLenghTb.Visibility = Visibility.Hidden;
            }
            

            // A changed name enables NewSetupBn and relabels the edit button as a rename; the
            // original name disables NewSetupBn.
            if (CurrentSetupName != NewSetupNameTb.Text)
            {
                NewSetupBn.IsEnabled = true;
                EditCurrentSetupBn.Content = "Save and Rename";
            }
            else
            {
                NewSetupBn.IsEnabled = false;
                EditCurrentSetupBn.Content = "Save As Current Version";
            }
        }
    }
}
