/*
 * Drives one AIT ARINC 429 board with eight receive channels for the data panel. Find lists boards
 * whose serial is not marked in use in the application properties. Connect opens the board, sets
 * every channel to receive and builds one A429_PORT per channel, each with its own monitor, view
 * model and layout. A background worker started by Connect then drains every channel's monitor
 * into its view model, and on slower timers updates parameters and reconciles word lists and
 * channel speed with the UI. Disconnect aborts that worker before stopping monitors and disposing
 * the board; the "ait-" plus serial property flag stays true only while connected.
 */
using Ait.Owl429Sharp;
using Ait.Owl429Sharp.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace S2309_DATA_PANEL
{
    public class AIT_UXI_Interface : S2309_Interface
    {

        public AIT_UXI_Interface()
        {
        }

        /// <summary>
        /// Builds the instance Find returns; the board passed in is only held, and Connect replaces
        /// it with a new board created from the same serial, so the serial string is what carries
        /// over.
        /// </summary>
        public AIT_UXI_Interface(IBoard hardware, ulong serial)
        {
            Hardware_Interface = hardware;
            SerialNumber = serial.ToString();
            Handle = "AIT";

            // Starts empty and Connect fills it in order RX0 to RX7; the parameter, status, log
            // and ICD loops use this list, while DataWorker reads the eight properties directly.
            A429_PORTs = new List<A429_PORT>();
        }

        public A429_PORT A429_RX_0 { get; set; }
        public A429_PORT A429_RX_1 { get; set; }
        public A429_PORT A429_RX_2 { get; set; }
        public A429_PORT A429_RX_3 { get; set; }
        public A429_PORT A429_RX_4 { get; set; }
        public A429_PORT A429_RX_5 { get; set; }
        public A429_PORT A429_RX_6 { get; set; }
        public A429_PORT A429_RX_7 { get; set; }

        public List<A429_PORT> A429_PORTs { get; set; }

        /// <summary>
        /// Returns true once all eight ports are built and the worker is running; any exception
        /// shows a message box and returns false instead of throwing.
        /// </summary>
        public override bool Connect()
        {
            try
            {
                using (var boardFactory = BoardFactory.Local())
                {
                    Hardware_Interface = boardFactory.CreateBoard(Convert.ToUInt64(SerialNumber));
                    // Marks the serial as taken before configuration, so Find skips it; the catch
                    // below sets the flag back to false.
                    App.Current.Properties["ait-" + SerialNumber] = true;

                    // The current configuration is cloned and edited rather than changed in place,
                    // then applied by Reset; board channels are numbered 1 to 8, one above the
                    // A429Port values 0 to 7.
                    var newConfig = (BoardConfig)((IBoard)Hardware_Interface).Config.Clone();

                    for (Byte i = 1; i <= 8; i++)
                        newConfig.SetChannelDirection(i, ChannelDirection.RX);

                    ((IBoard)Hardware_Interface).Reset(newConfig);
                }

                //Index 0
                A429_RX_0 = new A429_PORT(this, A429Port.RX0, "rx0", false);
                // Each layout is registered under the port's short name right after the port is
                // built; the port constructor has already configured and started that channel's
                // monitor at high speed.
                AddNewLayout(A429_RX_0.Layout, "rx0", false);
                A429_PORTs.Add(A429_RX_0);

                //Index 1
                A429_RX_1 = new A429_PORT(this, A429Port.RX1, "rx1", false);
                AddNewLayout(A429_RX_1.Layout, "rx1", false);
                A429_PORTs.Add(A429_RX_1);

                //Index 2
                A429_RX_2 = new A429_PORT(this, A429Port.RX2, "rx2", false);
                AddNewLayout(A429_RX_2.Layout, "rx2", false);
                A429_PORTs.Add(A429_RX_2);

                //Index 3
                A429_RX_3 = new A429_PORT(this, A429Port.RX3, "rx3", false);
                AddNewLayout(A429_RX_3.Layout, "rx3", false);
                A429_PORTs.Add(A429_RX_3);

                //Index 4
                A429_RX_4 = new A429_PORT(this, A429Port.RX4, "rx4", false);
                AddNewLayout(A429_RX_4.Layout, "rx4", false);
                A429_PORTs.Add(A429_RX_4);

                //Index 5
                A429_RX_5 = new A429_PORT(this, A429Port.RX5, "rx5", false);
                AddNewLayout(A429_RX_5.Layout, "rx5", false);
                A429_PORTs.Add(A429_RX_5);

                //Index 6
                A429_RX_6 = new A429_PORT(this, A429Port.RX6, "rx6", false);
                AddNewLayout(A429_RX_6.Layout, "rx6", false);
                A429_PORTs.Add(A429_RX_6);

                //Index 7
                A429_RX_7 = new A429_PORT(this, A429Port.RX7, "rx7", false);
                AddNewLayout(A429_RX_7.Layout, "rx7", false);
                A429_PORTs.Add(A429_RX_7);

                // Gives the monitors started above a second before the worker begins reading them.
                Thread.Sleep(1000);

                // A background thread does not keep the process alive; Disconnect ends this one
                // with Abort.
                DataWorkerThread = new Thread(DataWorker);
                DataWorkerThread.IsBackground = true;
                DataWorkerThread.Start();

                return true;
            }
            catch (Exception e)
            {
                // On failure the error is shown and false is returned; any ports added before the
                // exception stay in A429_PORTs, with their monitors stopped, and the board is free
                // for the next Find.
                App.Current.Properties["ait-" + SerialNumber] = false;
                // Only ports already in the list are stopped; a port whose constructor threw was
                // never added.
                foreach (var a429 in A429_PORTs) a429.ChronologicalMonitor.Stop();
                System.Windows.MessageBox.Show("unexpected error connecting to '" + GetHardwareDescription() + "' unable to connect" + "\nerr: " + e.Message, "", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }

            return false;
        }

        private Thread DataWorkerThread;
        public override void Disconnect()
        {
            try
            {
                // Abort raises ThreadAbortException inside DataWorker, which its own catch
                // absorbs, so the abort shows no message box.
                DataWorkerThread.Abort();

                // Once the worker has ended, the monitors are stopped and the board released, so
                // the hardware is closed.
                DataWorkerThread.Join();
                foreach (var a429 in A429_PORTs) a429.ChronologicalMonitor.Stop();
                ((IBoard)Hardware_Interface).Dispose();

                // Removes the layouts Connect registered, then drops this interface from the
                // application's list; the in-use flag is cleared after the try, so that happens
                // even when a step here throws.
                RemoveLayouts();

                App.S2309.Interfaces.Remove(this);
            }
            catch (Exception E)
            {
                System.Windows.MessageBox.Show("unexpected error disconnecting '" + GetHardwareDescription() + "'" + "\nerr: " + E.Message, "", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }

            App.Current.Properties["ait-" + SerialNumber] = false;
        }

        /// <summary>
        /// Returns an empty list when any of the seven library files is missing from the working
        /// directory, or when enumeration throws, in which case a message box is shown first.
        /// </summary>
        public override List<object> Find()
        {
            var ait_boards = new List<object>();

            try
            {
                if (System.IO.File.Exists("Ait.Owl429Sharp.dll") && //C# interfaces to access the UXI from the application level
                    System.IO.File.Exists("Ait.Owl429Sharp.xml") && //The same interface, but the XML help files
                    System.IO.File.Exists("ait429.dll") &&
                    System.IO.File.Exists("ait429_process.exe") &&
                    System.IO.File.Exists("eRPC_a429.dll") &&
                    System.IO.File.Exists("owl429.dll") && //Native UXI drivers
                    System.IO.File.Exists("Owl429Swig.dll"))
                {
                    //checks all ports to see if it is being used currently
                    using (var boardFactory = BoardFactory.Local())
                    {
                        foreach (var serial_number in boardFactory.SerialNumbers)
                        {
                            Boolean used_by_us = false;

                            // A serial with no flag yet reads as null and counts as free; only an
                            // explicit true excludes it.
                            if (App.Current.Properties["ait-" + serial_number] != null)
                                if ((Boolean)App.Current.Properties["ait-" + serial_number])
                                    used_by_us = true;

                            if (!used_by_us)
                            {
                                // The board is created only to construct the interface and is
                                // disposed when the using block ends; Connect later creates its
                                // own board from the serial.
                                using (IBoard hardware = boardFactory.CreateBoard(serial_number))
                                {
                                    var AIT_Board_Interface = new AIT_UXI_Interface(hardware, serial_number);
                                    ait_boards.Add(AIT_Board_Interface);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception E)
            {
                System.Windows.MessageBox.Show("unexpected error discovering U2004" + "\n" + E.Message);
            }

            return ait_boards;
        }

        /// <summary>
        /// With no argument every port's records are returned; with an A429Port only the matching
        /// port's, or none if no port has it; any other argument type yields an empty list.
        /// </summary>
        public override List<LogRecord> GetLogRecords(object args = null)
        {
            var records = new List<LogRecord>();

            List<A429_PORT> a429Ports = new List<A429_PORT>();

            if (args == null)
            {
                a429Ports.AddRange(A429_PORTs.ToList<A429_PORT>());
            }
            else if (args.GetType() == typeof(A429Port))
            {
                A429Port port = (A429Port)args;
                if (A429_PORTs.Any(pred => pred.Port == port))
                {
                    A429_PORT a429Port = A429_PORTs.First(pred => pred.Port == port);
                    a429Ports.Add(a429Port);
                }
            }

            foreach (var a429Port in a429Ports)
            {
                records.AddRange(a429Port.ViewModel.GetLogRecords());
            }

            return records;
        }

        public override String GetHardwareDescription()
        {
            return "ait - " + SerialNumber;
        }
        /// <summary>
        /// Tries the command against this interface first and only on a null response against the
        /// board object, so a command this class answers takes precedence over the board's.
        /// </summary>
        public override String Command(String command)
        {
            String response = Utilities.Command(typeof(AIT_UXI_Interface), this, command);

            if (response == null)
                response = Utilities.Command(typeof(IBoard), Hardware_Interface, command);

            return response;
        }

        /// <summary>
        /// Each pass sleeps INTERFACE_IDLE_MS and reads all eight channels; parameters update once
        /// more than PARAMETER_PROCESS_RATE ms have passed and status once more than UI_UPDATE_RATE
        /// ms have. With an idle of 10 ms and a rate of 100 ms, a parameter update runs about every
        /// eleventh pass.
        /// </summary>
        public void DataWorker()
        {
            var processArincWordsTime = DateTime.Now;
            var updateWordList = DateTime.Now;
            try
            {
                while (true) //worker threads live until they are aborted
                {
                    Thread.Sleep((int)S2309_DATA_PANEL.Properties.Settings.Default.INTERFACE_IDLE_MS);

                    if (this.Hardware_Interface != null)
                    {
                        // Channels are read on every pass regardless of the two timers below, in
                        // RX0 to RX7 order.
                        ProcessRxWords(A429_RX_0);
                        ProcessRxWords(A429_RX_1);
                        ProcessRxWords(A429_RX_2);
                        ProcessRxWords(A429_RX_3);
                        ProcessRxWords(A429_RX_4);
                        ProcessRxWords(A429_RX_5);
                        ProcessRxWords(A429_RX_6);
                        ProcessRxWords(A429_RX_7);

                        if (DateTime.Now.Subtract(processArincWordsTime).TotalMilliseconds > Properties.Settings.Default.PARAMETER_PROCESS_RATE)
                        {
                            processArincWordsTime = DateTime.Now;
                            updateA429Parameters();
                        }

                        if (DateTime.Now.Subtract(updateWordList).TotalMilliseconds > Properties.Settings.Default.UI_UPDATE_RATE) //this should be slower than the A429 worker
                        {
                            updateWordList = DateTime.Now;
                            updateA429Status();
                        }
                    }
                }
            }
            catch (ThreadAbortException)
            {
                // Disconnect stops the worker this way; that is not an error.
            }
            catch (Exception E)
            {
                System.Windows.MessageBox.Show("data worker error with U2004 Server" + "\n" + E.Message);
            }
        }

        /// <summary>
        /// The monitor is read on every call, even while the view is stopped, so entries that
        /// arrive while IsRun is false are drained and dropped rather than shown later.
        /// </summary>
        private void ProcessRxWords(A429_PORT rxPort)
        {
            ReadBuffer rxBuffer = new ReadBuffer();

            rxPort.ChronologicalMonitor.Read(rxBuffer);

            if (rxPort.ViewModel.IsRun)
            {
                for (UInt32 ri = 0; ri < rxBuffer.Size; ri++)
                {
                    IBufferEntry entry = rxBuffer.GetEntry(ri);

                    TimeTag tag = entry.TimeTag;

                    // The time tag carries only time of day, so today's local date is combined
                    // with it at a UTC offset of zero; milliseconds are left 0 and microseconds
                    // are added as ticks at 10 per microsecond, so 250 µs becomes 2500 ticks.
                    DateTimeOffset ct = new DateTimeOffset(DateTimeOffset.Now.Year, DateTimeOffset.Now.Month, DateTimeOffset.Now.Day, (int)tag.Hour, (int)tag.Minute, (int)tag.Second, 0, TimeSpan.Zero);
                    ct = ct.AddTicks((int)tag.MicroSecond * 10);

                    UInt32 arincData = entry.ArincDataWord;

                    A429_Layout.A429Record record = new A429_Layout.A429Record(arincData, ct);

                    record.Ticks = 0;

                    rxPort.ViewModel.Records.Add(record);
                    // The list is trimmed when its count equals the setting, removing the oldest
                    // entry; with a setting of 1000, the add that reaches 1000 is followed by a
                    // removal back to 999.
                    if (rxPort.ViewModel.Records.Count == Properties.Settings.Default.MAX_RECORDS_BYTE_COUNT)
                        rxPort.ViewModel.Records.RemoveAt(0);

                    // Every accepted record also goes to the unprocessed buffer, besides the
                    // capped history above.
                    rxPort.ViewModel.UnProcessedRecordsBuffer.Add(record);
                }
            }
        }

        /// <summary>
        /// Called from the worker thread, so each view model's Update runs there, not on the
        /// dispatcher.
        /// </summary>
        private void updateA429Parameters()
        {
            foreach (var a429 in A429_PORTs)
            {
                a429.ViewModel.Update();
            }
        }

        /// <summary>
        /// processes A429 new active words, words that haven't been seen or once seen haven't been seen for a long time, appear or disappear.  Changes in speed and updating it in the ui is
        /// a recent addition for A429
        /// </summary>
        private void updateA429Status()
        {
            foreach (var a429Port in A429_PORTs)
            {
                A429_Layout.A429ViewModel vm = a429Port.ViewModel;

                // Invoke blocks the worker until the UI thread has run ProcessNewActiveWords, so
                // the lists below are read only after that call has finished.
                a429Port.Layout.Dispatcher.Invoke(() =>
                {
                    vm.ProcessNewActiveWords();
                });

                foreach (var record in vm.A429WordsToRemove)
                {
                }
                // Each of the three lists is cleared after its loop, so an entry queued before
                // this pass is handled here once.
                vm.A429WordsToRemove.Clear();

                foreach (var record in vm.A429WordsToAdd)
                {
                    UInt16 rate = Convert.ToUInt16(Math.Abs(record.Rate));

                    if (rate > 0)
                    {
                    }
                }
                vm.A429WordsToAdd.Clear();

                foreach (var record in vm.A429WordsToUpdate)
                {
                }
                vm.A429WordsToUpdate.Clear();

                vm.Status = "";

                // When the view model's speed differs from the port's, a user edit causes the
                // channel to be stopped, reconfigured at the chosen speed and restarted; otherwise
                // the view model is reset to the port's speed. Opacity drops to 0.6 when a change
                // is applied and returns to 1 on the next pass where the two agree.
                if (vm.IsHs != a429Port.IsHs)
                {
                    if (vm.IsHsUserEdit)
                    {
                        if (vm.IsHs)
                        {
                            a429Port.ChronologicalMonitor.Stop();
                            RxChronMonConfig RxChronMonConfig = new RxChronMonConfig();
                            RxChronMonConfig.ChannelSpeed = ChannelSpeed.HighSpeed;
                            a429Port.IsHs = true;
                            // The channel is port value plus one, so RX5 is reconfigured as board
                            // channel 6; the new monitor replaces the old one in the property that
                            // ProcessRxWords reads.
                            a429Port.ChronologicalMonitor = ((IBoard)a429Port.Interface.Hardware_Interface).ConfigureChannel((byte)((byte)a429Port.Port + 1), RxChronMonConfig);
                            a429Port.ChronologicalMonitor.Start();
                        }
                        else
                        {
                            a429Port.ChronologicalMonitor.Stop();
                            RxChronMonConfig RxChronMonConfig = new RxChronMonConfig();
                            RxChronMonConfig.ChannelSpeed = ChannelSpeed.LowSpeed;
                            a429Port.IsHs = false;
                            a429Port.ChronologicalMonitor = ((IBoard)a429Port.Interface.Hardware_Interface).ConfigureChannel((byte)((byte)a429Port.Port + 1), RxChronMonConfig);
                            a429Port.ChronologicalMonitor.Start();
                        }

                        vm.SpeedOpacity = 0.6;
                        vm.IsHsUserEdit = false;
                    }
                    else
                    {
                        vm.IsHs = a429Port.IsHs;
                    }
                }
                else
                {
                    vm.SpeedOpacity = 1;
                }
            }
        }

        /// <summary>
        /// Returns true only when port parses to an A429Port from 0 to 7 and a connected port has
        /// it; that port's view model gets the bus definition from the ICD file and its active
        /// words cleared. Any exception, including one from loading the file, gives false.
        /// </summary>
        public bool LoadIcdFromPath(String absolute_path, String port, String bus_name)
        {
            A429Port ait_port;
            Boolean isFound = false;

            try
            {
                // Enum.TryParse accepts a member name such as "RX3" or a numeric string; the range
                // check stops numbers outside 0 to 7, such as "9", which TryParse also accepts.
                if (Enum.TryParse<A429Port>(port, out ait_port) && (byte)ait_port >= 0 && (byte)ait_port <= 7)
                {
                    foreach (var a429 in A429_PORTs)
                    {
                        // The view model is changed on the UI thread, so the match test runs
                        // inside Invoke and reports back through isFound.
                        a429.Layout.Dispatcher.Invoke(() =>
                        {
                            if (a429.Port == ait_port)
                            {
                                a429.ViewModel.XmlDefinition = Utilities.GetXmlFromIcdPathAndName(absolute_path, "a429Bus", bus_name);
                                a429.ViewModel.ClearActiveWords();
                                isFound = true;
                            }
                        });

                        if (isFound)
                            return true;
                    }
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Values 0 to 7 name the receive ports; the board channel for a port is its value plus
        /// one.
        /// </summary>
        public enum A429Port : byte
        {
            RX0 = 0,
            RX1 = 1,
            RX2 = 2,
            RX3 = 3,
            RX4 = 4,
            RX5 = 5,
            RX6 = 6,
            RX7 = 7,
        }

        public class A429_PORT
        {
            /// <summary>
            /// Builds the view model and layout, then configures and starts the channel at high
            /// speed, so the interface's Hardware_Interface must already be an open board; the
            /// description gets the serial as prefix, e.g. "12345 - rx0".
            /// </summary>
            public A429_PORT(AIT_UXI_Interface iF, A429Port port, String description, Boolean is_tx_port)
            {
                Interface = iF;
                Description = iF.SerialNumber + " - " + description;
                ViewModel = new A429_Layout.A429ViewModel(iF, port, Description, is_tx_port);
                Layout = new A429_Layout(iF, port, ViewModel);

                Layout.A429DataGrid.AlternatingRowBackground = Utilities.GetNewColorBrush();
                Port = port;

                var rXChronMonConfig = new RxChronMonConfig();
                rXChronMonConfig.ChannelSpeed = ChannelSpeed.HighSpeed;
                IsHs = true;
                ChronologicalMonitor = ((IBoard)Interface.Hardware_Interface).ConfigureChannel((byte)((byte)port + 1), rXChronMonConfig);
                ChronologicalMonitor.Start();

                // Receive ports hide the add and remove buttons; Connect passes false for all
                // eight.
                if (!is_tx_port)
                {
                    Layout.AddButton.Visibility = System.Windows.Visibility.Collapsed;
                    Layout.RemoveButton.Visibility = System.Windows.Visibility.Collapsed;
                }
            }

            public AIT_UXI_Interface Interface { get; set; }

            public IRxChronMonChannel ChronologicalMonitor { get; set; }

            public A429_Layout.A429ViewModel ViewModel { get; set; }

            public A429_Layout Layout { get; set; }

            public String Description { get; set; }

            public A429Port Port { get; set; }
            public Boolean IsTx { get; set; }
            /// <summary>
            /// Holds the speed the channel is configured at, which updateA429Status compares with
            /// the view model's choice.
            /// </summary>
            public Boolean IsHs { get; set; }
        }
    }
}
