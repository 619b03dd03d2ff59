using System.Windows;

namespace DalreMex
{
    /// <summary>
    /// A modal error message.
    /// </summary>
    public partial class ErrorPopupWindow : Window
    {
        public ErrorPopupWindow(string message)
        {
            InitializeComponent();
            MessageTb.Text = message;
        }
    }
}
