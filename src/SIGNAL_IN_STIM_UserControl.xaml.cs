/*
 * Binds one stimulus port of the hardware library to a text box and keeps a shared-memory
 * parameter, the port's mode and the hardware in step. The nested view model builds or loads an
 * XML interface definition, which sets the requested mode, the scaling and the shared-memory
 * parameter and flags the change. Each call to Update then writes the pending mode and value to
 * the hardware, adopts a mode the hardware reports on its own, or reconciles the parameter with
 * the hardware reading. The control's handlers mark the value as being edited so Update leaves it
 * alone, select the text on a fresh click and load a definition file chosen from a menu.
 */
using Microsoft.Win32;
using static S2309_DATA_PANEL.SharedMemory;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml.Linq;
using U1713_11_Dll_Library;

namespace S2309_DATA_PANEL
{
    /// <summary>
    /// Interaction logic for SIGNAL_IN_STIM_UserControl.xaml
    /// </summary>
    public partial class SIGNAL_IN_STIM_UserControl : UserControl
    {
        /// <summary>
        /// Set when the text box gains or loses focus, and cleared once a mouse release has
        /// selected all its text, so only the first click after a focus change selects everything.
        /// </summary>
        private bool TextBoxFocusBool = false;
        public SIGNAL_IN_STIM_UserControl()
        {
            InitializeComponent();
        }
        /// <summary>
        /// View model for one port, used as the control's DataContext. Update reads the state each
        /// instance owns: the four mode flags, the pending ModeRequest, the IcdWasChanged flag and
        /// the scaling pair.
        /// </summary>
        public class SIGNAL_IN_STIM : INotifyPropertyChanged
        {
            /// <summary>
            /// Offset and scale between the shared-memory value and the hardware value: the
            /// hardware gets value / VoltageFactor - VoltageIndex, and a reading r maps back to (r
            /// + VoltageIndex) * VoltageFactor. Both come from optional "index" and "factor"
            /// attributes of the definition, and the defaults 0 and 1 leave values unchanged.
            /// </summary>
            public double VoltageIndex = 0;
            public double VoltageFactor = 1;
            private bool FREQUENCY_STIM_active_ = false;
            private bool VOLTAGE_STIM_active_ = false;
            private bool V_OPEN_STIM_active_ = false;
            /// <summary>
            /// Starts true to match the ground/open default definition the constructor loads.
            /// </summary>
            private bool GND_OPEN_STIM_active_ = true;
            public U1713_11.Port PortId;
            /// <summary>
            /// Set by any keystroke other than Enter in the text box; while true, Update does
            /// nothing, so hardware readings do not overwrite text being typed.
            /// </summary>
            public bool IsUserEditting = false;
            /// <summary>
            /// Raised by the XmlDefinition setter; the next Update consumes it by writing
            /// ModeRequest to the hardware instead of reading back.
            /// </summary>
            public bool IcdWasChanged = false;

            public SIGNAL_IN_STIM(U1713_11.Port port)
            {
                // Order matters: the memory location must exist and PortId must be set before
                // XmlDefinition is assigned, because the setter registers the parameter under
                // Memory and the default definition names the parameter after PortId. ToolTip
                // holds the port name, which IcdPath later uses to pick this port's entry from a
                // definition file.
                Memory = App.S2309.AppSharedMemory.AddNew_MemoryLocation(this);
                PortId = port;
                ToolTip = port.ToString();
                XmlDefinition = GetDefault_GND_OPEN_STIM_Icd();
            }
            /// <summary>
            /// Mode asked of the hardware but not yet confirmed. It stays set after the write in
            /// Update and is cleared only once the hardware reports the same PortMode, which blocks
            /// the mode-adoption branch while the hardware catches up.
            /// </summary>
            public U1713_11.SIGNAL_IN_STIM.Mode ModeRequest = U1713_11.SIGNAL_IN_STIM.Mode.Undefined;

