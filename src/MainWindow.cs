using System.Windows;
using System.Windows.Controls;

namespace TALTEVAN
{
    /// <summary>
    /// Main window: a menu and the tool panes of the workspace.
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            DataContext = Workspace.This;
        }

        /// <summary>
        /// A PasswordBox cannot be bound, so the typed PIN is copied into the row by hand.
        /// </summary>
        private void PIN_PasswordChanged(object sender, RoutedEventArgs e)
        {
            PasswordBox box = (PasswordBox)sender;
            ((DeviceConfigPasswordParameter)box.DataContext).Value = box.Password;
        }
    }
}
