/*
 * Connects to one U2004 Arinc 429 unit found over FTDI USB and presents its eight receive ports,
 * four transmit ports and eleven discrete lines in WPF layouts. Connect opens the USB port,
 * switches the unit to async mode, creates the port and discrete objects in a fixed order, and
 * then starts a background DataWorker thread. That thread polls the unit for received words and
 * feeds them to each port's view model. On timed intervals it also pushes pending transmit
 * schedule edits and speed and run changes to the hardware and copies hardware status back into
 * the view models. When the thread finds the comm port closed, it disconnects the interface.
 */
using System;
using System.Threading;
using U2004_11_Dll_Library;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace S2309_DATA_PANEL
{
    public class U2004_Interface : S2309_Interface
    {
        #region Other
        /// <summary>
        /// Background polling thread created by Connect; it runs DataWorker until the comm port
        /// closes or an exception ends the loop.
        /// </summary>
        private Thread DataWorkerThread;
        #endregion Other

        #region Constructors
        public U2004_Interface() { }
        /// <summary>
        /// Only stores the hardware object and connection identity; no USB traffic happens until
        /// Connect. Handle is fixed to "U2004" for every instance.
        /// </summary>
        public U2004_Interface(U2004 hardware, string ftdi_serial, String com_port_name)
        {
            this.Hardware_Interface = hardware;
            this.SerialNumber = ftdi_serial;
            this.ConnectionName = com_port_name;
            this.Handle = "U2004";

            // Both collections start empty and are filled only by Connect, so anything that
            // indexes them must run after a successful Connect.
            A429_PORTs = new List<A429_PORT>();           
            DiscretePorts = new ObservableCollection<DiscretePort>();
        }
        #endregion 

        #region Properties
        /// <summary>
        /// Each of these port properties stays null until Connect assigns it; the same objects are
        /// also held in A429_PORTs, which the rest of the class iterates.
        /// </summary>
        public A429_PORT A429_RX_0 { get; set; }
        public A429_PORT A429_RX_1 { get; set; }
        public A429_PORT A429_RX_2 { get; set; }
        public A429_PORT A429_RX_3 { get; set; }
        public A429_PORT A429_RX_4 { get; set; }
        public A429_PORT A429_RX_5 { get; set; }
        public A429_PORT A429_RX_6 { get; set; }
        public A429_PORT A429_RX_7 { get; set; }
        public A429_PORT A429_TX_0 { get; set; }
        public A429_PORT A429_TX_1 { get; set; }
        public A429_PORT A429_TX_2 { get; set; }
        public A429_PORT A429_TX_3 { get; set; }
        /// <summary>
        /// Filled by Connect in the order RX0 to RX7 and then TX0 to TX3; lookups by hardware port
        /// use First on this list, so each hardware port is expected to appear once.
        /// </summary>
        public List<A429_PORT> A429_PORTs { get; set; }

        //<disc>
        private ObservableCollection<DiscretePort> DiscretePorts { get; set; }

        #region Port Class
        /// <summary>
        /// Ties one hardware A429 port to its view model and its on-screen layout, which the data
        /// worker reads from and writes to.
        /// </summary>
        public class A429_PORT
        {
            public A429_PORT(U2004_Interface iF, U2004.A429Port port, string description, bool is_tx_port)
            {
                Interface = iF;               
                // The unit's serial number is prefixed so layouts from several units can be told
                // apart, e.g. "ABC123 - rx0".
                Description = iF.SerialNumber + " - " + description;
                ViewModel = new A429_Layout.A429ViewModel(iF.Hardware_Interface, port, Description, is_tx_port);
                // The view model is built before the layout because the layout takes it as an
                // argument.
                Layout = new A429_Layout(iF, port, ViewModel);
                Layout.A429DataGrid.AlternatingRowBackground = Utilities.GetNewColorBrush();
                Port = port;

                // Receive ports cannot have words added or removed, so their add and remove
                // buttons are collapsed; transmit ports keep them.
                if (is_tx_port == false)
                {
                    Layout.AddButton.Visibility = Visibility.Collapsed;
                    Layout.RemoveButton.Visibility = Visibility.Collapsed;
                }
            }
            public U2004_Interface Interface { get; set; }
            public A429_Layout.A429ViewModel ViewModel { get; set; }
            public A429_Layout Layout { get; set; }
            public string Description { get; set; }
            public U2004.A429Port Port { get; set; }
        }
        #endregion Port Class

        //<disc>
        #region DiscretePort Class
        public class DiscretePort : INotifyPropertyChanged
        {
            #region Properties
            private bool _is_set;
            private double _opacity = 1;
            private string _name = "";

            public double Opacity
            {
                get
                {
                    return _opacity;
                }
                set
                {
                    if (_opacity != value)
                    {
                        _opacity = value;
                        NotifyPropertyChange("Opacity");
                    }
                }
            }

            public string Name
            {
                get
                {
                    return _name;
                }
                set
                {
                    if (_name != value)
                    {
                        _name = value;
                        NotifyPropertyChange("Name");
                    }
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;

            /// <summary>
            /// Raises PropertyChanged only when there are subscribers; the setters call it only
            /// when a value actually changes, so bound views are not refreshed needlessly.
            /// </summary>
            protected void NotifyPropertyChange(string propertyName)
            {
                if (this.PropertyChanged != null)
                    this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
            #endregion Properties
            /// <summary>
            /// For input lines the stored raw bit is inverted on read, so a raw 1 on an input shows
            /// as not set, while outputs report the raw bit unchanged.
            /// </summary>
            public bool IsSet
            {
                get
                {
                    if (IsInput)
                    {
                        return !_is_set;
                    }
                    else
                    {
                        return _is_set;
                    }
                }
                // The comparison uses the raw stored bit, not the inverted getter value. A changed
                // bit dims the port to half opacity. The next write of the same bit, normally on
                // the following UI update tick, restores full opacity, so a change stays visible
                // for about one update period.
                set
                {
                    if (_is_set != value)
                    {
                        _is_set = value;
                        Opacity = .5;
                        NotifyPropertyChange("IsSet");
                    }
                    else
                        Opacity = 1;
                }
            }
            /// <summary>
            /// Set once when Connect creates the port; it decides whether IsSet inverts the stored
            /// bit.
            /// </summary>
            public bool IsInput { get; set; }
        }
        #endregion DiscretePort Class
        #endregion Properties

        /// <summary>
        /// Returns true only after the USB connect succeeds and all ports and the worker thread are
        /// set up. A failed connect or any exception shows a message box and returns false.
        /// </summary>
        public override bool Connect()
        {
            try
            {              
                // Async mode is enabled right after connecting, before any port exists, because
                // the worker later reads records through AsyncCommunicate.
                if (((U2004)this.Hardware_Interface).UsbConnect(ConnectionName) == true)
                {
                    ((U2004)this.Hardware_Interface).AsyncMode(true);

                    //<RX_0>
                    A429_RX_0 = new A429_PORT(this, U2004.A429Port.RX_1429_0, "rx0", false);
                    AddNewLayout(A429_RX_0.Layout, "rx0", true);

                    // The add order fixes the list order, which GetLogRecords and the status loop
                    // follow when they walk the ports.
                    A429_PORTs.Add(A429_RX_0);

                    //<RX_1>
                    A429_RX_1 = new A429_PORT(this, U2004.A429Port.RX_1429_1, "rx1", false);
                    AddNewLayout(A429_RX_1.Layout, "rx1", true);

                    A429_PORTs.Add(A429_RX_1);
 
                    //<RX_2>
                    A429_RX_2 = new A429_PORT(this, U2004.A429Port.RX_1429_2, "rx2", false);
                    AddNewLayout(A429_RX_2.Layout, "rx2", true);

                    A429_PORTs.Add(A429_RX_2);
 
                    //<RX_3>
                    A429_RX_3 = new A429_PORT(this, U2004.A429Port.RX_1429_3, "rx3", false);
                    AddNewLayout(A429_RX_3.Layout, "rx3", true);

                    A429_PORTs.Add(A429_RX_3);

                    //<RX_4>
                    A429_RX_4 = new A429_PORT(this, U2004.A429Port.RX_1429_4, "rx4", false);
                    AddNewLayout(A429_RX_4.Layout, "rx4", true);

                    A429_PORTs.Add(A429_RX_4);                    

                    //<RX_5>
                    A429_RX_5 = new A429_PORT(this, U2004.A429Port.RX_1429_5, "rx5", false);
                    AddNewLayout(A429_RX_5.Layout, "rx5", true);

                    A429_PORTs.Add(A429_RX_5);                    

                    //<RX_6>
                    A429_RX_6 = new A429_PORT(this, U2004.A429Port.RX_1429_6, "rx6", false);
                    AddNewLayout(A429_RX_6.Layout, "rx6", true);

                    A429_PORTs.Add(A429_RX_6);

                    //<RX_7>
                    A429_RX_7 = new A429_PORT(this, U2004.A429Port.RX_1429_7, "rx7", false);
                    AddNewLayout(A429_RX_7.Layout, "rx7", true);

                    A429_PORTs.Add(A429_RX_7);

                    //<TX_0>
                    A429_TX_0 = new A429_PORT(this, U2004.A429Port.TX_1429_0, "tx0", true);
                    AddNewLayout(A429_TX_0.Layout, "tx0", true);

                    A429_PORTs.Add(A429_TX_0);
 
                    //<TX_1>
                    A429_TX_1 = new A429_PORT(this, U2004.A429Port.TX_1429_1, "tx1", true);
                    AddNewLayout(A429_TX_1.Layout, "tx1", true);

                    A429_PORTs.Add(A429_TX_1);

                    //<TX_2>
                    A429_TX_2 = new A429_PORT(this, U2004.A429Port.TX_1429_2, "tx2", true);
                    AddNewLayout(A429_TX_2.Layout, "tx2", true);

                    A429_PORTs.Add(A429_TX_2);

                    //<TX_3>
                    A429_TX_3 = new A429_PORT(this, U2004.A429Port.TX_1429_3, "tx3", true);
                    AddNewLayout(A429_TX_3.Layout, "tx3", true);

                    A429_PORTs.Add(A429_TX_3);

                    //<DISC>
                    U2004_Disc_Layout unique_layout = new U2004_Disc_Layout();
                    // The discrete layout binds to this interface, and each checkbox then gets its
                    // own DiscretePort as DataContext below.
                    unique_layout.DataContext = this;
                    AddNewLayout(unique_layout, "disc", true);

                    //<DISC_IN_0>  GND_DISC_IN_0
                    DiscretePorts.Add(new DiscretePort() { Name = "GND_DISC_IN_0", IsInput = true });
                    // DiscretePorts indices are fixed here: 0 to 2 are the ground inputs and 3 to
                    // 10 are outputs 0 to 7. DataWorker writes to these same indices by position,
                    // so the add order must not change.
                    unique_layout.DiscreteIn_0_CheckBox.DataContext = DiscretePorts[0];

                    //<DISC_IN_1>  GND_DISC_IN_1
                    DiscretePorts.Add(new DiscretePort() { Name = "GND_DISC_IN_1", IsInput = true });
                    unique_layout.DiscreteIn_1_CheckBox.DataContext = DiscretePorts[1];

                    //<DISC_IN_2>  GND_DISC_IN_2
                    DiscretePorts.Add(new DiscretePort() { Name = "GND_DISC_IN_2", IsInput = true });
                    unique_layout.DiscreteIn_2_CheckBox.DataContext = DiscretePorts[2];

                    //<DISC_OUT_0>  GND_DISC_OUT_0
                    DiscretePorts.Add(new DiscretePort() { Name = "GND_DISC_OUT_0", IsInput = false });
                    unique_layout.DiscreteOut_0_CheckBox.DataContext = DiscretePorts[3];

                    //<DISC_OUT_1>  GND_DISC_OUT_1
                    DiscretePorts.Add(new DiscretePort() { Name = "GND_DISC_OUT_1", IsInput = false });
                    unique_layout.DiscreteOut_1_CheckBox.DataContext = DiscretePorts[4];

                    //<DISC_OUT_2>  GND_DISC_OUT_2
                    DiscretePorts.Add(new DiscretePort() { Name = "GND_DISC_OUT_2", IsInput = false });
                    unique_layout.DiscreteOut_2_CheckBox.DataContext = DiscretePorts[5];

                    //<DISC_OUT_3>  GND_DISC_OUT_3
                    DiscretePorts.Add(new DiscretePort() { Name = "GND_DISC_OUT_3", IsInput = false });
                    unique_layout.DiscreteOut_3_CheckBox.DataContext = DiscretePorts[6];

                    //<DISC_OUT_4>  GND_DISC_OUT_4
                    DiscretePorts.Add(new DiscretePort() { Name = "GND_DISC_OUT_4", IsInput = false });
                    unique_layout.DiscreteOut_4_CheckBox.DataContext = DiscretePorts[7];

                    //<DISC_OUT_5>  GND_DISC_OUT_5
                    DiscretePorts.Add(new DiscretePort() { Name = "GND_DISC_OUT_5", IsInput = false });
                    unique_layout.DiscreteOut_5_CheckBox.DataContext = DiscretePorts[8];

                    //<DISC_OUT_6>  GND_DISC_OUT_6
                    DiscretePorts.Add(new DiscretePort() { Name = "GND_DISC_OUT_6", IsInput = false });
                    unique_layout.DiscreteOut_6_CheckBox.DataContext = DiscretePorts[9];

                    //<DISC_OUT_7>  GND_DISC_OUT_7
                    DiscretePorts.Add(new DiscretePort() { Name = "GND_DISC_OUT_7", IsInput = false });
                    unique_layout.DiscreteOut_7_CheckBox.DataContext = DiscretePorts[10];
                    
                    // Waits one second after setup before the polling thread starts.
                    Thread.Sleep(1000);

                    //<Data_Worker>
                    DataWorkerThread = new Thread(new ThreadStart(DataWorker));
                    // As a background thread it does not keep the process alive when the
                    // application exits.
                    DataWorkerThread.IsBackground = true;
                    DataWorkerThread.Start();

                    return true;
                    
                    
                }
                else
                    MessageBox.Show("cannot connect '" + GetHardwareDescription() + "' unable to connect", "", MessageBoxButton.OK, MessageBoxImage.Hand);

            }
            catch (Exception e)
             {
                MessageBox.Show("unexpected error connecting to '" + GetHardwareDescription() + "' unable to connect\nerr: " + e.Message, "", MessageBoxButton.OK, MessageBoxImage.Hand);
            }

            // Reached after a failed USB connect or a caught exception.
            return false;
        }
        /// <summary>
        /// Closing the comm port also makes DataWorker leave its loop on its next pass, because it
        /// checks IsOpen. Layouts are removed and the interface is taken out of the application's
        /// interface list, and any exception is reported in a message box.
        /// </summary>
        public override void Disconnect()
        {
            try
            {
                ((U2004)this.Hardware_Interface).CommPort.Close();
                this.RemoveLayouts();
                App.S2309.Interfaces.Remove(this);
            }
            catch (Exception e)
            {
                MessageBox.Show("unexpected error disconnecting '" + GetHardwareDescription() + "'\nerr: " + e.Message, "", MessageBoxButton.OK, MessageBoxImage.Hand);
            }

        }
        /// <summary>
        /// Lists connectable units without opening them. Each FTDI device whose node description
        /// matches exactly gets a new, unconnected interface built from its serial number and COM
        /// port name. On an exception, the devices collected so far are still returned.
        /// </summary>
        public override List<dynamic> Find()
        {
            List<dynamic> hw_devices_found = new List<dynamic>();

            try
            {
                List<Utilities.FTDI_Port> nodes = Utilities.FindFtdiUsbDevices().Where(pred => pred.NodeDescription == "U2004 Arinc 429 Server").ToList();

                foreach (Utilities.FTDI_Port port in nodes)
                {
                    U2004_Interface nU2004 = new U2004_Interface(new U2004(), port.NodeSerialNumber, port.NodeComportName);
                    hw_devices_found.Add(nU2004);
                }
            }
            catch (Exception e)
            {
                MessageBox.Show("unexpected error discovering U2004\n" + e.Message);
            }

            return hw_devices_found;
        }
        /// <summary>
        /// args chooses the ports. Null collects records from every port, and a U2004.A429Port
        /// value collects from that port only if it is in the list. Any other argument type leaves
        /// the port list empty and returns an empty list.
        /// </summary>
        public override List<LogRecord> GetLogRecords(dynamic args = null)
        {
            List<LogRecord> view_log_records = new List<LogRecord>();
            try
            {
                List<A429_PORT> ports_to_log = new List<A429_PORT>();

                if (args == null)
                {
                    ports_to_log.AddRange(A429_PORTs.ToList()); //all
                }
                else if (args.GetType() == typeof(U2004.A429Port))
                {
                    U2004.A429Port port = (U2004.A429Port)args;

                    if (A429_PORTs.Any(pred => pred.Port == port))
                    {
                        A429_PORT a429 = A429_PORTs.First(pred => pred.Port == port);
                        ports_to_log.Add(a429) ;                        
                    }
                }
                
                foreach (A429_PORT log in ports_to_log)
                {
                    view_log_records.AddRange(log.ViewModel.GetLogRecords());
                }              
            }
            catch (Exception e)
            {
                MessageBox.Show("unexpected error getting logs for the U2004 Server\n" + e.Message);
            }

            return view_log_records;
        }
        public override string GetHardwareDescription()
        {
            return "u2004 - " + SerialNumber;
        }

        /// <summary>
        /// The command is first resolved against this interface; only if that yields null is it
        /// tried against the U2004 hardware object, whose result is returned even if it is also
        /// null.
        /// </summary>
        public override string Command(string command)
        {
            string message = Utilities.Command(typeof(U2004_Interface), this, command);

            if (message == null)
            { message = Utilities.Command(typeof(U2004), this.Hardware_Interface, command); }

            return message;
        }
        /// <summary>
        /// Passes a raw frame to the hardware only if it is exactly 75 bytes long, starts with 0xA5
        /// 0xA5 at bytes 0 and 1, and ends with 0xA5 at bytes 73 and 74. Any frame that fails a
        /// check, or that gets no matching reply, returns null.
        /// </summary>
        public override byte[] Frame(byte[] frame)
        {
            if (frame.Count() == 75 && //<size>
                frame[0] == (byte)0xA5 && //<header>
                frame[1] == (byte)0xA5 &&
                frame[74] == (byte)0xA5 && //<trailer>
                frame[73] == (byte)0xA5)
            {
                byte channel = frame[2];
                byte opcode = frame[3];

                // Byte 2 must be channel 0 and byte 3 must be a value defined in U2004.Opcode;
                // other channels or unknown opcodes return null without any hardware traffic.
                if (channel == 0 && Enum.IsDefined(typeof(U2004.Opcode), opcode))
                {
                    ((U2004)Hardware_Interface).TimeOut = 100000; //big buffer takes longer

                    // The timeout is raised just before this call and is left at the raised value
                    // afterwards.
                    byte[] reply = ((U2004)Hardware_Interface).Communicate(frame, true);

                    // The reply is accepted only if its bytes 3 and 4 equal the request's;
                    // otherwise null is returned, as for an invalid frame.
                    if (reply != null && frame[4] == reply[4] && frame[3] == reply[3])
                    {
                        return reply;
                    }
                }
            }
            return null;
        }

        #region Data Worker
        /// <summary>
        /// Runs forever on the worker thread. Every pass sleeps INTERFACE_IDLE_MS and then drains
        /// received records. Parameter processing and UI status updates run only when their own
        /// timers have passed PARAMETER_PROCESS_RATE and UI_UPDATE_RATE milliseconds. Any exception
        /// ends the thread after showing a message box.
        /// </summary>
        public void DataWorker()
        {
            DateTime update_ui_dt = DateTime.Now;
            DateTime process_rx_dt = DateTime.Now;

            try
            {

                while (true)
                {
                    Thread.Sleep((int)S2309_DATA_PANEL.Properties.Settings.Default.INTERFACE_IDLE_MS);

                    // While CommPort is null the loop keeps sleeping and doing nothing else; only
                    // an existing but closed port ends it.
                    if (((U2004)Hardware_Interface).CommPort != null)
                    {
                        if (((U2004)Hardware_Interface).CommPort.IsOpen == false)
                            break;

                        //<Update Unprocessed Records>
                        this.addA429RecordsToUnProcessedRecordsBuffer();

                        // Each timer is reset only when its block runs, so with a 10 ms idle sleep
                        // and a 100 ms process rate the update runs about every tenth pass.
                        if (DateTime.Now.Subtract(process_rx_dt).TotalMilliseconds > S2309_DATA_PANEL.Properties.Settings.Default.PARAMETER_PROCESS_RATE)
                        {
                            process_rx_dt = DateTime.Now; //last time checked ports
                            updateA429Parameters();
                        }

                        //<UI_UPDATE>
                        if (DateTime.Now.Subtract(update_ui_dt).TotalMilliseconds > S2309_DATA_PANEL.Properties.Settings.Default.UI_UPDATE_RATE)
                        {
                            update_ui_dt = DateTime.Now; //last time checked ports

                            //<DISC>
                            DiscretePorts[0].IsSet = (((U2004)Hardware_Interface).DiscreteInputs & 0x01) != 0x00 ? true : false;
                            DiscretePorts[1].IsSet = (((U2004)Hardware_Interface).DiscreteInputs & 0x02) != 0x00 ? true : false;
                            DiscretePorts[2].IsSet = (((U2004)Hardware_Interface).DiscreteInputs & 0x04) != 0x00 ? true : false;
                            DiscretePorts[3].IsSet = (((U2004)Hardware_Interface).DiscreteOutputs & 0x01) != 0x00 ? true : false;
                            DiscretePorts[4].IsSet = (((U2004)Hardware_Interface).DiscreteOutputs & 0x02) != 0x00 ? true : false;
                            DiscretePorts[5].IsSet = (((U2004)Hardware_Interface).DiscreteOutputs & 0x04) != 0x00 ? true : false;
                            DiscretePorts[6].IsSet = (((U2004)Hardware_Interface).DiscreteOutputs & 0x08) != 0x00 ? true : false;
                            DiscretePorts[7].IsSet = (((U2004)Hardware_Interface).DiscreteOutputs & 0x10) != 0x00 ? true : false;
                            DiscretePorts[8].IsSet = (((U2004)Hardware_Interface).DiscreteOutputs & 0x20) != 0x00 ? true : false;
                            DiscretePorts[9].IsSet = (((U2004)Hardware_Interface).DiscreteOutputs & 0x40) != 0x00 ? true : false;
                            DiscretePorts[10].IsSet = (((U2004)Hardware_Interface).DiscreteOutputs & 0x80) != 0x00 ? true : false;

                            // Status work runs on the same UI timer as the discrete lines, so
                            // pending transmit edits reach the hardware at most once per
                            // UI_UPDATE_RATE.
                            updateA429Status();                                                       

                        }
                    }
                }

                // Reached only after the break on a closed port.
                this.Disconnect();


            }
            catch (Exception e)
            {
                MessageBox.Show("data worker error with U2004 Server\n" + e.Message);
            }

        }

        /// <summary>
        /// Takes the records the hardware has collected since the last call and routes each one to
        /// the port with the same hardware port value.
        /// </summary>
        private void addA429RecordsToUnProcessedRecordsBuffer()
        {
            List<U2004.A429Record> unprocessed_records = ((U2004)Hardware_Interface).AsyncCommunicate();

            foreach (U2004.A429Record nRec in unprocessed_records)
            {
                // A record whose word and ticks are both zero is skipped.
                if (nRec.Word != 0 || nRec.Ticks != 0)
                {
                    //<match-port>
                    if (A429_PORTs.Any(pred => pred.Port == nRec.Port))
                    {

                        A429_PORT hw_port = A429_PORTs.First(pred => pred.Port == nRec.Port);

                        // Records for a port whose view model is not running are dropped, not
                        // queued.
                        if (hw_port.ViewModel.IsRun == true)
                        {
                            //<Update Grid>
                            A429_Layout.A429Record nViewRecord = new A429_Layout.A429Record(nRec.Word, nRec.Time);
                            nViewRecord.Ticks = nRec.Ticks;

                            hw_port.ViewModel.Records.Add(nViewRecord);

                            // The trim runs only when the count equals the limit exactly. With a
                            // limit of 1000, the 1000th record added removes the oldest, leaving
                            // 999.
                            if (hw_port.ViewModel.Records.Count == S2309_DATA_PANEL.Properties.Settings.Default.MAX_RECORDS_BYTE_COUNT)
                                hw_port.ViewModel.Records.RemoveAt(0);

                            // The same record object goes into both the visible Records list and
                            // the buffer that the view model's Update consumes on the parameter
                            // timer.
                            hw_port.ViewModel.UnProcessedRecordsBuffer.Add(nViewRecord);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Lets every port's view model process its buffered records; it runs on the worker thread,
        /// not through the dispatcher.
        /// </summary>
        private void updateA429Parameters()
        {
            foreach (A429_PORT port in A429_PORTs)
            {
                port.ViewModel.Update();
            }
        }
        /// <summary>
        /// For each port, this first rebuilds the active word grid on the UI thread. It then
        /// applies the queued remove, add and update edits to the hardware and clears each queue.
        /// Last, it reconciles speed, run state and unique SDI flags against the hardware status
        /// entry for that port, if the status list has one.
        /// </summary>
        private void updateA429Status()
        {
            foreach (A429_PORT port in A429_PORTs)
            {
                // The grid update goes through the layout's Dispatcher with a synchronous Invoke,
                // so the worker waits until ProcessNewActiveWords finishes on the UI thread.
                A429_Layout.A429ViewModel vm = port.ViewModel;
                
                //<update_status>
                port.Layout.Dispatcher.Invoke(new Action(() =>
                {  
                    //<build rx grid>
                    vm.ProcessNewActiveWords();
                }));

                //<Remove Word>
                foreach (A429_Layout.Interface_A429Word w in vm.A429WordsToRemove)
                {
                    // Only the four transmit ports unschedule words; removals queued for receive
                    // ports are cleared with no hardware call.
                    if ((U2004.A429Port)vm.HardwarePort == U2004.A429Port.TX_1429_0 ||
                        (U2004.A429Port)vm.HardwarePort == U2004.A429Port.TX_1429_1 ||
                        (U2004.A429Port)vm.HardwarePort == U2004.A429Port.TX_1429_2 ||
                        (U2004.A429Port)vm.HardwarePort == U2004.A429Port.TX_1429_3)
                        ((U2004)Hardware_Interface).UnScheduleTxWord((U2004.A429Port)vm.HardwarePort, w.Word);
                }
                // Each queue is cleared after it is applied, so an edit is sent only once even if
                // the hardware call had no effect.
                vm.A429WordsToRemove.Clear();

                //<Add Word>
                foreach (A429_Layout.Interface_A429Word w in vm.A429WordsToAdd)
                {
                    // The sign of the rate is dropped, so a rate of -20 is treated as 20 ms.
                    ushort t_ms = Convert.ToUInt16(Math.Abs(w.Rate));

                    ((U2004)Hardware_Interface).PutIsUniqueSdi((U2004.A429Port)vm.HardwarePort, w.Word, w.IsUniqueSdi);
                    if ((U2004.A429Port)vm.HardwarePort == U2004.A429Port.TX_1429_0 ||
                       (U2004.A429Port)vm.HardwarePort == U2004.A429Port.TX_1429_1 ||
                       (U2004.A429Port)vm.HardwarePort == U2004.A429Port.TX_1429_2 ||
                       (U2004.A429Port)vm.HardwarePort == U2004.A429Port.TX_1429_3)
                    {
                        // PutIsUniqueSdi above is sent for every added word on any port.
                        // Scheduling happens only on transmit ports and only for rates from 1 to
                        // 1000 ms; a word outside that range is still dequeued but not scheduled.
                        if (t_ms > 0 && t_ms <= 1000) //max_ui
                            ((U2004)Hardware_Interface).ScheduleTxWords((U2004.A429Port)vm.HardwarePort, w.Word, 0, t_ms, false);
                    }

                }
                vm.A429WordsToAdd.Clear();

                //<Update Word>
                foreach (A429_Layout.Interface_A429Word w in vm.A429WordsToUpdate)
                {
                    // Word updates, like removals, reach the hardware only for the four transmit
                    // ports.
                    if ((U2004.A429Port)vm.HardwarePort == U2004.A429Port.TX_1429_0 ||
                       (U2004.A429Port)vm.HardwarePort == U2004.A429Port.TX_1429_1 ||
                       (U2004.A429Port)vm.HardwarePort == U2004.A429Port.TX_1429_2 ||
                       (U2004.A429Port)vm.HardwarePort == U2004.A429Port.TX_1429_3)
                        ((U2004)Hardware_Interface).UpdateTxWord((U2004.A429Port)vm.HardwarePort, w.Word);
                }
                vm.A429WordsToUpdate.Clear();                

                // Ports with no status entry keep their current status, speed, run and SDI view
                // state.
                if (((U2004)Hardware_Interface).Status.Any(pred => pred.Port == (U2004.A429Port)vm.HardwarePort))
                {
                    U2004.PortStatus found_status = ((U2004)Hardware_Interface).Status.First(pred => pred.Port == (U2004.A429Port)vm.HardwarePort);

                    if (found_status.IsBufferFull == true) //<display-status>
                        vm.Status = "buffer full";
                    else
                        vm.Status = "";

                    // Speed is reconciled in one of two ways. A user edit is pushed to the
                    // hardware and the speed control is dimmed to 0.6. Without a user edit, the
                    // hardware value overwrites the view model.
                    if (vm.IsHs != found_status.IsHighSpeed)
                    {
                        if (vm.IsHsUserEdit == true)
                        {
                            if (vm.IsHs == true)
                            {
                                ((U2004)Hardware_Interface).PortHs(found_status.Port);
                            }
                            else
                            {
                                ((U2004)Hardware_Interface).PortLs(found_status.Port);
                            }
                            // Clearing the edit flag means that if the hardware still differs on a
                            // later pass, the hardware value wins. Full opacity returns once both
                            // sides agree.
                            vm.SpeedOpacity = .6;
                            vm.IsHsUserEdit = false;
                        }
                        else
                            vm.IsHs = found_status.IsHighSpeed;
                    }
                    else
                        vm.SpeedOpacity = 1;

                    // Run state follows the same rule as speed, using PortStart and PortStop.
                    if (vm.IsRun != found_status.IsRunning)
                    {
                        if (vm.IsRunUserEdit == true)
                        {
                            if (vm.IsRun == true)
                            {
                                ((U2004)Hardware_Interface).PortStart(found_status.Port);
                            }
                            else
                            {
                                ((U2004)Hardware_Interface).PortStop(found_status.Port);
                            }
                            vm.StopRunOpacity = .6;

                            vm.IsRunUserEdit = false;
                        }
                        else
                            vm.IsRun = found_status.IsRunning;
                    }
                    else
                        vm.StopRunOpacity = 1;

                    // The unique SDI flag is kept per label (0 to 255) in the hardware status, so
                    // all four SDI cache entries of a label get the same value.
                    for (uint label = 0; label < 256; label++)
                    {
                        for (uint sdi = 0; sdi < 4; sdi++)
                        {
                            vm.GetCache(label, sdi).IsUniqueSDI = found_status.IsUniqueSdi[(int)label];
                        }
                    }
                }
            }
        }
        #endregion Data Worker

        #region A429 Bus Definition

        /// <summary>
        /// Loads a named a429Bus definition from an ICD file into the port named by the port
        /// string. It returns true only if a matching port was found and loaded, and false for an
        /// unknown name, an out-of-range value or any exception.
        /// </summary>
        public bool LoadIcdFromPath(String absolute_path, String port, String bus_name)
        {
            U2004.A429Port port_to_use;
            bool bStatus = false;

            try
            {
                // The string is parsed as a U2004.A429Port name such as "TX_1429_2"; TryParse also
                // accepts a numeric string. The result must fall between RX_1429_0 and TX_1429_3
                // by integer value.
                if (Enum.TryParse(port, out port_to_use) && (int)port_to_use >= (int)U2004.A429Port.RX_1429_0 && (int)port_to_use <= (int)U2004.A429Port.TX_1429_3)
                {
                    //<<<process-load-and-update-grid>>>

                    foreach (A429_PORT a429 in A429_PORTs)
                    {
                        // The port check and the load run inside the UI thread's Invoke because
                        // they touch the view model's bound data.
                        a429.Layout.Dispatcher.Invoke(new Action(() =>
                        {                         

                            // Loading replaces the port's XML definition and clears its active
                            // words, so words shown under the old definition are dropped.
                            if (a429.Port == port_to_use)
                            {

                                //<process-entry>
                                a429.ViewModel.XmlDefinition = Utilities.GetXmlFromIcdPathAndName(absolute_path, "a429Bus", bus_name);
                                a429.ViewModel.ClearActiveWords();
                                bStatus = true;
                            }
                        }));

                        // Invoke is synchronous, so bStatus already reflects the lambda's result
                        // here, and the loop stops after the first matching port.
                        if (bStatus == true)
                            break;
                    }
                }
                // Stays false when the port string parsed but no port in A429_PORTs matched, such
                // as before Connect has filled the list.
                return bStatus;
            }
            catch
            {
                return false;
            }
        }
        #endregion A429 Bus Definition
    }
}
