/*
 * Shows one UART port as a WPF panel whose bindings read a nested view model holding eight payload
 * slots tied to shared payload memory. Giving the view model an ICD XML element loads the receive
 * payloads into the slots first, then the transmit payloads, and sets ConfigurationRequest; the
 * element's attributes feed the port settings shown in Description. Each Update call takes the
 * buffers queued in UnProcessedBuffers, matches them to slots by direction, frame length and fixed
 * fields, writes them into memory, then rebuilds each slot's text. Text typed by the user goes the
 * other way: the Text setter parses "name: value" lines into memory parameters, and the panel's
 * focus and key handlers set IsUserEdit and GotFocusTime so refreshes don't overwrite text while
 * it is being typed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.ComponentModel;
using System.Xml.Linq;
using System.Collections.Generic;
using System.Linq;

using static S2309_DATA_PANEL.SharedMemory;

using U1713_11_Dll_Library;

using Ait.Owl429Sharp;

using static S2309_DATA_PANEL.U1713_11_Interface;

using Xceed.Wpf.AvalonDock.Layout;

namespace S2309_DATA_PANEL
{
    /// <summary>
    /// Interaction logic for U1713_11_UART_Layout.xaml
    /// </summary>
    public partial class U1713_11_UART_Layout : UserControl
    {
        /// <summary>
        /// View model that the panel's constructor sets as DataContext, so every
        /// NotifyPropertyChange name must match a binding path in the XAML for the view to follow
        /// it.
        /// </summary>
        public class UART_ViewModel : INotifyPropertyChanged
        {
            /// <summary>
            /// IsRun is set through its property, not the field, so the icon, tooltip and opacity
            /// get their first values here. All eight slots start hidden with no memory until
            /// XmlDefinition fills them.
            /// </summary>
            public UART_ViewModel(UART_STIM uart)
            {
                IsRun = false;
                Payloads = new Payload[8];

                for (int i = 0; i < 8; i++)
                {
                    Payloads[i] = new Payload();
                }
                UART = uart;
            }

            public UART_STIM UART { get; set; }

            /// <summary>
            /// Without a definition this returns a prompt text; otherwise it joins the parsed
            /// attribute properties, so it shows their default values when attributes are missing.
            /// </summary>
            public string Description
            {
                get
                {
                    if (XmlDefinition == null)
                        return "select and ICD to configure the UART port";
                    else
                        return Name + "    baud: " + Baud.ToString() + "    data width: " + DataWidth.ToString()
                            + "    stop bits: " + StopBits.ToString() + "    mode: " + Mode.ToString() ;
                }
            }

            private Payload[] payloads;
            public Payload[] Payloads
            {
                get { return payloads; }
                set { payloads = value; NotifyPropertyChange("Payloads"); }
            }

            /// <summary>
            /// One display slot: the memory it shows, its direction, whether the user is editing
            /// it, and the text, visibility and opacity the XAML binds to.
            /// </summary>
            public class Payload : INotifyPropertyChanged
            {
                public Payload()
                {
                    PayloadMemory = null;
                    Visibility = Visibility.Collapsed;
                }

                public MemoryPayload PayloadMemory { get; set; }

                /// <summary>
                /// Set from the ICD section that filled this slot: true for receive, false for
                /// transmit; Update matches buffers against it.
                /// </summary>
                public bool IsRx;
                /// <summary>
                /// True from the first key press in the slot's TextBox until the box loses focus;
                /// while true, Update neither writes buffers into this slot nor refreshes its text.
                /// </summary>
                public bool IsUserEdit;
                Visibility visible;
                string text = "";
                double opacity = 1;

                /// <summary>
                /// Reset by the TextBox GotFocus handler; GetTextfromPayloadMemory skips refreshing
                /// for 5000 ms after it.
                /// </summary>
                public System.DateTime GotFocusTime = System.DateTime.Now;

                public string Text
                {
                    get
                    {
                        return text;
                    }
                    set
                    {
                        // Each line is read as "label name: value units". For example "       4
                        // SPEED: 12.5 kts" splits on ':' into two parts; the name is the last
                        // space-separated word before the colon, "SPEED", and the value is the
                        // first word after it, "12.5". Lines with no colon or more than one are
                        // skipped, so the header line, and the timestamp it holds, is ignored.
                        foreach (var pair in value.Split('\n').ToList())
                        {
                            var splits = pair.Split(':');
                            if (splits.Count() == 2)
                            {
                                var name_pair = (splits[0].Trim()).Split(' ');
                                var value_pair = splits[1].Trim().Split(' ');
                                var name = name_pair[name_pair.Count() - 1].Trim();
                                var val = value_pair[0].Trim();

                                // With no memory attached the text is only stored and nothing is
                                // written.
                                if (PayloadMemory != null)
                                {
                                    for (int i = 0; i < PayloadMemory.PayloadIndexes.Count; i++)
                                    {
                                        var p = PayloadMemory.PayloadIndexes[i];
                                        foreach (var mp in p.Memory.Parameters)
                                        {
                                            if (mp.Name == name)
                                            {
                                                try
                                                {
                                                    // The Payload itself is passed as setter, not the
                                                    // view model; Update uses that difference to detect
                                                    // a transmit payload changed by the user.
                                                    mp.SetMemoryParameterValueString(this, val, System.DateTimeOffset.UtcNow);
                                                    // Setting i to the count ends the outer loop as well
                                                    // as the inner one, so only the first parameter with
                                                    // this name across all indexes is written.
                                                    i = PayloadMemory.PayloadIndexes.Count;
                                                    break;
                                                }
                                                catch
                                                {
                                                    // A value that can't be set only shows a message;
                                                    // the loop goes on searching later indexes for the
                                                    // same name, and the remaining lines are still
                                                    // parsed.
                                                    MessageBox.Show("error: cannot set '" + name + "' to '" + val + "'");
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        // The raw text is kept as typed even when some lines were skipped or
                        // failed; the next refresh from memory replaces it.
                        text = value; NotifyPropertyChange("Text");
                    }
                }
                public Visibility Visibility 
                {
                    get
                    {
                        return visible;
                    }
                    set { visible = value; NotifyPropertyChange("Visibility"); }
                }
                public double Opacity
                {
                    get
                    {
                        return opacity;
                    }
                    set { opacity = value; NotifyPropertyChange("Opacity"); }
                }
                /// <summary>
                /// Read from the payload element's "rate" attribute on each get, with the current
                /// culture; 0 when there is no memory, definition or attribute. A badly formatted
                /// value throws here.
                /// </summary>
                public double Rate
                {
                    get
                    {
                        if (PayloadMemory != null && PayloadMemory.XmlDefinition != null
                            && PayloadMemory.XmlDefinition.Attribute("rate") != null)
                            return System.Convert.ToDouble(PayloadMemory.XmlDefinition.Attribute("rate").Value);
                        else
                            return 0;
                    }
                }

                /// <summary>
                /// Rebuilds the slot text from memory: a header with the memory name and, when
                /// indexes exist, the memory time, then one line per parameter with the byte index,
                /// name, value string and units. Skipped for 5 s after the box gets focus, while
                /// the user is editing, or when no memory is attached.
                /// </summary>
                public void GetTextfromPayloadMemory()
                {
                    if (System.DateTime.Now.Subtract(GotFocusTime).TotalMilliseconds > 5000 && PayloadMemory != null && !IsUserEdit)
                    {
                        string strValue = PayloadMemory.Name;
                        if (PayloadMemory.PayloadIndexes.Count > 0)
                            strValue += "  -  " + PayloadMemory.Time.ToString("HH:mm:ss.fffZ");
                        strValue += '\n';

                        foreach (var pair in PayloadMemory.PayloadIndexes)
                        {
                            for (int i = 0; i < pair.Memory.Parameters.Count(); i++)
                            {
                                // Only the first parameter of an index gets the byte label, padded
                                // to 8 characters; later ones get 8 spaces so the names line up.
                                // For Index 4 and Length 2 the label is "5-4", written as "
                                // 5-4"; for Length 1 it is just "4".
                                if (i > 0)
                                    strValue += "        ";
                                else if (pair.Length > 1)
                                    strValue += ((pair.Index + pair.Length - 1).ToString() + "-" + pair.Index.ToString()).PadLeft(8, ' ');
                                else
                                    strValue += pair.Index.ToString().PadLeft(8, ' ');
                                strValue += " " + pair.Memory.Parameters[i].Name + ": " + pair.Memory.Parameters[i].ValueString + " " + pair.Memory.Parameters[i].Units + '\n';
                            }
                        }

                        // done last so the MemoryView does not update everytime its set 
                        if (text != strValue)
                        {
                            text = strValue;
                            NotifyPropertyChange("Text");
                        }
                        // A receive slot dimmed after an edit is shown at full opacity again once
                        // its text is refreshed from memory.
                        if (IsRx)
                            Opacity = 1;
                    }
                }

                public event PropertyChangedEventHandler PropertyChanged;
                public void NotifyPropertyChange(string propertyName)
                {
                    if (PropertyChanged != null)
                        PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
                }
            }

            /// <summary>
            /// Buffers queued for the next Update call, which processes them all and then empties
            /// the list.
            /// </summary>
            public List<U1713_11.UART_STIM.Hardware.Buffer> UnProcessedBuffers = new List<U1713_11.UART_STIM.Hardware.Buffer>();

            /// <summary>
            /// Counts buffers whose length matched a payload but whose fixed fields did not; it
            /// keeps counting across Update calls and Status shows the running total.
            /// </summary>
            int FaultCounter;

            bool _is_run;

            /// <summary>
            /// Set whenever a new non-null definition is loaded.
            /// </summary>
            public bool ConfigurationRequest;
            /// <summary>
            /// StartRequest and StopRequest are set by the run/stop button handler in the panel.
            /// </summary>
            public bool StartRequest;
            public bool StopRequest;

            string _stopRunIconSource;
            string _stopRunToolTip;
            double _stopRunOpacity;

            XElement xmlDefinition;

            /// <summary>
            /// Takes the queued buffers, writes each into every payload slot it matches, updates
            /// Status for buffers that fit no slot, clears the queue and refreshes every slot's
            /// text.
            /// </summary>
            public void Update()
            {
                // make a List of MemoryPayloads that are updated...
                // here = they were filled with a U1713_11.UART_STIM.Hardware.Buffer
                List<MemoryPayload> updatedMemories = new List<MemoryPayload>();


                // Runs from the highest index down, and a memory written once is added to
                // updatedMemories and skipped after that, so when several queued buffers match the
                // same memory only the buffer at the highest index is used in this call.
                for (int i = UnProcessedBuffers.Count - 1; i >= 0; i--)
                {
                    U1713_11.UART_STIM.Hardware.Buffer buffer = UnProcessedBuffers[i];
                    bool IsAligned = false, IsMisaligned = false;
                    for (int p = 0; p < Payloads.Count(); p++)
                    {
                        if (buffer.IsRx == Payloads[p].IsRx && Payloads[p].PayloadMemory != null)
                        {
                            // A slot is tried only when its direction matches, it has memory, its
                            // memory length equals the frame's byte count, and the user is not
                            // editing it.
                            if ((long)Payloads[p].PayloadMemory.Length == buffer.Frame.Count
                                && Payloads[p].IsUserEdit == false)
                            {
                                bool IsMatch = true;
                                // verify that fixed indexes match if any are present    
                                foreach (MemoryPayload.PayloadIndex pair in Payloads[p].PayloadMemory.PayloadIndexes)
                                {
                                    if (pair.IsFixed)
                                    {
                                        // A fixed index holds an expected value; the frame bytes
                                        // at that index must equal it or this slot is rejected for
                                        // the buffer.
                                        if (getInt64FromArray(buffer.Frame, (int)pair.Index, (int)pair.Length) != pair.Fixed)
                                        {
                                            IsMatch = false;
                                            break;
                                        }
                                    }
                                }

                                // Any slot that matches clears Status, even when an earlier buffer
                                // in this call had set a fault message.
                                if (IsMatch == true)
                                {
                                    Status = "";
                                    IsAligned = true;
                                    if (!updatedMemories.Contains(Payloads[p].PayloadMemory))
                                    {
                                        // Received frames are copied into memory with the buffer's
                                        // timestamp, the view model recorded as setter.
                                        if (buffer.IsRx == true)
                                            Payloads[p].PayloadMemory.SetMemoryPayload(this, buffer.Frame.ToArray(), buffer.Time);
                                        else if (Payloads[p].PayloadMemory.PayloadIndexes.Any(pred => pred.Memory.Setter != this) && UART.Interface.Hardware_Interface != null)
                                        {
                                            byte[] ba = Payloads[p].PayloadMemory.GetMemoryPayload();
                                            ((U1713_11)UART.Interface.Hardware_Interface).UART_STIM_Update(UART.Port, ba, Payloads[p].Rate == 0, (float)Payloads[p].Rate);
                                            Payloads[p].PayloadMemory.SetMemoryPayload(this, ba, buffer.Time);
                                        }
                                        else
                                            Payloads[p].Opacity = 1;
                                        // prep the memory... if hardwere isn't present
                                        // remember, if we are receiving the payload from hardware then don't write to Payload

                                        Payloads[p].PayloadMemory.Time = buffer.Time;
                                        // Recorded so no other buffer in this call updates this
                                        // memory again.
                                        updatedMemories.Add(Payloads[p].PayloadMemory);
                                    }
                                }
                                else
                                {
                                    // the ICD indexes that are fixed don't match this payload
                                    IsMisaligned = true;
                                }
                            }
                        }
                    }
                    // One fault for a buffer that matched none of the payloads of its direction
                    // and length.
                    if (IsMisaligned && !IsAligned)
                    {
                        FaultCounter++;
                        Status = "not aligned " + FaultCounter;
                    }
                }
                UnProcessedBuffers.Clear();
                for (int p = 0; p < Payloads.Count(); p++)
                {
                    Payloads[p].GetTextfromPayloadMemory();
                }
            }

            /// <summary>
            /// Reads up to 8 bytes from the frame at start_byte into a zeroed 8-byte array and
            /// converts it in the machine's byte order, little-endian on x86 and x64. For frame
            /// bytes 0x10, 0x20 with start 0 and length 2 the result there is 0x2010 = 8208. Bytes
            /// past the frame's end stay 0.
            /// </summary>
            private long getInt64FromArray(List<byte> array, int start_byte, int length)
            {
                byte[] ba = new byte[8];
                for (int i = 0; i < length; i++)
                {
                    if (start_byte + i < array.Count)
                        ba[i] = array[start_byte + i];
                }
                return System.BitConverter.ToInt64(ba, 0);
            }

            public string Name
            {
                get
                {
                    if (XmlDefinition != null && XmlDefinition.Attribute("name") != null)
                        return XmlDefinition.Attribute("name").Value;
                    else
                        return "";
                }
            }

            /// <summary>
            /// 0 when there is no definition or attribute, or the value is not a valid unsigned
            /// 32-bit number.
            /// </summary>
            public uint Baud
            {
                get
                {
                    if (XmlDefinition != null && XmlDefinition.Attribute("baud") != null)
                    {
                        try
                        {
                            return System.Convert.ToUInt32(XmlDefinition.Attribute("baud").Value);
                        }
                        catch
                        {
                        }
                    }
                    return 0;
                }
            }

            /// <summary>
            /// A value that Enum.TryParse can't read gives the enum's 0 value; a missing attribute
            /// gives Normal.
            /// </summary>
            public U1713_11.UART_STIM.Mode Mode
            {
                get
                {
                    if (XmlDefinition != null && XmlDefinition.Attribute("mode") != null)
                    {
                        U1713_11.UART_STIM.Mode val = 0;
                        System.Enum.TryParse(XmlDefinition.Attribute("mode").Value, out val);
                        return val;
                    }
                    else
                        return U1713_11.UART_STIM.Mode.Normal;
                }
            }
            /// <summary>
            /// Only the exact strings "7" and "9" change the default of Eight.
            /// </summary>
            public U1713_11.UART_STIM.DataWidth DataWidth
            {
                get
                {
                    U1713_11.UART_STIM.DataWidth val = U1713_11.UART_STIM.DataWidth.Eight;
                    if (XmlDefinition != null && XmlDefinition.Attribute("data_width") != null)
                    {
                        if (XmlDefinition.Attribute("data_width").Value == "7")
                        {
                            val = U1713_11.UART_STIM.DataWidth.Seven;
                        }
                        if (XmlDefinition.Attribute("data_width").Value == "9")
                        {
                            val = U1713_11.UART_STIM.DataWidth.Nine;
                        }
                    }
                    return val;
                }
            }
            /// <summary>
            /// Only the exact, case-sensitive strings "Odd" and "Even" change the default of None.
            /// </summary>
            public U1713_11.UART_STIM.Parity Parity
            {
                get
                {
                    U1713_11.UART_STIM.Parity val = U1713_11.UART_STIM.Parity.None;
                    if (XmlDefinition != null && XmlDefinition.Attribute("parity") != null)
                    {
                        if (XmlDefinition.Attribute("parity").Value == "Odd")
                        {
                            val = U1713_11.UART_STIM.Parity.Odd;
                        }
                        if (XmlDefinition.Attribute("parity").Value == "Even")
                        {
                            val = U1713_11.UART_STIM.Parity.Even;
                        }
                    }
                    return val;
                }
            }

            string status = "";
            public string Status
            {
                get
                {
                    return status;
                }
                set
                {
                    status = value;
                    NotifyPropertyChange("Status");
                }
            }

            /// <summary>
            /// The attribute is parsed with the current culture; only 0.5, 1.5 and 2 map to other
            /// values. A missing attribute throws inside the try and, like any other value, gives
            /// One.
            /// </summary>
            public U1713_11.UART_STIM.StopBits StopBits
            {
                get
                {
                    U1713_11.UART_STIM.StopBits val = U1713_11.UART_STIM.StopBits.One;
                    if (XmlDefinition != null)
                    {
                        try
                        {
                            double bits = System.Convert.ToDouble(XmlDefinition.Attribute("stop_bits").Value);
                            if (bits == 0.5) return U1713_11.UART_STIM.StopBits.Half;
                            if (bits == 1.5) return U1713_11.UART_STIM.StopBits.Three_Halfs;
                            if (bits == 2) return U1713_11.UART_STIM.StopBits.Two;
                        }
                        catch { }
                    }
                    return val;
                }
            }

            /// <summary>
            /// 0 when there is no definition or attribute, or the value is not a number within the
            /// range of ushort.
            /// </summary>
            public ushort IdleGap
            {
                get
                {

                    if (XmlDefinition != null)
                    {
                        try
                        {
                            if (XmlDefinition.Attribute("idle_gap") != null)
                                return System.Convert.ToUInt16(XmlDefinition.Attribute("idle_gap").Value);
                        }
                        catch { }
                    }
                    return 0;
                }
            }

            /// <summary>
            /// Every set also resets StopRunOpacity to 1, which undoes the dimming applied when the
            /// run/stop button is pressed.
            /// </summary>
            public bool IsRun {
                get
                {
                    return _is_run;
                }
                set
                {
                    _is_run = value;

                    if (_is_run)
                    {
                        StopRunIconSource = @"..\Images\PlayButton.png";
                        StopRunToolTip = "press to pause this port...";
                    }
                    else
                    {
                        StopRunIconSource = @"..\Images\PauseButton.png";
                        StopRunToolTip = "press to run this port...";
                    }
                    StopRunOpacity = 1;
                    NotifyPropertyChange("IsRun");
                }
            }

            public string StopRunIconSource
            {
                get
                {
                    return _stopRunIconSource;
                }
                set
                {
                    _stopRunIconSource = value;
                    NotifyPropertyChange("StopRunIconSource");
                }
            }

            public string StopRunToolTip
            {
                get
                {
                    return _stopRunToolTip;
                }
                set
                {
                    _stopRunToolTip = value;
                    NotifyPropertyChange("StopRunToolTip");
                }
            }

            public double StopRunOpacity
            {
                get
                {
                    return _stopRunOpacity;
                }
                set
                {
                    _stopRunOpacity = value;
                    NotifyPropertyChange("StopRunOpacity");
                }
            }

            /// <summary>
            /// Setting null stores it and leaves the current slots as they are; only a non-null
            /// element rebuilds the slots.
            /// </summary>
            public XElement XmlDefinition
            {
                get { return xmlDefinition; }
                set
                {
                    // null only set when the port number is unassigned
                    xmlDefinition = value;

                    if (value != null)
                    {
                        // quietly remove the old payloads and "dereference" them
                        for (int p = 0; p < Payloads.Count(); p++)
                        {
                            Payloads[p].Visibility = Visibility.Collapsed;
                            Payloads[p].PayloadMemory = null;
                        }

                        // Slots fill in order, receive payloads first and then transmit, until all
                        // eight are used; extra payloads are dropped. With 3 receive and 6
                        // transmit payloads, slots 0 to 2 are receive, 3 to 7 take the first five
                        // transmit payloads, and the sixth is ignored.
                        int p_index = 0;

                        // add the receivePayload memory memory to the UART
                        foreach (var element in value.Elements("receive").Elements("payload"))
                        {
                            if (p_index < Payloads.Count())
                            {
                                // The view model is passed as owner of each new shared memory
                                // payload.
                                Payloads[p_index].PayloadMemory = App.S2309.AppSharedMemory.AddNew_MemoryPayload(this, element);
                                Payloads[p_index].IsRx = true;
                                Payloads[p_index].Visibility = Visibility.Visible;
                                p_index++;
                            }
                        }

                        foreach (var element in value.Elements("transmit").Elements("payload"))
                        {
                            if (p_index < Payloads.Count())
                            {
                                Payloads[p_index].PayloadMemory = App.S2309.AppSharedMemory.AddNew_MemoryPayload(this, element);
                                Payloads[p_index].IsRx = false;
                                Payloads[p_index].Visibility = Visibility.Visible;
                                p_index++;
                            }
                        }

                        // Raised so the port settings from this definition can be applied to the
                        // port; Status is also cleared of earlier alignment faults.
                        ConfigurationRequest = true; 
                        Status = "";

                        NotifyPropertyChange("IcdPath");
                        NotifyPropertyChange("Description");
                        NotifyPropertyChange("Name");
                        NotifyPropertyChange("Baud");
                        NotifyPropertyChange("DataWidth");
                        NotifyPropertyChange("StopBits");
                        NotifyPropertyChange("Mode");
                        NotifyPropertyChange("TxRate");
                        NotifyPropertyChange("Status");

                    }
                }
            }

            /// <summary>
            /// Write-only: the port is looked up under "uartPort" by the current Name, so loading a
            /// different ICD keeps the same port name; with no definition yet, Name is an empty
            /// string.
            /// </summary>
            public string IcdPath
            {
                set
                {
                    XmlDefinition = Utilities.GetXmlFromIcdPath(value, "uartPort", Name);
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;
            public void NotifyPropertyChange(string propertyName)
            {
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Kept so the event handlers reach the same view model that was set as DataContext.
        /// </summary>
        private UART_STIM UART_Interface { get; set; }

        public U1713_11_UART_Layout(UART_STIM uart)
        {
            this.InitializeComponent();

            UART_Interface = uart;

            this.DataContext = uart.ViewModel;
        }

        /// <summary>
        /// An empty path from the dialog leaves the current definition unchanged.
        /// </summary>
        private void IcdButton_Click(object sender, RoutedEventArgs e)
        {
            // icdPath
            string newPath = Utilities.ChooseIcdFileDialog();
            if (newPath != "")
                UART_Interface.ViewModel.IcdPath = newPath;
        }

        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Sets the request that is the opposite of the current IsRun state and dims the button to
        /// 0.6; the IsRun setter sets it back to 1 once the state changes.
        /// </summary>
        private void StopRunButton_Click(object sender, RoutedEventArgs e)
        {
            // send "stop" request to Run
            if (UART_Interface.ViewModel.IsRun)
            {
                UART_Interface.ViewModel.StartRequest = false;
                UART_Interface.ViewModel.StopRequest = true;
            }
            else
            {
                UART_Interface.ViewModel.StartRequest = true;
                UART_Interface.ViewModel.StopRequest = false;
            }
            UART_Interface.ViewModel.StopRunOpacity = .6;
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Ends the edit, so Update can write buffers into this slot and refresh its text again.
        /// </summary>
        private void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender.GetType() == typeof(TextBox))
            {
                TextBox tb = (TextBox)sender;
                if (tb.Tag != null)
                {
                    // Each TextBox Tag holds the index of its payload slot, 0 to 7.
                    int i = System.Convert.ToInt32(tb.Tag);
                    UART_Interface.ViewModel.Payloads[i].IsUserEdit = false;
                }
            }
        }

        /// <summary>
        /// Any key press marks the slot as being edited. Return moves focus to the next element,
        /// which fires LostFocus and clears the edit flag, and dims the slot to 0.6 until it is
        /// refreshed or written again.
        /// </summary>
        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (sender.GetType() == typeof(TextBox))
            {
                TextBox tb = (TextBox)sender;
                if (tb.Tag != null)
                {
                    int i = System.Convert.ToInt32(tb.Tag);
                    UART_ViewModel.Payload payload = UART_Interface.ViewModel.Payloads[i];
                    
                    payload.IsUserEdit = true;
                    if (e.Key == Key.Return && sender.GetType() == typeof(TextBox))
                    {
                        tb.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                        payload.Opacity = .6;
                    }
                }
            }
        }

        /// <summary>
        /// Starts the 5-second period in which GetTextfromPayloadMemory leaves this slot's text
        /// alone.
        /// </summary>
        private void TextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            if (sender.GetType() == typeof(TextBox))
            {
                TextBox tb = (TextBox)sender;
                if (tb.Tag != null)
                {
                    int i = System.Convert.ToInt32(tb.Tag);
                    UART_ViewModel.Payload payload = UART_Interface.ViewModel.Payloads[i];

                    payload.GotFocusTime = System.DateTime.Now;
                }
            }
        }
    }
}
