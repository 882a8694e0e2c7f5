using System;
using System.Windows;
using System.Windows.Threading;

namespace TALTEVAN.APIInteraction
{
    /// <summary>
    /// Modal progress window: runs the operation one step per timer tick until DoStep reports the
    /// end, then closes; closing it by hand stops the steps. The caller reads the result from the operation.
    /// </summary>
    public partial class UpdateCatalogueWindow : Window
    {
        private readonly LongExecutionOperation operation;
        private readonly DispatcherTimer timer;

        public UpdateCatalogueWindow(LongExecutionOperation op)
        {
            InitializeComponent();
            operation = op;
            Title = op.name;
            l_name.Content = op.name;
            timer = new DispatcherTimer();
            timer.Interval = TimeSpan.FromMilliseconds(10);
            timer.Tick += timer_Tick;
            Closed += (sender, e) => timer.Stop();
            timer.Start();
        }

        private void timer_Tick(object sender, EventArgs e)
        {
            int progressPercent;
            string progressOperation;
            bool ended = operation.DoStep(out progressPercent, out progressOperation);
            pb_progress.Value = progressPercent;
            l_operation.Content = progressOperation;
            if (ended)
            {
                timer.Stop();
                Close();
            }
        }
    }
}
