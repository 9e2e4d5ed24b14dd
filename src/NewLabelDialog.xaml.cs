/*
 * Input window that reads an octal label and a positive decimal rate from two text boxes, stores
 * them in the public Label and Rate fields, and closes only when both are valid; the close button
 * instead leaves Label 0 and Rate -1.
 */
using System;
using System.Windows;
using System.Windows.Controls;



using Ait.Owl429Sharp;
using U2004_11_Dll_Library;

namespace S2309_DATA_PANEL
{
    /// <summary>
    /// Interaction logic for NewLabelDialog.xaml
    /// </summary>
    public partial class NewLabelDialog : Window
    {
        public UInt32 Label = 0;
        public Int16 Rate = -1;
        public NewLabelDialog()
        {
            InitializeComponent();
        }

        private void AddButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Parsed in base 8: "377" gives 255, the largest value accepted, while "400" gives
                // 256 and is rejected below; a digit such as 8 makes Convert throw, and the catch
                // handles it.
                Label = Convert.ToUInt32(LabelTextBox.Text.Trim(),8);
                if(Label > 0xFF)
                {
                    MessageBox.Show("labels have to be from 000 to 377 in octal format");
                    Label = 0;
                    Rate = -1;
                    return;
                }
            }
            catch
            {
                MessageBox.Show("this label doesn't seem to be an octal formatted number");
                return;
            }
            
            try
            {
                // Parsed in base 10 into an Int16, so text above 32767 throws and reaches the
                // catch, and 0 or a negative number is rejected after parsing.
                Rate = Convert.ToInt16(RateTextBox.Text.Trim(), 10);
                if (Rate <= 0)
                {
                    MessageBox.Show("not a positive rate");
                    Label = 0;
                    Rate = -1;
                    return;
                }
            }
            catch
            {
                MessageBox.Show("the rate does not appear to be a correctly formatted number");
                return;
            }


            // Reached only after both fields parsed and passed their range checks.
            Close();
        }

        private void closeButton_Click(object sender, RoutedEventArgs e)
        {
            // Resetting to 0 and -1 makes a closed dialog read the same as one whose input was
            // rejected by a range check.
            Label = 0;
            Rate = -1;
            Close();
        }
    }
}
