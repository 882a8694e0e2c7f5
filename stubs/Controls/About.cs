// Stand-in for Gat.Controls.About: no package serves it here. A small About window showing the
// entry assembly's title and version, the copyright, the notes and the publisher logo.
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Gat.Controls
{
    public class About
    {
        public bool IsSemanticVersioning { get; set; }
        public string AdditionalNotes { get; set; }
        public string Copyright { get; set; }
        public ImageSource PublisherLogo { get; set; }

        /// <summary>
        /// With semantic versioning the version shows three parts (major.minor.build), else four.
        /// </summary>
        public void Show()
        {
            Assembly assembly = Assembly.GetEntryAssembly();
            AssemblyTitleAttribute title = (AssemblyTitleAttribute)System.Attribute.GetCustomAttribute(assembly, typeof(AssemblyTitleAttribute));
            string name = title != null ? title.Title : assembly.GetName().Name;
            string version = assembly.GetName().Version.ToString(IsSemanticVersioning ? 3 : 4);

            StackPanel panel = new StackPanel { Margin = new Thickness(12) };
            if (PublisherLogo != null)
                panel.Children.Add(new Image { Source = PublisherLogo, MaxHeight = 64, HorizontalAlignment = HorizontalAlignment.Left });
            panel.Children.Add(new TextBlock { Text = name + " " + version, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 8, 0, 4) });
            panel.Children.Add(new TextBlock { Text = Copyright });
            panel.Children.Add(new TextBlock { Text = AdditionalNotes, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) });

            Window window = new Window
            {
                Title = "About " + name,
                Content = panel,
                SizeToContent = SizeToContent.WidthAndHeight,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterScreen
            };
            window.ShowDialog();
        }
    }
}
