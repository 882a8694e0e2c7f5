/*
 * Puts the active device's Tag into auto-learn mode and takes over its InsertLog command, so each
 * reply string from the device reaches OnParseResponse instead of the previous handler. Replies
 * drive a two-step state: an ACK sets isWaitingStream, then an "LRN:OK:" reply has its third
 * colon-separated field decoded from Base64, shown, and passed to IRRecognizer.IrRecognize, whose
 * RCF ids fill the list box with the prioritized one marked. The InsertLog command saved at
 * construction is put back on Stop, on an LRN:ERR reply, on Send RCF and on closing. Send RCF
 * stores the chosen number in the public rcfToSend and sets sendRCF before closing.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using System.IO;
using Jalvirix.IRRecognition;


namespace TALTEVAN
{
    public partial class frmAutoLearn : Window
    {
        /// <summary>
        /// Set once in the constructor; its Tag is switched into and out of auto-learn mode and has
        /// its InsertLog command swapped.
        /// </summary>
        private Device activeDevice;
        /// <summary>
        /// True only between the first ACK and the LRN result, so replies arriving before an ACK
        /// are dropped.
        /// </summary>
        private bool isWaitingStream;
        /// <summary>
        /// The Tag's InsertLog command at window creation, restored whenever this window stops
        /// listening.
        /// </summary>
        private ICommand oldCommand;
        /// <summary>
        /// Set only by Send RCF, together with rcfToSend.
        /// </summary>
        public bool sendRCF;
        public int rcfToSend;

        public frmAutoLearn(Device _activeDevice)
        {
            activeDevice = _activeDevice;
            InitializeComponent();
            // Captured before StartDiscovering replaces InsertLog; otherwise every restore would
            // put back this window's own command.
            oldCommand = activeDevice.Tag.InsertLog;
        }

        private void button_Click(object sender, RoutedEventArgs e)
        {
            StartDiscovering();
        }

        private void b_stop_Click(object sender, RoutedEventArgs e)
        {
            isWaitingStream = false;
            b_learn.IsEnabled = true;
            b_stop.IsEnabled = false;
            activeDevice.Tag.StopAutoLearnMode();
            activeDevice.Tag.InsertLog = oldCommand;
        }

        private void StartDiscovering()
        {
            // Clean results
            lb_rcf.Items.Clear();
            tb_pulse.Text = "";
            b_savePulse.IsEnabled = false;

            // Configure the device for autolearning mode and call the OnparseResponse command
            // when a message is processed
            activeDevice.Tag.SetAutoLearnMode();
            // From here on every reply the Tag logs is routed to OnParseResponse.
            activeDevice.Tag.InsertLog = InsertLogCommand;
            b_learn.IsEnabled = false;
            b_stop.IsEnabled = true;
            // The list was just cleared, so there is nothing to send until a new selection is
            // made.
            b_sendRCF.IsEnabled = false;
        }

        private RelayCommand _parseRx = null;
        public ICommand InsertLogCommand
        {
            get
            {
                // Created lazily once, so repeated StartDiscovering calls assign the same
                // RelayCommand instance.
                if (_parseRx == null)
                    _parseRx = new RelayCommand(p => OnParseResponse(p));
                return _parseRx;
            }
        }

        // This function is triggered when a new reply from the device is received
        private void OnParseResponse(object parameter)
        {
            // The command parameter is taken to be the reply text; a non-string parameter makes
            // this cast throw.
            string receivedMessage = (string)parameter;

            // Check if is waiting and has a device response IRON:ON... 
            if ((isWaitingStream == false) && (receivedMessage.Contains("ACK")))
            {  // if the message is an ACK it means that is the first response, so go into waiting state flow
                if (receivedMessage.Contains("ACK"))
                    isWaitingStream = true;          // wait IRSTREAM
            }
            else
            {   // we're waiting an IR pulse
                // An ACK received while already waiting also lands here and matches neither LRN
                // branch, so it is ignored.
                if (isWaitingStream == true)
                {
                    if (receivedMessage.Contains("LRN:OK:"))
                    {
                        GetResponseResults(receivedMessage);
                        SetControlsDiscovering(false);
                        isWaitingStream = false;
                    }
                    else if (receivedMessage.Contains("LRN:ERR"))
                    {
                        // Error receiving
                        tb_pulse.Text = receivedMessage;
                        SetControlsDiscovering(false);
                        isWaitingStream = false;
                        activeDevice.Tag.InsertLog = oldCommand;
                    }
                }
            }
        }


        // IR pulse has been received, so check it!
        private void GetResponseResults(string message)
        {
            // Takes the text between the second and third colons; for "LRN:OK:xyz:more" this gives
            // "xyz" and drops the rest.
            string base64Code = message.Split(':')[2];
            byte[] irPulseArray = fromBase64ToByteArray(base64Code);
            tb_pulse.Text = base64Code;
            // Save is enabled even when decoding fails, so the raw text can still be written to a
            // file.
            b_savePulse.IsEnabled = true;
            // Null means the field was not valid Base64; then no recognition runs and the list
            // stays empty.
            if (irPulseArray != null)
            {
                // Go and check the IR pule
                IRRecognizer.IrRecognizerError irRecognizerError = IRRecognizer.IrRecognizerError.NoError;
                // Passes true and the device's PICFWVersion, unlike the file-based check, which
                // passes false and "1.0".
                processResultElement_t[] results = IRRecognizer.IrRecognize(
                                                                    irPulseArray,
                                                                    "SYVAVIO-WMP-CONFIG/CLIENT_ID:1.0.2",
                                                                    out irRecognizerError,
                                                                    true,  // Autolearn
                                                                    activeDevice.Tag.PICFWVersion);

                // Check errors
                switch (irRecognizerError)
                {
                    // Error values other than these two show no message, and the results are still
                    // processed.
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
                // Writes the preferred RCF id into priorizedOption, which SetResultsInListBox uses
                // to mark the recommendation.
                int appendLogsOutputType = IRRecognizer.applyPriorities(
                                                        results,
                                                        ref winnerPosition,
                                                        ref priorizedOption);

                // Parse the results
                SetResultsInListBox(results, priorizedOption);
            }
        }

        private void SetControlsDiscovering(bool isDiscovering)
        {
            if (isDiscovering)
            {
                b_stop.IsEnabled = true;
                b_learn.IsEnabled = false;
            }
            else
            {
                b_stop.IsEnabled = false;
                b_learn.IsEnabled = true;
            }
        }

        /// <summary>
        /// For results with ids 5 and 12 and priorized 12 the list shows "RCF5" and "RCF12
        /// (recommended)"; a single result is never marked.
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
        /// Any decoding exception is swallowed and reported as null, which callers check before
        /// recognizing.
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

        private void lb_rcf_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (lb_rcf.SelectedIndex != -1)
                b_sendRCF.IsEnabled = true;
        }

        private void b_sendRCF_Click(object sender, RoutedEventArgs e)
        {
            // Relies on the "RCF<id>" format from SetResultsInListBox: "RCF12 (recommended)"
            // splits on the space to "RCF12", and Substring(3) yields "12", parsed as 12.
            String selectedItem = (lb_rcf.SelectedItem as string).Split(' ')[0];
            rcfToSend = Convert.ToInt32(selectedItem.Substring(3, selectedItem.Length - 3));
            sendRCF = true;
            activeDevice.Tag.InsertLog = oldCommand;        // restore behavior
            Close();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // This also runs after Send RCF closes the window. Assigning the same command again
            // has no further effect. A learn still running is stopped, as Stop does.
            if (b_stop.IsEnabled)
                activeDevice.Tag.StopAutoLearnMode();
            activeDevice.Tag.InsertLog = oldCommand;        // restore behavior after closing popup       
        }

        private void b_savePulseClick(object sender, RoutedEventArgs e)
        {
            SaveFileDialog saveFile = new SaveFileDialog();
            if (saveFile.ShowDialog() == true)
            {
                // Appends rather than overwrites, so choosing an existing file adds the pulse text
                // to its end with no separator.
                System.IO.File.AppendAllText(saveFile.FileName, tb_pulse.Text);
            }
        }

    }
}
