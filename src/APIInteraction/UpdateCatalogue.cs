/*
 * Runs one of two multi-step downloads, chosen by the firmware flag, as a LongExecutionOperation
 * shown in a modal UpdateCatalogueWindow. The firmware path fetches an info.xml, has
 * CatalogueOperations parse it, then downloads the runtime, configuration and second- and
 * third-generation images into temp files. It then copies them into the firmware folder. The
 * catalogue path loops over a fixed list of family ids, posting for each family's info and
 * comparing it with the entry in GlobalVariables.CatalogueMap. It downloads only changed images
 * and sub-family files and copies them into a per-family folder. Both paths record temp files in
 * tempFilesPaths and delete any that remain whenever the operation ends.
 */
using TALTEVAN.Properties;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Windows;

namespace TALTEVAN.APIInteraction
{
    public class UpdateCatalogue : LongExecutionOperation
    {
        private readonly Window owner;

        private Http httpClient;
        private string catalogueUrl;
        private byte[] file;
        private Catalogue newCtlg, currCtlg;
        /// <summary>
        /// Key names select the destination in the copy steps. Catalogue keys are "info_XXXX",
        /// "pic_XXXX" and "rcfN"; firmware keys are "infoxml", "r0", "r1", "c0", "c1", "wl2", "wl3"
        /// and decimal family numbers. SortedList.Add throws on an existing key, so each key can be
        /// added only once between clears.
        /// </summary>
        private SortedList<string, string> tempFilesPaths = new SortedList<string, string>();
        /// <summary>
        /// Change flags for the current family, recomputed in step 2 and read by steps 3 to 5.
        /// </summary>
        private bool newPicVersion = false;
        private bool newPicUrl = false;
        private bool newSubfamiliesHash = false;
        /// <summary>
        /// Set once any family's files are copied; decides whether step 7 refreshes
        /// CatalogueUpdateTime.
        /// </summary>
        private bool updated = false;

        /// <summary>
        /// Index into lstFam of the family being processed; reset in step 0 and advanced in step 6.
        /// </summary>
        private int indexCatalogue;
        /// <summary>
        /// Families are visited in this order, each getting one pass of steps 1 to 6. Each id is
        /// posted in decimal and names its folder in four hex digits. For example, 0x0500 is sent
        /// as "1280" and stored under "0500".
        /// </summary>
        private int[] lstFam = new int[]{
            0x0500,
            0x0701,
            0x0801,
            0x0C00,
            0x0D00,
            0x0F00,
            0x1000,
            0x1500,
            0x1A00,
            0x1F00,
            0x2F00,
            0x2000
        };

        /// <summary>
        /// True routes every DoStep call to DoStepGsFirmware; false routes it to DoStepCatalogue.
        /// </summary>
        private bool gsFirmware;

