/*
 * Asks for a project password and returns it as a SecureString in _devSecPwd, using the same
 * show/hide pair of controls as the device dialog. Any input is accepted, including an empty one.
 */
using System.Net;
using System.Security;
using System.Windows;
using System.Windows.Input;

namespace EcuTool
{
    /// <summary>
    /// Interaction logic for ProjectPasswordDlg.xaml
    /// </summary>
    public partial class ProjectPasswordDlg : Window
    {
        public SecureString? _devSecPwd;

        public ProjectPasswordDlg()
        {
            InitializeComponent();
            // Stays a non-null empty value until OK replaces it.
            _devSecPwd = new();
            pbPwd.Focus();
        }

        private void OnOk(object sender, RoutedEventArgs e)
        {
            // While the text box is shown it holds the current value, so its text is moved into
            // the PasswordBox before SecurePassword is read.
            if (tbPwd.Visibility == Visibility.Visible)
            {
                pbPwd.Password = tbPwd.Text;
                tbPwd.Text = "";
            }

            _devSecPwd = pbPwd.SecurePassword;
            DialogResult = true;
            Close();
        }

        private void OnPasswordShow(object sender, RoutedEventArgs e)
        {
            try
            {
                if (tbPwd.Visibility == Visibility.Visible)
                {
                    pbPwd.Password = tbPwd.Text;
                    tbPwd.Text = "";
                    tbPwd.Visibility = Visibility.Hidden;
                    pbPwd.Visibility = Visibility.Visible;
                }
                else
                {
                    tbPwd.Text = new NetworkCredential("", pbPwd.SecurePassword).Password;
                    pbPwd.Visibility = Visibility.Hidden;
                    tbPwd.Visibility = Visibility.Visible;
                }
            }
            catch
            {
            }
        }

        private void OnKeyDownHandler(object sender, KeyEventArgs e)
        {
            // Enter confirms the dialog exactly as the OK button does.
            if (e.Key == Key.Enter)
            {
                OnOk(sender, e);
            }
        }
    }
}
