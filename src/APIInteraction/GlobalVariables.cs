using System;
using System.Collections.Generic;

namespace TALTEVAN.APIInteraction
{
    /// <summary>
    /// Catalogues, firmware images and the folders they are kept in, shared by the whole tool.
    /// </summary>
    public static class GlobalVariables
    {
        /// <summary>
        /// Loaded catalogues keyed by family id.
        /// </summary>
        public static Dictionary<int, Catalogue> CatalogueMap = new Dictionary<int, Catalogue>();

        public static GSFirmware RuntimeFW = new GSFirmware();
        public static GSFirmware ConfigFW = new GSFirmware();
        public static List<GSFirmwareSecond> SecondGenFW = new List<GSFirmwareSecond>();
        public static List<GSFirmwareThird> ThirdGenFW = new List<GSFirmwareThird>();

        public static string GSFirmwares;
        public static string CatalogueStoreFolder;
        public static string CatalogueImagesFolder;

        public static DateTime CatalogueCheckForUpdateTime;
        public static DateTime CatalogueUpdateTime;

        public static string UserAgent = "WMP Config Tool";
    }
}