            /// <summary>
            /// Runs one of three paths per call. Example with factor 2 and index 0.5: a parameter
            /// value of 5 is written as 5 / 2 - 0.5 = 2, and a hardware reading of 2 maps back to
            /// (2 + 0.5) * 2 = 5, so an unchanged value round-trips as equal.
            /// </summary>
            public void Update(U1713_11 hardware, U1713_11.Port port)
            {
                if (!IsUserEditting)
                {
                    if (IcdWasChanged) // if Icd Was Changed it is written to configuration memory
                    {
                        if (ModeRequest != U1713_11.SIGNAL_IN_STIM.Mode.Undefined)
                        {
                            // Pending definition: push the requested mode and the scaled parameter
                            // value, then mirror the mode in the flags. If the definition had no
                            // mode attribute, only the flag is cleared.
                            hardware.SIGNAL_IN_STIM_Set(port, ModeRequest, (Convert.ToDouble(Parameter.Value) / VoltageFactor) - VoltageIndex);
                            Mode = ModeRequest;
                            Opacity = 0.6;
                        }
                        IcdWasChanged = false;
                    }
                    else
                    {
                        // The hardware array is indexed from SIGNAL_IN_0_STIM, so ports below it
                        // give a negative index and fail here.
                        int index = (int)port - (int)U1713_11.Port.SIGNAL_IN_0_STIM;
                        // No request is pending and the hardware is in a different mode from the
                        // flags, so adopt the hardware's mode by loading the matching default
                        // definition. That assignment sets ModeRequest and IcdWasChanged, so the
                        // next call writes the value back in that mode and then confirms it.
                        if (ModeRequest == U1713_11.SIGNAL_IN_STIM.Mode.Undefined && hardware.SIGNAL_IN_STIM_X[index].PortMode != Mode)
                        {
                            if (hardware.SIGNAL_IN_STIM_X[index].PortMode == U1713_11.SIGNAL_IN_STIM.Mode.GND_OPEN_STIM)
                            {
                                XmlDefinition = GetDefault_GND_OPEN_STIM_Icd();
                            }
                            if (hardware.SIGNAL_IN_STIM_X[index].PortMode == U1713_11.SIGNAL_IN_STIM.Mode.FREQUENCY_STIM)
                            {
                                XmlDefinition = GetDefault_FREQUENCY_STIM_Icd();
                            }
                            if (hardware.SIGNAL_IN_STIM_X[index].PortMode == U1713_11.SIGNAL_IN_STIM.Mode.VOLTAGE_STIM)
                            {
                                XmlDefinition = GetDefault_VOLTAGE_STIM_Icd();
                            }
                            if (hardware.SIGNAL_IN_STIM_X[index].PortMode == U1713_11.SIGNAL_IN_STIM.Mode.V_OPEN_STIM)
                            {
                                XmlDefinition = GetDefault_V_OPEN_STIM_Icd();
                            }
                            // Records the current value with "hw" as setter, so Setter is no
                            // longer this and a later call takes the branch that pushes the value
                            // to the hardware.
                            Parameter.SetMemoryParameterValue("hw", Parameter.Value, DateTimeOffset.UtcNow);
                        }
                        else if (ModeRequest == hardware.SIGNAL_IN_STIM_X[index].PortMode || ModeRequest == U1713_11.SIGNAL_IN_STIM.Mode.Undefined)
                        {
                            ModeRequest = U1713_11.SIGNAL_IN_STIM.Mode.Undefined;
                            double value;
                            // Another writer (user entry, the "hw" marker or another component)
                            // changed the shared value last, so take ownership and drive the
                            // hardware with that value in the current mode.
                            if (Parameter.Memory.Setter != this)
                            {
                                Parameter.SetMemoryParameterValue(this, Parameter.Value, DateTimeOffset.UtcNow);
                                NotifyPropertyChange(nameof(EngineeringUnits));
                                hardware.SIGNAL_IN_STIM_Set(port, Mode, (Convert.ToDouble(Parameter.Value) / VoltageFactor) - VoltageIndex);
                            }
                            else
                            {
                                // This control wrote last, so the hardware reading wins: convert
                                // it back to engineering scale and store it only if it differs. An
                                // equal reading means the last write took effect, which is shown
                                // as full opacity.
                                value = (hardware.SIGNAL_IN_STIM_X[index].Value + VoltageIndex) * VoltageFactor;
                                if (!Parameter.IsEqualTo(value)) //if value changed since last computer write
                                {
                                    if (Parameter.Memory.Setter == this) //if this usercontrol set the shared memory value last
                                    {
                                        Parameter.SetMemoryParameterValue(this, value, DateTimeOffset.UtcNow);
                                        NotifyPropertyChange(nameof(EngineeringUnits));
                                    }
                                }
                                else
                                {
                                    Opacity = 1;
                                }
                            }
                        }
                    }
                    // Raised on every call not blocked by editing, even when Opacity did not
                    // change.
                    NotifyPropertyChange(nameof(Opacity));
                }
            }
            public MemoryParameter Parameter { get; set; }
            public MemoryLocation Memory { get; set; }
            /// <summary>
            /// Derived from the four flags in a fixed priority of GND_OPEN, V_OPEN, FREQUENCY,
            /// VOLTAGE, so if several flags are true the first wins, and all false gives Undefined.
            /// The setter writes the backing fields directly and leaves exactly one flag true, so
            /// unlike the flag properties it does not reload the definition.
            /// </summary>
            public U1713_11.SIGNAL_IN_STIM.Mode Mode
            {
                get
                {
                    if (GND_OPEN_STIM_active)
                        return U1713_11.SIGNAL_IN_STIM.Mode.GND_OPEN_STIM;
                    if (V_OPEN_STIM_active)
                        return U1713_11.SIGNAL_IN_STIM.Mode.V_OPEN_STIM;
                    if (FREQUENCY_STIM_active)
                        return U1713_11.SIGNAL_IN_STIM.Mode.FREQUENCY_STIM;
                    if (VOLTAGE_STIM_active)
                        return U1713_11.SIGNAL_IN_STIM.Mode.VOLTAGE_STIM;
                    return U1713_11.SIGNAL_IN_STIM.Mode.Undefined;
                }
                set
                {
                    bool flag = false;
                    if (value == U1713_11.SIGNAL_IN_STIM.Mode.GND_OPEN_STIM)
                    {
                        if (!GND_OPEN_STIM_active_)
                        {
                            GND_OPEN_STIM_active_ = true;
                            V_OPEN_STIM_active_ = false;
                            FREQUENCY_STIM_active_ = false;
                            VOLTAGE_STIM_active_ = false;
                            flag = true;
                        }
                    }
                    else if (value == U1713_11.SIGNAL_IN_STIM.Mode.V_OPEN_STIM)
                    {
                        if (!V_OPEN_STIM_active_)
                        {
                            GND_OPEN_STIM_active_ = false;
                            V_OPEN_STIM_active_ = true;
                            FREQUENCY_STIM_active_ = false;
                            VOLTAGE_STIM_active_ = false;
                            flag = true;
                        }
                    }
                    else if (value == U1713_11.SIGNAL_IN_STIM.Mode.FREQUENCY_STIM)
                    {
                        if (!FREQUENCY_STIM_active_)
                        {
                            GND_OPEN_STIM_active_ = false;
                            V_OPEN_STIM_active_ = false;
                            FREQUENCY_STIM_active_ = true;
                            VOLTAGE_STIM_active_ = false;
                            flag = true;
                        }
                    }
                    else if (value == U1713_11.SIGNAL_IN_STIM.Mode.VOLTAGE_STIM)
                    {
                        if (!VOLTAGE_STIM_active_)
                        {
                            GND_OPEN_STIM_active_ = false;
                            V_OPEN_STIM_active_ = false;
                            FREQUENCY_STIM_active_ = false;
                            VOLTAGE_STIM_active_ = true;
                            flag = true;
                        }
                    }
                    else
                    {
                        // Any other mode, including Undefined, clears every flag and always
                        // notifies, even when the flags were already clear.
                        GND_OPEN_STIM_active_ = false;
                        V_OPEN_STIM_active_ = false;
                        FREQUENCY_STIM_active_ = false;
                        VOLTAGE_STIM_active_ = false;
                        flag = true;
                    }
                    if (flag)
                    {
                        NotifyPropertyChange(nameof(Mode));
                        NotifyPropertyChange(nameof(GND_OPEN_STIM_active));
                        NotifyPropertyChange(nameof(V_OPEN_STIM_active));
                        NotifyPropertyChange(nameof(FREQUENCY_STIM_active));
                        NotifyPropertyChange(nameof(VOLTAGE_STIM_active));
                    }
                }
            }
            /// <summary>
            /// A flag property changes only its own flag and, when set true, loads that mode's
            /// default definition, which requests the mode from the hardware. Other flags are not
            /// cleared here, so Mode's priority decides until Update assigns Mode.
            /// </summary>
            public bool GND_OPEN_STIM_active
            {
                get { return GND_OPEN_STIM_active_; }
                set
                {
                    if (GND_OPEN_STIM_active_ != value)
                    {
                        GND_OPEN_STIM_active_ = value;
                        NotifyPropertyChange(nameof(GND_OPEN_STIM_active));
                        if (value)
                        {
                            XmlDefinition = GetDefault_GND_OPEN_STIM_Icd();
                        }
                    }
                }
            }
            public bool FREQUENCY_STIM_active
            {
                get { return FREQUENCY_STIM_active_; }
                set
                {
                    if (FREQUENCY_STIM_active_ != value)
                    {
                        FREQUENCY_STIM_active_ = value;
                        NotifyPropertyChange(nameof(FREQUENCY_STIM_active));
                        if (value)
                        {
                            XmlDefinition = GetDefault_FREQUENCY_STIM_Icd();
                        }
                    }
                }
            }

