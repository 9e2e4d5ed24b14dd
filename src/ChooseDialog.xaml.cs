using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace S2309_DATA_PANEL
{
    /// <summary>
    /// Interaction logic for ChooseDialog.xaml
    /// </summary>
    public partial class ChooseDialog : Window
    {
        public ChooseDialog(string caption)
        {
            InitializeComponent();
            CaptionTextBlock.Text = caption;
        }

        /// <summary>
        /// Each string is both the caption shown and the object chosen.
        /// </summary>
        public ChooseDialog(string caption, List<string> choices) : this(caption)
        {
            foreach (string choice in choices)
            {
                AddChoiceWithCaption(choice, choice);
            }
        }

        public void AddChoiceWithCaption(object choice, string caption)
        {
            ComboBoxItem cbi = new ComboBoxItem();
            cbi.Content = caption;
            cbi.Tag = choice;
            ChooseComboBox.Items.Add(cbi);
        }

        /// <summary>
        /// Null when nothing was chosen or the dialog was closed without a choice.
        /// </summary>
        public object GetSelectedObject()
        {
            if (ChooseComboBox.SelectedItem == null)
                return null;
            return ((ComboBoxItem)ChooseComboBox.SelectedItem).Tag;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void closeButton_Click(object sender, RoutedEventArgs e)
        {
            ChooseComboBox.SelectedIndex = -1;
            Close();
        }
    }
}
