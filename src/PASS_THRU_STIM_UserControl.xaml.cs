/*
 * Shows one pass-through stimulus port in a WPF control and, through the nested view model
 * PASS_THRU_STIM, ties it to a shared-memory parameter and to the hardware. Unlike the discrete
 * output port, no sense capability is tracked, so any definition's is_sense request is accepted.
 * Pressing Return also records the entered level in ValueRequest. Loading a definition registers
 * the parameter and sets SenseActiveRequest and IcdWasChanged. Update then sends that pending mode
 * once, and on later calls sends values written by other setters to the hardware or copies the
 * hardware value into memory. IsUserEditting pauses Update while the user types.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml.Linq;

namespace S2309_DATA_PANEL
{
    /// <summary>
    /// Interaction logic for PASS_THRU_STIM_UserControl.xaml
    /// </summary>
    public partial class PASS_THRU_STIM_UserControl : UserControl
    {
        /// <summary>
        /// Set on focus gain or loss and cleared by the first mouse release that selects all, so a
        /// click into the box selects its text only once per visit.
        /// </summary>
        bool TextBoxFocusBool = false;
        public PASS_THRU_STIM_UserControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Any key but Return marks the port as being edited so Update leaves it alone. Return
        /// commits the text, records the level, dims the row and moves focus on.
        /// </summary>
        private void PASS_THRU_T_KeyDown(object sender, KeyEventArgs e)
        {
            // The DataContext must be a PASS_THRU_STIM; the cast throws for any other object.
            PASS_THRU_STIM port = (PASS_THRU_STIM)this.DataContext;
            if (e.Key == Key.Return)
            {
                // string parameter; did not come in correct, just send raw text,
                if (port.IsSenseActive)
                {
                    // Written under "user" and not this port, so when the memory records that
                    // writer, the next Update sends the value to the hardware.
                    port.Parameter.SetMemoryParameterValueString("user", PASS_THRU_T.Text, DateTimeOffset.UtcNow);
                }
                // Any nonzero parameter value gives 1 and zero gives 0, so 1.0 sets ValueRequest
                // to 1.
                port.ValueRequest = Convert.ToInt32(!((double)port.Parameter.Value == 0.0));
                port.IsUserEditting = false;
                // Stays dimmed until an Update finds memory and hardware equal and sets 1.0.
                port.Opacity = 0.7;
                // Moving focus away makes the binding write Value, so the entered text also goes
                // through the Value setter.
                PASS_THRU_T.MoveFocus(new System.Windows.Input.TraversalRequest(FocusNavigationDirection.Next));
            }
            else
            { port.IsUserEditting = true; }
        }

        private void PASS_THRU_T_GotFocus(object sender, RoutedEventArgs e)
        {
            this.TextBoxFocusBool = true;
        }

        private void PASS_THRU_T_LostMouseCapture(object sender, MouseEventArgs e)
        {
            // Runs on mouse release. Text is selected only when the click made no selection and
            // the focus flag is still set.
            if (PASS_THRU_T.SelectionLength == 0 & this.TextBoxFocusBool)
            {
                this.PASS_THRU_T.SelectAll();
                this.TextBoxFocusBool = false;
            }
        }

        private void PASS_THRU_T_LostFocus(object sender, RoutedEventArgs e)
        {
            this.TextBoxFocusBool = true;
        }

        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            PASS_THRU_STIM port = (PASS_THRU_STIM)this.DataContext;
            string value = Utilities.ChooseIcdFileDialog();
            // An empty path means nothing was chosen; otherwise IcdPath loads and applies the
            // file.
            if (value != "")
            {
                port.IcdPath = value;
            }
            return;
        }

        private void Is_SENSE_IN_Checkbox_Checked(object sender, RoutedEventArgs e)
        {
            PASS_THRU_STIM port = (PASS_THRU_STIM)this.DataContext;

            // Only dims the row; the sense mode is not changed here.
            port.Opacity = 0.7;
        }

        /// <summary>
        /// Holds one pass-through port's state between view, shared memory and hardware. It must be
        /// driven by repeated Update calls for definition changes and edits to reach the hardware.
        /// </summary>
        public class PASS_THRU_STIM : INotifyPropertyChanged
        {
            private bool isSenseActive = false;
            private string tooltip = "";
            public SharedMemory.MemoryParameter Parameter { get; set; }
            public SharedMemory.MemoryLocation Memory { get; set; }

            public U1713_11_Dll_Library.U1713_11.Port PortId;
            /// <summary>
            /// Starts dimmed; Update sets 1.0 once memory and hardware agree.
            /// </summary>
            private double opacity = 0.6;

            /// <summary>
            /// While true, Update does nothing for this port.
            /// </summary>
            public bool IsUserEditting = false;
            /// <summary>
            /// Set by every XmlDefinition assignment, even a failed one, and cleared by the next
            /// Update.
            /// </summary>
            public bool IcdWasChanged = false;
            /// <summary>
            /// -1 at construction, 0 after each load that finds a parameter, and 0 or 1 after
            /// Return.
            /// </summary>
            public int ValueRequest = -1;
            /// <summary>
            /// -1 means no pending mode, 0 means plain mode and 1 means sense mode. It is set by
            /// XmlDefinition, then sent once by Update and reset to -1.
            /// </summary>
            public int SenseActiveRequest = -1;

            /// <summary>
            /// The memory location must exist before the definition registers its parameter there.
            /// The plain default leaves SenseActiveRequest at 0, so the first Update sends plain
            /// mode.
            /// </summary>
            public PASS_THRU_STIM(U1713_11_Dll_Library.U1713_11.Port port)
            {
                this.Memory = App.S2309.AppSharedMemory.AddNew_MemoryLocation(this);
                this.PortId = port;
                this.ToolTip = port.ToString();
                this.XmlDefinition = GetDefault_PASS_THRU_STIM_Icd();
            }

            /// <summary>
            /// Each call either applies a pending definition change or reconciles the value. The
            /// port argument picks the hardware entry read and the target of every set call.
            /// </summary>
            public void Update(U1713_11_Dll_Library.U1713_11 hardware, U1713_11_Dll_Library.U1713_11.Port port)
            {
                // read latest from hardware
                if (IsUserEditting == false)
                {
                    // Port ids for this kind start at PASS_THRU_0_STIM, so PASS_THRU_5_STIM reads
                    // hardware entry 5.
                    int index = ((int)port - (int)U1713_11_Dll_Library.U1713_11.Port.PASS_THRU_0_STIM);

                    // The hardware sense flag is taken as reported, with no capability check.
                    bool TempIsSenseActive = hardware.PASS_THRU_STIM_X[index].Is_SENSE_STIM;

                    // a new definition was loaded, send its port configuration to the hardware
                    if (this.IcdWasChanged == true)
                    {
                        // After any load that reached the mode check this is 0 or 1; it stays -1
                        // only when the load threw, and then nothing is sent.
                        if (this.SenseActiveRequest != -1)
                        {
                            // The level is on for any nonzero parameter value, so 0.0 sends false.
                            hardware.PASS_THRU_STIM_Set(port, this.SenseActiveRequest == 1, !((double)this.Parameter.Value == 0.0), 0);
                            this.Opacity = 0.6;
                        }

                        // Resetting the request unlocks the IsSenseActive setter again.
                        this.IcdWasChanged = false;
                        this.SenseActiveRequest = -1;

                        // notify 
                        this.NotifyPropertyChange("IsSenseActive");
                        this.NotifyPropertyChange("Name");
                        this.NotifyPropertyChange("Value");
                    }
                    else
                    {
                        // update is_sense
                        if (TempIsSenseActive != this.isSenseActive)
                        {
                            // Set through the field so a mode read from the hardware does not
                            // reload a definition.
                            this.isSenseActive = TempIsSenseActive;
                            this.NotifyPropertyChange("IsSenseActive");
                        }


                        // if memory was changed, update this object and set the hardware
                        if (this.Parameter.Memory.Setter != this)
                        {
                            // Writing the same value back with this port as setter takes
                            // ownership, so later calls read from the hardware until another
                            // writer changes memory.
                            this.Parameter.SetMemoryParameterValue(this, (double)this.Parameter.Value, DateTimeOffset.UtcNow);
                            this.NotifyPropertyChange("Value");

                            // send to hardware.
                            hardware.PASS_THRU_STIM_Set(port, this.IsSenseActive, !((double)this.Parameter.Value == 0.0), 0);
                        }
                        else
                        {
                            // Read-back path: this port wrote the memory last, so the hardware
                            // value is copied in.
                            double TempValue = Convert.ToDouble(hardware.PASS_THRU_STIM_X[index].Value);

                            // otherwise update the memory value.
                            if (this.Parameter.IsEqualTo(TempValue) == false)
                            {
                                if (this.Parameter.Memory.Setter == this)
                                {
                                    this.Parameter.SetMemoryParameterValue(this, TempValue, DateTimeOffset.UtcNow);
                                    this.NotifyPropertyChange("Value");
                                }
                            }
                            // if the values are the same change opacity to normal
                            else
                            {
                                // Equal values confirm the change reached the hardware, so the row
                                // is shown at full opacity.
                                this.Opacity = 1.0;
                            }
                        }
                    }
                }
            }

            public bool IsSenseActive
            {
                get { return this.isSenseActive; }
                // Ignored while a request is pending; otherwise true loads the sense definition
                // and false the default. The setter raises no notification itself, but the
                // XmlDefinition it assigns notifies IsSenseActive.
                set
                {
                    if (this.SenseActiveRequest == -1)
                    {
                        this.isSenseActive = value;

                        if (value)
                            this.XmlDefinition = this.Get_SENSE_IN_STIM_Icd();
                        else
                            this.XmlDefinition = this.GetDefault_PASS_THRU_STIM_Icd();
                    }
                }
            }
            
            public string Value
            {
            // Trim drops the joining space when units are empty, so "0" with no units reads "0".
            get { return (this.Parameter.ValueString + " " + this.Parameter.Units).Trim(); }
            set
                  {
                    // Written under the "user" setter so the next Update sends it to the hardware;
                    // unlike Return, this path neither dims the row nor raises a notification.
                    this.Parameter.SetMemoryParameterValueString("user", value, DateTimeOffset.UtcNow);
                    this.IsUserEditting = false;
                }
            }

            public string ToolTip
            {
                get { return this.tooltip; }
                set
                {
                    this.tooltip = value;
                    this.NotifyPropertyChange("ToolTip");
                }
            }

            public double Opacity
            {
                get { return this.opacity; }
                set { this.opacity = value; this.NotifyPropertyChange("Opacity"); }
            }

            public string Name
            {
                get
                {
                    return this.Parameter.Name;
                }
                // The name always comes from the current parameter; writes are discarded.
                set { ; }
            }
            public event PropertyChangedEventHandler PropertyChanged;
            /// <summary>
            /// Raises PropertyChanged only when a handler is attached.
            /// </summary>
            public void NotifyPropertyChange(string propertyName)
            {
                if (this.PropertyChanged != null)
                { this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName)); }
            }

            /// <summary>
            /// Builds the plain-mode definition: a "discOut" root with is_sense "False" and one
            /// 1-bit parameter named after the port, whose enum maps "0b1" to True and "0b0" to
            /// False.
            /// </summary>
            public XElement GetDefault_PASS_THRU_STIM_Icd()
            {
                XElement defaultDefinition = new XElement("discOut");
                defaultDefinition.Add(new XAttribute("name", "Default PASS_THRU_STIM"));
                defaultDefinition.Add(new XAttribute("is_sense", "False"));
                XElement port_x = new XElement("parameter");
                defaultDefinition.Add(port_x);
                port_x.Add(new XAttribute("name", this.PortId.ToString()));
                port_x.Add(new XAttribute("length", "1"));
                XElement port_x_value_on = new XElement("enum");
                port_x.Add(port_x_value_on);
                port_x_value_on.Add(new XAttribute("desc", "True"));
                port_x_value_on.Add(new XAttribute("value", "0b1"));
                XElement port_x_value_off = new XElement("enum");
                port_x.Add(port_x_value_off);
                port_x_value_off.Add(new XAttribute("desc", "False"));
                port_x_value_off.Add(new XAttribute("value", "0b0"));

                return defaultDefinition;
            }

            /// <summary>
            /// Same layout with is_sense "True", but the enum lists False "0" before True "1".
            /// </summary>
            public XElement Get_SENSE_IN_STIM_Icd()
            {
                XElement defaultDefinition = new XElement("discOut");
                defaultDefinition.Add(new XAttribute("name", "Default PASS_THRU_STIM with SENSE_IN_STIM"));
                defaultDefinition.Add(new XAttribute("is_sense", "True"));
                XElement port_x = new XElement("parameter");
                defaultDefinition.Add(port_x);
                port_x.Add(new XAttribute("name", this.PortId.ToString()));
                port_x.Add(new XAttribute("length", "1"));
                XElement port_x_value_off = new XElement("enum");
                port_x.Add(port_x_value_off);
                port_x_value_off.Add(new XAttribute("desc", "False"));
                port_x_value_off.Add(new XAttribute("value", "0"));
                XElement port_x_value_on = new XElement("enum");
                port_x.Add(port_x_value_on);
                port_x_value_on.Add(new XAttribute("desc", "True"));
                port_x_value_on.Add(new XAttribute("value", "1"));

                return defaultDefinition;
            }

            private XElement xmlDefinition;
            public XElement XmlDefinition
            {
                get { return this.xmlDefinition; }
                // Only a "discOut" root is processed; a null value or another root still flags a
                // change. is_sense is on only when it is exactly "True", and a missing attribute
                // gives plain mode with request 0. The definition is stored, and ValueRequest
                // reset to 0, only when a parameter element exists.
                set
                {
                    try
                    {
                        XElement defintion = value;
                        if (defintion != null)
                        {
                            if (defintion.Name == "discOut")
                            {
                                bool isSense = false;
                                if (defintion.Attribute("is_sense") != null)
                                {
                                    if (defintion.Attribute("is_sense").Value == "True")
                                    {
                                        isSense = true;
                                    }
                                    else
                                    {
                                        isSense = false;
                                    }
                                }

                                if (isSense == true)
                                {
                                    this.SenseActiveRequest = 1;
                                }
                                else
                                { 
                                this.SenseActiveRequest = 0;
                                }

                                if (defintion.Element("parameter") != null)
                                {
                                    XElement port = defintion.Element("parameter");
                                    // Each load registers a new parameter in the same memory
                                    // location, and the control switches to it.
                                    this.Parameter = App.S2309.AppSharedMemory.AddNew_MemoryParameter(this.Memory, port);
                                    this.ValueRequest = 0;
                                    // we will assume once a definition is complete we have the parameter it uses, thus we can update the GXL with this information
                                    this.xmlDefinition = defintion;
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        MessageBox.Show("PASS_THRU_STIM Icd error\n" + e.Message);
                        // A failed load sends no mode to the hardware.
                        this.SenseActiveRequest = -1;
                    }

                    // Runs even after an error, so Update refreshes the view once after any load
                    // attempt; only a load that set a mode sends it.
                    this.Opacity = 0.6;
                    this.IcdWasChanged = true;
                    // update GUI support, changes based on port type
                    this.NotifyPropertyChange("IsSenseActive");
                    this.NotifyPropertyChange("Value");
                    this.NotifyPropertyChange("Name");
                }
            }

            public string IcdPath
            {
                set
                {
                    // The expected root name and the tooltip are passed to the helper; a null
                    // result keeps the current definition.
                    XElement xml = Utilities.GetXmlFromIcdPath(value, "discOut", this.ToolTip);


                    if (xml != null)
                    {
                        this.XmlDefinition = xml;
                        this.NotifyPropertyChange("Name");
                    }
                }
            }
        }
    }
}
