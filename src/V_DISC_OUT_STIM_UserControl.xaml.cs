/*
 * Presents one U1713 stimulus discrete output as a bindable model together with the text box
 * control that edits it. V_DISC_OUT_STIM registers a memory location in the application's shared
 * memory. From an ICD XML definition, either a default built in code or one loaded from a chosen
 * file, it also registers a memory parameter. Update reconciles that parameter with the card's
 * V_DISC_OUT_STIM_X entry unless the user is typing, and it raises PropertyChanged so bindings
 * refresh. The control's handlers switch the editing state on key presses, load a new ICD from the
 * menu, and select all of the text when the box is entered.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using U1713_11_Dll_Library;
using System.Xml.Linq;
using System.ComponentModel;
using Ait.Owl429Sharp;

namespace S2309_DATA_PANEL
{
    /// <summary>
    /// Interaction logic for V_DISC_OUT_STIM_UserControl.xaml
    /// </summary>
    public partial class V_DISC_OUT_STIM_UserControl : UserControl
    {
        public V_DISC_OUT_STIM_UserControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Set when the box gains or loses focus and cleared once SelectAll runs, so only the first
        /// mouse release after a focus change selects the whole text.
        /// </summary>
        bool TextBoxFocusBool = false;

        public class V_DISC_OUT_STIM : INotifyPropertyChanged
        {
            public U1713_11.Port PortId;

            public SharedMemory.MemoryParameter Parameter { get; set; }
            public SharedMemory.MemoryLocation Memory { get; set; }

            private XElement xmlDefinition;

            /// <summary>
            /// True while keys other than Return are being pressed; Update then does nothing, so
            /// the card value cannot overwrite text being typed.
            /// </summary>
            public bool IsUserEditting = false;
            /// <summary>
            /// When true, the next Update clears it and only refreshes the IsSenseActive, Name and
            /// Value bindings, without touching the parameter.
            /// </summary>
            public bool IcdWasChanged = false;

            public V_DISC_OUT_STIM(U1713_11.Port port) // constructor
            {
                // Memory must exist before XmlDefinition is assigned, because its setter registers
                // the parameter against it; PortId is set before the default ICD is built because
                // that ICD names its parameter after the port.
                Memory = App.S2309.AppSharedMemory.AddNew_MemoryLocation(this);
                PortId = port;
                ToolTip = PortId.ToString();
                XmlDefinition = GetDefault_V_DISC_OUT_STIM_Icd();
            }

            /// <summary>
            /// The branches are tried in order. A pending ICD change only refreshes bindings.
            /// Otherwise, if another owner set the shared value last, the same value is set again
            /// to take ownership. Otherwise, a card value that differs is copied in. Opacity
            /// returns to 1 only when everything agrees.
            /// </summary>
            public void Update(U1713_11 hardware, U1713_11.Port port)
            {
                if (!IsUserEditting)
                {
                    if (IcdWasChanged) //this part happens when they load a new icd from the dropdown
                    {
                        IcdWasChanged = false; //it was just changed set to unchanged
                        this.NotifyPropertyChange("IsSenseActive"); //update the w/o text
                        this.NotifyPropertyChange("Name"); //update the text data name
                        this.NotifyPropertyChange("Value"); //update the value text
                    }
                    else if (Parameter.Memory.Setter != this) //if someone else set the value, take it over
                    {
                        Parameter.SetMemoryParameterValue(this, Convert.ToDouble(Parameter.Value), DateTimeOffset.UtcNow);

                        this.NotifyPropertyChange("Value");
                    }
                    else if (!Parameter.IsEqualTo(Convert.ToDouble(hardware.V_DISC_OUT_STIM_X[port - U1713_11.Port.V_DISC_OUT_0_STIM]))) //if what the card says is different from us, we tried to make a change, or we are out of sync
                    {
                        if (Parameter.Memory.Setter == this) //if we are the setter and it does not match us we tried to make a change to the hardware, and there has been a delay, update
                        {
                            Parameter.SetMemoryParameterValue(this, Convert.ToDouble(hardware.V_DISC_OUT_STIM_X[port - U1713_11.Port.V_DISC_OUT_0_STIM]), DateTimeOffset.UtcNow);

                            this.NotifyPropertyChange("Value");
                        }
                    }
                    else
                    {
                        // Full opacity marks agreement with the card, against the starting 0.6 and
                        // the 0.7 set when Return is pressed, so dimmed text means the card has
                        // not yet been seen to match.
                        Opacity = 1;
                    }
                }
            }

            public string Value
            {
                get
                {
                    // Trim drops the trailing space when Units is empty, so "1" with no units
                    // shows as "1".
                    return (Parameter.ValueString + " " + Parameter.Units).Trim();
                }
                set
                {
                    // The bound text is not stored; setting only ends the editing state so the
                    // next Update resumes reconciling.
                    IsUserEditting = false;
                }
            }

            public string Name
            {
                get
                {
                    return Parameter.Name;
                }
                set
                {
                }
            }

            private string tooltip = "";
            public string ToolTip
            {
                get
                {
                    return tooltip;
                }
                set
                {
                    tooltip = value;
                    this.NotifyPropertyChange("ToolTip");
                }
            }

            private double opacity = .6;
            public double Opacity
            {
                get
                {
                    return opacity;
                }
                set
                {
                    opacity = value;
                    this.NotifyPropertyChange("Opacity");
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;
            public void NotifyPropertyChange(string propertyName)
            {
                if (this.PropertyChanged != null)
                    this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }

            public XElement GetDefault_V_DISC_OUT_STIM_Icd()
            {
                // Default ICD: a one-bit parameter named after the port, where 0b1 reads "28v" and
                // 0b0 reads "Open", with is_sense set to False.
                XElement xelementIcd = new XElement("discOut",
                        new XAttribute("name","Default V_DISC_OUT_STIM"),
                        new XAttribute("is_sense","False"),
                        new XElement("parameter",
                            new XAttribute("name",PortId.ToString()),
                            new XAttribute("length","1"),
                            new XElement("enum",
                                new XAttribute("desc","28v"),
                                new XAttribute("value","0b1")
                                ),
                            new XElement("enum",
                                new XAttribute("desc","Open"),
                                new XAttribute("value","0b0")
                                )
                            )
                        );

                return xelementIcd;
            }

            public XElement XmlDefinition
            {
                get
                {
                    return xmlDefinition;
                }
                set
                {
                    // An element that is not a discOut with a parameter child is ignored and the
                    // previous definition is kept; the notifications below still fire either way.
                    if (value != null && value.Name == "discOut" && value.Element("parameter") != null)
                    {
                        XElement parameter = value.Element("parameter");

                        // Each accepted definition registers another parameter on the same memory
                        // location and replaces the reference held here.
                        Parameter = App.S2309.AppSharedMemory.AddNew_MemoryParameter(Memory, parameter);

                        xmlDefinition = value;
                    }

                    this.NotifyPropertyChange("Value");
                    this.NotifyPropertyChange("Name");
                    this.NotifyPropertyChange("ToolTip");
                }
            }
            public string IcdPath
            {
                set
                {
                    // The port name held in ToolTip is passed along with the path and the discOut
                    // tag; a null result leaves the current definition in place.
                    XElement xelement = Utilities.GetXmlFromIcdPath(value, "discOut", ToolTip);
                    if (xelement != null)
                    {
                        XmlDefinition = xelement;
                        this.NotifyPropertyChange("Name");
                    }
                }
            }
        }
        /// <summary>
        /// DataContext must be a V_DISC_OUT_STIM or the casts below throw. Return ends editing,
        /// dims the value to 0.7 until Update sees agreement, and moves focus on, which in turn
        /// sets TextBoxFocusBool through LostFocus.
        /// </summary>
        private void V_DISC_OUT_T_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                V_DISC_OUT_STIM x = (V_DISC_OUT_STIM)this.DataContext; 
                x.IsUserEditting = false;
                x.Opacity = .7;
                V_DISC_OUT_T.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            }
            else
            {
                V_DISC_OUT_STIM x = (V_DISC_OUT_STIM)this.DataContext;
                x.IsUserEditting = true;
            }
        }

        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            V_DISC_OUT_STIM x = (V_DISC_OUT_STIM)this.DataContext;
            string ret = Utilities.ChooseIcdFileDialog();
            // An empty result is skipped, so the current ICD stays.
            if (ret != "") x.IcdPath = ret;
        }

        private void V_DISC_OUT_T_GotFocus(object sender, RoutedEventArgs e)
        {
            TextBoxFocusBool = true;
        }

        private void V_DISC_OUT_T_LostMouseCapture(object sender, MouseEventArgs e)
        {
            // The single & evaluates both sides, but the result is the same as with &&; a drag
            // that already selected text is left as it is.
            if (V_DISC_OUT_T.SelectionLength == 0 & TextBoxFocusBool == true)
            {
                V_DISC_OUT_T.SelectAll();
                TextBoxFocusBool = false;
            }
        }

        private void V_DISC_OUT_T_LostFocus(object sender, RoutedEventArgs e)
        {
            TextBoxFocusBool = true;
        }
    }
}
