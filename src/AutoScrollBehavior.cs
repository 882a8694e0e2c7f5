/*
 * Defines an attached boolean property that reacts to each change of its value on a ScrollViewer.
 * Switching it on scrolls the viewer to the bottom, and switching it off re-applies the current
 * vertical offset. On any other element type the property is stored but has no effect.
 */
using System.Windows;
using System.Windows.Controls;

namespace TALTEVAN
{
    public static class AutoScrollBehavior
    {
        public static bool GetAutoScroll(DependencyObject obj)
        {
            return (bool)obj.GetValue(AutoScrollProperty);
        }

        public static void SetAutoScroll(DependencyObject obj, bool value)
        {
            obj.SetValue(AutoScrollProperty, value);
        }

        /// <summary>
        /// The default is false, so the change handler first runs when the property is set to true.
        /// </summary>
        public static readonly DependencyProperty AutoScrollProperty =
            DependencyProperty.RegisterAttached("AutoScroll",
                 typeof(bool), typeof(AutoScrollBehavior),
            new PropertyMetadata(false, AutoScrollPropertyChanged));

        private static void AutoScrollPropertyChanged(DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            var scrollViewer = d as ScrollViewer;
            if (scrollViewer != null)
            {
                if ((bool)e.NewValue)
                {
                    scrollViewer.ScrollToBottom();
                }
                else
                {
                    scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset);
                }
            }
        }

    }
}
