/*
 * Dialog that creates or edits a device entry with a name, an IPv4 address and a password. The
 * password lives in two controls, a plain TextBox and a PasswordBox, and only the visible one
 * holds the current value. OnPasswordShow swaps the two, and OnOk moves the text box contents into
 * the PasswordBox before reading it. On success the caller reads _devName, _devAddr and
 * _devSecPwd.
 */
using System;
using System.Net;
using System.Security;
using System.Text.RegularExpressions;
using System.Windows;

namespace EcuTool
{
    /// <summary>
    /// Interaction logic for NewCpDlg.xaml
    /// </summary>
    public partial class NewCpDlg : Window
    {
        public string _devName = String.Empty;
        public string _devAddr = String.Empty;
        public SecureString? _devSecPwd;

        public NewCpDlg(string name = "", string addr = "", string? pwd = "")
        {
            InitializeComponent();
            _devName = name;
            _devAddr = addr;
            tbName.Text = _devName;
            tbAddr.Text = _devAddr;
            tbPwd.Text = pwd;
            pbPwd.Password = pwd;
            // Starts as an empty SecureString, so the field is non-null even when the dialog is
            // cancelled.
            _devSecPwd = new();
            tbName.Focus();
        }

        private void OnOk(object sender, RoutedEventArgs e)
        {
            // Checks run in the order name, empty address, then address form. Each failure shows a
            // warning and leaves the dialog open for correction.
            if (tbName.Text.Length == 0)
            {
                string msg = (string)Application.Current.Resources["EDITCPDLG_MSGBOX_NONAME"];
                string cap = (string)Application.Current.Resources["EDITCPDLG_MSGBOX_TITLE"];
                MessageBox.Show(msg, cap, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else if (tbAddr.Text.Length == 0)
            {
                string msg = (string)Application.Current.Resources["EDITCPDLG_MSGBOX_NOIP"];
                string cap = (string)Application.Current.Resources["EDITCPDLG_MSGBOX_TITLE"];
                MessageBox.Show(msg, cap, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else
            {
                string pattern = @"\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}";
                Match m = Regex.Match(tbAddr.Text, pattern);
                if (m.Success == false)
                {
                    string msg = (string)Application.Current.Resources["EDITCPDLG_MSGBOX_NOVALIDIP"];
                    string cap = (string)Application.Current.Resources["EDITCPDLG_MSGBOX_TITLE"];
                    MessageBox.Show(msg, cap, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else
                {
                    if (tbPwd.Visibility == Visibility.Visible)
                    {
                        // Copies the shown plain text into the PasswordBox so that SecurePassword
                        // below reflects it, then empties the text box.
                        pbPwd.Password = tbPwd.Text;
                        tbPwd.Text = "";
                    }

                    _devName = tbName.Text;
                    _devAddr = tbAddr.Text;
                    _devSecPwd = pbPwd.SecurePassword;
                    DialogResult = true;
                    Close();
                }
            }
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
                    // Converts the SecureString to plain text for display. Any exception in either
                    // branch is ignored.
                    tbPwd.Text = new NetworkCredential("", pbPwd.SecurePassword).Password;
                    pbPwd.Visibility = Visibility.Hidden;
                    tbPwd.Visibility = Visibility.Visible;
                }
            }
            catch
            {
            }
        }
    }
}
