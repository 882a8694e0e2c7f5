/*
 * A WPF user control whose constructor only loads its XAML-defined content through
 * InitializeComponent and adds no behaviour of its own.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using System.Windows;
using System.Windows.Threading;

namespace TALTEVAN.APIInteraction
{
    /// <summary>
    /// Interaction logic for BusyIndicator.xaml
    /// </summary>
    public partial class BusyIndicator : System.Windows.Controls.UserControl
    {
        public BusyIndicator()
        {
            InitializeComponent();
        }
    }
}
