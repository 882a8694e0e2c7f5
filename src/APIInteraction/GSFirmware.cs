/*
 * Holds one firmware set: a version string, two flash URLs, two byte arrays and a generation
 * label, with no behavior beyond its accessors. Each getter replaces a null backing field with a
 * default on first read and stores it, so reads never return null. Strings become "" and arrays
 * become an empty array.
 */
namespace TALTEVAN.APIInteraction
{
    public class GSFirmware
    {
        private string _version;
        public string Version
        {
            get
            {
                if (_version == null) _version = "";
                return _version;
            }
            set
            {
                _version = value;
            }
        }

        private string _flash0_url;
        public string Flash0URL
        {
            get
            {
                if (_flash0_url == null) _flash0_url = "";
                return _flash0_url;
            }
            set
            {
                _flash0_url = value;
            }
        }

        private string _flash1_url;
        public string Flash1URL
        {
            get
            {
                if (_flash1_url == null) _flash1_url = "";
                return _flash1_url;
            }
            set
            {
                _flash1_url = value;
            }
        }

    
        private byte[] _flash0;
        public byte[] Flash0
        {
            get
            {
                // The empty array is stored in the field, so repeated reads return the same
                // instance until a setter replaces it.
                if (_flash0 == null) _flash0 = new byte[0];
                return _flash0;
            }
            set
            {
                _flash0 = value;
            }
        }

        private byte[] _flash1;
        public byte[] Flash1
        {
            get
            {
                if (_flash1 == null) _flash1 = new byte[0];
                return _flash1;
            }
            set
            {
                _flash1 = value;
            }
        }

        private string _generation;
        public string Generation
        {
            get
            {
                // Unlike the other strings, a missing generation reads as "1". Assigning null
                // makes the next read yield "1" again.
                if (_generation == null) _generation = "1";
                return _generation;
            }
            set
            {
                _generation = value;
            }
        }
    }
}
