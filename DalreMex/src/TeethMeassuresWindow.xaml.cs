using System.ComponentModel;
using System.Windows;

namespace DalreMex
{
    /// <summary>
    /// Floating window with the measurement reports; it is shown and hidden again, never closed.
    /// </summary>
    public partial class TeethMeassuresWindow : Window
    {
        public TeethMeassuresWindow()
        {
            InitializeComponent();
        }

        public MainWindow mainWindow
        {
            get => reportsBox.mainWindow;
            set => reportsBox.mainWindow = value;
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            e.Cancel = true;
            Hide();
        }
    }
}