            public bool VOLTAGE_STIM_active
            {
                get { return VOLTAGE_STIM_active_; }
                set
                {
                    if (VOLTAGE_STIM_active_ != value)
                    {
                        VOLTAGE_STIM_active_ = value;
                        NotifyPropertyChange(nameof(VOLTAGE_STIM_active));
                        if (value)
                        {
                            XmlDefinition = GetDefault_VOLTAGE_STIM_Icd();
                        }
                    }
                }
            }

            public bool V_OPEN_STIM_active
            {
                get { return V_OPEN_STIM_active_; }
                set
                {
                    if (V_OPEN_STIM_active_ != value)
                    {
                        V_OPEN_STIM_active_ = value;
                        NotifyPropertyChange(nameof(V_OPEN_STIM_active));
                        if (value)
                        {
                            XmlDefinition = GetDefault_V_OPEN_STIM_Icd();
                        }
                    }
                }
            }

            public string Name { get { return Parameter.Name; } set { } }
            private string tooltip = "";
            public string ToolTip { get { return tooltip; } set { tooltip = value; NotifyPropertyChange(nameof(ToolTip)); } }
            /// <summary>
            /// Shows the parameter's value string and units, trimmed so an empty unit leaves no
            /// trailing space.
            /// </summary>
            public string EngineeringUnits
            {
                get
                {
                    return (Parameter.ValueString + " " + Parameter.Units).Trim();
                }
                set
                {
                    IsUserEditting = false;
                    // User input goes into shared memory with "user" as setter, so the next Update
                    // sees another writer and pushes the new value to the hardware; clearing
                    // IsUserEditting lets that Update run.
                    Parameter.SetMemoryParameterValueString("user", value, DateTimeOffset.UtcNow);
                    IsUserEditting = false;
                    Opacity = 0.6;
                    NotifyPropertyChange(nameof(EngineeringUnits));
                }
            }
            /// <summary>
            /// Feedback level for the field: 0.6 is set whenever a new definition, user value or
            /// hardware write is pending, and Update raises it to 1 when the hardware reading
            /// matches the stored value.
            /// </summary>
            private double opacity = 0.7;
            public double Opacity { get { return opacity; } set { opacity = value; NotifyPropertyChange(nameof(Opacity)); } }
            public event PropertyChangedEventHandler PropertyChanged;

