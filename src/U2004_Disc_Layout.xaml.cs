/*
 * Drives the discrete outputs of a U2004 card from check boxes: checking an output's box calls
 * SetDiscrete and unchecking it calls ClearDiscrete, using the number held in the box's Tag. Both
 * handlers follow the same chain of exact type tests. The control's DataContext must be a
 * U2004_Interface whose Hardware_Interface is a U2004, the sender must be a CheckBox, and that
 * box's DataContext must be a DiscretePort. When any test fails, or the port is an input, nothing
 * is sent to the hardware.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using U2004_11_Dll_Library;

namespace S2309_DATA_PANEL
{
    /// <summary>
    /// Interaction logic for U2004_Disc_Layout.xaml
    /// </summary>
    public partial class U2004_Disc_Layout : UserControl
    {
        public U2004_Disc_Layout()
        {
            InitializeComponent();
        }

        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            // GetType equality matches only this exact type, so an object of a derived class fails
            // the test where an "is" check would succeed.
            if(this.DataContext.GetType() == typeof(U2004_Interface))
            {
                U2004_Interface U2004_Interface = (U2004_Interface)this.DataContext;

                if (U2004_Interface.Hardware_Interface.GetType() == typeof(U2004_11_Dll_Library.U2004))
                {
                    U2004_11_Dll_Library.U2004 Hardware = (U2004_11_Dll_Library.U2004)U2004_Interface.Hardware_Interface;

                    if(sender.GetType() == typeof(CheckBox))
                    {
                        CheckBox sendingCheckbox = (CheckBox)sender;

                        if(sendingCheckbox.DataContext.GetType() == typeof(U2004_Interface.DiscretePort))
                        {
                            U2004_Interface.DiscretePort Port = (U2004_Interface.DiscretePort)sendingCheckbox.DataContext;
                            // Input ports also raise Checked when their bound state changes, and
                            // this test keeps those events from writing to the card.
                            if(Port.IsInput == false)//its an output
                            {
                                // The Tag text is converted to a UInt32 and passed as the first
                                // argument, so a Tag of "3" passes 3u; a Tag that is not a number
                                // makes Convert throw.
                                Hardware.SetDiscrete(Convert.ToUInt32(sendingCheckbox.Tag.ToString()), 0);
                            }
                        }
                    }
                }
            }
        }

        private void CheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            if (this.DataContext.GetType() == typeof(U2004_Interface))
            {
                U2004_Interface U2004_Interface = (U2004_Interface)this.DataContext;

                if (U2004_Interface.Hardware_Interface.GetType() == typeof(U2004_11_Dll_Library.U2004))
                {
                    U2004_11_Dll_Library.U2004 Hardware = (U2004_11_Dll_Library.U2004)U2004_Interface.Hardware_Interface;

                    if (sender.GetType() == typeof(CheckBox))
                    {
                        CheckBox sendingCheckbox = (CheckBox)sender;

                        if (sendingCheckbox.DataContext.GetType() == typeof(U2004_Interface.DiscretePort))
                        {
                            U2004_Interface.DiscretePort Port = (U2004_Interface.DiscretePort)sendingCheckbox.DataContext;
                            if (Port.IsInput == false)//its an output
                            {
                                // Mirrors the Checked handler, so an output line always follows
                                // its box state through the SetDiscrete and ClearDiscrete pair.
                                Hardware.ClearDiscrete(Convert.ToUInt32(sendingCheckbox.Tag.ToString()), 0);
                            }
                        }
                    }
                }
            }
        }

        private void IcdButton_Click(object sender, RoutedEventArgs e)
        {
        }
    }
}
