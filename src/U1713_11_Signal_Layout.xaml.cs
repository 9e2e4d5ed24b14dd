/*
 * Builds a WPF panel whose child controls each show one port of a U1713_11 device. HardwareContext
 * creates one stimulus object per port in five groups, deriving each object's Port from the
 * group's first enum member plus an index. The U1713_11_Signal_Layout constructor takes a ready
 * context and makes it the DataContext of the whole control. It then gives each named child from
 * the XAML its matching array element as that child's own DataContext. Within every group one
 * brush is fetched and set on alternate controls, so every other control in a group carries a
 * background.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using U1713_11_Dll_Library;

namespace S2309_DATA_PANEL {
    /// <summary>
    /// Interaction logic for U1713_11_Signal_Layout.xaml
    /// </summary>

    public partial class U1713_11_Signal_Layout : UserControl {
        //update in contructor
        public HardwareContext Context {
            // Set once by the constructor to the same object as DataContext. Setting it later
            // rebinds no child control, because each child's DataContext was copied from the
            // arrays during construction.
            get; set; //gives us a public way to access object
        }

        /// <summary>
        /// Holds the stimulus objects that the layout binds to. The constructor fills every array,
        /// so an instance is complete as soon as it is created and can be passed straight to
        /// U1713_11_Signal_Layout.
        /// </summary>
        public class HardwareContext {
            /// <summary>
            /// Neither HardwareContext nor the layout constructor assigns this property, so it
            /// stays null until a caller sets it.
            /// </summary>
            public U1713_11 Hardware_Interface {
                get; set;
            }

            /// <summary>
            /// 24 entries, indexed 0 to 23 to match SIGNAL_IN_STIM_0 through SIGNAL_IN_STIM_23. The
            /// array length, the constructor's loop bound and the named controls must change
            /// together, or an index goes out of range and the layout constructor throws
            /// IndexOutOfRangeException.
            /// </summary>
            public SIGNAL_IN_STIM_UserControl.SIGNAL_IN_STIM[] SIGNAL_IN_STIM_X =
                new SIGNAL_IN_STIM_UserControl.SIGNAL_IN_STIM[24];

            /// <summary>
            /// 32 entries for DISC_OUT_STIM_0 through DISC_OUT_STIM_31, under the same length rule
            /// as the signal-in array.
            /// </summary>
            public DISC_OUT_STIM_UserControl.DISC_OUT_STIM[] DISC_OUT_STIM_X =
                new DISC_OUT_STIM_UserControl.DISC_OUT_STIM[32];

            /// <summary>
            /// 4 entries, one per ANALOG_IN_STIM_n control.
            /// </summary>
            public ANALOG_IN_STIM_UserControl.ANALOG_IN_STIM[] ANALOG_IN_STIM_X =
                new ANALOG_IN_STIM_UserControl.ANALOG_IN_STIM[4];

            /// <summary>
            /// 2 entries for V_DISC_OUT_STIM_0 and V_DISC_OUT_STIM_1.
            /// </summary>
            public V_DISC_OUT_STIM_UserControl.V_DISC_OUT_STIM[] V_DISC_OUT_STIM_X =
                new V_DISC_OUT_STIM_UserControl.V_DISC_OUT_STIM[2];

            /// <summary>
            /// 8 entries for PASS_THRU_STIM_0 through PASS_THRU_STIM_7.
            /// </summary>
            public PASS_THRU_STIM_UserControl.PASS_THRU_STIM[] PASS_THRU_STIM_X =
                new PASS_THRU_STIM_UserControl.PASS_THRU_STIM[8];

            /// <summary>
            /// Each port number is worked out as the group's first enum member plus the loop index,
            /// so each group's Port members must be consecutive. For example, i = 5 gives
            /// SIGNAL_IN_0_STIM + 5. If a member is inserted or reordered inside a group, the wrong
            /// port gets bound with no error.
            /// </summary>
            public HardwareContext() {
                // The sum is done in UInt32 and cast back to the enum. A C# enum cast does not
                // check that the result is a defined member.
                for (UInt32 i = 0; i < 24; i++) {
                    SIGNAL_IN_STIM_X[i] =
                        new SIGNAL_IN_STIM_UserControl.SIGNAL_IN_STIM((U1713_11.Port)(i + (UInt32)U1713_11.Port.SIGNAL_IN_0_STIM));
                }

                // i runs from 0 to 31, so the last object gets DISC_OUT_0_STIM + 31.
                for (UInt32 i = 0; i < 32; i++) {
                    DISC_OUT_STIM_X[i] =
                        new DISC_OUT_STIM_UserControl.DISC_OUT_STIM((U1713_11.Port)(i + (UInt32)U1713_11.Port.DISC_OUT_0_STIM));
                }

                for (UInt32 i = 0; i < 8; i++) {
                    PASS_THRU_STIM_X[i] =
                        new PASS_THRU_STIM_UserControl.PASS_THRU_STIM((U1713_11.Port)(i + (UInt32)U1713_11.Port.PASS_THRU_0_STIM));
                }

                for (UInt32 i = 0; i < 4; i++) {
                    ANALOG_IN_STIM_X[i] =
                        new ANALOG_IN_STIM_UserControl.ANALOG_IN_STIM((U1713_11.Port)(i + (UInt32)U1713_11.Port.ANALOG_IN_0_STIM));
                }

                // i = 1 gives V_DISC_OUT_0_STIM + 1, the second and last port in this group.
                for (UInt32 i = 0; i < 2; i++) {
                    V_DISC_OUT_STIM_X[i] =
                        new V_DISC_OUT_STIM_UserControl.V_DISC_OUT_STIM((U1713_11.Port)(i + (UInt32)U1713_11.Port.V_DISC_OUT_0_STIM));
                }
            }
        }

        public U1713_11_Signal_Layout(HardwareContext context) {
            // Must run first: it creates the controls named in the XAML, and without it the
            // assignments below would hit null fields.
            InitializeComponent();
            //sets data context
            //when C# binds button to data context, it is binding to object of type hardware controler
            //will show the variable object of the variable name we say in last {} part of attribute of element
            this.DataContext = context;

            Context = context;

            // One variable is reused across the groups. Each group reassigns it before first use,
            // so every control in a group shares the single brush fetched for that group.
            System.Windows.Media.Brush brush;

            /////////////////////////////////////SIGNAL IN STUFF HERE/////////////////////////////////////

            brush = Utilities.GetNewColorBrush();
            // Each child's DataContext is replaced by its own stimulus object, so bindings inside
            // the child resolve against that object and not against the inherited HardwareContext.
            // A null context first throws here, not on the earlier lines.
            SIGNAL_IN_STIM_0.DataContext = context.SIGNAL_IN_STIM_X[0];
            // In this group the brush goes on even indices 0, 2, … 22, so 12 of the 24 controls
            // get it and the odd ones keep their default background.
            SIGNAL_IN_STIM_0.Background = brush;
            SIGNAL_IN_STIM_1.DataContext = context.SIGNAL_IN_STIM_X[1];


            SIGNAL_IN_STIM_2.DataContext = context.SIGNAL_IN_STIM_X[2];
            SIGNAL_IN_STIM_2.Background = brush;
            SIGNAL_IN_STIM_3.DataContext = context.SIGNAL_IN_STIM_X[3];

            SIGNAL_IN_STIM_4.DataContext = context.SIGNAL_IN_STIM_X[4];
            SIGNAL_IN_STIM_4.Background = brush;
            SIGNAL_IN_STIM_5.DataContext = context.SIGNAL_IN_STIM_X[5];

            SIGNAL_IN_STIM_6.DataContext = context.SIGNAL_IN_STIM_X[6];
            SIGNAL_IN_STIM_6.Background = brush;
            SIGNAL_IN_STIM_7.DataContext = context.SIGNAL_IN_STIM_X[7];

            SIGNAL_IN_STIM_8.DataContext = context.SIGNAL_IN_STIM_X[8];
            SIGNAL_IN_STIM_8.Background = brush;
            SIGNAL_IN_STIM_9.DataContext = context.SIGNAL_IN_STIM_X[9];

            SIGNAL_IN_STIM_10.DataContext = context.SIGNAL_IN_STIM_X[10];
            SIGNAL_IN_STIM_10.Background = brush;
            SIGNAL_IN_STIM_11.DataContext = context.SIGNAL_IN_STIM_X[11];

            SIGNAL_IN_STIM_12.DataContext = context.SIGNAL_IN_STIM_X[12];
            SIGNAL_IN_STIM_12.Background = brush;
            SIGNAL_IN_STIM_13.DataContext = context.SIGNAL_IN_STIM_X[13];

            SIGNAL_IN_STIM_14.DataContext = context.SIGNAL_IN_STIM_X[14];
            SIGNAL_IN_STIM_14.Background = brush;
            SIGNAL_IN_STIM_15.DataContext = context.SIGNAL_IN_STIM_X[15];

            SIGNAL_IN_STIM_16.DataContext = context.SIGNAL_IN_STIM_X[16];
            SIGNAL_IN_STIM_16.Background = brush;
            SIGNAL_IN_STIM_17.DataContext = context.SIGNAL_IN_STIM_X[17];

            SIGNAL_IN_STIM_18.DataContext = context.SIGNAL_IN_STIM_X[18];
            SIGNAL_IN_STIM_18.Background = brush;
            SIGNAL_IN_STIM_19.DataContext = context.SIGNAL_IN_STIM_X[19];

            SIGNAL_IN_STIM_20.DataContext = context.SIGNAL_IN_STIM_X[20];
            SIGNAL_IN_STIM_20.Background = brush;
            SIGNAL_IN_STIM_21.DataContext = context.SIGNAL_IN_STIM_X[21];

            SIGNAL_IN_STIM_22.DataContext = context.SIGNAL_IN_STIM_X[22];
            SIGNAL_IN_STIM_22.Background = brush;
            SIGNAL_IN_STIM_23.DataContext = context.SIGNAL_IN_STIM_X[23];


            /////////////////////////////////////DISC OUT STUFF HERE/////////////////////////////////////

            brush = Utilities.GetNewColorBrush();
            // Here the pattern is shifted: the brush goes on odd indices 1, 3, … 31, so 16 of the
            // 32 controls get it and DISC_OUT_STIM_0 has none.
            DISC_OUT_STIM_0.DataContext = context.DISC_OUT_STIM_X[0];
            DISC_OUT_STIM_1.DataContext = context.DISC_OUT_STIM_X[1];
            DISC_OUT_STIM_1.Background = brush;
            DISC_OUT_STIM_2.DataContext = context.DISC_OUT_STIM_X[2];
            DISC_OUT_STIM_3.DataContext = context.DISC_OUT_STIM_X[3];
            DISC_OUT_STIM_3.Background = brush;
            DISC_OUT_STIM_4.DataContext = context.DISC_OUT_STIM_X[4];
            DISC_OUT_STIM_5.DataContext = context.DISC_OUT_STIM_X[5];
            DISC_OUT_STIM_5.Background = brush;
            DISC_OUT_STIM_6.DataContext = context.DISC_OUT_STIM_X[6];
            DISC_OUT_STIM_7.DataContext = context.DISC_OUT_STIM_X[7];
            DISC_OUT_STIM_7.Background = brush;
            DISC_OUT_STIM_8.DataContext = context.DISC_OUT_STIM_X[8];
            DISC_OUT_STIM_9.DataContext = context.DISC_OUT_STIM_X[9];
            DISC_OUT_STIM_9.Background = brush;
            DISC_OUT_STIM_10.DataContext = context.DISC_OUT_STIM_X[10];
            DISC_OUT_STIM_11.DataContext = context.DISC_OUT_STIM_X[11];
            DISC_OUT_STIM_11.Background = brush;
            DISC_OUT_STIM_12.DataContext = context.DISC_OUT_STIM_X[12];
            DISC_OUT_STIM_13.DataContext = context.DISC_OUT_STIM_X[13];
            DISC_OUT_STIM_13.Background = brush;
            DISC_OUT_STIM_14.DataContext = context.DISC_OUT_STIM_X[14];
            DISC_OUT_STIM_15.DataContext = context.DISC_OUT_STIM_X[15];
            DISC_OUT_STIM_15.Background = brush;
            DISC_OUT_STIM_16.DataContext = context.DISC_OUT_STIM_X[16];
            DISC_OUT_STIM_17.DataContext = context.DISC_OUT_STIM_X[17];
            DISC_OUT_STIM_17.Background = brush;
            DISC_OUT_STIM_18.DataContext = context.DISC_OUT_STIM_X[18];
            DISC_OUT_STIM_19.DataContext = context.DISC_OUT_STIM_X[19];
            DISC_OUT_STIM_19.Background = brush;
            DISC_OUT_STIM_20.DataContext = context.DISC_OUT_STIM_X[20];
            DISC_OUT_STIM_21.DataContext = context.DISC_OUT_STIM_X[21];
            DISC_OUT_STIM_21.Background = brush;
            DISC_OUT_STIM_22.DataContext = context.DISC_OUT_STIM_X[22];
            DISC_OUT_STIM_23.DataContext = context.DISC_OUT_STIM_X[23];
            DISC_OUT_STIM_23.Background = brush;
            DISC_OUT_STIM_24.DataContext = context.DISC_OUT_STIM_X[24];
            DISC_OUT_STIM_25.DataContext = context.DISC_OUT_STIM_X[25];
            DISC_OUT_STIM_25.Background = brush;
            DISC_OUT_STIM_26.DataContext = context.DISC_OUT_STIM_X[26];
            DISC_OUT_STIM_27.DataContext = context.DISC_OUT_STIM_X[27];
            DISC_OUT_STIM_27.Background = brush;
            DISC_OUT_STIM_28.DataContext = context.DISC_OUT_STIM_X[28];
            DISC_OUT_STIM_29.DataContext = context.DISC_OUT_STIM_X[29];
            DISC_OUT_STIM_29.Background = brush;
            DISC_OUT_STIM_30.DataContext = context.DISC_OUT_STIM_X[30];
            DISC_OUT_STIM_31.DataContext = context.DISC_OUT_STIM_X[31];
            DISC_OUT_STIM_31.Background = brush;

            /////////////////////////////////////ANALOG IN STUFF HERE/////////////////////////////////////
            //allocateVariables for brush so we can use for rows that have 2 users controls at a time
            brush = Utilities.GetNewColorBrush();
            // Only the four analog controls are in this grid, so 0 and 1 form the first row and 2
            // and 3 form the second. The brush goes on 0 and 2.
            ANALOG_IN_STIM_0.DataContext = context.ANALOG_IN_STIM_X[0];
            ANALOG_IN_STIM_0.Background = brush;
            ANALOG_IN_STIM_1.DataContext = context.ANALOG_IN_STIM_X[1];
            ANALOG_IN_STIM_2.DataContext = context.ANALOG_IN_STIM_X[2];
            ANALOG_IN_STIM_2.Background = brush;
            ANALOG_IN_STIM_3.DataContext = context.ANALOG_IN_STIM_X[3];

            /////////////////////////////////////V DISC OUT STUFF HERE/////////////////////////////////////

            brush = Utilities.GetNewColorBrush();
            // Only V_DISC_OUT_STIM_1 gets the brush, which follows the odd-index pattern used for
            // the discrete outputs.
            V_DISC_OUT_STIM_0.DataContext = context.V_DISC_OUT_STIM_X[0];
            V_DISC_OUT_STIM_1.DataContext = context.V_DISC_OUT_STIM_X[1];
            V_DISC_OUT_STIM_1.Background = brush;

            /////////////////////////////////////Pass Through STUFF HERE/////////////////////////////////////

            brush = Utilities.GetNewColorBrush();
            // Odd indices 1, 3, 5 and 7 get the brush, so 4 of the 8 pass-through controls are
            // shaded.
            PASS_THRU_STIM_0.DataContext = context.PASS_THRU_STIM_X[0];
            PASS_THRU_STIM_1.DataContext = context.PASS_THRU_STIM_X[1];
            PASS_THRU_STIM_1.Background = brush;
            PASS_THRU_STIM_2.DataContext = context.PASS_THRU_STIM_X[2];
            PASS_THRU_STIM_3.DataContext = context.PASS_THRU_STIM_X[3];
            PASS_THRU_STIM_3.Background = brush;
            PASS_THRU_STIM_4.DataContext = context.PASS_THRU_STIM_X[4];
            PASS_THRU_STIM_5.DataContext = context.PASS_THRU_STIM_X[5];
            PASS_THRU_STIM_5.Background = brush;
            PASS_THRU_STIM_6.DataContext = context.PASS_THRU_STIM_X[6];
            PASS_THRU_STIM_7.DataContext = context.PASS_THRU_STIM_X[7];
            PASS_THRU_STIM_7.Background = brush;

        }
    }
}
