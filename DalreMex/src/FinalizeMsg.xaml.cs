using System.Windows;

namespace DalreMex
{
    /// <summary>
    /// Tells the doctor that the approved or revised order has been sent.
    /// </summary>
    public partial class FinalizeMsg : Window
    {
        public FinalizeMsg()
        {
            InitializeComponent();
        }
    }
}
