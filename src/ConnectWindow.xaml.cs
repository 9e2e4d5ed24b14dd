/*
 * Lets the user pick a hardware interface to connect. On construction it reads tuning values from
 * a text file in the current directory into the saved settings. It then fills the combo box with
 * each interface found by reflection that isn't already in App.S2309.Interfaces, tagging each item
 * with its interface object. A successful connect adds that object to the shared list and raises
 * the main window's disconnect button; a failed one closes the object's layouts.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Shapes;

namespace S2309_DATA_PANEL
{
    /// <summary>
    /// Interaction logic for ConnectWindow.xaml
    /// </summary>
    public partial class ConnectWindow : Window
    {
        public ConnectWindow()
        {
            this.InitializeComponent();
            try
            {
                string sCurrentPath = System.IO.Directory.GetCurrentDirectory();
                string sFilePath = System.IO.Path.Combine(sCurrentPath, "S2309 Config.txt");
                foreach (string str in System.IO.File.ReadAllLines(sFilePath))
                {
                    // Tabs become spaces and trailing blanks are trimmed, so "UI_UPDATE_RATE\t50"
                    // splits to [UI_UPDATE_RATE, 50]. The last token is taken as the value, so
                    // extra spaces between key and value only add empty tokens in between. Lines
                    // with a single token are skipped.
                    string strc = str.Replace("\t", " ").TrimEnd();
                    string[] ar = strc.Split(' ');
                    if (ar.Count() > 1)
                    {
                        // Only these four keys are read, and unknown keys are ignored. A missing
                        // file, or a value that isn't an unsigned integer, jumps to the catch, so
                        // later lines are not read, Save is skipped and the message box shows.
                        if (ar[0] == "INTERFACE_IDLE_MS")
                            Properties.Settings.Default.INTERFACE_IDLE_MS = Convert.ToUInt32(ar[ar.Count()-1]);
                        if (ar[0] == "PARAMETER_PROCESS_RATE")
                            Properties.Settings.Default.PARAMETER_PROCESS_RATE = Convert.ToUInt32(ar[ar.Count() - 1]);
                        if (ar[0] == "UI_UPDATE_RATE")
                            Properties.Settings.Default.UI_UPDATE_RATE = Convert.ToUInt32(ar[ar.Count() - 1]);
                        if (ar[0] == "MAX_RECORDS_BYTE_COUNT")
                            Properties.Settings.Default.MAX_RECORDS_BYTE_COUNT = Convert.ToUInt32(ar[ar.Count() - 1]);
                    }
                }
                Properties.Settings.Default.Save();
            }
            catch(Exception e) { MessageBox.Show("error processing S2309_Config.txt\n" + e.Message); }
            // Runs even if the config step failed. Each item shows HardwareDescription and keeps
            // the interface object in Tag, which ConnectButton_Click casts back to
            // S2309_Interface.
            foreach (var intf in FindNewInterfaces())
            {
                ComboBoxItem cbi = new System.Windows.Controls.ComboBoxItem();
                cbi.Content = intf.HardwareDescription;
                cbi.Tag = intf.Interface;
                COMComboBox.Items.Add(cbi);
            }
            COMComboBox.Items.Refresh();
            if(COMComboBox.Items.Count == 0)
            {
                MessageBox.Show("there aren't any ports to connect to\nclose this window, connect devices, and connect again :)");
            }
            // Preselects the first entry so Connect works without the user choosing.
            if (COMComboBox.SelectedIndex < 0 && COMComboBox.Items.Count > 0)
            {
                COMComboBox.SelectedIndex = 0;
            }
        }

        public class ConnectInterface
        {
            public Object Interface { get; set; }
            public String HardwareDescription { get; set; }
        }

        /// <summary>
        /// Scans this assembly for every concrete type assignable to S2309_Interface, creates each
        /// one with its parameterless constructor, and asks its Find for the hardware it sees; each
        /// returned object becomes one entry. A type whose creation or Find throws is skipped with
        /// a message, except AIT_UXI_Interface, whose failures stay silent.
        /// </summary>
        public List<ConnectInterface> FindInterfaces()
        {
            List<ConnectInterface> CIinterfaces = new List<ConnectInterface>();
            System.Reflection.Assembly asm = System.Reflection.Assembly.GetExecutingAssembly();

            List<Type> interfaceTypes = asm.GetTypes()
                    .Where(type => typeof(S2309_Interface).IsAssignableFrom(type)
                        && !type.IsInterface
                        && !type.IsAbstract).ToList();

            foreach (Type interfaceType in interfaceTypes)
            {
                try
                {
                    S2309_Interface currentInterface = Activator.CreateInstance(interfaceType) as S2309_Interface;
                    if (currentInterface != null)
                    {
                        var fs = currentInterface.Find();
                        foreach (var f in fs)
                        {
                            ConnectInterface ci = new ConnectInterface();
                            ci.Interface = f;
                            ci.HardwareDescription = ((S2309_Interface)f).GetHardwareDescription();
                            CIinterfaces.Add(ci);
                        }
                    }
                }
                catch
                {
                    if(interfaceType.Name.ToString() != "AIT_UXI_Interface")
                        MessageBox.Show("unexpected error finding type: " + interfaceType.Name.ToString());
                }
            }

            return CIinterfaces;
        }

        /// <summary>
        /// Drops entries whose HardwareDescription equals that of an interface already connected,
        /// so reopening this window doesn't offer the same device twice; matching is by description
        /// text only.
        /// </summary>
        public List<ConnectInterface> FindNewInterfaces()
        {
            List<ConnectInterface> CIinterfaces = new List<ConnectInterface>();
            foreach (var f in FindInterfaces())
            {
                if (!App.S2309.Interfaces.Any(pred => pred.GetHardwareDescription() == f.HardwareDescription))
                    CIinterfaces.Add(f);
            }
            return CIinterfaces;
        }

        private void ConnectButton_Click(object sender, RoutedEventArgs e)
        {
            if (COMComboBox.SelectedItem != null)
            {
                // The Connect result on the tagged object decides the branch, and on success that
                // tagged object is what joins App.S2309.Interfaces.
                if (((S2309_Interface)((System.Windows.Controls.ComboBoxItem)COMComboBox.SelectedItem).Tag).Connect())
                {
                    App.S2309.Interfaces.Add((S2309_Interface)((System.Windows.Controls.ComboBoxItem)COMComboBox.SelectedItem).Tag);
                    (((MainWindow)Application.Current.MainWindow).DisconnectButton).Opacity = 1;
                }
                else
                {
                    MessageBox.Show("unable to connect to " + ((System.Windows.Controls.ComboBoxItem)COMComboBox.SelectedItem).Content.ToString());
                    // Each layout the failed interface holds is marked CanClose and then closed.
                    foreach (var lay in ((S2309_Interface)((System.Windows.Controls.ComboBoxItem)COMComboBox.SelectedItem).Tag).Layouts)
                    {
                        lay.CanClose = true;
                        lay.Close();
                    }
                }
            }
            // Closes whether or not an item was selected and whether or not the connection worked.
            this.Close();
        }

        private void closeButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
