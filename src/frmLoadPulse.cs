/*
 * Checks an IR pulse stored as Base64 text in a file, without talking to a device. Load reads the
 * whole chosen file into the text box; Check decodes that text and sends the bytes to
 * IRRecognizer.IrRecognize in non-autolearn mode with a fixed version, then lists the returned RCF
 * ids with the prioritized one marked. Results are only displayed; nothing is sent or returned
 * from this window.
 */
using System;
using System.Windows;
using Microsoft.Win32;
using Jalvirix.IRRecognition;



namespace TALTEVAN
{
    /// <summary>
    /// Lógica de interacción para frmLoadPulse.xaml
    /// </summary>
    public partial class frmLoadPulse : Window
    {
        public string ip;

        public frmLoadPulse()
        {
            InitializeComponent();
        }

        private void b_loadPulse_Click(object sender, RoutedEventArgs e)
        {
            // The box is cleared before the dialog, so cancelling leaves it empty.
            tb_pulse.Text = "";
            OpenFileDialog openFile = new OpenFileDialog();
            if (openFile.ShowDialog() == true)
                tb_pulse.Text = System.IO.File.ReadAllText(openFile.FileName);
            // Check is enabled whether or not a file was actually chosen.
            b_check.IsEnabled = true;
        }

        private void b_check_Click(object sender, RoutedEventArgs e)
            {
           

            // The whole text box is decoded; Convert.FromBase64String ignores white-space
            // characters, so a trailing newline from the file is tolerated.
            byte[] irPulseArray = fromBase64ToByteArray(tb_pulse.Text);
            // Cleared before any check, so invalid input leaves the list empty rather than showing
            // earlier results.
            lb_rcf.Items.Clear();
            if (irPulseArray != null)
            {
                IRRecognizer.IrRecognizerError irRecognizerError = IRRecognizer.IrRecognizerError.NoError;

                // Go and check the IR pule
                processResultElement_t[] results = IRRecognizer.IrRecognize(
                                                                    irPulseArray,
                                                                    "SYVAVIO-WMP-CONFIG/CLIENT_ID:1.0.2",
                                                                    out irRecognizerError,
                                                                    false,  // not autolearn
                                                                    "1.0");

                // Check errors
                switch (irRecognizerError)
                {
                    // Other error values show no message and the results are still listed.
                    case IRRecognizer.IrRecognizerError.BadRequest:
                        // Bad-request. Probably bad-formed input data
                        MessageBox.Show("Bad Request (400). Please, check that input pulse is in the correct format");
                        break;
                    case IRRecognizer.IrRecognizerError.ErrorConnectingToServer:
                        MessageBox.Show("Error connecting to server. Check your Internet connection");
                        break;
                }
                // Get the preferred RCF if output is complete
                int winnerPosition = 0;
                ushort priorizedOption = 0;
                // Fills priorizedOption with the preferred RCF id used to mark the list entry.
                int appendLogsOutputType = IRRecognizer.applyPriorities(
                                                        results,
                                                        ref winnerPosition,
                                                        ref priorizedOption);



                // Parse the results
                SetResultsInListBox(results, priorizedOption);
            }
        }


        /// <summary>
        /// Same "RCF&lt;id&gt;" format as the auto-learn window; the recommended tag appears only
        /// when there is more than one result.
        /// </summary>
        private void SetResultsInListBox(processResultElement_t[] results, ushort priorized)
        {
            if (results.Length > 0)
            {
                foreach (var item in results)
                {
                    String temp = "RCF" + (item.rcfId).ToString();
                    if (item.rcfId == priorized && results.Length > 1)
                        temp += " (recommended)";
                    lb_rcf.Items.Add(temp);
                }
            }
        }

        /// <summary>
        /// Returns null instead of throwing when the text is not valid Base64, which makes Check
        /// skip recognition.
        /// </summary>
        private byte[] fromBase64ToByteArray(string b64)
        {
            try
            {
                byte[] bytes = Convert.FromBase64String(b64);
                return bytes;
            }
            catch
            {
                return null;
            }
        }


        private void b_close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
