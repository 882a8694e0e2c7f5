/*
 * Replaces the installed catalogue with a stored catalogue image. A static entry point builds the
 * operation and shows it in a modal UpdateCatalogueWindow that is given the operation. After the
 * window closes, it optionally reports resultOk and resultMessage in a message box. DoStep
 * advances one stage per call: pick or import the image, clear the store folder, decompress the
 * image into it, set both catalogue timestamps, then finish. Any exception ends the operation with
 * a failure message.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using TALTEVAN.Properties;

namespace TALTEVAN.APIInteraction
{
    public class RestoreCatalogue : LongExecutionOperation
    {
        private readonly Window owner;
        private string catalogueImageFilePath;

        /// <summary>
        /// Imports the given file into the images folder under a free name, then restores from that
        /// copy.
        /// </summary>
        public static bool DoRestoreCatalogueFromFile(Window owner, string catalogueImageFilePath, bool dontPromptResult = false)
        {
            return DoRestoreCatalogue(owner, catalogueImageFilePath, dontPromptResult);
        }

        /// <summary>
        /// Passes no path, so the newest image already in the images folder is used.
        /// </summary>
        public static bool DoRestoreCatalogueDefault(Window owner, bool dontPromptResult = false)
        {
            return DoRestoreCatalogue(owner, null, dontPromptResult);
        }

        private static bool DoRestoreCatalogue(Window owner, string catalogueImageFilePath, bool dontPromptResult)
        {
            RestoreCatalogue restoreCtlgOp = new RestoreCatalogue(owner, catalogueImageFilePath);
            UpdateCatalogueWindow updateCatalogueWindow = new UpdateCatalogueWindow(restoreCtlgOp);
            updateCatalogueWindow.ShowDialog();
            // With dontPromptResult true no message box is shown, and only the returned value
            // reports the outcome.
            if (!dontPromptResult)
            {
                if (!restoreCtlgOp.resultOk)
                {
                    string message = restoreCtlgOp.resultMessage;
                    MessageBox.Show(owner, message, restoreCtlgOp.name, MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                {
                    string message = string.Format("{0}\n\n{1}", Resources.text058, Resources.text096);
                    MessageBox.Show(owner, message, restoreCtlgOp.name, MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            return restoreCtlgOp.resultOk;
        }

        public RestoreCatalogue(Window owner, string catalogueImageFilePath)
            : base(Resources.text095)
        {
            this.owner = owner;
            this.catalogueImageFilePath = catalogueImageFilePath;
        }

        public override bool DoStep(out int progressPercent, out string progressOperation)
        {
            progressOperation = "";
            try
            {
                switch (step)
                {
                    case 0:
                        // Just to create a delay to disable controls that initiated this
                        step++;
                        break;

                    case 1:
                        // If no catalogueImageFilePath, look for the last one
                        if (catalogueImageFilePath != null)
                        {
                            // Add new CTLG image with the same name as file
                            string catalogueImageFileName = Path.GetFileName(catalogueImageFilePath);
                            string destCatalogueImageFileNameWithPath = Path.Combine(GlobalVariables.CatalogueImagesFolder, catalogueImageFileName);
                            string path = Path.GetDirectoryName(destCatalogueImageFileNameWithPath);
                            string file = Path.GetFileNameWithoutExtension(destCatalogueImageFileNameWithPath);
                            string ext = Path.GetExtension(destCatalogueImageFileNameWithPath);
                            // Tries numbered variants of the original base name until one is free.
                            // With "ctlg.zip" and "ctlg (1).zip" present, the loop tests both, and
                            // the copy lands in "ctlg (2).zip".
                            int i = 1;
                            while (true)
                            {
                                if (!File.Exists(destCatalogueImageFileNameWithPath))
                                {
                                    break;
                                }
                                destCatalogueImageFileNameWithPath = Path.Combine(path, file + " (" + i.ToString() + ")" + ext);
                                i++;
                            }
                            File.Copy(catalogueImageFilePath, destCatalogueImageFileNameWithPath);
                            // Later steps decompress from the imported copy, not the caller's
                            // original file.
                            catalogueImageFilePath = destCatalogueImageFileNameWithPath;
                        }
                        else
                        {
                            // Chooses by file creation time in UTC, so the image added last wins
                            // even if its name sorts earlier.
                            string[] files = Directory.GetFiles(GlobalVariables.CatalogueImagesFolder);
                            // An empty images folder ends the operation here without advancing, so
                            // progress stays at 20 percent.
                            if (files.Length == 0)
                            {
                                SetResultAndEnd(false, "No restore image available!");
                                break;
                            }
                            // The latest image is the one added last
                            catalogueImageFilePath = files.OrderBy(f => File.GetCreationTimeUtc(f)).Last();
                        }

                        step++;
                        break;

                    case 2:
                        // Empty Catalogues folder
                        DirectoryInfo storeFolderInfo = new DirectoryInfo(GlobalVariables.CatalogueStoreFolder);
                        FileInfo[] files2 = storeFolderInfo.GetFiles();
                        foreach (FileInfo file in files2) file.Delete(); // doesn't remove nested folders
                        step++;
                        break;

                    case 3:
                        // Decompress CTLG
                        Compression.DecompressToDirectory(catalogueImageFilePath, GlobalVariables.CatalogueStoreFolder);
                        step++;
                        break;

                    case 4:
                        // Update timestamps
                        GlobalVariables.CatalogueCheckForUpdateTime = DateTime.MaxValue;
                        GlobalVariables.CatalogueUpdateTime = DateTime.MaxValue;
                        step++;
                        break;

                    case 5:
                        // This case is entered with step already 5, so the final call reports 100
                        // percent.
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
                resultMessage = "Excepction while restoring catalogue:\n" + e.Message;
                resultOk = false;
                hasEnded = true;
            }

            // Progress is step*100/5 with integer division, e.g. step 3 gives 60, capped at 100
            // for any step above 5.
            if (step > 5) progressPercent = 100;
            else progressPercent = step * 100 / 5;
            return hasEnded;
        }
    }
}
