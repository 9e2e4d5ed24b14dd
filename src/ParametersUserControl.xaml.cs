/*
 * Shows shared-memory parameters in a grid. The constructor creates a view model and starts a
 * background worker that, every PARAMETER_PROCESS_RATE ms, asks each bound parameter to refresh
 * and, every five seconds, adds a BoundParameter for any shared-memory parameter not yet bound.
 * Each BoundParameter wraps one MemoryParameter, reads its fields live, and raises a change notice
 * for ValueString only when the text differs from the last one seen or the user writes a new
 * value.
 */
using S2309_DATA_PANEL.Properties;
using static S2309_DATA_PANEL.SharedMemory;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace S2309_DATA_PANEL
{
    /// <summary>
    /// Interaction logic for ParametersUserControl.xaml
    /// </summary>
    public partial class ParametersUserControl : UserControl
    {
        public ParametersUserControl()
        {
            InitializeComponent();

            ViewModel = new ParametersViewModel();

            this.DataContext = ViewModel;

            DataWorkerThread = new Thread(DataWorker);
            DataWorkerThread.IsBackground = true;
            DataWorkerThread.Start();
        }

        public ParametersViewModel ViewModel { get; set; }
        private Thread DataWorkerThread;

        public void DataWorker()
        {
            var updateTime = DateTime.Now;
            var gridUpdateTime = DateTime.Now;
            try
            {
                while (true)
                {
                    Thread.Sleep((int)S2309_DATA_PANEL.Properties.Settings.Default.INTERFACE_IDLE_MS);

                    if (DateTime.Now.Subtract(updateTime).TotalMilliseconds > Properties.Settings.Default.PARAMETER_PROCESS_RATE)
                    {
                        updateTime = DateTime.Now;

                        foreach (var bPar in ViewModel.BoundParameters)
                            bPar.Update();
                    }

                    if (DateTime.Now.Subtract(gridUpdateTime).TotalMilliseconds > 5000)
                    {
                        gridUpdateTime = DateTime.Now;

                        // Only a count mismatch triggers the scan, and the scan only adds entries;
                        // it repeats every five seconds while the counts differ.
                        if (((App)App.Current).AppSharedMemory.MemoryParameters.Count != ViewModel.BoundParameters.Count())
                        {
                            // The collection is bound to the grid, so additions run on its
                            // dispatcher; the shared list is copied with ToList before the loop.
                            ParametersDataGrid.Dispatcher.Invoke(() =>
                            {
                                foreach (var iPar in ((App)App.Current).AppSharedMemory.MemoryParameters.ToList())
                                {
                                    // Matching compares the wrapped parameter with ==, so a
                                    // parameter already bound is not added again.
                                    if (!ViewModel.BoundParameters.Any(pred => pred.Parameter == iPar))
                                        ViewModel.BoundParameters.Add(new ParametersViewModel.BoundParameter(iPar));
                                }
                            });
                        }
                    }
                }
            }
            catch (Exception E)
            {
                System.Windows.MessageBox.Show("data worker error with U2004 Server" + "\n" + E.Message);
            }
        }

        public class ParametersViewModel : INotifyPropertyChanged
        {
            public ParametersViewModel()
            {
                BoundParameters = new ObservableCollection<BoundParameter>();
            }

            public ObservableCollection<BoundParameter> BoundParameters { get; set; }

            public event PropertyChangedEventHandler PropertyChanged;
            public void NotifyPropertyChange(String propertyName)
            {
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }

            public class BoundParameter : INotifyPropertyChanged
            {
                /// <summary>
                /// Last value text passed on to the view; Update compares against it so an
                /// unchanged value raises no notice.
                /// </summary>
                private string valueString = "";

                public BoundParameter(MemoryParameter par)
                {
                    Parameter = par;
                }

                public MemoryParameter Parameter { get; set; }
                /// <summary>
                /// Runs on the worker thread; PropertyChanged is raised there when the value text
                /// has changed since the last Update or set.
                /// </summary>
                public void Update()
                {
                    if (this.valueString != Parameter.ValueString)
                    {
                        this.valueString = Parameter.ValueString;
                        NotifyPropertyChange("ValueString");
                    }
                }

                /// <summary>
                /// These setters ignore the value, so grid edits to index, name or units have no
                /// effect; only ValueString writes back.
                /// </summary>
                public Int32 Index { get { return Parameter.Memory.Index; } set { } }
                public String Name { get { return Parameter.Name; } set { } }
                /// <summary>
                /// Setting writes the text into the shared parameter with the current time, then
                /// caches the parameter's resulting text, so the next Update sees no change and the
                /// view shows what the parameter now holds.
                /// </summary>
                public String ValueString { get { return Parameter.ValueString; } set { Parameter.SetMemoryParameterValueString("<p>", value, DateTimeOffset.Now); this.valueString = Parameter.ValueString; NotifyPropertyChange("ValueString"); } }
                public String Units { get { return Parameter.Units; } set { } }

                public event PropertyChangedEventHandler PropertyChanged;
                public void NotifyPropertyChange(String propertyName)
                {
                    if (PropertyChanged != null)
                        PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
                }
            }
        }

        private void ParametersDataGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {              
        }
        private void ParametersDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        private void ParametersDataGrid_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {

        }
    }
}
