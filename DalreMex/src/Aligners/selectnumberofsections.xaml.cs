/*
 * Modal prompt for a section count: the split button accepts only an integer from 2 to 50, stores
 * it in Sections and closes the dialog with a true result.
 */
using System.Windows;
using System.Windows.Controls;

namespace DalreMex.Aligners
{
    /// <summary>
    /// Interaction logic for SelectNumberOfSections.xaml
    /// </summary>
    public partial class SelectNumberOfSections : Window
    {
        #region Initialize

        public SelectNumberOfSections()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Written only on accepted input, so it holds a meaningful count only after the dialog
        /// returned true.
        /// </summary>
        public int Sections { get; set; }


        #endregion

        #region Click Functions

        private void SplitBn_OnClick(object sender, RoutedEventArgs e)
        {
            int sections;

            // For example, "1" or "51" fails the range test and "50" passes; non-numeric text
            // fails the parse, and the dialog stays open after the message.
            if (int.TryParse(NumberOfSectionsTb.Text, out sections) && sections > 1 && sections <= 50)
            {
                Sections       = sections;
                DialogResult = true;
            }
            else
            {
                MessageBox.Show("Please select a number between (2) and (50)");
            }
        }


        #endregion
   }
}
