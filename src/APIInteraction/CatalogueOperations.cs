using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Xml.Linq;

using Newtonsoft.Json;

namespace TALTEVAN.APIInteraction
{
    /// <summary>
    /// Keeps the firmware images and the catalogues in the app data folder and loads them into
    /// GlobalVariables. appFolder always ends with a directory separator.
    /// </summary>
    public static class CatalogueOperations
    {
        public static bool MoveGSFirmwares(string appFolder)
        {
            GlobalVariables.GSFirmwares = appFolder + "gsfirmware";
            return MoveShippedData("gsfirmware", GlobalVariables.GSFirmwares);
        }

        public static bool MoveCatalogues(string appFolder)
        {
            GlobalVariables.CatalogueStoreFolder = appFolder + "Catalogues";
            GlobalVariables.CatalogueImagesFolder = appFolder + "CatalogueImages";
            try
            {
                Directory.CreateDirectory(GlobalVariables.CatalogueImagesFolder);
            }
            catch (Exception)
            {
                return false;
            }
            return MoveShippedData("Catalogues", GlobalVariables.CatalogueStoreFolder);
        }

        /// <summary>
        /// Creates folder and, while it is still empty, moves into it the folder of the same name
        /// shipped beside the program, so the tool works offline and in debug mode.
        /// </summary>
        private static bool MoveShippedData(string shippedName, string folder)
        {
            try
            {
                Directory.CreateDirectory(folder);
                string shipped = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, shippedName);
                if (Directory.Exists(shipped) && Directory.GetFileSystemEntries(folder).Length == 0)
                {
                    foreach (string dir in Directory.GetDirectories(shipped))
                        Directory.Move(dir, Path.Combine(folder, Path.GetFileName(dir)));
                    foreach (string file in Directory.GetFiles(shipped))
                        File.Move(file, Path.Combine(folder, Path.GetFileName(file)));
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads info.xml: one RuntimeFW and one ConfigFW element, then any number of SecondGenFW
        /// and ThirdGenFW elements, each field an attribute named as the property it fills, Family
        /// in decimal. The lists are replaced only when the whole file parses.
        /// </summary>
        public static bool parseInfoXml(string path, out string message)
        {
            try
            {
                XElement root = XDocument.Load(path).Root;
                XElement runtime = root.Element("RuntimeFW");
                XElement config = root.Element("ConfigFW");
                if (runtime == null || config == null)
                {
                    message = string.Format("'{0}' has no RuntimeFW or ConfigFW", path);
                    return false;
                }

                List<GSFirmwareSecond> second = new List<GSFirmwareSecond>();
                foreach (XElement e in root.Elements("SecondGenFW"))
                {
                    second.Add(new GSFirmwareSecond
                    {
                        Family = int.Parse((string)e.Attribute("Family")),
                        Description = (string)e.Attribute("Description"),
                        VersionRUN = (string)e.Attribute("VersionRUN"),
                        VersionCFG = (string)e.Attribute("VersionCFG"),
                        VersionWLAN = (string)e.Attribute("VersionWLAN"),
                        VersionPIC = (string)e.Attribute("VersionPIC"),
                        FlashURL = (string)e.Attribute("FlashURL"),
                        WLANFlashURL = (string)e.Attribute("WLANFlashURL")
                    });
                }

                List<GSFirmwareThird> third = new List<GSFirmwareThird>();
                foreach (XElement e in root.Elements("ThirdGenFW"))
                {
                    third.Add(new GSFirmwareThird
                    {
                        Family = int.Parse((string)e.Attribute("Family")),
                        Description = (string)e.Attribute("Description"),
                        VersionAPP = (string)e.Attribute("VersionAPP"),
                        VersionWLAN = (string)e.Attribute("VersionWLAN"),
                        VersionPIC = (string)e.Attribute("VersionPIC"),
                        FlashURL = (string)e.Attribute("FlashURL"),
                        WLANFlashURL = (string)e.Attribute("WLANFlashURL")
                    });
                }

                GlobalVariables.RuntimeFW = ParseGSFirmware(runtime);
                GlobalVariables.ConfigFW = ParseGSFirmware(config);
                GlobalVariables.SecondGenFW = second;
                GlobalVariables.ThirdGenFW = third;
            }
            catch (Exception ex)
            {
                message = string.Format("'{0}' could not be parsed:\n{1}", path, ex.Message);
                return false;
            }

            message = "ok";
            return true;
        }

        private static GSFirmware ParseGSFirmware(XElement e)
        {
            return new GSFirmware
            {
                Version = (string)e.Attribute("Version"),
                Flash0URL = (string)e.Attribute("Flash0URL"),
                Flash1URL = (string)e.Attribute("Flash1URL")
            };
        }

        /// <summary>
        /// Parses gsfirmware/info.xml and reads each image, kept under its URL's last segment as
        /// the update saves it. An image not yet downloaded stays empty.
        /// </summary>
        public static bool LoadGSFirmwares(Window owner, string appFolder, out string error)
        {
            GlobalVariables.GSFirmwares = appFolder + "gsfirmware";
            if (!parseInfoXml(Path.Combine(GlobalVariables.GSFirmwares, "info.xml"), out error))
                return false;

            GlobalVariables.RuntimeFW.Flash0 = ReadFirmwareImage(GlobalVariables.RuntimeFW.Flash0URL);
            GlobalVariables.RuntimeFW.Flash1 = ReadFirmwareImage(GlobalVariables.RuntimeFW.Flash1URL);
            GlobalVariables.ConfigFW.Flash0 = ReadFirmwareImage(GlobalVariables.ConfigFW.Flash0URL);
            GlobalVariables.ConfigFW.Flash1 = ReadFirmwareImage(GlobalVariables.ConfigFW.Flash1URL);
            foreach (GSFirmwareSecond fw in GlobalVariables.SecondGenFW)
            {
                fw.Flash = ReadFirmwareImage(fw.FlashURL);
                fw.WLANFlash = ReadFirmwareImage(fw.WLANFlashURL);
            }
            foreach (GSFirmwareThird fw in GlobalVariables.ThirdGenFW)
            {
                fw.Flash = ReadFirmwareImage(fw.FlashURL);
                fw.WLANFlash = ReadFirmwareImage(fw.WLANFlashURL);
            }
            return true;
        }

        private static byte[] ReadFirmwareImage(string url)
        {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri))
                return null;
            string file = Path.Combine(GlobalVariables.GSFirmwares, Path.GetFileName(uri.AbsolutePath));
            return File.Exists(file) ? File.ReadAllBytes(file) : null;
        }

