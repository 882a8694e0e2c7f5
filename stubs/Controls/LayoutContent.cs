// Stand-in for Xceed.Wpf.AvalonDock.Layout.LayoutContent: no AvalonDock package is served here.
// The tool only names the type, to test whether a pane item is docking content.
namespace Xceed.Wpf.AvalonDock.Layout
{
    public abstract class LayoutContent
    {
    }
}
