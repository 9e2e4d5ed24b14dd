using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace S2309_DATA_PANEL
{
    /// <summary>
    /// Interaction logic for PlotUserControl.xaml
    /// </summary>
    public partial class PlotUserControl : UserControl
    {
        public PlotUserControl()
        {
            InitializeComponent();

            // The worker starts on Loaded rather than in the constructor. Loaded can fire more
            // than once; only the first starts the thread, which lives until the process ends.
            this.Loaded += (s, e) =>
            {
                if (DataWorkerThread != null) return;
                DataWorkerThread = new Thread(DataWorker);
                DataWorkerThread.IsBackground = true;
                DataWorkerThread.Start();
            };
        }

        private Thread DataWorkerThread;

        public void DataWorker()
        {
            var processArincWordsTime = DateTime.Now;
            var updateWordList = DateTime.Now;
            try
            {
                // Both timers are reset when their interval passes, but no work is done on either
                // interval yet.
                while (true) //worker threads live until they are aborted
                {
                    Thread.Sleep((int)S2309_DATA_PANEL.Properties.Settings.Default.INTERFACE_IDLE_MS);

                    if (DateTime.Now.Subtract(processArincWordsTime).TotalMilliseconds > Properties.Settings.Default.PARAMETER_PROCESS_RATE)
                    {
                        processArincWordsTime = DateTime.Now;
                    }

                    if (DateTime.Now.Subtract(updateWordList).TotalMilliseconds > 5000) //this should be slower than the A429 worker
                    {
                        updateWordList = DateTime.Now;
                    }
                }
            }
            catch (Exception E)
            {
                System.Windows.MessageBox.Show("data worker error with U2004 Server" + "\n" + E.Message);
            }
        }
    }
}
