/*
 * Shows one discrete output stimulus port in a WPF control and keeps it in step with a
 * shared-memory parameter and with the hardware, through the nested view model DISC_OUT_STIM. A
 * definition is loaded through XmlDefinition. It can be the built-in plain one, the built-in sense
 * one, or one read from a file chosen from a menu item. Loading registers the parameter, records a
 * requested sense mode and sets IcdWasChanged. Each later Update call either sends that pending
 * mode to the hardware once or reconciles the value: a value written to memory by another setter
 * goes to the hardware, otherwise the hardware value is copied into memory. IsUserEditting pauses
 * Update while the user types, and Opacity stays dimmed until memory and hardware agree.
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
    /// Interaction logic for DISC_OUT_STIM_UserControl.xaml
    /// </summary>
    public partial class DISC_OUT_STIM_UserControl : UserControl
    {
        /// <summary>
        /// Set when the text box gains or loses focus, and cleared by the first mouse release that
        /// selects all. A click into the box therefore selects its whole text once, while later
        /// clicks during the same visit place the caret normally.
        /// </summary>
        bool TextBoxFocusBool = false;
        public DISC_OUT_STIM_UserControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Any key but Return marks the port as being edited, so Update skips it and hardware reads
        /// do not overwrite text being typed. Return ends the edit, dims the row and moves focus
        /// on.
        /// </summary>
        private void DISC_OUT_T_KeyDown(object sender, KeyEventArgs e)
        {
            // The DataContext must be a DISC_OUT_STIM; the cast throws for any other object.
            DISC_OUT_STIM port = (DISC_OUT_STIM)this.DataContext;
            if (e.Key == Key.Return)
            {
                // string parameter; did not come in correct, just send raw text,
                if (port.IsSenseActive)
                {
                    // The writer passed is "user" and not this port object, so when the memory
                    // records that writer, the next Update sees another setter and sends the new
                    // value to the hardware.
                    port.Parameter.SetMemoryParameterValueString("user", DISC_OUT_T.Text, DateTimeOffset.UtcNow);
                }
                // Lets Update resume; the 0.7 opacity stays until an Update finds memory and
                // hardware equal and sets it to 1.0.
                port.IsUserEditting = false;
                port.Opacity = 0.7;
                DISC_OUT_T.MoveFocus(new System.Windows.Input.TraversalRequest(FocusNavigationDirection.Next));
            }
            else
            { port.IsUserEditting = true; }
        }

        private void DISC_OUT_T_GotFocus(object sender, RoutedEventArgs e)
        {
            this.TextBoxFocusBool = true;
        }

        /// <summary>
        /// Runs when the mouse button is released. All text is selected only if the click made no
        /// selection of its own and the flag is still set from the focus change.
        /// </summary>
        private void DISC_OUT_T_LostMouseCapture(object sender, MouseEventArgs e)
        {
            if (DISC_OUT_T.SelectionLength == 0 & this.TextBoxFocusBool)
            {
                this.DISC_OUT_T.SelectAll();
                this.TextBoxFocusBool = false;
            }
        }

        private void DISC_OUT_T_LostFocus(object sender, RoutedEventArgs e)
        {
            this.TextBoxFocusBool = true;
        }

        /// <summary>
        /// An empty path means the dialog chose nothing and the current definition stays; otherwise
        /// assigning IcdPath reads the file and applies it through XmlDefinition.
        /// </summary>
        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            DISC_OUT_STIM port = (DISC_OUT_STIM)this.DataContext;
            string value = Utilities.ChooseIcdFileDialog();
            if (value != "")
            {
                port.IcdPath = value;
            }
            return;
        }

        /// <summary>
        /// Only dims the row to show a pending change; the sense mode itself is not changed here.
        /// </summary>
        private void Is_SENSE_IN_Checkbox_Checked(object sender, RoutedEventArgs e)
        {
            DISC_OUT_STIM port = (DISC_OUT_STIM)this.DataContext;

            port.Opacity = 0.6;
        }


        /// <summary>
        /// Holds one port's state between the view, the shared-memory parameter and the hardware.
        /// Update must be called repeatedly for edits and definition changes to reach the hardware.
        /// </summary>
        public class DISC_OUT_STIM : INotifyPropertyChanged
        {
            /// <summary>
            /// Copied from the hardware by Update. While false, the sense checkbox is hidden,
            /// IsSenseActive ignores writes and sense definitions are refused.
            /// </summary>
            private bool isSenseCapable = false;
            private bool isSenseActive = false;
            private string tooltip = "";
            public SharedMemory.MemoryParameter Parameter { get; set; }
            public SharedMemory.MemoryLocation Memory { get; set; }

            /// <summary>
            /// Names the parameter in both built-in definitions, so it must be set before
            /// XmlDefinition is first assigned.
            /// </summary>
            public U1713_11_Dll_Library.U1713_11.Port PortId;
            /// <summary>
            /// Starts dimmed; Update raises it to 1.0 once memory and hardware agree.
            /// </summary>
            private double opacity = 0.7;
               

            /// <summary>
            /// While true, Update does nothing for this port.
            /// </summary>
            public bool IsUserEditting = false;
            /// <summary>
            /// Set by every XmlDefinition assignment, even a failed one, and cleared by the next
            /// Update after it sends any requested mode.
            /// </summary>
            public bool IcdWasChanged = false;
            /// <summary>
            /// -1 means no mode is pending, 0 requests the plain output and 1 requests the sense
            /// mode. XmlDefinition sets it, and Update sends it once and resets it to -1.
            /// </summary>
            public int SenseActiveRequest = -1;

            /// <summary>
            /// The memory location is created before the definition because XmlDefinition registers
            /// the parameter in it. Since isSenseCapable is still false, the plain default is
            /// loaded with SenseActiveRequest 0, so the first Update sends plain mode to the
            /// hardware.
            /// </summary>
            public DISC_OUT_STIM(U1713_11_Dll_Library.U1713_11.Port port)
            {
                this.Memory = App.S2309.AppSharedMemory.AddNew_MemoryLocation(this);
                this.PortId = port;
                this.ToolTip = port.ToString();
                this.XmlDefinition = GetDefault_DISC_OUT_STIM_Icd();
            }

            /// <summary>
            /// Each call either applies a pending definition change or reconciles the value in one
            /// direction. The port argument selects both the hardware entry that is read and the
            /// target of every set call, so it should match PortId.
            /// </summary>
            public void Update(U1713_11_Dll_Library.U1713_11 hardware, U1713_11_Dll_Library.U1713_11.Port port)
            {
                // read latest from hardware
                if (IsUserEditting == false)
                {
                    // ID to index
                    int index = ((int)port - (int)U1713_11_Dll_Library.U1713_11.Port.DISC_OUT_0_STIM);

                    // Port ids for this kind start at DISC_OUT_0_STIM, so DISC_OUT_3_STIM reads
                    // hardware entry 3; a port below it gives a negative index.
                    bool TempIsSenseCapable = hardware.GND_DISC_OUT_STIM_X[index].Is_SENSE_Capable;
                    bool TempIsSenseActive = hardware.GND_DISC_OUT_STIM_X[index].Is_SENSE_STIM;

                    // Notifying the visibility property shows or hides the sense checkbox when
                    // capability changes.
                    if (TempIsSenseCapable != this.isSenseCapable)
                    {
                        this.isSenseCapable = TempIsSenseCapable;
                        this.NotifyPropertyChange("IsSenseInVisibility");
                    }

                    // A port without sense capability is shown as inactive, whatever the hardware
                    // reports.
                    if (TempIsSenseCapable == false)
                    {
                        TempIsSenseActive = false;
                    }

                        // a new definition was loaded, send its port configuration to the hardware
                        if (this.IcdWasChanged == true)
                        {
                            // The request is still -1 after a failed load or a refused sense
                            // definition, and then nothing is sent. For example, the default
                            // definition leaves 0, which sends plain mode with the current level.
                            if (this.SenseActiveRequest != -1)
                            {
                                // The level is on for any nonzero parameter value, so 1.0 gives
                                // true and 0.0 gives false.
                                hardware.GND_DISC_OUT_STIM_Set(port, this.SenseActiveRequest == 1, !((double)this.Parameter.Value == 0.0), 0);
                                this.Opacity = 0.6;
                            }

                            // Resetting the request also unlocks the IsSenseActive setter, which
                            // ignores writes while a request is pending.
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
                                // Set through the field, not the property, so a mode change read
                                // from the hardware does not reload a definition.
                                this.isSenseActive = TempIsSenseActive;
                                this.NotifyPropertyChange("IsSenseActive");
                            }


                            // if memory was changed, update this object and set the hardware
                            if (this.Parameter.Memory.Setter != this)
                            {
                                // Writing the unchanged value back with this port as setter takes
                                // ownership of the memory. Later calls then read from the hardware
                                // until another writer changes it.
                                this.Parameter.SetMemoryParameterValue(this, (double)this.Parameter.Value, DateTimeOffset.UtcNow);
                                this.NotifyPropertyChange("Value");

                                // send to hardware.
                                hardware.GND_DISC_OUT_STIM_Set(port, this.IsSenseActive, !((double)this.Parameter.Value == 0.0), 0);

                            }
                            else
                            {
                                // Read-back path: this port wrote the memory last, so the hardware
                                // value is taken as the source.
                                double TempValue = Convert.ToDouble(hardware.GND_DISC_OUT_STIM_X[index].Value);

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
                                    // Equal values confirm that an edit or mode change has reached
                                    // the hardware, so the row is shown at full opacity.
                                    this.Opacity = 1.0;
                                }
                            }
                        }
                    }
            }

            /// <summary>
            /// Hidden keeps the checkbox's layout space; the setter ignores its value and only
            /// raises the notification again.
            /// </summary>
            public Visibility IsSenseInVisibility { get { if (this.isSenseCapable) return Visibility.Visible; else return Visibility.Hidden; } set { this.NotifyPropertyChange("IsSenseInVisibility"); } }
            public bool IsSenseActive
            {
                get {return this.isSenseActive;
                   }
                // A write is ignored when the port cannot sense or a request is still pending.
                // Otherwise true loads the sense definition and false the default one, and that
                // load sets SenseActiveRequest so the next Update sends the mode. The notification
                // is raised even for an ignored write, so views re-read the unchanged value.
                set {
                    if (this.isSenseCapable)
                    {
                        if (SenseActiveRequest == -1)
                        {
                            this.isSenseActive = value;
                            if (value)
                                this.XmlDefinition = this.Get_SENSE_IN_STIM_Icd();
                            else
                                this.XmlDefinition = this.GetDefault_DISC_OUT_STIM_Icd();
                        }

                    }

                    this.NotifyPropertyChange("IsSenseActive");
                }
            }
            
            public string Value
            {
                // Trim drops the joining space when units are empty, so a value "1" with no units
                // reads "1" and not "1 ".
                get { return (this.Parameter.ValueString + " " + this.Parameter.Units).Trim(); }
                set
                {
                    // Written under the "user" setter so the next Update sends it to the hardware;
                    // the 0.6 opacity marks it as unconfirmed.
                    this.Parameter.SetMemoryParameterValueString("user", value, DateTimeOffset.UtcNow);
                    this.IsUserEditting = false;
                    this.Opacity = 0.6;
                    this.NotifyPropertyChange("Value");
                }
            }

            public string ToolTip
            {
                get{ return this.tooltip; }
                set {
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
            /// 1-bit parameter named after the port, whose enum maps "0b1" to Ground and "0b0" to
            /// Open.
            /// </summary>
            public XElement GetDefault_DISC_OUT_STIM_Icd()
            {
                XElement defaultDefinition = new XElement("discOut");
                defaultDefinition.Add(new XAttribute("name", "Default DISC_OUT_STIM"));
                defaultDefinition.Add(new XAttribute("is_sense", "False"));
                XElement port_x = new XElement("parameter");
                defaultDefinition.Add(port_x);
                port_x.Add(new XAttribute("name", this.PortId.ToString()));
                port_x.Add(new XAttribute("length", "1"));
                XElement port_x_value_on = new XElement("enum");
                port_x.Add(port_x_value_on);
                port_x_value_on.Add(new XAttribute("desc", "Ground"));
                port_x_value_on.Add(new XAttribute("value", "0b1"));
                XElement port_x_value_off = new XElement("enum");
                port_x.Add(port_x_value_off);
                port_x_value_off.Add(new XAttribute("desc", "Open"));
                port_x_value_off.Add(new XAttribute("value", "0b0"));

                return defaultDefinition;
            }

            /// <summary>
            /// Same layout as the default definition, but with is_sense "True" and the enum values
            /// written as "1" and "0".
            /// </summary>
            public XElement Get_SENSE_IN_STIM_Icd()
            {
                XElement defaultDefinition = new XElement("discOut");
                defaultDefinition.Add(new XAttribute("name", "Default DISC_OUT_STIM with SENSE_IN_STIM"));
                defaultDefinition.Add(new XAttribute("is_sense", "True"));
                XElement port_x = new XElement("parameter");
                defaultDefinition.Add(port_x);
                port_x.Add(new XAttribute("name", this.PortId.ToString()));
                port_x.Add(new XAttribute("length", "1"));
                XElement port_x_value_on = new XElement("enum");
                port_x.Add(port_x_value_on);
                port_x_value_on.Add(new XAttribute("desc", "True 0v"));
                port_x_value_on.Add(new XAttribute("value", "1"));
                XElement port_x_value_off = new XElement("enum");
                port_x.Add(port_x_value_off);
                port_x_value_off.Add(new XAttribute("desc", "False 5v"));
                port_x_value_off.Add(new XAttribute("value", "0"));

                return defaultDefinition;
            }

            private XElement xmlDefinition;
            public XElement XmlDefinition
            {
                get { return this.xmlDefinition; }
                // Only a "discOut" root is processed; a null value or another root changes nothing
                // but still flags a change. is_sense counts only when it is exactly "True", so
                // "true" or a missing attribute gives plain mode. A sense definition on an
                // incapable port shows a message and leaves the request as it was, yet its
                // parameter is still loaded. The definition is stored only when it has a parameter
                // element.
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
                                    { isSense = false; }
                                }
                                else
                                {
                                    isSense = false;
                                }

                                if (isSense == true && this.isSenseCapable == false)
                                {
                                    MessageBox.Show("this port wants SENSE_IN capable port, but this port does not support that");
                                }
                                else
                                {
                                    if (isSense == true)
                                    { this.SenseActiveRequest = 1; }
                                    else
                                    { this.SenseActiveRequest = 0; }
                                }

                                if (defintion.Element("parameter") != null)
                                {
                                    XElement port = defintion.Element("parameter");
                                    // Each load registers a new parameter in the same memory
                                    // location, and the control switches to it.
                                    this.Parameter = App.S2309.AppSharedMemory.AddNew_MemoryParameter(this.Memory, port);

                                    // we will assume once a definition is complete we have the parameter it uses, thus we can update the GXL with this information
                                    this.xmlDefinition = defintion;
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        MessageBox.Show("DISC_OUT_STIM Icd error\n" + e.Message);
                        // A failed load sends no mode to the hardware.
                        this.SenseActiveRequest = -1;
                    }

                    // Runs even after an error, so Update refreshes the view once after any load
                    // attempt; only a load that set a mode sends it.
                    this.Opacity = 0.6;
                    this.IcdWasChanged = true;

                    this.NotifyPropertyChange("IsSenseInVisibility");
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
                    // result leaves the current definition in place.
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
