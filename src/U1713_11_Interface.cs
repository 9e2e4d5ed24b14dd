/*
 * Connects the U1713-11 stimulation board through its COM port and keeps its panels and hardware
 * in step. Find lists each matching FTDI device as an unconnected interface. Connect opens the
 * port, builds one stim object with its docked panel for each A429 port, each UART port and the
 * signal group, then starts a background worker. The worker polls the board for A429 records and
 * UART buffers and puts them into each view model's queues. On two separate timers it lets the
 * view models refresh and sends their queued word, speed, run and configuration changes to the
 * hardware. Disconnect stops the worker and closes the port, and the worker calls Disconnect
 * itself when it sees the port closed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using U1713_11_Dll_Library;
using System.Runtime.CompilerServices;
using System.Windows;
using static S2309_DATA_PANEL.Utilities;
using Record = U1713_11_Dll_Library.U1713_11.A429.Record;
using Buffer = U1713_11_Dll_Library.U1713_11.UART_STIM.Hardware.Buffer;
using static S2309_DATA_PANEL.A429_Layout;
using static S2309_DATA_PANEL.U1713_11_UART_Layout;
using Xceed.Wpf.AvalonDock.Layout;
using System.Threading;
using static U1713_11_Dll_Library.U1713_11;
namespace S2309_DATA_PANEL
{
    /// <summary>
    /// Holds one stim object per hardware port. The A429_STIMs and UART_STIMs lists hold the same
    /// objects as the named properties, and the worker and the lookups walk these lists.
    /// </summary>
    public class U1713_11_Interface : S2309_Interface
    {
        /// <summary>
        /// Runs DataWorker from Connect until the port closes or Disconnect aborts it. Disconnect
        /// compares it with the current thread to tell whether it was called from the worker.
        /// </summary>
        private Thread DataWorkerThread;

        /// <summary>
        /// Builds an instance with no hardware, serial or lists. Find can still be called on it,
        /// since Find uses no instance state.
        /// </summary>
        public U1713_11_Interface() { }
        /// <summary>
        /// Stores the hardware object, FTDI serial and COM port name and creates empty stim lists.
        /// Nothing is opened until Connect.
        /// </summary>
        public U1713_11_Interface(U1713_11 hardware, string ftdi_serial, string com_port_name)
        {
            Hardware_Interface = hardware;
            SerialNumber = ftdi_serial;
            ConnectionName = com_port_name;
            Handle = "U1713_11";

            A429_STIMs = new List<A429_STIM>();
            UART_STIMs = new List<UART_STIM>();
        }

        /// <summary>
        /// Named references to the A429 stims, which Connect also adds to A429_STIMs. They stay
        /// null until Connect succeeds.
        /// </summary>
        public A429_STIM A429_RX_0_STIM { get; set; }
        public A429_STIM A429_RX_1_STIM { get; set; }
        public A429_STIM A429_RX_2_STIM { get; set; }
        public A429_STIM A429_RX_3_STIM { get; set; }

        public A429_STIM A429_TX_0_STIM { get; set; }
        public A429_STIM A429_TX_1_STIM { get; set; }

        /// <summary>
        /// The _BASE ports are built with is_tx_port false, so their panels hide the add and remove
        /// buttons.
        /// </summary>
        public A429_STIM A429_RX_0_BASE { get; set; }
        public A429_STIM A429_RX_1_BASE { get; set; }
        public A429_STIM A429_RX_2_BASE { get; set; }
        public A429_STIM A429_RX_3_BASE { get; set; }
        public A429_STIM A429_RX_4_BASE { get; set; }
        public A429_STIM A429_RX_5_BASE { get; set; }

        /// <summary>
        /// Order follows the Add calls in Connect: RX 0 to 3 stims, TX 0 and 1, then RX 0 to 5
        /// base. GetLogRecords and the A429 status loop walk it in this order.
        /// </summary>
        public List<A429_STIM> A429_STIMs { get; set; }
        private SIGNALS_X_STIM SIGNALS_STIM { get; set; }
        public UART_STIM RS232_0_STIM { get; set; }
        public UART_STIM RS232_1_STIM { get; set; }
        public UART_STIM RS422_0_STIM { get; set; }
        public UART_STIM RS422_1_STIM { get; set; }
        /// <summary>
        /// Filled in port order UART_0 to UART_3 by Connect. LoadIcdFromPath indexes this list by
        /// the offset from Port.UART_0_STIM, so that order must be kept.
        /// </summary>
        public List<UART_STIM> UART_STIMs { get; set; }

        /// <summary>
        /// Returns true only after the USB link opens and every panel and the worker are set up. A
        /// failed link or any exception shows a message box and returns false, and stims added
        /// before an exception stay in the lists.
        /// </summary>
        public override bool Connect()
        {
            try
            {
                if (((U1713_11)Hardware_Interface).UsbConnect(ConnectionName) == true)
                {
                    ((U1713_11)Hardware_Interface).AsyncMode(true, 0);
                    // Waits one second after switching the board to async mode, before any stim is
                    // built or the polling worker starts.
                    System.Threading.Thread.Sleep(1000);

                    // Panels whose AddNewLayout result is cast to LayoutContent and closed at once
                    // are created but not left open. Only signals, rx0_stim, rx1_stim, tx0_stim,
                    // rs232_0_stim and rx3_base stay shown.
                    SIGNALS_STIM = new SIGNALS_X_STIM(this);
                    AddNewLayout(SIGNALS_STIM.Layout, "signals", true);

                    // The four RX_x_STIM ports are built with is_tx_port true. They are also the
                    // only ports for which updateA429Status schedules, updates and unschedules
                    // words.
                    A429_RX_0_STIM = new A429_STIM(this, Port.A429_RX_0_STIM, "rx0_stim", true);
                    AddNewLayout(A429_RX_0_STIM.Layout, "rx0_stim", true);
                    A429_STIMs.Add(A429_RX_0_STIM);

                    A429_RX_1_STIM = new A429_STIM(this, Port.A429_RX_1_STIM, "rx1_stim", true);
                    AddNewLayout(A429_RX_1_STIM.Layout, "rx1_stim", true);
                    A429_STIMs.Add(A429_RX_1_STIM);

                    A429_RX_2_STIM = new A429_STIM(this, Port.A429_RX_2_STIM, "rx2_stim", true);
                    ((LayoutContent)AddNewLayout(A429_RX_2_STIM.Layout, "rx2_stim", true)).Close();
                    A429_STIMs.Add(A429_RX_2_STIM);

                    A429_RX_3_STIM = new A429_STIM(this, Port.A429_RX_3_STIM, "rx3_stim", true);
                    ((LayoutContent)AddNewLayout(A429_RX_3_STIM.Layout, "rx3_stim", true)).Close();
                    A429_STIMs.Add(A429_RX_3_STIM);

                    A429_TX_0_STIM = new A429_STIM(this, Port.A429_TX_0_STIM, "tx0_stim", false);
                    AddNewLayout(A429_TX_0_STIM.Layout, "tx0_stim", true);
                    A429_STIMs.Add(A429_TX_0_STIM);

                    A429_TX_1_STIM = new A429_STIM(this, Port.A429_TX_1_STIM, "tx1_stim", false);
                    ((LayoutContent)AddNewLayout(A429_TX_1_STIM.Layout, "tx1_stim", true)).Close();
                    A429_STIMs.Add(A429_TX_1_STIM);

                    // The UART stims must be added in UART_0 to UART_3 order to match the index
                    // arithmetic in LoadIcdFromPath.
                    RS232_0_STIM = new UART_STIM(this, Port.UART_0_STIM, "rs232_0_stim");
                    AddNewLayout(RS232_0_STIM.Layout, "rs232_0_stim", true);
                    UART_STIMs.Add(RS232_0_STIM);

                    RS232_1_STIM = new UART_STIM(this, Port.UART_1_STIM, "rs232_1_stim");
                    ((LayoutContent)AddNewLayout(RS232_1_STIM.Layout, "rs232_1_stim", true)).Close();
                    UART_STIMs.Add(RS232_1_STIM);

                    RS422_0_STIM = new UART_STIM(this, Port.UART_2_STIM, "rs422_0_stim");
                    ((LayoutContent)AddNewLayout(RS422_0_STIM.Layout, "rs422_0_stim", true)).Close();
                    UART_STIMs.Add(RS422_0_STIM);

                    RS422_1_STIM = new UART_STIM(this, Port.UART_3_STIM, "rs422_1_stim");
                    ((LayoutContent)AddNewLayout(RS422_1_STIM.Layout, "rs422_1_stim", true)).Close();
                    UART_STIMs.Add(RS422_1_STIM);

                    A429_RX_0_BASE = new A429_STIM(this, Port.A429_RX_0_BASE, "rx0_base", false);
                    ((LayoutContent)AddNewLayout(A429_RX_0_BASE.Layout, "rx0_base", true)).Close();
                    A429_STIMs.Add(A429_RX_0_BASE);

                    A429_RX_1_BASE = new A429_STIM(this, Port.A429_RX_1_BASE, "rx1_base", false);
                    ((LayoutContent)AddNewLayout(A429_RX_1_BASE.Layout, "rx1_base", true)).Close();
                    A429_STIMs.Add(A429_RX_1_BASE);

                    A429_RX_2_BASE = new A429_STIM(this, Port.A429_RX_2_BASE, "rx2_base", false);
                    ((LayoutContent)AddNewLayout(A429_RX_2_BASE.Layout, "rx2_base", true)).Close();
                    A429_STIMs.Add(A429_RX_2_BASE);

                    A429_RX_3_BASE = new A429_STIM(this, Port.A429_RX_3_BASE, "rx3_base", false);
                    AddNewLayout(A429_RX_3_BASE.Layout, "rx3_base", true);
                    A429_STIMs.Add(A429_RX_3_BASE);

                    A429_RX_4_BASE = new A429_STIM(this, Port.A429_RX_4_BASE, "rx4_base", false);
                    ((LayoutContent)AddNewLayout(A429_RX_4_BASE.Layout, "rx4_base", true)).Close();
                    A429_STIMs.Add(A429_RX_4_BASE);

                    A429_RX_5_BASE = new A429_STIM(this, Port.A429_RX_5_BASE, "rx5_base", false);
                    ((LayoutContent)AddNewLayout(A429_RX_5_BASE.Layout, "rx5_base", true)).Close();
                    A429_STIMs.Add(A429_RX_5_BASE);

                    // Started last, so every stim the worker touches already exists. Because it is
                    // a background thread, it does not keep the process alive on exit.
                    DataWorkerThread = new Thread(DataWorker);
                    DataWorkerThread.IsBackground = true;
                    DataWorkerThread.Start();

                    return true;
                }
                MessageBox.Show($"cannot connect '{GetHardwareDescription()}' unable to connect", "", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            catch (Exception E)
            {
                MessageBox.Show($"unexpected error connecting to '{GetHardwareDescription()}' unable to connect\nerr: " + E.Message, "", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            return false;
        }
        public override void Disconnect()
        {
            try
            {
                // Stops the worker before closing the COM port. This method is also called from
                // the worker itself when it finds the port closed; then it returns on its own.
                if (Thread.CurrentThread != DataWorkerThread) DataWorkerThread.Abort();
                ((U1713_11)this.Hardware_Interface).CommPort.Close();
            }
            catch (Exception E)
            {
                MessageBox.Show($"unexpected error disconnecting '{GetHardwareDescription()}'\nerr: " + E.Message, "", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }
        /// <summary>
        /// Builds one unconnected interface for each FTDI device whose node description is exactly
        /// the U1713-11 board string. On an error it shows a message and returns whatever was found
        /// before the failure.
        /// </summary>
        public override List<object> Find()
        {
            List<object> hardware = new List<object>();
            try
            {
                var ftdi_ports = Utilities.FindFtdiUsbDevices();
                List<FTDI_Port> FTDI_PORTS = ftdi_ports.Where(pred => pred.NodeDescription == "U1713-11 Stimulation Board").ToList();
                foreach (FTDI_Port ftdi_port in FTDI_PORTS)
                {
                    U1713_11_Interface new_u1713_11 = new U1713_11_Interface(new U1713_11(), ftdi_port.NodeSerialNumber, ftdi_port.NodeComportName);
                    hardware.Add(new_u1713_11);
                }
            }
            catch (Exception E)
            {
                MessageBox.Show($"unexpected error discovering U2004\n{E.Message}");
            }
            return hardware;
        }
        /// <summary>
        /// Turns the records held in A429 view models into log rows. A null args takes every A429
        /// stim and a Port value takes the first stim on that port. Any other argument type, or a
        /// port with no stim, gives an empty list.
        /// </summary>
        public override List<LogRecord> GetLogRecords(object args = null)
        {
            List<LogRecord> log_records = new List<LogRecord>();
            try
            {
                List<A429_STIM> A429_STIMs_to_process = new List<A429_STIM>();
                if (args == null)  // read all records
                {
                    A429_STIMs_to_process.AddRange(A429_STIMs.ToList());
                }
                else if (args.GetType() == typeof(Port))
                {
                    Port this_port = (Port)args;
                    if (this.A429_STIMs.Any(pred => pred.Port == this_port))
                    {
                        A429_STIM A429_STIM_to_process = this.A429_STIMs.First(pred => pred.Port == this_port);
                        A429_STIMs_to_process.Add(A429_STIM_to_process);
                    }
                }
                foreach (A429_STIM this_A429_STIM in A429_STIMs_to_process)
                {
                    // Copies the records, so the loop walks a fixed list rather than the live
                    // collection the worker appends to.
                    List<A429Record> this_A429_STIM_Records = this_A429_STIM.ViewModel.Records.ToList();
                    foreach (A429Record this_record in this_A429_STIM_Records)
                    {
                        // The label is written in octal padded to three digits and the word in
                        // lower-case hex padded to eight. Example: label 10 and word 255 give the
                        // padded description, then 012, then 0x000000ff.
                        string row = this_A429_STIM.Description.PadRight(20) + ", "
                            + Convert.ToString(this_record.Label, 8).PadLeft(3, '0') + ", "
                            + "0x" + Convert.ToString(this_record.Word, 16).ToLower().PadLeft(8, '0');
                        LogRecord log_record = new LogRecord(this_record.Time, row);
                        log_records.Add(log_record);
                    }
                }
            }
            catch (Exception E)
            {
                MessageBox.Show("unexpected error getting logs for the U1713 Base Station\n" + E.Message);
            }
            return log_records;
        }
        public override string GetHardwareDescription()
        {
            return "u1713_11 - " + this.SerialNumber;
        }
        /// <summary>
        /// Looks the command up on this interface type first and falls back to the hardware object
        /// only when that returns null.
        /// </summary>
        public override string Command(string command)
        {
            string response = Utilities.Command(typeof(U1713_11_Interface), this, command);
            if (response == null)
                response = Utilities.Command(typeof(U1713_11), Hardware_Interface, command);
            return response;
        }
        /// <summary>
        /// Passes a raw 75-byte frame to the board and returns its reply, or null if the frame is
        /// refused. Bytes 0, 1, 73 and 74 must each be 165, byte 2 (channel) must be 0 and byte 3
        /// must be a defined Opcode value.
        /// </summary>
        public override byte[] Frame(byte[] frame)
        {
            if (frame.Count() == 75)
            {
                if (frame[0] == 165 && frame[1] == 165 && frame[74] == 165 && frame[73] == 165)
                {
                    byte channel = frame[2];
                    byte opcode = frame[3];
                    if (channel == 0 && Enum.IsDefined(typeof(Opcode), opcode))
                    {
                        ((U1713_11)Hardware_Interface).TimeOut = 100000;
                        // TimeOut is set on the hardware before this call and left at that value
                        // afterwards. The reply is returned only if it is not null and echoes the
                        // request's bytes 3 and 4; otherwise the method returns null.
                        byte[] response = ((U1713_11)Hardware_Interface).Communicate(frame, true);
                        if (response != null && frame[4] == response[4] && frame[3] == response[3])
                            return response;
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Polling loop run on DataWorkerThread. Each pass sleeps INTERFACE_IDLE_MS, then drains
        /// A429 records and UART buffers. Parameter updates run once more than
        /// PARAMETER_PROCESS_RATE ms have passed since their last run, and status sync once more
        /// than UI_UPDATE_RATE ms have passed. Example: with a 10 ms idle and a 100 ms UI rate,
        /// status sync runs roughly every tenth pass.
        /// </summary>
        public void DataWorker()
        {
            // Both timers start at the current time, so the first parameter and status runs wait a
            // full period.
            DateTime ui_update_last_time = DateTime.Now;
            DateTime parameter_process_last_time = DateTime.Now;
            try
            {
                while (true)
                {
                    System.Threading.Thread.Sleep((int)Properties.Settings.Default.INTERFACE_IDLE_MS);
                    // While CommPort is null the loop only sleeps. A closed port ends the loop.
                    if (((U1713_11)Hardware_Interface).CommPort != null)
                    {
                        if (((U1713_11)Hardware_Interface).CommPort.IsOpen == false)
                        {
                            break;
                        }
                        else
                        {
                            addA429RecordsToUnProcessedRecordsBuffer();
                            addUartBuffersToUnProcessedRecordsBuffer();
                            if ((DateTime.Now - parameter_process_last_time).TotalMilliseconds > Properties.Settings.Default.PARAMETER_PROCESS_RATE)
                            {
                                parameter_process_last_time = DateTime.Now;
                                updateA429Parameters();
                                updateUARTParameters();
                                update_SIGNAL_IN_X_Parameters();
                                update_DISC_OUT_X_Parameters();
                                update_ANALOG_IN_X_Parameters();
                                update_V_DISC_OUT_X_Parameters();
                                update_PASS_THRU_X_Parameters();
                            }
                            if ((DateTime.Now - ui_update_last_time).TotalMilliseconds > Properties.Settings.Default.UI_UPDATE_RATE)
                            {
                                ui_update_last_time = DateTime.Now;
                                this.updateA429Status();
                                this.updateUARTStatus();
                            }
                        }
                    }
                }
                // Reached only once the port is seen closed, so Disconnect here just closes the
                // port from the worker's own thread.
                this.Disconnect();
            }
            catch (ThreadAbortException)
            {
                // Disconnect stops the worker this way; that is not an error.
            }
            catch (Exception e)
            {
                MessageBox.Show("data worker error with U1713-11 Base Station\n" + e.Message);
            }
        }
        /// <summary>
        /// Moves new A429 records from the board into the view model of the stim on each record's
        /// port. Records with both Word and Ticks zero are skipped, and records for ports without a
        /// stim are dropped. Records are kept only while that view model's IsRun is set; otherwise
        /// they are discarded.
        /// </summary>
        private void addA429RecordsToUnProcessedRecordsBuffer()
        {
            List<Record> recs = ((U1713_11)Hardware_Interface).A429_AsyncCommunicate();
            foreach (Record nRec in recs)
            {
                if (nRec.Word == 0 && nRec.Ticks == 0)
                {
                }
                else if (this.A429_STIMs.Any(pred => pred.Port == nRec.PortId))
                {
                    A429_STIM stim_instance = A429_STIMs.First(pred => pred.Port == nRec.PortId);
                    if (stim_instance.ViewModel.IsRun)
                    {
                        // Each record goes to two places: Records, which is shown and logged, and
                        // UnProcessedRecordsBuffer, which is left for the view model to consume.
                        A429Record record_Instance = new A429Record(nRec.Word, nRec.Time);
                        record_Instance.Ticks = nRec.Ticks;
                        stim_instance.ViewModel.Records.Add(record_Instance);
                        // Keeps Records bounded. With a limit of 1000, the add that brings the
                        // count to 1000 is followed by removing the oldest record, leaving 999.
                        if (stim_instance.ViewModel.Records.Count >= Properties.Settings.Default.MAX_RECORDS_BYTE_COUNT)
                        {
                            stim_instance.ViewModel.Records.RemoveAt(0);
                        }
                        stim_instance.ViewModel.UnProcessedRecordsBuffer.Add(record_Instance);
                    }
                }
            }
        }
        /// <summary>
        /// For each of the four UART ports whose view model is running, asks the board twice, first
        /// with false and then with true. Both results are appended in that order to the same
        /// UnProcessedBuffers queue. Ports that are not running are not queried.
        /// </summary>
        private void addUartBuffersToUnProcessedRecordsBuffer()
        {
            var vm = RS232_0_STIM.ViewModel;
            if (vm.IsRun)
            {
                List<Buffer> buffs = ((U1713_11)Hardware_Interface).UART_STIM_AsyncCommunicate(Port.UART_0_STIM, false);
                foreach (var nBuf in buffs)
                {
                    vm.UnProcessedBuffers.Add(nBuf);
                }
                List<Buffer> buffrx = ((U1713_11)Hardware_Interface).UART_STIM_AsyncCommunicate(Port.UART_0_STIM, true);
                foreach (var nBuf in buffrx)
                {
                    vm.UnProcessedBuffers.Add(nBuf);
                }
            }
            var vm2 = RS232_1_STIM.ViewModel;
            if (vm2.IsRun)
            {
                List<Buffer> buffs = ((U1713_11)Hardware_Interface).UART_STIM_AsyncCommunicate(Port.UART_1_STIM, false);
                foreach (var nBuf in buffs)
                {
                    vm2.UnProcessedBuffers.Add(nBuf);
                }
                List<Buffer> buffrx = ((U1713_11)Hardware_Interface).UART_STIM_AsyncCommunicate(Port.UART_1_STIM, true);
                foreach (var nBuf in buffrx)
                {
                    vm2.UnProcessedBuffers.Add(nBuf);
                }
            }
            var vm3 = RS422_0_STIM.ViewModel;
            if (vm3.IsRun)
            {
                List<Buffer> buffs = ((U1713_11)Hardware_Interface).UART_STIM_AsyncCommunicate(Port.UART_2_STIM, false);
                foreach (var nBuf in buffs)
                {
                    vm3.UnProcessedBuffers.Add(nBuf);
                }
                List<Buffer> buffrx = ((U1713_11)Hardware_Interface).UART_STIM_AsyncCommunicate(Port.UART_2_STIM, true);
                foreach (var nBuf in buffrx)
                {
                    vm3.UnProcessedBuffers.Add(nBuf);
                }
            }
            var vm4 = RS422_1_STIM.ViewModel;
            if (vm4.IsRun)
            {
                List<Buffer> buffs = ((U1713_11)Hardware_Interface).UART_STIM_AsyncCommunicate(Port.UART_3_STIM, false);
                foreach (var nBuf in buffs)
                {
                    vm4.UnProcessedBuffers.Add(nBuf);
                }
                List<Buffer> buffrx = ((U1713_11)Hardware_Interface).UART_STIM_AsyncCommunicate(Port.UART_3_STIM, true);
                foreach (var nBuf in buffrx)
                {
                    vm4.UnProcessedBuffers.Add(nBuf);
                }
            }
        }
        /// <summary>
        /// Lets every A429 view model process what has been queued. Runs on the worker thread at
        /// the parameter rate.
        /// </summary>
        private void updateA429Parameters()
        {
            foreach (A429_STIM temp in this.A429_STIMs)
            {
                temp.ViewModel.Update();
            }
        }
        /// <summary>
        /// Syncs each A429 view model with the board at the UI rate. Queued removals, additions and
        /// updates are sent first and their lists cleared, so each is sent once. The reported port
        /// status then settles the speed and run state.
        /// </summary>
        private void updateA429Status()
        {
            foreach (A429_STIM a429 in A429_STIMs)
            {
                A429ViewModel vm = a429.ViewModel;
                // Invoke runs ProcessNewActiveWords on the panel's UI thread, and the worker waits
                // until it finishes.
                a429.Layout.Dispatcher.Invoke(() =>
                {
                    a429.ViewModel.ProcessNewActiveWords();
                });
                foreach (Interface_A429Word word in vm.A429WordsToRemove)
                {
                    // Removal entries for ports other than the four RX_x_STIM ports send nothing,
                    // but the list is still cleared below.
                    if ((Port)vm.HardwarePort == Port.A429_RX_0_STIM || (Port)vm.HardwarePort == Port.A429_RX_1_STIM ||
                        (Port)vm.HardwarePort == Port.A429_RX_2_STIM || (Port)vm.HardwarePort == Port.A429_RX_3_STIM)
                    {
                        ((U1713_11)Hardware_Interface).A429_UnScheduleTxWord((Port)vm.HardwarePort, word.Word);
                    }
                }
                vm.A429WordsToRemove.Clear();

                foreach (Interface_A429Word word in vm.A429WordsToAdd)
                {
                    // The absolute rate is converted to ushort, and a value above 65535 makes
                    // Convert throw, which ends the worker through its general catch. Only rates
                    // from 1 to 1000 are scheduled. A rate of 0 or 1500 still sets the unique-SDI
                    // flag but schedules nothing.
                    ushort rate = Convert.ToUInt16(Math.Abs(word.Rate));
                    ((U1713_11)Hardware_Interface).A429_PutIsUniqueSdi((Port)vm.HardwarePort, word.Word, word.IsUniqueSdi);
                    if ((Port)vm.HardwarePort == Port.A429_RX_0_STIM || (Port)vm.HardwarePort == Port.A429_RX_1_STIM ||
                        (Port)vm.HardwarePort == Port.A429_RX_2_STIM || (Port)vm.HardwarePort == Port.A429_RX_3_STIM)
                    {
                        if (rate > 0 && rate <= 1000)
                        {
                            ((U1713_11)Hardware_Interface).A429_ScheduleTxWords((Port)vm.HardwarePort, word.Word, 0, rate, false);
                        }
                    }
                }
                vm.A429WordsToAdd.Clear();

                foreach (Interface_A429Word word in vm.A429WordsToUpdate)
                {
                    if ((Port)vm.HardwarePort == Port.A429_RX_0_STIM || (Port)vm.HardwarePort == Port.A429_RX_1_STIM ||
                        (Port)vm.HardwarePort == Port.A429_RX_2_STIM || (Port)vm.HardwarePort == Port.A429_RX_3_STIM)
                    {
                        ((U1713_11)Hardware_Interface).A429_UpdateTxWord((Port)vm.HardwarePort, word.Word);
                    }
                }
                vm.A429WordsToUpdate.Clear();

                // Uses the status only if the board reported one for this port. Otherwise the
                // speed, run state and status text are left as they are.
                if (((U1713_11)Hardware_Interface).A429_PortStatuses.Any(pred => pred.PortId == (Port)vm.HardwarePort))
                {
                    U1713_11.A429.PortStatus ret_value = ((U1713_11)Hardware_Interface).A429_PortStatuses.First(pred => pred.PortId == (Port)vm.HardwarePort);
                    if (ret_value.IsBufferFull)
                        vm.Status = "buffer full"; else vm.Status = "";
                    // When the board's speed differs from the view model, a pending user edit is
                    // sent to the board and the control is dimmed to 0.6. The opacity goes back to
                    // 1 on a later pass that finds the two equal. Without a user edit, the view
                    // model takes the board's value. The run state below follows the same pattern.
                    if (vm.IsHs != ret_value.IsHighSpeed)
                    {
                        if (vm.IsHsUserEdit)
                        {
                            if (vm.IsHs) ((U1713_11)Hardware_Interface).A429_PortHs(ret_value.PortId);
                            else ((U1713_11)Hardware_Interface).A429_PortLs(ret_value.PortId);
                            vm.SpeedOpacity = 0.6;
                            vm.IsHsUserEdit = false;
                        }
                        else
                        {
                            vm.IsHs = ret_value.IsHighSpeed;
                        }
                    }
                    else
                    {
                        vm.SpeedOpacity = 1;
                    }
                    if (vm.IsRun != ret_value.IsRunning)
                    {
                        if (vm.IsRunUserEdit)
                        {
                            if (vm.IsRun) ((U1713_11)Hardware_Interface).A429_PortStart(ret_value.PortId);
                            else ((U1713_11)Hardware_Interface).A429_PortStop(ret_value.PortId);
                            vm.StopRunOpacity = 0.6;
                            vm.IsRunUserEdit = false;
                        }
                        else
                        {
                            vm.IsRun = ret_value.IsRunning;
                        }
                    }
                    else
                    {
                        vm.StopRunOpacity = 1;
                    }
                }
            }
        }
        /// <summary>
        /// Same as updateA429Parameters, but for the UART view models.
        /// </summary>
        private void updateUARTParameters()
        {
            foreach (UART_STIM temp in this.UART_STIMs)
            {
                temp.ViewModel.Update();
            }
        }
        /// <summary>
        /// Applies queued UART requests at the UI rate. A configuration request is acted on only in
        /// RealWord mode. There, the first Rx payload configures the port with its memory length,
        /// and the first non-Rx payload is uploaded with its rate; a rate of 0 passes true for the
        /// flag argument. The request is cleared even if configuring failed.
        /// </summary>
        private void updateUARTStatus()
        {
            foreach (U1713_11_Interface.UART_STIM uart in this.UART_STIMs)
            {
                UART_ViewModel vm = uart.ViewModel;
                if (vm.ConfigurationRequest == true)
                {
                    try
                    {
                        if (vm.Mode == U1713_11.UART_STIM.Mode.RealWord)
                        {
                            if (vm.Payloads.Any(pred => pred.IsRx == true))
                            {
                                UART_ViewModel.Payload payload = vm.Payloads.First(pred => pred.IsRx == true);
                                if (payload != null && payload.PayloadMemory != null)
                                {
                                    ((U1713_11)Hardware_Interface).UART_STIM_Configure(vm.UART.Port,
                                        vm.Mode, (int)vm.Baud, vm.DataWidth, vm.Parity, vm.StopBits, (int)vm.IdleGap, (int)payload.PayloadMemory.Length);
                                }
                            }
                            if (vm.Payloads.Any(pred => pred.IsRx == false))
                            {
                                UART_ViewModel.Payload payload = vm.Payloads.First(pred => pred.IsRx == false);
                                if (payload != null && payload.PayloadMemory != null)
                                {
                                    ((U1713_11)Hardware_Interface).UART_STIM_Update(vm.UART.Port, payload.PayloadMemory.GetMemoryPayload(), payload.Rate == 0, (float)(payload.Rate));
                                }
                            }
                        }
                    }
                    catch
                    {
                        System.Windows.MessageBox.Show("there was an issue with configuring the " + vm.UART.Port.ToString() + " port");
                    }
                }
                vm.ConfigurationRequest = false;

                // Start wins when both start and stop are requested, and both flags are cleared
                // after either call. With no request pending, IsRun is read back from the board.
                if (vm.StartRequest == true)
                {
                    ((U1713_11)Hardware_Interface).UART_STIM_Start(vm.UART.Port);
                    vm.StartRequest = false;
                    vm.StopRequest = false;
                }
                else if (vm.StopRequest == true)
                {
                    ((U1713_11)Hardware_Interface).UART_STIM_Stop(vm.UART.Port);
                    vm.StartRequest = false;
                    vm.StopRequest = false;
                }
                else
                {
                    // UART_STIM_Ports is indexed by the offset from Port.UART_0_STIM, so
                    // UART_2_STIM maps to index 2. This relies on the UART ports being consecutive
                    // in Port.
                    vm.IsRun = ((U1713_11)Hardware_Interface).UART_STIM_Ports[(int)vm.UART.Port - (int)Port.UART_0_STIM].IsRun;
                }
            }
        }
        /// <summary>
        /// Each of these loops maps iter to the port iter steps after the group's first Port value;
        /// for example, iter 5 gives SIGNAL_IN_0_STIM plus 5. The counts 24, 32, 8, 4 and 2 must
        /// therefore match the consecutive Port ranges and the lengths of the context arrays.
        /// </summary>
        private void update_SIGNAL_IN_X_Parameters()
        {
            for (int iter = 0; iter < 24; iter++)
                SIGNALS_STIM.Layout.Context.SIGNAL_IN_STIM_X[iter].Update((U1713_11)Hardware_Interface, (Port)((byte)(iter) + (Port.SIGNAL_IN_0_STIM)));
        }
        private void update_DISC_OUT_X_Parameters()
        {
            for (int iter = 0; iter < 32; iter++)
                SIGNALS_STIM.Layout.Context.DISC_OUT_STIM_X[iter].Update((U1713_11)Hardware_Interface, (Port)((byte)(iter) + (Port.DISC_OUT_0_STIM)));
        }
        private void update_PASS_THRU_X_Parameters()
        {
            for (int iter = 0; iter < 8; iter++)
                SIGNALS_STIM.Layout.Context.PASS_THRU_STIM_X[iter].Update((U1713_11)Hardware_Interface, (Port)((byte)(iter) + (Port.PASS_THRU_0_STIM)));
        }
        private void update_ANALOG_IN_X_Parameters()
        {
            for (int iter = 0; iter < 4; iter++)
                SIGNALS_STIM.Layout.Context.ANALOG_IN_STIM_X[iter].Update((U1713_11)Hardware_Interface, (Port)((byte)(iter) + (Port.ANALOG_IN_0_STIM)));
        }
        private void update_V_DISC_OUT_X_Parameters()
        {
            for (int iter = 0; iter < 2; iter++)
                SIGNALS_STIM.Layout.Context.V_DISC_OUT_STIM_X[iter].Update((U1713_11)Hardware_Interface, (Port)((byte)(iter) + (Port.V_DISC_OUT_0_STIM)));
        }
        /// <summary>
        /// Loads an ICD definition for the named port from absolute_path and bus_name. Returns
        /// false when the name does not parse as a Port, when no handled port matches, or when any
        /// step throws. The element name depends on the group: discrete out, voltage discrete out
        /// and pass-through all use discOut.
        /// </summary>
        public bool LoadIcdFromPath(string absolute_path, string port, string bus_name)
        {
            Port u1713_11_port;
            bool isFound = false;
            try
            {
                if (Enum.TryParse<Port>(port, out u1713_11_port))
                {
                    if (u1713_11_port >= Port.A429_RX_0_STIM && u1713_11_port <= Port.A429_RX_5_BASE)
                    {
                        foreach (A429_STIM a429 in this.A429_STIMs)
                        {
                            // The check and assignment run on each panel's own dispatcher.
                            // isFound, captured by the lambda, stops the loop after the first stim
                            // on that port.
                            a429.Layout.Dispatcher.Invoke(() =>
                            {
                                if (a429.Port == u1713_11_port)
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
                    if (u1713_11_port >= Port.SIGNAL_IN_0_STIM && u1713_11_port <= Port.SIGNAL_IN_23_STIM)
                    {
                        this.SIGNALS_STIM.Layout.Context.SIGNAL_IN_STIM_X[(int)u1713_11_port - (int)Port.SIGNAL_IN_0_STIM].XmlDefinition = Utilities.GetXmlFromIcdPathAndName(absolute_path, "signalIn", bus_name);
                        return true;
                    }
                    if (u1713_11_port >= Port.DISC_OUT_0_STIM && u1713_11_port <= Port.DISC_OUT_31_STIM)
                    {
                        this.SIGNALS_STIM.Layout.Context.DISC_OUT_STIM_X[(int)u1713_11_port - (int)Port.DISC_OUT_0_STIM].XmlDefinition = Utilities.GetXmlFromIcdPathAndName(absolute_path, "discOut", bus_name);
                        return true;
                    }
                    if (u1713_11_port >= Port.V_DISC_OUT_0_STIM && u1713_11_port <= Port.V_DISC_OUT_1_STIM)
                    {
                        this.SIGNALS_STIM.Layout.Context.V_DISC_OUT_STIM_X[(int)u1713_11_port - (int)Port.V_DISC_OUT_0_STIM].XmlDefinition = Utilities.GetXmlFromIcdPathAndName(absolute_path, "discOut", bus_name);
                        return true;
                    }
                    if (u1713_11_port >= Port.PASS_THRU_0_STIM && u1713_11_port <= Port.PASS_THRU_7_STIM)
                    {
                        this.SIGNALS_STIM.Layout.Context.PASS_THRU_STIM_X[(int)u1713_11_port - (int)Port.PASS_THRU_0_STIM].XmlDefinition = Utilities.GetXmlFromIcdPathAndName(absolute_path, "discOut", bus_name);
                        return true;
                    }
                    if (u1713_11_port >= Port.UART_0_STIM && u1713_11_port <= Port.UART_3_STIM)
                    {
                        // Indexes UART_STIMs by offset, relying on Connect adding the UART stims
                        // in port order.
                        this.UART_STIMs[(int)u1713_11_port - (int)Port.UART_0_STIM].ViewModel.XmlDefinition = Utilities.GetXmlFromIcdPathAndName(absolute_path, "uartPort", bus_name);
                        return true;
                    }
                    if (u1713_11_port >= Port.ANALOG_IN_0_STIM && u1713_11_port <= Port.ANALOG_IN_3_STIM)
                    {
                        this.SIGNALS_STIM.Layout.Context.ANALOG_IN_STIM_X[(int)u1713_11_port - (int)Port.ANALOG_IN_0_STIM].XmlDefinition = Utilities.GetXmlFromIcdPathAndName(absolute_path, "analogIn", bus_name);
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
        /// Pairs one A429 port's view model with its panel. Description starts with the board
        /// serial. Ports built with is_tx_port false hide the add and remove buttons.
        /// </summary>
        public class A429_STIM
        {
            public A429_STIM(U1713_11_Interface iF, Port port, string description, bool is_tx_port)
            {
                this.Interface = iF;
                this.Description = iF.SerialNumber + " - " + description;
                this.ViewModel = new A429ViewModel(iF.Hardware_Interface, port, this.Description, is_tx_port);
                this.Layout = new A429_Layout(iF, port, this.ViewModel);
                // Each panel gets its own alternating-row brush from Utilities.
                this.Layout.A429DataGrid.AlternatingRowBackground = Utilities.GetNewColorBrush();
                this.Port = port;
                if (is_tx_port == false)
                {
                    this.Layout.AddButton.Visibility = System.Windows.Visibility.Collapsed;
                    this.Layout.RemoveButton.Visibility = System.Windows.Visibility.Collapsed;
                }
            }
            public U1713_11_Interface Interface { get; set; }
            public A429ViewModel ViewModel { get; set; }
            public A429_Layout Layout { get; set; }
            public string Description { get; set; }
            public Port Port { get; set; }
        }
        /// <summary>
        /// Holder for the signal panel. Its view model is private, and other code reaches the
        /// signal contexts through Layout.Context.
        /// </summary>
        public class SIGNALS_X_STIM
        {
            public SIGNALS_X_STIM(U1713_11_Interface iF)
            {
                this.Interface = iF;
                this.ViewModel = new U1713_11_Signal_Layout.HardwareContext();
                this.Layout = new U1713_11_Signal_Layout(this.ViewModel);
            }
            public U1713_11_Interface Interface { get; set; }
            private U1713_11_Signal_Layout.HardwareContext ViewModel { get; set; }
            public U1713_11_Signal_Layout Layout { get; set; }
        }
        /// <summary>
        /// Pairs one UART port's view model with its panel. Both are given this object, and Port is
        /// set after they are created.
        /// </summary>
        public class UART_STIM
        {
            public UART_STIM(U1713_11_Interface iF, Port port, string description)
            {
                this.Interface = iF;
                this.Description = iF.SerialNumber + " - " + description;
                this.ViewModel = new UART_ViewModel(this);
                this.Layout = new U1713_11_UART_Layout(this);
                this.Port = port;
            }
            public U1713_11_Interface Interface { get; set; }
            public UART_ViewModel ViewModel { get; set; }
            public U1713_11_UART_Layout Layout { get; set; }
            public string Description { get; set; }
            public Port Port { get; set; }
        }
    }
}
