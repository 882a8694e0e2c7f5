/*
 * Holds the text log pane's lines and the commands that act on them. Each string assigned to Log
 * is filtered for ping and pong traffic, added to LogLines on the UI dispatcher, and announced
 * through PropertyChanged together with an auto-scroll flag the view watches. Copy and export join
 * every line, each followed by a newline, and clear empties the collection. The send console is
 * visible only in debug mode and forwards its text to the shared workspace's send command.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using TALTEVAN.APIInteraction;
using System.ComponentModel;
using Microsoft.Win32;
using System.IO;
using System.Text;
using System.Windows.Automation.Peers;

namespace TALTEVAN
{
    internal class ASCIILogsViewModel : ToolViewModel, INotifyPropertyChanged
    {
        #region coordinadores
        public event PropertyChangedEventHandler PropertyChanged; 
        protected virtual void OnPropertyChanged(string propertyName = null)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion

        // Background Worker
        private BackgroundWorker LogBuilder;
       
        // Commands
        private RelayCommand _logCopy = null;
        private RelayCommand _logExport = null;
        private RelayCommand _logClear = null;
        private RelayCommand _sendCommand = null;
        bool dbgMode;

        // ToolContentId
        public new const string ToolContentId = "ASCIILogsTool";

        // Bindings
        public bool LogAutoScroll { get; set; } // to detect LOG_AUTOSCROLL_CHECKBOX is activated
        public bool EnablePingPong { get; set; }
        public bool LogAutoScroll_LogChanged { get; set; } // a notifier for LOG_AUTOSCROLL_CHECKBOX and LOG_LINES_LISTBOX
       
        ObservableCollection<string> _logLines;

        public ObservableCollection<string> LogLines
        {
            get { return _logLines; }
        }

        public string Log
        {
            set
            {
                // Any line that contains PING or PONG anywhere is dropped unless EnablePingPong is
                // set. The check runs before the auto-scroll flag or the collection is touched.
                if ((value.Contains("PING") || value.Contains("PONG")) && !EnablePingPong) return;
                if (LogAutoScroll)
                {
                    // force binding to automatically scroll list box when user has previously
                    // pressed the stop button
                    LogAutoScroll_LogChanged = false;
                    OnPropertyChanged("LogAutoScroll_LogChanged");
                    LogAutoScroll_LogChanged = true;
                    OnPropertyChanged("LogAutoScroll_LogChanged");
                }
                else LogAutoScroll_LogChanged = false;

                // When auto-scroll is off this raises the false value. When it is on, true is
                // raised a third time.
                OnPropertyChanged("LogAutoScroll_LogChanged");

                // Invoke blocks the calling thread until the line is added on the UI thread. This
                // lets Log be set from background threads while the lines keep their arrival
                // order.
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    _logLines.Add(value);
                }));
                OnPropertyChanged("LogLines");
            }
        }
        /// <summary>
        /// Unlike the Log setter, this touches the collection without the dispatcher, so it runs on
        /// whatever thread calls it.
        /// </summary>
        public void clearLog()
        {
            _logLines.Clear();
            OnPropertyChanged("LogLines");
        }
        // Constructor
        public ASCIILogsViewModel(bool _dbgMode) : base("ASCII Logs")
        {
            LogAutoScroll = true;
            ContentId = ToolContentId;
            System.Windows.Media.Imaging.BitmapImage bi3 = new System.Windows.Media.Imaging.BitmapImage();

            // BitmapImage.UriSource must be in a BeginInit/EndInit block.
            bi3.BeginInit();
            bi3.UriSource = new Uri("pack://application:,,,/Resources/Images/property-blue.png");
            bi3.EndInit(); 
            IconSource = bi3;
            dbgMode = _dbgMode;

            // Log and clearLog both use this collection, so it is created before the constructor
            // returns.
            _logLines = new ObservableCollection<string>();
        }

        private void OnLogCopy(object parameter)
        {
            // AppendLine puts a newline after every entry, including the last one. An empty log
            // produces an empty string.
            StringBuilder sb = new StringBuilder();
            foreach (string s in LogLines)
            {
                sb.AppendLine(s);
            }
            Clipboard.Clear();
            Clipboard.SetText(sb.ToString());
        }

        public ICommand LogCopy
        {
            get
            {
                if (_logCopy == null)
                    _logCopy = new RelayCommand((p) => OnLogCopy(p));

                return _logCopy;
            }
        }

        private void OnLogExport(object parameter)
        {
            StringBuilder sb = new StringBuilder();
            foreach (string s in LogLines)
            {
                sb.AppendLine(s);
            }

            Stream myStream = null;

            SaveFileDialog saveFileDialog1 = new SaveFileDialog();

            saveFileDialog1.Filter = "LOG file (*.log)|*.log| All Files (*.*)|*.*";
          

            // ShowDialog returns true only when a file name was confirmed. On cancel nothing is
            // written.
            if (saveFileDialog1.ShowDialog() == true)
            {
                try
                {
                    // WriteAllText replaces any existing file. I/O and permission errors are shown
                    // in a message box instead of propagating.
                    File.WriteAllText(saveFileDialog1.FileName, sb.ToString());
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error: " + ex.Message);
                }
            }
        }

        public ICommand LogExport
        {
            get
            {
                if (_logExport == null)
                    _logExport = new RelayCommand((p) => OnLogExport(p));

                return _logExport;
            }
        }

        private void OnLogClear(object parameter)
        {
            clearLog();
        }

        public ICommand LogClear
        {
            get
            {
                if (_logClear == null)
                    _logClear = new RelayCommand((p) => OnLogClear(p));

                return _logClear;
            }
        }

        public Visibility SendConsoleVisible
        {
            get
            {
                // Hidden keeps the console's layout space while it is invisible, unlike Collapsed.
                return dbgMode ? Visibility.Visible : Visibility.Hidden;
            }           
        }


        private void OnSendCommand(object parameter)
        {
            // Goes through the workspace singleton, which sends the text to the device list's
            // active device and reports a failed send.
            Workspace.This.SendCommand.Execute(parameter);
        }

        public ICommand SendCommand
        {
            get
            {
                if (_sendCommand == null)
                    _sendCommand = new RelayCommand((p) => OnSendCommand(p));

                return _sendCommand;
            }
        }
    }
}
