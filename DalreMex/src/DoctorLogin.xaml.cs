using System.Windows;

namespace DalreMex
{
    /// <summary>
    /// Asks the doctor for the portal credentials (and a comment for a revision) before an order
    /// is approved or sent back.
    /// </summary>
    public partial class DoctorLogin : Window
    {
        public DoctorLogin(string order, string caseName)
        {
            InitializeComponent();
            OrderTb.Text = $"Order {order}  {caseName}";
            UsernameTb.Text = App.UserId;
        }

        public string Txt_username => UsernameTb.Text.Trim();

        public string DoctorID => Txt_username;

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            if (Txt_username.Length == 0 || password_input_filed.Password.Length == 0)
            {
                MessageBox.Show(this, "Please enter your username and password.", Title);
                return;
            }
            DialogResult = true;
        }
    }
}