        /// <summary>
        /// Runs the catalogue path and returns its resultOk. On failure a message box is shown
        /// before returning false.
        /// </summary>
        public static bool DoUpdateCatalogue(Window owner)
        {
            UpdateCatalogue updateCtlgOp = new UpdateCatalogue(owner, false);
            UpdateCatalogueWindow updateCatalogueWindow = new UpdateCatalogueWindow(updateCtlgOp);
            updateCatalogueWindow.ShowDialog();
            if (!updateCtlgOp.resultOk)
            {
                MessageBox.Show("Unable to load Catalogues. Trying to load local data...", updateCtlgOp.name, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            return updateCtlgOp.resultOk;
        }

        /// <summary>
        /// Points GlobalVariables.GSFirmwares at "gsfirmware" under appDataFolder and creates that
        /// folder before running the firmware path. The path is joined by plain concatenation, so
        /// appDataFolder must end with a separator.
        /// </summary>
        public static bool DoUpdateGSFirmwares(Window owner, string appDataFolder)
        {
            GlobalVariables.GSFirmwares = appDataFolder + "gsfirmware";
            if (!Directory.Exists(GlobalVariables.GSFirmwares))
            {
                Directory.CreateDirectory(GlobalVariables.GSFirmwares);
            }

            UpdateCatalogue updateFirmwaresOp = new UpdateCatalogue(owner, true);
            UpdateCatalogueWindow updateCatalogueWindow = new UpdateCatalogueWindow(updateFirmwaresOp);
            updateCatalogueWindow.ShowDialog();
            if (!updateFirmwaresOp.resultOk)
            {
                MessageBox.Show("Unable to load available firmwares. Trying to update...", updateFirmwaresOp.name, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            return updateFirmwaresOp.resultOk;
        }

        public UpdateCatalogue(Window owner, bool firmware)
            : base(Resources.text076)
        {
            gsFirmware = firmware;
            httpClient = new Http(GlobalVariables.UserAgent);
            this.owner = owner;
            // Steps 1 and 4 of the catalogue path post to this base with "info" or "rcf" appended.
            this.catalogueUrl = "https://api.vendor.example/api.php/model/";
        }

        /// <summary>
        /// Builds the temp key for a family's info file, e.g. 0x0500 gives "info_0500". Step 5
        /// matches the "info" part to name the saved file.
        /// </summary>
        private string buildInfoKey(int familyId)
        {
            return "info_" + familyId.ToString("X4");
        }

        /// <summary>
        /// Builds the temp key for a family's image, e.g. 0x0500 gives "pic_0500". Step 5 matches
        /// it by its "pic" part.
        /// </summary>
        private string buildPicKey(int familyId)
        {
            return "pic_" + familyId.ToString("X4");
        }

        /// <summary>
        /// Firmware path with steps 0 to 5, advanced one per call. A failed download ends the
        /// operation with the Http message and leaves the step unchanged. Progress is step*100/5,
        /// e.g. 60 at step 3.
        /// </summary>
        private bool DoStepGsFirmware(out int progressPercent, out string progressOperation)
        {
            progressOperation = "";
            string message;
            switch (step)
            {
                case 0:
                    // Just to create a delay to disable controls that initiated this
                    step++;
                    break;

                case 1:
                    // Get info.xml
                    if (!httpClient.Get("https://ota.vendor.example/ota/wmp/info.xml", out file, out message))
                    {
                        SetResultAndEnd(false, message);
                    }
                    else
                    {
                        // The reply is kept on disk because parseInfoXml in step 2 reads it by
                        // path.
                        tempFilesPaths.Add("infoxml", Path.GetTempFileName());
                        File.WriteAllBytes(tempFilesPaths["infoxml"], file);
                        step++;
                    }
                    break;

                case 2:
                    // Parse retrieved 'info.xml' file
                    if (!CatalogueOperations.parseInfoXml(tempFilesPaths["infoxml"], out message))
                    {
                        SetResultAndEnd(false, message);
                    }
                    else step++;
                    break;

                // Runs every download in this one call, in a fixed order: runtime 0 and 1,
                // configuration 0 and 1, then each generation's list. The first failure ends the
                // operation, and the cleanup at the end of the method removes the files saved so
                // far.
                case 3:
                    // Get new versions (if available) into temp files
                    if (!httpClient.Get(GlobalVariables.RuntimeFW.Flash0URL, out file, out message))
                    {
                        SetResultAndEnd(false, message);
                    }
                    else
                    {
                        tempFilesPaths.Add("r0", Path.GetTempFileName());
                        File.WriteAllBytes(tempFilesPaths["r0"], file);
                        if (!httpClient.Get(GlobalVariables.RuntimeFW.Flash1URL, out file, out message))
                        {
                            SetResultAndEnd(false, message);
                        }
                        else
                        {
                            tempFilesPaths.Add("r1", Path.GetTempFileName());
                            File.WriteAllBytes(tempFilesPaths["r1"], file);
                            if (!httpClient.Get(GlobalVariables.ConfigFW.Flash0URL, out file, out message))
                            {
                                SetResultAndEnd(false, message);
                            }
                            else
                            {
                                tempFilesPaths.Add("c0", Path.GetTempFileName());
                                File.WriteAllBytes(tempFilesPaths["c0"], file);
                                if (!httpClient.Get(GlobalVariables.ConfigFW.Flash1URL, out file, out message))
                                {
                                    SetResultAndEnd(false, message);
                                }
                                else
                                {
                                    tempFilesPaths.Add("c1", Path.GetTempFileName());
                                    File.WriteAllBytes(tempFilesPaths["c1"], file);

                                    // The WLAN image is fetched once, from the first entry's URL,
                                    // and stored under "wl2". Each entry's own image goes under
                                    // its decimal family number, e.g. family 2 as "2".
                                    bool wlan2Saved = false;
                                    byte[] wlan2 = new byte[0];
                                    foreach (GSFirmwareSecond fw in GlobalVariables.SecondGenFW)
                                    {
                                        if (!wlan2Saved)
                                        {
                                            if (!httpClient.Get(fw.WLANFlashURL, out wlan2, out message))
                                            {
                                                SetResultAndEnd(false, message);
                                                break;
                                            }
                                            tempFilesPaths.Add("wl2", Path.GetTempFileName());
                                            wlan2Saved = true;
                                        }
                                        File.WriteAllBytes(tempFilesPaths["wl2"], wlan2);

                                        if (!httpClient.Get(fw.FlashURL, out file, out message))
                                        {
                                            SetResultAndEnd(false, message);
                                            break;
                                        }
                                        tempFilesPaths.Add(fw.Family.ToString(), Path.GetTempFileName());
                                        File.WriteAllBytes(tempFilesPaths[fw.Family.ToString()], file);
                                    }
                                    // A failure inside the loop only breaks the foreach. This
                                    // check stops the case before the third-generation downloads
                                    // and before step++.
                                    if (hasEnded)
                                        break;

                                    bool wlan3Saved = false;
                                    byte[] wlan3 = new byte[0];
                                    // Repeats the second-generation pattern with "wl3" for the
                                    // shared WLAN image. Family keys must not repeat between the
                                    // two lists, because both use the same map.
                                    foreach (GSFirmwareThird fw in GlobalVariables.ThirdGenFW)
                                    {
                                        if (!wlan3Saved)
                                        {
                                            if (!httpClient.Get(fw.WLANFlashURL, out wlan3, out message))
                                            {
                                                SetResultAndEnd(false, message);
                                                break;
                                            }
                                            tempFilesPaths.Add("wl3", Path.GetTempFileName());
                                            wlan3Saved = true;
                                        }
                                        File.WriteAllBytes(tempFilesPaths["wl3"], wlan3);

                                        if (!httpClient.Get(fw.FlashURL, out file, out message))
                                        {
                                            SetResultAndEnd(false, message);
                                            break;
                                        }
                                        tempFilesPaths.Add(fw.Family.ToString(), Path.GetTempFileName());
                                        File.WriteAllBytes(tempFilesPaths[fw.Family.ToString()], file);
                                    }
                                    if (hasEnded)
                                        break;
                                    step++;
                                }
                            }
                        }
                    }
                    break;

                // Maps each temp key back to a destination in the firmware folder, named after the
                // last path segment of its source URL. For example, a URL ending "/fw/run0.bin" is
                // saved as "run0.bin", and an existing file of that name is replaced.
                case 4:
                    // Copy temp files into final folder
                    foreach (string key in tempFilesPaths.Keys)
                    {
                        string destinyFilePath = "";
                        // Calculate final file path and name
                        Uri uri0 = new Uri(GlobalVariables.ConfigFW.Flash0URL);
                        Uri uri1 = new Uri(GlobalVariables.ConfigFW.Flash1URL);
                        string file0Name = Path.GetFileName(uri0.AbsolutePath);
                        string file1Name = Path.GetFileName(uri1.AbsolutePath);

                        switch (key)
                        {
                            case "infoxml":
                                destinyFilePath = Path.Combine(GlobalVariables.GSFirmwares, "info.xml");
                                break;

                            case "r0":
                                destinyFilePath = Path.Combine(GlobalVariables.GSFirmwares, Path.GetFileName(new Uri(GlobalVariables.RuntimeFW.Flash0URL).AbsolutePath));
                                break;

                            case "r1":
                                destinyFilePath = Path.Combine(GlobalVariables.GSFirmwares, Path.GetFileName(new Uri(GlobalVariables.RuntimeFW.Flash1URL).AbsolutePath));
                                break;

                            case "c0":
                                destinyFilePath = Path.Combine(GlobalVariables.GSFirmwares, Path.GetFileName(new Uri(GlobalVariables.ConfigFW.Flash0URL).AbsolutePath));
                                break;

                            case "c1":
                                destinyFilePath = Path.Combine(GlobalVariables.GSFirmwares, Path.GetFileName(new Uri(GlobalVariables.ConfigFW.Flash1URL).AbsolutePath));
                                break;

                            case "wl2":
                                // The name comes from the first second-generation entry, the same
                                // entry whose WLAN URL was downloaded in step 3.
                                destinyFilePath = Path.Combine(GlobalVariables.GSFirmwares, Path.GetFileName(new Uri(GlobalVariables.SecondGenFW[0].WLANFlashURL).AbsolutePath));
                                break;

                            case "wl3":
                                destinyFilePath = Path.Combine(GlobalVariables.GSFirmwares, Path.GetFileName(new Uri(GlobalVariables.ThirdGenFW[0].WLANFlashURL).AbsolutePath));
                                break;

                            // Remaining keys are family numbers. The second-generation list is
                            // searched first, and a match ends the case; otherwise the
                            // third-generation list is tried. A key found in neither gets an empty
                            // path and is not copied.
                            default:
                                bool foundKey = false;
                                foreach (GSFirmwareSecond fw in GlobalVariables.SecondGenFW)
                                {
                                    if (key == fw.Family.ToString())
                                    {
                                        destinyFilePath = Path.Combine(GlobalVariables.GSFirmwares, Path.GetFileName(new Uri(fw.FlashURL).AbsolutePath));
                                        foundKey = true;
                                        break;
                                    }
                                }
                                if (!foundKey) destinyFilePath = "";
                                else break;

                                foreach (GSFirmwareThird fw in GlobalVariables.ThirdGenFW)
                                {
                                    if (key == fw.Family.ToString())
                                    {
                                        destinyFilePath = Path.Combine(GlobalVariables.GSFirmwares, Path.GetFileName(new Uri(fw.FlashURL).AbsolutePath));
                                        foundKey = true;
                                        break;
                                    }
                                }
                                if (!foundKey) destinyFilePath = "";
                                break;
                        }

                        if (destinyFilePath != "")
                        {
                            // Remove file
                            if (File.Exists(destinyFilePath)) File.Delete(destinyFilePath);

                            // Save file
                            File.Copy(tempFilesPaths[key], destinyFilePath);
                        }
                    }
                    step++;
                    break;

                // Temp files are removed only after every copy in step 4 has finished. The cleanup
                // call below then finds an empty map.
                case 5:
                    // Delete temp files
                    DeleteTempFiles();

                    // Finish
                    resultOk = true;
                    hasEnded = true;
                    break;

                default:
                    break;
            }

            // An operation that ended early leaves no temp files either
            if (hasEnded)
                DeleteTempFiles();

            if (step > 5) progressPercent = 100;
            else progressPercent = step * 100 / 5;

            // Steps 1 and 2 report resource texts text092 and text093 as the operation label;
            // other steps report an empty string.
            if (step == 1) progressOperation = Resources.text092;
            else if (step == 2) progressOperation = Resources.text093;

            return hasEnded;
        }

        /// <summary>
        /// Catalogue path in which steps 0, 7 and 8 run once, while steps 1 to 6 repeat for each
        /// family in lstFam, step 6 sending the loop back to step 1. Progress is step*100/8 with
        /// integer division, so for each family it climbs from 12 to 75 percent and then falls
        /// back. For example, step 3 gives 37.
        /// </summary>
        private bool DoStepCatalogue(out int progressPercent, out string progressOperation)
        {
            progressOperation = "";
            try
            {
                switch (step)
                {
                    case 0:
                        // Just to create a delay to disable controls that initiated this
                        indexCatalogue = 0;
                        step++;
                        break;

                    // Posts field "i" with the family id in decimal and keeps the reply in a temp
                    // file for TryParseInfoJsonFile. It then stamps the family id onto the parsed
                    // catalogue and checks it. Any failure ends the whole update, not just this
                    // family.
                    case 1:
                        // Get new .INFO
                        if (!httpClient.Post(catalogueUrl + "info", new NameValueCollection() { { "i", lstFam[indexCatalogue].ToString() } }, out file, out resultMessage))
                        {
                            SetResultAndEnd(false, resultMessage);
                        }
                        else
                        {
                            string key = buildInfoKey(lstFam[indexCatalogue]);
                            tempFilesPaths.Add(key, Path.GetTempFileName());
                            File.WriteAllBytes(tempFilesPaths[key], file);
                            if (!CatalogueOperations.TryParseInfoJsonFile(tempFilesPaths[key], true, out newCtlg, out resultMessage))
                            {
                                SetResultAndEnd(false, resultMessage);
                            }
                            else
                            {
                                newCtlg.setFamilyID(lstFam[indexCatalogue]);
                                if (!newCtlg.Check(out resultMessage, false))
                                {
                                    resultMessage = string.Format("Error checking 'info' file from {0} for family {1}:\n{2}", catalogueUrl, lstFam[indexCatalogue], resultMessage);
                                    SetResultAndEnd(false, resultMessage);
                                }
                                else step++;
                            }
                        }
                        break;

                    case 2:
                        // Compare new to current Catalogue (if available)
                        // Determine if new PIC, SCL or ICL must be retrieved
                        newPicVersion = false;
                        newPicUrl = false;
                        newSubfamiliesHash = false;
                        currCtlg = null;
                        GlobalVariables.CatalogueMap.TryGetValue(lstFam[indexCatalogue], out currCtlg);
                        if (currCtlg != null)
                        {
                            // Compare to existing PIC
                            if (!currCtlg.family.picUrl.Equals(newCtlg.family.picUrl)) newPicUrl = true;
                            if (!currCtlg.family.picVersion.Equals(newCtlg.family.picVersion)) newPicVersion = true;

                            // Compare to existing subfamilies
                            // check top hash only, since every sub-family has a distinct hash and all hashs are part of the top hash
                            if (!currCtlg.family.hash.Equals(newCtlg.family.hash)) newSubfamiliesHash = true;
                        }
                        else
                        {
                            newPicUrl = true;
                            newPicVersion = true;
                            newSubfamiliesHash = true;
                        }
                        step++;
                        break;

                    case 3:
                        // Retrieve new PIC if available
                        if (newPicUrl || newPicVersion)
                        {
                            // A new catalogue whose picVersionAsInt is 0 downloads no image even
                            // when the flags are set. Step 5 still runs, because the flags are
                            // true.
                            if (newCtlg.family.picVersionAsInt != 0)
                            {
                                if (httpClient.Get(newCtlg.family.picUrl, out file, out resultMessage))
                                {
                                    string key = buildPicKey(lstFam[indexCatalogue]);
                                    tempFilesPaths.Add(key, Path.GetTempFileName());
                                    File.WriteAllBytes(tempFilesPaths[key], file);
                                }
                                else
                                {
                                    SetResultAndEnd(false, resultMessage);
                                    break;
                                }
                            }
                        }
                        step++;
                        break;

                    // Sub-family files are fetched only for family 0x2000; for other families a
                    // changed hash still triggers step 5 but adds no files. An entry in the new
                    // rcf list is downloaded when the current catalogue has no entry with its id,
                    // or its version or crc differs. The key is "rcf" plus the id, e.g. id 7 gives
                    // "rcf7".
                    case 4:
                        // Retrieve new subfamilies only for the 'hub' family if family hash for subfamilies has changed or no hash was available
                        if (newSubfamiliesHash && lstFam[indexCatalogue] == 0x2000)
                        {
                            foreach (RCF rcf in newCtlg.rcf)
                            {
                                // Check if this particular subfamily has a version and crc that changed
                                bool match = false;
                                bool changed = false;
                                if (currCtlg != null)
                                {
                                    foreach (RCF rcfCurrent in currCtlg.rcf)
                                    {
                                        if (rcf.id == rcfCurrent.id)
                                        {
                                            match = true;
                                            changed = (rcfCurrent.version != rcf.version) || (rcfCurrent.crc != rcf.crc);
                                            break;
                                        }
                                    }
                                }
                                else
                                {
                                    match = false;
                                    changed = true;
                                }

                                if (!match || changed)
                                {
                                    // There was a change, download new subfamily
                                    if (!httpClient.Post(catalogueUrl + "rcf", new NameValueCollection() { { "i", rcf.id.ToString() } }, out file, out resultMessage))
                                    {
                                        SetResultAndEnd(false, resultMessage);
                                        // This leaves only the rcf loop and the step still
                                        // advances. Because hasEnded is already set, the call
                                        // returns true and the final cleanup runs.
                                        break;
                                    }
                                    tempFilesPaths.Add("rcf" + rcf.id.ToString(), Path.GetTempFileName());
                                    File.WriteAllBytes(tempFilesPaths["rcf" + rcf.id.ToString()], file);
                                }
                            }
                        }
                        step++;
                        break;

                    // Copies each temp file of the current family into a folder under the store
                    // folder named by the id in four hex digits, creating the folder if needed.
                    // Keys are matched by substring: "info_0500" becomes the info json file,
                    // "pic_0500" the pic bin file, and "rcf7" keeps its key as the name. When no
                    // flag is set nothing is copied, and step 6 discards the downloaded info.
                    case 5:
                        // Copy temp files into final folder
                        if ((newPicUrl || newPicVersion) || newSubfamiliesHash)
                        {
                            updated = true;
                            foreach (string key in tempFilesPaths.Keys)
                            {
                                // Each copy resets the store folder to WMP\Catalogues under the
                                // roaming application data folder, before it is used to build the
                                // path.
                                GlobalVariables.CatalogueStoreFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\WMP\\Catalogues";
                                string tempFilePath, destinyFilePath = "";
                                string destinyFolderPath = Path.Combine(GlobalVariables.CatalogueStoreFolder, lstFam[indexCatalogue].ToString("X4"));

                                // Create family folder if not exists
                                if (!Directory.Exists(destinyFolderPath))
                                {
                                    Directory.CreateDirectory(destinyFolderPath);
                                }

                                tempFilesPaths.TryGetValue(key, out tempFilePath);

                                // Calculate final file path and name
                                if (key.Contains("info"))
                                    destinyFilePath = Path.Combine(destinyFolderPath, "info" + CatalogueOperations.GetJsonFileExtension(true));
                                else if (key.Contains("pic"))
                                    destinyFilePath = Path.Combine(destinyFolderPath, "pic" + CatalogueOperations.GetBinFileExtension(false));
                                else if (key.Contains("rcf"))
                                    destinyFilePath = Path.Combine(destinyFolderPath, key + CatalogueOperations.GetJsonFileExtension(true));

                                // Remove file
                                if (File.Exists(destinyFilePath)) File.Delete(destinyFilePath);

                                // Save file
                                File.Copy(tempFilePath, destinyFilePath);
                            }
                        }
                        step++;
                        break;

                    case 6:
                        // Delete temp files
                        DeleteTempFiles();

                        // Clearing the map between families keeps step 5 from copying one family's
                        // files into the next family's folder. It also lets keys such as "rcf7" be
                        // added again.
                        if (indexCatalogue < lstFam.Length - 1)
                        {
                            // Continue with next family
                            indexCatalogue++;
                            step = 1;
                        }
                        else
                        {
                            // Exit loop
                            step++;
                        }
                        break;

                    case 7:
                        // Update family CTLG timestamps
                        GlobalVariables.CatalogueCheckForUpdateTime = DateTime.Now;
                        if (updated) GlobalVariables.CatalogueUpdateTime = DateTime.Now;
                        step++;
                        break;

                    case 8:
                        // Finish
                        resultOk = true;
                        hasEnded = true;
                        break;

                    default:
                        resultMessage = "Unexpected step!";
                        resultOk = false;
                        hasEnded = true;
                        break;
                }
            }
            catch (Exception e)
            {
                // Any exception thrown in a step ends the update with its message. The cleanup
                // below then removes any temp files still recorded.
                resultMessage = "Excepction while updating catalogue:\n" + e.Message;
                resultOk = false;
                hasEnded = true;
            }

            // An operation that ended early leaves no temp files either
            if (hasEnded)
                DeleteTempFiles();

            if (step > 8) progressPercent = 100;
            else progressPercent = step * 100 / 8;

            if (step == 1) progressOperation = Resources.text092;
            else if (step == 2) progressOperation = Resources.text093;

            return hasEnded;
        }

        /// <summary>
        /// Deletes each recorded temp file that still exists and empties the map, so calling it
        /// twice is harmless.
        /// </summary>
        private void DeleteTempFiles()
        {
            foreach (string path in tempFilesPaths.Values)
            {
                if (File.Exists(path)) File.Delete(path);
            }
            tempFilesPaths.Clear();
        }

        /// <summary>
        /// Dispatches on the flag fixed at construction. Both paths share step, tempFilesPaths and
        /// the result fields.
        /// </summary>
        public override bool DoStep(out int progressPercent, out string progressOperation)
        {
            if (gsFirmware) return DoStepGsFirmware(out progressPercent, out progressOperation);
            else return DoStepCatalogue(out progressPercent, out progressOperation);
        }
    }
}
