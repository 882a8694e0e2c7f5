/*
 * Describes one second-generation firmware entry: an integer family, a description, four version
 * strings, a main flash URL, a WLAN flash URL and byte arrays for the two images. Unset or null
 * strings read as "" and arrays as an empty array, stored on first read. UpdateCatalogue walks
 * GlobalVariables.SecondGenFW as these entries. It downloads each FlashURL into a temp file keyed
 * by Family, and fetches WLANFlashURL only from the first entry.
 */
namespace TALTEVAN.APIInteraction
{
    public class GSFirmwareSecond
    {
        /// <summary>
        /// Has no null case; an unset family reads as 0. Its decimal text, e.g. 1792 gives "1792",
        /// becomes a key added with SortedList.Add in UpdateCatalogue. Families must therefore
        /// differ across entries, since Add rejects a key that is already present.
        /// </summary>
        private int _family;
        public int Family
        {
            get
            {
                return _family;
            }
            set
            {
                _family = value;
            }
        }

        private string _description;
        public string Description
        {
            get
            {
                if (_description == null) _description = "";
                return _description;
            }
            set
            {
                _description = value;
            }
        }


        private string _versionRUN;
        public string VersionRUN
        {
            get
            {
                if (_versionRUN == null) _versionRUN = "";
                return _versionRUN;
            }
            set
            {
                _versionRUN = value;
            }
        }
        private string _versionCFG;
        public string VersionCFG
        {
            get
            {
                if (_versionCFG == null) _versionCFG = "";
                return _versionCFG;
            }
            set
            {
                _versionCFG = value;
            }
        }

        private string _versionWLAN;
        public string VersionWLAN
        {
            get
            {
                if (_versionWLAN == null) _versionWLAN = "";
                return _versionWLAN;
            }
            set
            {
                _versionWLAN = value;
            }
        }

        private string _versionPIC;
        public string VersionPIC
        {
            get
            {
                if (_versionPIC == null) _versionPIC = "";
                return _versionPIC;
            }
            set
            {
                _versionPIC = value;
            }
        }


        private string _flash_url;
        public string FlashURL
        {
            get
            {
                if (_flash_url == null) _flash_url = "";
                return _flash_url;
            }
            set
            {
                _flash_url = value;
            }
        }

        /// <summary>
        /// In UpdateCatalogue the first entry's WLAN URL is also parsed as an absolute Uri to name
        /// the saved file. It must therefore be a well-formed absolute URL.
        /// </summary>
        private string _wlanFlash_url;
        public string WLANFlashURL
        {
            get
            {
                if (_wlanFlash_url == null) _wlanFlash_url = "";
                return _wlanFlash_url;
            }
            set
            {
                _wlanFlash_url = value;
            }
        }


        private byte[] _flash;
        public byte[] Flash
        {
            get
            {
                if (_flash == null) _flash = new byte[0];
                return _flash;
            }
            set
            {
                _flash = value;
            }
        }

        private byte[] _wlanFlash;
        public byte[] WLANFlash
        {
            get
            {
                if (_wlanFlash == null) _wlanFlash = new byte[0];
                return _wlanFlash;
            }
            set
            {
                _wlanFlash = value;
            }
        }
    }
}
