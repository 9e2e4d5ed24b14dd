/*
 * Connects to a USB serial A429 card, reads 69-byte framed packets from it, and turns the sampled
 * words into records shown in a data-grid layout. Connect builds the view model and layout, opens
 * the port at 115200 baud, and starts a background watchdog thread. The port's DataReceived
 * handler collects bytes, locks onto frames, and queues the decoded words. It flushes them to the
 * view model and status text at throttled intervals. The watchdog repeats the WMI device search
 * every 5 seconds and calls Disconnect once the port name is gone. Command answers text queries
 * against the newest records, and GetLogRecords exports them as log lines.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Xml.Linq;
using Xceed.Wpf.AvalonDock.Layout;
using S2309_DATA_PANEL.Properties;

namespace S2309_DATA_PANEL
{
    /// <summary>
    /// The parameterless constructor sets nothing, so such an instance only suits calls that never
    /// read ConnectionName or the port. The port-name constructor sets the base fields that
    /// Connect, Disconnect and the descriptions rely on.
    /// </summary>
    public class U2303_Interface : S2309_Interface
    {
        /// <summary>
        /// Created in Connect and null before it. GetLogRecords checks for null; the handler and
        /// Command rely on their catch blocks instead.
        /// </summary>
        public A429_Layout.A429ViewModel ViewModel { get; set; }
        public A429_Layout Layout { get; set; }

        /// <summary>
        /// Marked as a background thread in Connect, so a watchdog still sleeping does not keep the
        /// process alive.
        /// </summary>
        Thread DataWorkerThread;

        /// <summary>
        /// UiTime marks the last flush of pending records, and StatusTime marks the last status
        /// refresh. StartTime is the origin that record Ticks are measured from.
        /// </summary>
        DateTime UiTime = DateTime.Now;
        DateTime StatusTime = DateTime.Now;
        DateTime StartTime = DateTime.Now;
        /// <summary>
        /// Words decoded since the last flush. Only the DataReceived handler adds to it or clears
        /// it.
        /// </summary>
        List<A429_Layout.A429Record> U2303_NewA429Records = new List<A429_Layout.A429Record>();

        /// <summary>
        /// One-shot flags, so the search error and the recording note each appear at most once per
        /// instance.
        /// </summary>
        bool findBusinessCardsMessageFaultDisplayed = false, recordReminderDisplayed = false;
        public SerialPort U2303_Hardware;

        const int CDC_RX_BUFFER_SIZE = 4;

        const int CDC_TX_WORDS = 16;        // how many words are in the payload

        const int CDC_TX_BUFFER_SIZE = 69;  // 69 bytes is the 'max' payload size in early hardware.
        /// <summary>
        /// Frame layout: marker 165 at index 0 and index 68, opcode at 1, word count at 2, offset
        /// at 3. Sixteen 4-byte words fill indexes 4 to 67, since 4 + 16 * 4 = 68.
        /// </summary>
        const int CDC_TX_BUFFER_FRAME_0 = 0;
        const int CDC_TX_BUFFER_FRAME_1 = 68;
        const int CDC_TX_BUFFER_OPCODE = 1;
        const int CDC_TX_BUFFER_COUNT = 2;
        const int CDC_TX_BUFFER_OFFSET = 3;
        const int CDC_TX_BUFFER_PAYLOAD = 4;
        /// <summary>
        /// Only frames with this opcode have their payload words decoded. Other framed packets are
        /// still consumed whole.
        /// </summary>
        const int CDC_TX_ASYNC_OPCODE = 2;
        const int CDC_TX_ASYNC_FRAME = 165;

        /// <summary>
        /// Bytes read from the port but not yet parsed. Parsing trims it by a whole frame or by a
        /// single byte while it resyncs.
        /// </summary>
        List<byte> ReceivedBuffer = new List<byte>();

        bool U2303_DataReceivedFaultDisplayed = false;

        /// <summary>
        /// One flag per 8-bit label, set when GetRxRecord hands that label out. The flags persist
        /// across calls until a stale record clears them all.
        /// </summary>
        bool[] returned_labels = new bool[256];

        public U2303_Interface()
        {

        }

        public U2303_Interface(string com_port_name)
        {
            Hardware_Interface = this;
            ConnectionName = com_port_name;
            Handle = "U2303";

        }


        public override bool Connect()
        {
            try
            {


                // The "rx0" key is passed to both the view model and the layout so that they refer
                // to the same channel.
                ViewModel = new A429_Layout.A429ViewModel(this, "rx0", "Alex`s A429 Business Card", false);
                ViewModel.RateFactor = 2.45;
                Layout = new A429_Layout(this, "rx0", ViewModel);

                // Each connection takes the next color in the persisted rotation, so successive
                // layouts get different row shading.
                Layout.A429DataGrid.AlternatingRowBackground = Utilities.GetNewColorBrush();
                Layout.AddButton.Visibility = Visibility.Collapsed;
                Layout.RemoveButton.Visibility = Visibility.Collapsed;
                Layout.SpeedButton.Visibility = Visibility.Collapsed;
                Layout.StopRunButton.Visibility = Visibility.Collapsed;
                Layout.FaultLabel.Foreground = Brushes.Gray;
                AddNewLayout(Layout, "alex", false);


                U2303_Hardware = new SerialPort(ConnectionName);
                U2303_Hardware.DataReceived += U2303_DataReceived;
                U2303_Hardware.WriteBufferSize = CDC_RX_BUFFER_SIZE;
                // DataReceived fires once at least one frame's worth of bytes is waiting. The
                // handler then drains everything available, not just 69 bytes.
                U2303_Hardware.ReceivedBytesThreshold = CDC_TX_BUFFER_SIZE;
                U2303_Hardware.BaudRate = 115200;
                // The port is opened before the watchdog starts. The watchdog ends its loop,
                // without disconnecting, as soon as it sees the port closed.
                U2303_Hardware.Open();

                DataWorkerThread = new Thread(DataWorker);
                DataWorkerThread.IsBackground = true;
                DataWorkerThread.Start();

                return true;

            }
            catch (Exception err)
            {
                // Any failure, such as a port that is in use, shows the port name and error text
                // and reports false.
                MessageBox.Show("unexpected error connecting to '" + ConnectionName + "'\nerr: " + err.Message, "", MessageBoxButton.OK, MessageBoxImage.Hand);
                return false;
            }
        }

        /// <summary>
        /// Closing the port also stops the watchdog: its next check sees IsOpen false and exits
        /// without calling Disconnect again. This method can run on the UI thread or on the
        /// watchdog thread.
        /// </summary>
        public override void Disconnect()
        {
            try
            {

                U2303_Hardware.Close();
                RemoveLayouts();
                App.S2309.Interfaces.Remove(this);

            }
            catch (Exception err)
            {
                MessageBox.Show("unexpected error disconnecting to '" + ConnectionName + "'\nerr: " + err.Message, "", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }



        /// <summary>
        /// Watchdog: every 5 seconds, checks whether a card still shows up on this port name. Once
        /// it is gone, it leaves the loop and disconnects; once the port is closed, it just ends.
        /// The first check happens only after the first 5-second wait.
        /// </summary>
        public void DataWorker()
        {
            bool found = false;
            do
            {
                found = false;
                Thread.Sleep(5000);
                // Each pass runs a full WMI query, and cards are matched by port name only.
                foreach (SerialPort port in FindBusinessCards())
                {
                    if (port.PortName == U2303_Hardware.PortName)
                    {
                        found = true;
                        break;
                    }
                }
            } while (found && U2303_Hardware.IsOpen);

            // A port already closed by the user's Disconnect ends the watchdog without another.
            if (U2303_Hardware.IsOpen) Disconnect();
        }


        /// <summary>
        /// Probes each discovered card by opening the port, waiting 500 ms and closing it. An
        /// interface object is created only when the open succeeds. A port that throws, for example
        /// because another program holds it, is skipped silently, and the returned interfaces are
        /// not yet connected.
        /// </summary>
        public override List<object> Find()
        {
            List<object> found_interfaces = new List<object>();

            foreach (SerialPort port in FindBusinessCards())
            {
                if (!port.IsOpen)
                {
                    try
                    {
                        port.Open();
                        Thread.Sleep(500);
                        U2303_Interface new_interface = new U2303_Interface(port.PortName);
                        found_interfaces.Add(new_interface);
                        port.Close();
                    }
                    catch
                    {

                    }
                }
            }

            return found_interfaces;
        }



        private List<SerialPort> FindBusinessCards()
        {
            var ports = new List<SerialPort>();
            try
            {
                // Only Plug and Play entities whose caption contains "(COM" are listed. The loop
                // then keeps those whose DeviceID contains "U2303".
                using (ManagementObjectSearcher objSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity WHERE Caption like '%(COM%'"))
                {
                    foreach (ManagementObject queryObj in objSearcher.Get())
                    {
                        if (queryObj.GetPropertyValue("DeviceID").ToString().Contains("U2303"))
                        {
                            string port_name = queryObj.GetPropertyValue("Caption").ToString();
                            // Takes the text from "COM" up to the first ')'. For example, "Device
                            // (COM5)" gives Substring(8, 4), which is "COM5".
                            port_name = port_name.Substring(port_name.IndexOf("COM"), port_name.IndexOf(")") - port_name.IndexOf("COM"));
                            SerialPort port = new SerialPort(port_name);
                            ports.Add(port);
                        }
                    }
                }
            }
            catch
            {
                // On a WMI failure the ports collected so far are returned, and the message box
                // appears only the first time.
                if (!findBusinessCardsMessageFaultDisplayed)
                {
                    System.Windows.MessageBox.Show("unexpected error trying to find A429 Business Cards");
                }
                findBusinessCardsMessageFaultDisplayed = true;
            }

            return ports;
        }






        public override string GetHardwareDescription()
        {
            return "Alex`s A429 Business Card - " + ConnectionName;
        }




        /// <summary>
        /// The note about sampling is shown once per instance, before the first export.
        /// </summary>
        public override List<LogRecord> GetLogRecords(object args = null)
        {
            List<LogRecord> records = new List<LogRecord>();

            if (!recordReminderDisplayed)
            {
                MessageBox.Show("note: The A429 Business card only 'samples' words.\nIt does not receive every timestamp, but all 256 possible labels will be represented in this recording.");
            }
            recordReminderDisplayed = true;

            try
            {
                if (ViewModel != null)
                {
                    // Iterates a copy of the records, so the data-received handler can add or
                    // remove records while the lines are built.
                    foreach (A429_Layout.A429Record record in ViewModel.Records.ToList())
                    {
                        // The label is written as 3 octal digits and the word as 8 lowercase hex
                        // digits. For example, label 65 with word 0x1234ABCD gives "alex,101,
                        // 0x1234abcd".
                        String record_line = "alex," + Convert.ToString(record.Label, 8).PadLeft(3, '0') + ", 0x" + Convert.ToString(record.Word, 16).ToLower().PadLeft(8, '0');
                        LogRecord final_record = new LogRecord(record.Time, record_line);
                        records.Add(final_record);
                    }
                }
            }
            catch (Exception e)
            {
                MessageBox.Show("unexpected error getting logs for the U2303 Business Card\n" + e.Message);
            }
            return records;
        }



        /// <summary>
        /// Raised on the serial port's event thread, not on the UI thread. UI-bound status text is
        /// therefore queued through the layout's Dispatcher.
        /// </summary>
        private void U2303_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                SerialPort port = (SerialPort)sender;


                // load the available data into the buffer
                while (port.BytesToRead > 0)
                {
                    byte[] temp_read_buffer = new byte[port.BytesToRead];
                    port.Read(temp_read_buffer, 0, temp_read_buffer.Length);
                    ReceivedBuffer.AddRange(temp_read_buffer.ToList());
                }


                // process the data, throw out invalid packets 
                while (ReceivedBuffer.Count >= CDC_TX_BUFFER_SIZE)
                {
                    int count = 0;
                    int offset = 0;
                    // Both end markers must match before the frame is trusted. Otherwise the else
                    // branch drops one byte and tries again from the next position.
                    if (ReceivedBuffer[CDC_TX_BUFFER_FRAME_0] == CDC_TX_ASYNC_FRAME && ReceivedBuffer[CDC_TX_BUFFER_FRAME_1] == CDC_TX_ASYNC_FRAME)
                    {
                        if (ReceivedBuffer[CDC_TX_BUFFER_OPCODE] == CDC_TX_ASYNC_OPCODE)
                        {
                            count = ReceivedBuffer[CDC_TX_BUFFER_COUNT];
                            offset = ReceivedBuffer[CDC_TX_BUFFER_OFFSET];
                            // The loop always covers 16 slots but decodes only the first count of
                            // them. A count of 0 yields nothing, and a count above 16 decodes all
                            // 16.
                            for (int i = 0; i < CDC_TX_WORDS; i++)
                            {
                                if (i < count)
                                {
                                    UInt32 word = 0;

                                    // Each word is little-endian in its 4-byte slot. Only the
                                    // lowest byte goes through the conversion below; the other
                                    // three are copied as they are.
                                    byte lower_byte = ReceivedBuffer[CDC_TX_BUFFER_PAYLOAD + (i * 4) + 0];
                                    lower_byte = (byte)(((lower_byte * 8623620610UL) & 1136090292240UL) % 1023UL); // IEEE#2 to IEEE#1
                                    word |= (UInt32)lower_byte;
                                    word |= (UInt32)ReceivedBuffer[CDC_TX_BUFFER_PAYLOAD + (i * 4) + 1] << 8;
                                    word |= (UInt32)ReceivedBuffer[CDC_TX_BUFFER_PAYLOAD + (i * 4) + 2] << 16;
                                    word |= (UInt32)ReceivedBuffer[CDC_TX_BUFFER_PAYLOAD + (i * 4) + 3] << 24;

                                    // Zero words are treated as empty slots and produce no record.
                                    if (word != 0)
                                    {
                                        A429_Layout.A429Record new_record = new A429_Layout.A429Record(word, DateTimeOffset.UtcNow);
                                        // Elapsed milliseconds are divided by 2.777 and rounded to
                                        // the nearest integer. For example, 1000 ms gives 360.1,
                                        // which becomes 360.
                                        new_record.Ticks = Convert.ToUInt32(DateTimeOffset.UtcNow.Subtract(StartTime).TotalMilliseconds / 2.777); //solve for ticks

                                        U2303_NewA429Records.Add(new_record);
                                    }
                                }
                            }

                        }

                        // The flush runs only after a frame with valid markers has been handled.
                        // Records decoded since the last flush wait in the pending list until
                        // PARAMETER_PROCESS_RATE milliseconds have passed.
                        if (DateTime.Now.Subtract(UiTime).TotalMilliseconds > Settings.Default.PARAMETER_PROCESS_RATE)
                        {
                            UiTime = DateTime.Now;
                            foreach (A429_Layout.A429Record record in U2303_NewA429Records)
                            {
                                ViewModel.Records.Add(record);
                                // After each add, reaching the limit removes the oldest record.
                                // The list therefore stays one below MAX_RECORDS_BYTE_COUNT once
                                // full.
                                if (ViewModel.Records.Count == Settings.Default.MAX_RECORDS_BYTE_COUNT)
                                {
                                    ViewModel.Records.RemoveAt(0); // remove top
                                }
                                ViewModel.UnProcessedRecordsBuffer.Add(record);
                            }
                            U2303_NewA429Records.Clear();



                            // The view model is updated once per flush, not once per record.
                            ViewModel.Update();
                        }

                        // Throttled separately from the record flush, by UI_UPDATE_RATE.
                        if (DateTime.Now.Subtract(StatusTime).TotalMilliseconds > Settings.Default.UI_UPDATE_RATE)
                        {
                            StatusTime = DateTime.Now;
                            // Status text and the active-word pass are queued to the UI thread
                            // without waiting: Close on the UI thread waits for this handler.
                            Layout.Dispatcher.InvokeAsync(() =>
                            {
                                // The lambda captures this frame's count and offset. Both show 0
                                // when the frame's opcode did not match.
                                ViewModel.Status = "count: " + count.ToString().PadLeft(2) + "  offset: " + offset.ToString().PadLeft(2);
                                ViewModel.ProcessNewActiveWords();
                            });
                        }

                        ReceivedBuffer.RemoveRange(0, CDC_TX_BUFFER_SIZE);
                    }
                    else
                    {
                        ReceivedBuffer.RemoveRange(0, 1); // frame not 'locked', remove '1' item and try to re-lock
                        Layout.Dispatcher.InvokeAsync(() =>
                        {
                            ViewModel.Status = "framing... ";
                        });
                    }

                }

            }
            catch (Exception e1)
            {
                // Only the first handler failure is reported. Later exceptions are swallowed, and
                // each one still ends that event's parsing early.
                if (!U2303_DataReceivedFaultDisplayed)
                {
                    System.Windows.MessageBox.Show("unexpected error with A429 Business Card\n" + e1.Message);
                }
                U2303_DataReceivedFaultDisplayed = true;
            }

        }

        /// <summary>
        /// Accepts only the exact port text "RX0". It loads the ICD file and takes the first
        /// a429Bus element whose name attribute matches. A missing file, a missing attribute or no
        /// match throws and yields false. Dispatcher.Invoke blocks until the definition is assigned
        /// on the UI thread.
        /// </summary>
        public bool LoadIcdFromPath(string absolute_path, string port, string a429Bus_name)
        {
            try
            {
                if (port == "RX0")
                {
                    XElement icd = XElement.Load(absolute_path);
                    XElement bus = icd.Descendants("a429Bus").First(pred => (pred.Attribute("name").Value == a429Bus_name));
                    Layout.Dispatcher.Invoke(() =>
                    {
                        ViewModel.XmlDefinition = bus;
                    });
                    return true;
                }

                return false;
            }
            catch
            {
                return false;
            }
        }




        public override string Command(string command)
        {

            if (command.Trim() == "GetRxRecord()")
            {
                try
                {
                    // for IBIT, we are not cycling the index anywhere, and we actually check the label of the record
                    if (ViewModel.Records.Count > 0)
                    {
                        // Walks from newest to oldest and returns the first record whose label has
                        // not yet been handed out. Repeated calls therefore cycle through distinct
                        // labels, newest sample first.
                        for (int index = (ViewModel.Records.Count) - 1; index >= 0; index--)
                        {
                            if (!returned_labels[ViewModel.Records[index].Label])
                            {
                                returned_labels[ViewModel.Records[index].Label] = true;
                                return "0x" + Convert.ToString(ViewModel.Records[index].Word, 16).PadLeft(8, '0');
                            }
                            else
                            {
                                // When a record whose label is already flagged is more than 3 s
                                // old, every flag is cleared. The walk continues, so an older
                                // record on the same pass can then be returned.
                                if (DateTimeOffset.UtcNow.Subtract(ViewModel.Records[index].Time).TotalMilliseconds > 3000)
                                {
                                    for (int i = 0; i < 256; i++)
                                    {
                                        returned_labels[i] = false;
                                    }
                                }

                                // A flagged record more than 10 s old ends the search with "0"
                                // instead of reaching even older records.
                                if (DateTimeOffset.UtcNow.Subtract(ViewModel.Records[index].Time).TotalMilliseconds > 10000)
                                {
                                    return "0";
                                }
                            }

                        }
                    }

                    // "0" covers both an empty record list and a walk in which every label was
                    // flagged.
                    return "0";
                }
                catch
                {
                    return "error";
                }

            }
            else if (command.StartsWith("GetRxWord"))
            {
                try
                {
                    // for IBIT, we are not cycling the index anywhere, and we actually check the label of the record
                    string label_expression = ((command.Split('(', ')')[1]));
                    // "0x41" converts to 65. Text the converter rejects becomes null, and Convert
                    // turns null into 0, so the search is then for label 0.
                    UInt32 label = Convert.ToUInt32(Utilities.PythonValueConverter(label_expression));

                    if (ViewModel.Records.Count > 0)
                    {
                        for (int index = (ViewModel.Records.Count) - 1; index >= 0; index--)
                        {
                            // Only the low 8 bits are compared, so 0x141 matches label 0x41.
                            if ((ViewModel.Records[index].Label == (label & 0xFF)))
                            {
                                return "0x" + Convert.ToString(ViewModel.Records[index].Word, 16).PadLeft(8, '0');
                            }
                            else
                            {
                                // Reaching a non-matching record more than 5 s old stops the
                                // search with an empty answer.
                                if (DateTimeOffset.UtcNow.Subtract(ViewModel.Records[index].Time).TotalMilliseconds > 5000)
                                {
                                    return "";
                                }
                            }

                        }
                    }


                }
                catch
                {
                    return "error";
                }
            }

            // Reached by unknown commands and by GetRxWord when no record matches.
            return "";
        }

    }
}
