using System.Windows;

namespace TALTEVAN
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        public App()
        {
            EmbeddedAssembly.Load("TALTEVAN.Newtonsoft.Json.dll", "Newtonsoft.Json.dll");
        }
    }

}