            public void NotifyPropertyChange(String propertyName)
            {
                // Skips the call when nothing is subscribed.
                if (PropertyChanged != null)
                {
                    PropertyChanged.Invoke(this, new PropertyChangedEventArgs(propertyName));
                }
            }
            /// <summary>
            /// Default definition for the ground/open mode: a single one-bit parameter named after
            /// the port, with an enum mapping 0b1 to Ground and 0b0 to Open. It has no index or
            /// factor attribute, so loading it resets the scaling to 0 and 1.
            /// </summary>
            public XElement GetDefault_GND_OPEN_STIM_Icd()
            {
                XElement signalInIcd = new XElement("signalIn");
                signalInIcd.Add(new XAttribute("name", "Signal In GND_OPEN_STIM"));
                signalInIcd.Add(new XAttribute("mode", "GND_OPEN_STIM"));
                XElement parameter = new XElement("parameter");
                signalInIcd.Add(parameter);
                parameter.Add(new XAttribute("name", PortId.ToString()));
                parameter.Add(new XAttribute("length", "1"));
                XElement stateDefinition = new XElement("enum");
                parameter.Add(stateDefinition);
                stateDefinition.Add(new XAttribute("desc", "Ground"));
                stateDefinition.Add(new XAttribute("value", "0b1"));
                XElement stateDefinition2 = new XElement("enum");
                parameter.Add(stateDefinition2);
                stateDefinition2.Add(new XAttribute("desc", "Open"));
                stateDefinition2.Add(new XAttribute("value", "0b0"));
                return signalInIcd;
            }
            /// <summary>
            /// Same shape as the ground/open definition, with 0b1 meaning High.
            /// </summary>
            public XElement GetDefault_V_OPEN_STIM_Icd()
            {
                XElement signalInIcd = new XElement("signalIn");
                signalInIcd.Add(new XAttribute("name", "Signal In V_OPEN_STIM"));
                signalInIcd.Add(new XAttribute("mode", "V_OPEN_STIM"));
                XElement parameter = new XElement("parameter");
                signalInIcd.Add(parameter);
                parameter.Add(new XAttribute("name", PortId.ToString()));
                parameter.Add(new XAttribute("length", "1"));
                XElement stateDefinition = new XElement("enum");
                parameter.Add(stateDefinition);
                stateDefinition.Add(new XAttribute("desc", "High"));
                stateDefinition.Add(new XAttribute("value", "0b1"));
                XElement stateDefinition2 = new XElement("enum");
                parameter.Add(stateDefinition2);
                stateDefinition2.Add(new XAttribute("desc", "Open"));
                stateDefinition2.Add(new XAttribute("value", "0b0"));
                return signalInIcd;
            }
            /// <summary>
            /// Numeric definition: an unsigned 16-bit parameter with resolution 0.001 and units
            /// "hz"; AddNew_MemoryParameter decides how those attributes are applied.
            /// </summary>
            public XElement GetDefault_FREQUENCY_STIM_Icd()
            {
                XElement signalInIcd = new XElement("signalIn");
                signalInIcd.Add(new XAttribute("name", "Signal In FREQUENCY_STIM"));
                signalInIcd.Add(new XAttribute("mode", "FREQUENCY_STIM"));
                XElement parameter = new XElement("parameter");
                signalInIcd.Add(parameter);
                parameter.Add(new XAttribute("name", PortId.ToString()));
                parameter.Add(new XAttribute("length", "16"));
                parameter.Add(new XAttribute("resolution", "0.001"));
                parameter.Add(new XAttribute("signed", "False"));
                parameter.Add(new XAttribute("units", "hz"));
                return signalInIcd;
            }
            /// <summary>
            /// Like the frequency definition, but 14 bits long with units "volts".
            /// </summary>
            public XElement GetDefault_VOLTAGE_STIM_Icd()
            {
                XElement signalInIcd = new XElement("signalIn");
                signalInIcd.Add(new XAttribute("name", "Signal In VOLTAGE_STIM"));
                signalInIcd.Add(new XAttribute("mode", "VOLTAGE_STIM"));
                XElement parameter = new XElement("parameter");
                signalInIcd.Add(parameter);
                parameter.Add(new XAttribute("name", PortId.ToString()));
                parameter.Add(new XAttribute("length", "14"));
                parameter.Add(new XAttribute("resolution", "0.001"));
                parameter.Add(new XAttribute("signed", "False"));
                parameter.Add(new XAttribute("units", "volts"));
                return signalInIcd;
            }
            private XElement xmlDefinition;
            /// <summary>
            /// The setter parses a definition: its mode attribute becomes ModeRequest, its
            /// parameter element replaces Parameter, and its index and factor set the scaling. A
            /// null value or a root not named signalIn skips the parsing. A mode other than the
            /// four known ones returns at once, leaving everything unchanged and raising no
            /// notifications.
            /// </summary>
            public XElement XmlDefinition
            {
                get { return xmlDefinition; }
                set
                {
                    try
                    {
                        if (value != null)
                        {
                            if (value.Name == "signalIn")
                            {
                                if (value.Attribute("mode") != null)
                                {
                                    if (value.Attribute("mode").Value == "GND_OPEN_STIM")
                                    {
                                        ModeRequest = U1713_11.SIGNAL_IN_STIM.Mode.GND_OPEN_STIM;
                                    }
                                    else if (value.Attribute("mode").Value == "V_OPEN_STIM")
                                    {
                                        ModeRequest = U1713_11.SIGNAL_IN_STIM.Mode.V_OPEN_STIM;
                                    }
                                    else if (value.Attribute("mode").Value == "FREQUENCY_STIM")
                                    {
                                        ModeRequest = U1713_11.SIGNAL_IN_STIM.Mode.FREQUENCY_STIM;
                                    }
                                    else if (value.Attribute("mode").Value == "VOLTAGE_STIM")
                                    {
                                        ModeRequest = U1713_11.SIGNAL_IN_STIM.Mode.VOLTAGE_STIM;
                                    }
                                    else
                                    {
                                        return;
                                    }
                                }
                                // Without a parameter element the previous Parameter and stored
                                // definition stay, though the mode request and scaling still
                                // change.
                                if (value.Element("parameter") != null)
                                {
                                    XElement parameter = value.Element("parameter");
                                    Parameter = App.S2309.AppSharedMemory.AddNew_MemoryParameter(Memory, parameter);
                                    xmlDefinition = value;
                                }
                                if (value.Attribute("index") == null)
                                {
                                    VoltageIndex = 0; //a "hidden" property used in DET
                                }
                                else
                                {
                                    VoltageIndex = Convert.ToDouble(Utilities.PythonValueConverter(value.Attribute("index").Value)); //a "hidden" property used in DET
                                }
                                if (value.Attribute("factor") == null)
                                {
                                    VoltageFactor = 1; //a "hidden" property used in DET
                                }
                                else
                                {
                                    VoltageFactor = Convert.ToDouble(Utilities.PythonValueConverter(value.Attribute("factor").Value)); //a "hidden" property used in DET
                                    // A zero factor is replaced with 1, since Update divides by it
                                    // before writing to the hardware.
                                    if (VoltageFactor == 0)
                                        VoltageFactor = 1;
                                }
                            }
                            // Reached for any non-null value that got past the mode check, so even
                            // a root with another name flags a change for the next Update.
                            Opacity = 0.6;
                            IcdWasChanged = true;
                        }
                    }
                    catch (Exception error)
                    {
                        // Parse failures are shown in a message box. The factor falls back to 1,
                        // while the index and any ModeRequest already set are kept.
                        MessageBox.Show("SIGNAL_IN_STIM Icd error\n" + error.Message);
                        VoltageFactor = 1; //a "hidden" property used in DET
                    }
                    NotifyPropertyChange(nameof(Opacity));
                    NotifyPropertyChange(nameof(Name));
                    NotifyPropertyChange(nameof(EngineeringUnits));
                    NotifyPropertyChange(nameof(ToolTip));
                }
            }
            /// <summary>
            /// Write-only: loads this port's signalIn definition from the file, picked by ToolTip
            /// (the port name); a null result leaves the current definition in place.
            /// </summary>
            public string IcdPath
            {
                set
                {
                    XElement xmlINFO = Utilities.GetXmlFromIcdPath(value, "signalIn", ToolTip);
                    if (xmlINFO != null)
                    {
                        XmlDefinition = xmlINFO;
                    }
                }
            }
        }
        /// <summary>
        /// Enter moves focus out of the text box; any other key marks the view model as being
        /// edited so Update stops refreshing it. The cast requires the DataContext to be a
        /// SIGNAL_IN_STIM.
        /// </summary>
        private void SIGNAL_IN_KeyDown(object sender, KeyEventArgs e)
        {
            SIGNAL_IN_STIM sis = (SIGNAL_IN_STIM)DataContext;
            if (e.Key == Key.Enter)
            {
                this.SIGNAL_IN_T.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            }
            else
            {
                sis.IsUserEditting = true;
            }
        }

        private void SIGNAL_IN_T_GotFocus(object sender, RoutedEventArgs e)
        {
            TextBoxFocusBool = true;
        }

        /// <summary>
        /// After a click, if nothing is selected and focus has just changed, select all text so the
        /// whole value can be typed over; a drag that selects text is left alone.
        /// </summary>
        private void SIGNAL_IN_T_LostMouseCapture(object sender, MouseEventArgs e)
        {
            if (SIGNAL_IN_T.SelectionLength == 0 & TextBoxFocusBool)
            {
                SIGNAL_IN_T.SelectAll();
                TextBoxFocusBool = false;
            }
        }

        private void SIGNAL_IN_T_LostFocus(object sender, RoutedEventArgs e)
        {
            TextBoxFocusBool = true;
        }

        /// <summary>
        /// Opens the definition-file chooser and hands the chosen path to IcdPath; an empty result
        /// is ignored.
        /// </summary>
        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            SIGNAL_IN_STIM sis = (SIGNAL_IN_STIM)DataContext;
            string x = Utilities.ChooseIcdFileDialog();
            if (x != "")
            {
                sis.IcdPath = x;
            }
        }
    }
}
