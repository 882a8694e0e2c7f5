using System.Windows.Media;

namespace TALTEVAN
{
    /// <summary>
    /// Base of every pane: the title shown on its tab, the id that tells panes apart and its icon.
    /// Each property raises PropertyChanged only on an actual change.
    /// </summary>
    internal class PaneViewModel : ViewModelBase
    {
        private string _title = null;
        private string _contentId = null;
        private ImageSource _iconSource = null;

        public string Title
        {
            get
            {
                return _title;
            }
            set
            {
                if (_title != value)
                {
                    _title = value;
                    RaisePropertyChanged("Title");
                }
            }
        }

        public string ContentId
        {
            get
            {
                return _contentId;
            }
            set
            {
                if (_contentId != value)
                {
                    _contentId = value;
                    RaisePropertyChanged("ContentId");
                }
            }
        }

        public ImageSource IconSource
        {
            get
            {
                return _iconSource;
            }
            set
            {
                if (_iconSource != value)
                {
                    _iconSource = value;
                    RaisePropertyChanged("IconSource");
                }
            }
        }
    }
}