        /// <summary>
        /// The store keeps plain JSON files; flag, given by the callers, changes nothing.
        /// </summary>
        public static bool TryParseInfoJsonFile(string path, bool flag, out Catalogue catalogue, out string message)
        {
            catalogue = null;
            try
            {
                catalogue = JsonConvert.DeserializeObject<Catalogue>(File.ReadAllText(path));
            }
            catch (Exception ex)
            {
                message = string.Format("'{0}' could not be parsed:\n{1}", path, ex.Message);
                return false;
            }
            if (catalogue == null)
            {
                message = string.Format("'{0}' is empty", path);
                return false;
            }
            message = "ok";
            return true;
        }

        /// <summary>
        /// Extension of the stored JSON files (info and rcf&lt;id&gt;); flag changes nothing.
        /// </summary>
        public static string GetJsonFileExtension(bool flag)
        {
            return ".json";
        }

        /// <summary>
        /// Extension of the stored PIC image; flag changes nothing.
        /// </summary>
        public static string GetBinFileExtension(bool flag)
        {
            return ".bin";
        }

        /// <summary>
        /// Loads every family folder of the store (named by the family id in 4 hex digits) into
        /// CatalogueMap. A family that fails is left out and named in error.
        /// </summary>
        public static bool LoadCatalogues(Window owner, string appFolder, out string error)
        {
            error = "";
            GlobalVariables.CatalogueStoreFolder = appFolder + "Catalogues";
            if (!Directory.Exists(GlobalVariables.CatalogueStoreFolder))
            {
                error = string.Format("'{0}' does not exist", GlobalVariables.CatalogueStoreFolder);
                return false;
            }

            foreach (string folder in Directory.GetDirectories(GlobalVariables.CatalogueStoreFolder))
            {
                string message;
                int familyId;
                if (!int.TryParse(Path.GetFileName(folder), NumberStyles.HexNumber, null, out familyId))
                    continue;
                Catalogue catalogue;
                if (!TryLoadFamily(folder, familyId, out catalogue, out message))
                {
                    error += string.Format("Family {0}: {1}\n", familyId, message);
                    continue;
                }
                GlobalVariables.CatalogueMap[familyId] = catalogue;
            }
            return error == "";
        }

        private static bool TryLoadFamily(string folder, int familyId, out Catalogue catalogue, out string message)
        {
            if (!TryParseInfoJsonFile(Path.Combine(folder, "info" + GetJsonFileExtension(true)), true, out catalogue, out message))
                return false;
            try
            {
                catalogue.setFamilyID(familyId);
                string picPath = Path.Combine(folder, "pic" + GetBinFileExtension(false));
                if (catalogue.family != null && File.Exists(picPath))
                    catalogue.family.picFile = Convert.ToBase64String(File.ReadAllBytes(picPath));
                if (catalogue.rcf != null)
                {
                    foreach (RCF rcf in catalogue.rcf)
                    {
                        // An rcf<id> file holds the RCF as JSON, its image in 'file'.
                        string rcfPath = Path.Combine(folder, "rcf" + rcf.id.ToString() + GetJsonFileExtension(true));
                        if (File.Exists(rcfPath))
                            rcf.file = JsonConvert.DeserializeObject<RCF>(File.ReadAllText(rcfPath)).file;
                    }
                }
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return false;
            }
            return catalogue.Check(out message, true);
        }
    }
}
