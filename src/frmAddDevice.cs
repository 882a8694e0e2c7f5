using System.Net;
using System.Windows;
using System.Windows.Input;


namespace TALTEVAN
{
    /// <summary>
    /// Lógica de interacción para frmAddDevice.xaml
    /// </summary>
    public partial class frmAddDevice : Window
    {
        /// <summary>
        /// Set only when IPAddress.TryParse accepts the text, empty after Cancel, and still null if
        /// the window is closed any other way.
        /// </summary>
        public string ip;     // IP read from the form

        public frmAddDevice()
        {
            InitializeComponent();
            tb_ip.Focus();
        }

        private void b_save_Click(object sender, RoutedEventArgs e)
        {
            // Invalid text leaves the window open with no message. The Return key in tb_ip_KeyDown
            // applies the same check.
            if (IPAddress.TryParse(tb_ip.Text, out _))
            {   //then
                // IP is Valid, so continue.
                ip = tb_ip.Text;
                Close();
            }
        }

        private void b_cancel_Click(object sender, RoutedEventArgs e)
        {
            ip = "";
            Close();
        }

        private void tb_ip_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                if (IPAddress.TryParse(tb_ip.Text, out _))
                {    //then
                    // IP is Valid, so continue.
                    ip = tb_ip.Text;
                    Close();
                }
            }
        }
    }
}
