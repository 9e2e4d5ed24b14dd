/*
 * Runs the borderless main window: custom close, maximize and minimize buttons, drag-to-move, and
 * an AvalonDock manager whose documents are the layouts that interfaces open. On load it starts
 * the TCP server, shows the product version, may open a fixed web page, and then opens the connect
 * dialog. Connecting happens in ConnectWindow and disconnecting happens here, both through the
 * shared App.S2309.Interfaces list. Menu items bound to ClosedTab entries can reopen a tab's
 * content.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Xceed.Wpf.AvalonDock.Layout;


namespace S2309_DATA_PANEL
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Pairs a tab title with its UserControl so the same control instance can be hosted again
        /// by OnReopenMenuItemClick.
        /// </summary>
        public class ClosedTab
        {
            public string Title { get; set; }
            public UserControl Content { get; set; }
        }

        public List<ClosedTab> ClosedTabs = new List<ClosedTab>();

        public MainWindow()
        {
            this.InitializeComponent();
            // LastColor is reset to 0 and saved on every start.
            S2309_DATA_PANEL.Properties.Settings.Default.LastColor = 0;
            S2309_DATA_PANEL.Properties.Settings.Default.Save();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Starts the TCP server on port 11076 before the rest of loading.
            App.S2309.Tcp.StartTcpIpServer(11076);
            Assembly asm = System.Reflection.Assembly.GetExecutingAssembly();
            System.Diagnostics.FileVersionInfo fvi = System.Diagnostics.FileVersionInfo.GetVersionInfo(asm.Location);
            VersionLabel.Content = fvi.ProductVersion;
            // Compares the current time with the saved LastOpenTime; past 23 hours it opens the
            // page and stores the new time, so a restart within that span doesn't open it again.
            if (DateTime.Now.Subtract(S2309_DATA_PANEL.Properties.Settings.Default.LastOpenTime).TotalHours > 23)
            { Process.Start("http://www.vendor.example"); S2309_DATA_PANEL.Properties.Settings.Default.LastOpenTime = DateTime.Now; S2309_DATA_PANEL.Properties.Settings.Default.Save(); }
            // Passes null for sender and args, which that handler doesn't read.
            ConnectionButton_Click(null, null);
        }

        /// <summary>
        /// DragMove can throw if the left button is no longer pressed when it runs; the empty catch
        /// keeps that from escaping the handler.
        /// </summary>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            try
            {
                base.OnMouseLeftButtonDown(e);
                this.DragMove();
            }
            catch
            {

            }
        }

        public void closeButton_Click(object sender, RoutedEventArgs e)
        {
            SystemCommands.CloseWindow(this);
        }

        public void maximizeButton_Click(object sender, RoutedEventArgs e)
        {
            if (this.WindowState == WindowState.Normal)
            {
                this.WindowState = WindowState.Maximized;
            }
            else
            {
                this.WindowState = WindowState.Normal;
            }
        }

        public void minimizeButton_Click(object sender, RoutedEventArgs e)
        {
            SystemCommands.MinimizeWindow(this);
        }

        /// <summary>
        /// Gathers log records from every connected interface, passing null to GetLogRecords, and
        /// hands them all to SaveRecords as one list under "canvas".
        /// </summary>
        public void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            List<S2309_Interface.LogRecord> lrs = new List<S2309_Interface.LogRecord>();
            foreach(var intf in App.S2309.Interfaces)
            {
                lrs.AddRange(intf.GetLogRecords(null));
            }
            S2309_Interface.SaveRecords(lrs, "canvas");
        }


        private void ConnectionButton_Click(object sender, RoutedEventArgs e)
        {
            // Dims the main window while the modal dialog is open; ShowDialog blocks until the
            // dialog closes, and then full opacity returns.
            this.Opacity = 0.7;
            ConnectWindow connectionWindow = new ConnectWindow();
            connectionWindow.ShowDialog();
            this.Opacity = 1;
        }

        /// <summary>
        /// With one interface the user gets a yes/no prompt, and with several a ChooseDialog lists
        /// each by description. The chosen interface has its layouts removed before Disconnect and
        /// then leaves the list. With none, nothing is asked. The button is dimmed to 0.5 whenever
        /// the list ends up empty, and any exception shows a generic message.
        /// </summary>
        private void DisconnectButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (App.S2309.Interfaces.Count == 1)
                {
                    if (MessageBox.Show("disconnect '" + App.S2309.Interfaces[0].GetHardwareDescription() + "' ? ", "", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                    {
                        App.S2309.Interfaces[0].RemoveLayouts();
                        App.S2309.Interfaces[0].Disconnect();
                        App.S2309.Interfaces.Clear();
                    }
                }
                else if (App.S2309.Interfaces.Count > 1)
                {
                    ChooseDialog cDlg = new ChooseDialog("choose which hardware interface to disconnect...");
                    foreach (S2309_Interface i in App.S2309.Interfaces)
                    {
                        cDlg.AddChoiceWithCaption(i, i.GetHardwareDescription());
                    }
                    this.Opacity = 0.7;
                    cDlg.ShowDialog();
                    this.Opacity = 1;
                    // Null means the dialog closed without a choice, so nothing is disconnected.
                    if (cDlg.GetSelectedObject() != null)
                    {
                        ((S2309_Interface)cDlg.GetSelectedObject()).RemoveLayouts();
                        ((S2309_Interface)cDlg.GetSelectedObject()).Disconnect();
                        App.S2309.Interfaces.Remove((S2309_Interface)cDlg.GetSelectedObject());
                    }
                }
                if (App.S2309.Interfaces.Count == 0)
                {
                    this.DisconnectButton.Opacity = 0.5;

                }
            }
            catch { MessageBox.Show("unexpected error attempting to disconnect hardware"); }
        }


        /// <summary>
        /// Walks only the panel, document pane group, document pane, document nesting; documents
        /// held anywhere else, such as in a pane placed directly under a panel, are not returned.
        /// </summary>
        public List<LayoutDocument> GetEachLayout()
        {
            List<LayoutDocument> layoutDocs = new List<LayoutDocument>();
            foreach (LayoutPanel pn in this.DockManager.Layout.Children.OfType<LayoutPanel>())
            {
                foreach (var grp in pn.Children.OfType<LayoutDocumentPaneGroup>())
                {
                    foreach (var lgc in grp.Children.OfType<LayoutDocumentPane>())
                    {
                        foreach (var ldocs in lgc.Children.OfType<LayoutDocument>())
                        {
                            layoutDocs.Add(ldocs);
                        }
                    }
                }
            }
            return layoutDocs;
        }

        private void Image_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Process.Start("http://www.vendor.example");
        }

        private void OnReopenMenuItemClick(object sender, RoutedEventArgs e)
        {
            var menuItem = sender as MenuItem;
            // Only closed-tab entries reopen; the content is rehosted under the connected
            // interface whose tabs held it, and content no board holds under DefaultInterface.
            if (menuItem != null && menuItem.DataContext.GetType() == typeof(ClosedTab))
            {
                ClosedTab ct = (ClosedTab)menuItem.DataContext;
                // Layout content is compared by reference, and the first interface in list order
                // with a match wins.
                S2309_Interface owner = App.S2309.Interfaces.FirstOrDefault(pred => pred.Layouts.Any(layout => layout.Content == ct.Content)) ?? App.S2309.DefaultInterface;
                owner.AddNewLayout(ct.Content, ct.Title, true);
            }
        }

        private void ParametersMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Hosts the single Parameters control held by App under DefaultInterface with the
            // title "<p>"; each click reuses that same control instance.
            App.S2309.DefaultInterface.AddNewLayout(((App)Application.Current).Parameters, "<p>", true);
        }
    }
}
