/*
 * Dialog that picks the address whose subnet will be scanned. The address comes from the list of
 * local interfaces or from typed text, or is left out in the all-interfaces mode. The caller reads
 * _selectedInterface after a true DialogResult.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows;

namespace EcuTool
{
    /// <summary>
    /// Interaction logic for NetworkInterfacesDlg.xaml
    /// </summary>
    public partial class NetworkInterfacesDlg : Window
    {
        public string _selectedInterface = "";
        public List<NetworkDevice>? _networkDevices;

        public NetworkInterfacesDlg(Network networkAcc)
        {
            InitializeComponent();
            _networkDevices = Network.GetNetworkDeviceList();
            // The grid is bound to this same list, so SelectedIndex indexes _networkDevices
            // directly.
            InterfaceList.ItemsSource = _networkDevices;
        }

        /// <summary>
        /// List mode takes the chosen interface's address; manual mode accepts four octets, or
        /// three with or without a trailing dot, and then appends host 1. All-interfaces mode needs
        /// no address.
        /// </summary>
        private void OnOk(object sender, RoutedEventArgs e)
        {
            if(SelectInterfaceMode.IsChecked == true)
            {
                // intAddr is null for an interface without an IPv4 address, which counts as no
                // selection.
                if(InterfaceList.SelectedIndex != -1 && _networkDevices![InterfaceList.SelectedIndex].intAddr != null)
                {
                    _selectedInterface = _networkDevices![InterfaceList.SelectedIndex].intAddr!;
                    DialogResult = true;
                }
                else
                {
                    DialogResult = false;
                }
            }
            else if (SelectManualMode.IsChecked != true)
            {
                // All-interfaces mode leaves _selectedInterface at its initial empty value.
                DialogResult = true;
            }
            else
            {
                bool ipFound = false;
                string patIp = @"^\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}$";
                Match mIp = Regex.Match(TextBoxIp.Text, patIp);
                if (mIp.Success)
                {
                    ipFound = true;
                    _selectedInterface = TextBoxIp.Text;
                }

                patIp = @"^\d{1,3}\.\d{1,3}\.\d{1,3}\.$";
                mIp = Regex.Match(TextBoxIp.Text, patIp);
                if (mIp.Success)
                {
                    _selectedInterface = TextBoxIp.Text + "1";
                    ipFound = true;
                }

                patIp = @"^\d{1,3}\.\d{1,3}\.\d{1,3}$";
                mIp = Regex.Match(TextBoxIp.Text, patIp);
                if (mIp.Success)
                {
                    _selectedInterface = TextBoxIp.Text + ".1";
                    ipFound = true;
                }

                if(ipFound == false)
                {
                    string cap = (string)Application.Current.Resources["NETWDLG_MSGBOX_INVALID_IP_TITLE"];
                    MessageBox.Show((string)Application.Current.Resources["NETWDLG_MSGBOX_INVALID_IP_TEXT"], cap, MessageBoxButton.OK, MessageBoxImage.Warning);
                    // DialogResult is not set on this path, so the modal call returns false and
                    // the caller gets no address.
                    Close();
                }
                else
                {
                    DialogResult = true;
                }
            }
            Close();
        }

        private void OnTableDoubleClick(object sender, RoutedEventArgs e)
        {
            // Double-clicking a row without an IPv4 address does nothing. Otherwise the row is
            // accepted just as OK in list mode would accept it.
            if (InterfaceList.SelectedIndex == -1 || _networkDevices![InterfaceList.SelectedIndex].intAddr == null)
                return;
            SelectInterfaceMode.IsChecked = true;
            _selectedInterface = _networkDevices![InterfaceList.SelectedIndex].intAddr!;
            DialogResult = true;
            Close();
        }

        private void TextBoxIp_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Any key typed in the address box switches to manual mode, so OK validates the typed
            // text rather than the list selection.
            SelectManualMode.IsChecked = true;
        }
    }
}
