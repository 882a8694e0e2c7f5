/*
 * Base for tool panes that carry a fixed Name, which also becomes the initial Title, and a
 * visibility flag.
 */
namespace TALTEVAN
{
    using System.Windows;

    internal class ToolViewModel : PaneViewModel
    {
        private bool _isVisible = true;

        public ToolViewModel(string name)
        {
            Name = name;
            Title = name;
        }

        public string Name
        {
            get;
            private set;
        }

        public bool IsVisible
        {
            get
            {
                return _isVisible;
            }
            set
            {
                // Raises IsVisible only on an actual change.
                if (_isVisible != value)
                {
                    _isVisible = value;
                    RaisePropertyChanged("IsVisible");
                }
            }
        }
    }
}
