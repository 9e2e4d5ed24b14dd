/*
 * Binds a text box to one analog stimulus port of the U1713_11 board through the nested
 * ANALOG_IN_STIM view model. That view model owns a shared-memory location and the parameter
 * created in it from an analogIn ICD element, which is either the built-in default or one picked
 * through the context menu. Update keeps the parameter and the board's ANALOG_IN_STIM_X entry in
 * step. The key handlers raise IsUserEditting so that a value being typed is not overwritten, and
 * Return pushes the value through the binding into Value. Opacity shows progress: 0.6 for a value
 * written but not confirmed, 0.7 after Return, and 1 once the board agrees.
 */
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
    /// Interaction logic for ANALOG_IN_STIM_UserControl.xaml
    /// </summary>
    public partial class ANALOG_IN_STIM_UserControl : UserControl
    {
        public ANALOG_IN_STIM_UserControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Armed on every focus change and cleared after the select-all, so only the mouse release
        /// of the click that focused the box selects all text.
        /// </summary>
        bool TextBoxFocusBool = false;

        /// <summary>
        /// View model for one analog input stimulus port of the U1713_11 card, binding the port's
        /// shared-memory parameter to the text box.
        /// </summary>
        public class ANALOG_IN_STIM : INotifyPropertyChanged
        {
            public U1713_11.Port PortId;

            public SharedMemory.MemoryParameter Parameter { get; set; }
            public SharedMemory.MemoryLocation Memory { get; set; }

            private XElement xmlDefinition;

            /// <summary>
            /// True from any key but Return until Return or the Value setter clears it; while it is
            /// true, Update returns without touching the parameter or the board, so a half-typed
            /// number is not replaced.
            /// </summary>
            public bool IsUserEditting = false;

            public ANALOG_IN_STIM(U1713_11.Port port)
            {
                // The location must exist before XmlDefinition is set below, because that setter
                // adds the parameter to Memory; PortId must be set before the tooltip and the
                // default ICD, which both read it.
                Memory = App.S2309.AppSharedMemory.AddNew_MemoryLocation(this);
                PortId = port;
                ToolTip = PortId.ToString();
                // Setting the default here makes Parameter non-null before any binding reads Value
                // or Name.
                XmlDefinition = GetDefault_ANALOG_IN_STIM_Icd();
            }

            /// <summary>
            /// A value written by someone else is taken over and sent to the card; otherwise the
            /// card's value is read back into shared memory.
            /// </summary>
            public void Update(U1713_11 hardware, U1713_11.Port port)
            {
                if (!IsUserEditting)
                {
                    // Another setter wrote last, so the value is rewritten with this as setter
                    // before it goes to the board; for example, 1.5 entered by the user is sent on
                    // the next Update and marked as ours, and the Update after that finds the
                    // board equal and sets Opacity to 1.
                    if (Parameter.Memory.Setter != this)
                    {
                        double value = Convert.ToDouble(Parameter.Value);
                        Parameter.SetMemoryParameterValue(this, value, DateTimeOffset.UtcNow);
                        hardware.ANALOG_IN_STIM_Set(port, value);
                        this.NotifyPropertyChange("Value");
                    }
                    else if (!Parameter.IsEqualTo(hardware.ANALOG_IN_STIM_X[port - U1713_11.Port.ANALOG_IN_0_STIM]))
                    {
                        Parameter.SetMemoryParameterValue(this, hardware.ANALOG_IN_STIM_X[port - U1713_11.Port.ANALOG_IN_0_STIM], DateTimeOffset.UtcNow);
                        this.NotifyPropertyChange("Value");
                    }
                    else
                    {
                        // Written by this view model and matching the board, so the value counts
                        // as confirmed.
                        Opacity = 1;
                    }
                }
            }

            public string Value
            {
                get
                {
                    // Trim removes the joining space when Units is empty.
                    return (Parameter.ValueString + " " + Parameter.Units).Trim();
                }
                // Written with "user" as setter, so the next Update sends it to the card.
                set
                {
                    Parameter.SetMemoryParameterValueString("user", value, DateTimeOffset.UtcNow);
                    // Clearing the flag lets the next Update run again, and 0.6 dims the value
                    // until that Update finds the board in step.
                    IsUserEditting = false;
                    Opacity = 0.6;
                    this.NotifyPropertyChange("Value");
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

            /// <summary>
            /// Starts dim until the first Update finds the parameter and the board equal.
            /// </summary>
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

            public XElement GetDefault_ANALOG_IN_STIM_Icd()
            {
                // The parameter is named after the port, so each port's default definition gets
                // its own name.
                XElement xelementIcd = new XElement("analogIn",
                        new XAttribute("name", "Default ANALOG_IN_STIM"),
                        new XElement("parameter",
                            new XAttribute("name", PortId.ToString()),
                            new XAttribute("length", "16"),
                            new XAttribute("resolution", "0.001"),
                            new XAttribute("units", "volts")
                            )
                        );

                return xelementIcd;
            }

            /// <summary>
            /// Only an analogIn element with a parameter child is taken; anything else leaves the
            /// previous parameter and definition in place.
            /// </summary>
            public XElement XmlDefinition
            {
                get
                {
                    return xmlDefinition;
                }
                set
                {
                    if (value != null && value.Name == "analogIn" && value.Element("parameter") != null)
                    {
                        // Parameter is replaced by what AddNew_MemoryParameter returns for this
                        // view model's Memory and the parameter element.
                        Parameter = App.S2309.AppSharedMemory.AddNew_MemoryParameter(Memory, value.Element("parameter"));

                        xmlDefinition = value;
                    }

                    // The notifications go out even when the value was rejected, so bindings
                    // reread the unchanged properties.
                    this.NotifyPropertyChange("Value");
                    this.NotifyPropertyChange("Name");
                    this.NotifyPropertyChange("ToolTip");
                }
            }
            /// <summary>
            /// Write-only; the element is looked up by the analogIn tag and the ToolTip, which
            /// holds the port name, and a null result keeps the current definition.
            /// </summary>
            public string IcdPath
            {
                set
                {
                    XElement xelement = Utilities.GetXmlFromIcdPath(value, "analogIn", ToolTip);
                    if (xelement != null)
                    {
                        XmlDefinition = xelement;
                    }
                }
            }
        }
        /// <summary>
        /// Any key but Return marks the value as being edited, which holds off Update until Return
        /// is pressed.
        /// </summary>
        private void ANALOG_IN_T_KeyDown(object sender, KeyEventArgs e)
        {
            ANALOG_IN_STIM x = (ANALOG_IN_STIM)this.DataContext;
            if (e.Key == Key.Return)
            {
                x.IsUserEditting = false;
                // 0.7 marks a value submitted but not yet confirmed by the card.
                x.Opacity = .7;
                // Moving focus away makes the binding write Value.
                ANALOG_IN_T.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            }
            else
            {
                x.IsUserEditting = true;
            }
        }

        /// <summary>
        /// An empty string from the dialog leaves the ICD unchanged.
        /// </summary>
        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            ANALOG_IN_STIM x = (ANALOG_IN_STIM)this.DataContext;
            string ret = Utilities.ChooseIcdFileDialog();
            if (ret != "") x.IcdPath = ret;
        }

        private void ANALOG_IN_T_GotFocus(object sender, RoutedEventArgs e)
        {
            TextBoxFocusBool = true;
        }

        /// <summary>
        /// Selects all text after the click that gave focus, so the next keystroke replaces the
        /// value.
        /// </summary>
        private void ANALOG_IN_T_LostMouseCapture(object sender, MouseEventArgs e)
        {
            // A zero selection length means the click did not drag out a selection of its own,
            // which would otherwise be left alone.
            if (ANALOG_IN_T.SelectionLength == 0 & TextBoxFocusBool == true)
            {
                ANALOG_IN_T.SelectAll();
                TextBoxFocusBool = false;
            }
        }

        /// <summary>
        /// Leaving the box re-arms the flag too, so the click that brings focus back selects all
        /// text.
        /// </summary>
        private void ANALOG_IN_T_LostFocus(object sender, RoutedEventArgs e)
        {
            TextBoxFocusBool = true;
        }
    }
}
