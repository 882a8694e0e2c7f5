/*
 * Represents a PIN or password entry with its own change-notifying value, a login command, and a
 * show/hide toggle with matching icons. The visibility state is one flag exposed as two inverse
 * properties that announce their changes together. Each icon is loaded from application resources
 * on its first read and then cached.
 */
using System;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TALTEVAN
{
    public class DeviceConfigPasswordParameter : DeviceConfigParameter
    {
        private bool _showPassword = false;
        private string _value;
        /// <summary>
        /// Hides the base Value: writes through this type store here and raise PropertyChanged
        /// without touching Tag, while code holding a DeviceConfigParameter reference reads and
        /// writes the base storage instead.
        /// </summary>
        public new string Value
        {
            get { return _value; }
            set
            {
                _value = value;
                OnPropertyChanged("Value");
            }
        }
        private RelayCommand _AcceptPasswordCommand = null;
        public ICommand AcceptPasswordCommand { 
            get { return _AcceptPasswordCommand; }
            set 
            { 
                // Any assigned command that is not a RelayCommand throws InvalidCastException
                // here; null is accepted.
                _AcceptPasswordCommand = (RelayCommand)value; 
            }
        }
        public string AcceptPasswordString { get { return "Login"; } }
        /// <summary>
        /// Plain auto-property, so changing it raises no notification.
        /// </summary>
        public bool IsLoggedIn { get; set; }


        public bool showPassword
        {
            get { return _showPassword; }
            set 
            { 
                _showPassword=value;
                OnPropertyChanged("showPassword");
                // Both names are raised because both bound properties change with the one flag.
                OnPropertyChanged("noShowPassword");
            }
        }

        public bool noShowPassword
        {
            get { return !_showPassword; }
            set 
            { 
                _showPassword = !value;
                OnPropertyChanged("showPassword");
                OnPropertyChanged("noShowPassword");
            }
        }
        private ImageSource _showPasswordImage = null;
        public ImageSource ShowPasswordImage
        {
            get
            {
                // Built once on the first read and cached; assigning through the setter replaces
                // the cached image.
                if (_showPasswordImage == null)
                {
                    BitmapImage img = new BitmapImage();
                    img.BeginInit();
                    img.UriSource = new Uri("pack://application:,,,/Resources/Images/showpassword.png");
                    img.EndInit();
                    _showPasswordImage = img;
                }
                return _showPasswordImage;
            }
            set 
            {
                _showPasswordImage = value; 
            }
        }

        private ImageSource _hidePasswordImage = null;
        public ImageSource HidePasswordImage
        {
            get
            {
                if (_hidePasswordImage == null)
                {
                    BitmapImage img = new BitmapImage();
                    img.BeginInit();
                    img.UriSource = new Uri("pack://application:,,,/Resources/Images/hidepassword.png");
                    img.EndInit();
                    _hidePasswordImage = img;
                }
                return _hidePasswordImage;
            }
            set 
            {
                _hidePasswordImage = value; 
            }
        }

    }
}
