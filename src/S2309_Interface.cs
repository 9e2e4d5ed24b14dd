/*
 * Serves as a base for one hardware connection. Its virtual members give default replies (a
 * message box, an empty list, null or false) for subclasses to override. It also tracks the
 * document tabs it opens in the main window's dock manager. AddNewLayout places a tab in the first
 * document pane and hooks Layout_Closed, which moves a tab the user closes into the main window's
 * ClosedTabs list. RemoveLayouts closes every tracked tab on the UI thread without adding it to
 * that list. LogRecord and SaveRecords write a chosen time window of records to a temporary text
 * file and open it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Xceed.Wpf.AvalonDock.Layout;

namespace S2309_DATA_PANEL
{
    public class S2309_Interface
    {
        public string SerialNumber;
        public string ConnectionName;
        public string Handle = null;
        public object Hardware_Interface = null;
        /// <summary>
        /// Holds every tab that AddNewLayout has created; RemoveLayouts walks a copy of this list.
        /// </summary>
        public List<LayoutDocument> Layouts = new List<LayoutDocument>();

        /// <summary>
        /// The default shows a message and returns false, so callers treat an unsupported
        /// connection as a failed one.
        /// </summary>
        public virtual bool Connect() { MessageBox.Show("a connection interface for this hardware is not defined"); return false; }
        public virtual void Disconnect() { MessageBox.Show("a disconnect operation for this hardware is not defined"); }
        public virtual string GetHardwareDescription() { return ("unknown hardware"); }
        public virtual List<object> Find() { return new List<object>(); }
        public virtual List<LogRecord> GetLogRecords(object args = null) { return new List<LogRecord>(); }
        public virtual string Command(string command) { return null; }
        public virtual byte[] Frame(byte[] frame) { return null; }

        public LayoutDocument AddNewLayout(UserControl content, string title, bool can_close = false)
        {
            LayoutDocument New_Layout = new LayoutDocument()
            {
                CanClose = can_close,
                Content = content,
                Title = title,
            };

            // Points the control back at its own tab, so code holding only the control can reach
            // the document.
            content.Tag = New_Layout;

            var docking_area = ((MainWindow)Application.Current.MainWindow).DockManager;

            // Descends to the first LayoutPanel, then its first LayoutDocumentPaneGroup, then its
            // first LayoutDocumentPane; First throws if any of these is absent.
            var currentLayout = docking_area.Layout.Children.OfType<LayoutPanel>().First().Children.OfType<LayoutDocumentPaneGroup>().First().Children.OfType<LayoutDocumentPane>().First();
            currentLayout.Children.Add(New_Layout);
            Layouts.Add(New_Layout);

            // A control reopened after its tab was closed is taken out of ClosedTabs because it is
            // visible again. Setting ItemsSource to null and back makes the menu read the list
            // afresh.
            if (((MainWindow)Application.Current.MainWindow).ClosedTabs.Any(pred => pred.Content == content))
            {
                var x = ((MainWindow)Application.Current.MainWindow).ClosedTabs.First(pred => pred.Content == content);
                ((MainWindow)Application.Current.MainWindow).ClosedTabs.Remove(x);
                ((MainWindow)Application.Current.MainWindow).ClosedTabsMenuItem.ItemsSource = null;
                ((MainWindow)Application.Current.MainWindow).ClosedTabsMenuItem.ItemsSource = ((MainWindow)Application.Current.MainWindow).ClosedTabs;
            }

            // Hooked after the tab is added, so only closes that happen later land in ClosedTabs.
            New_Layout.Closed += Layout_Closed;

            return New_Layout;
        }

        private void Layout_Closed(object sender, EventArgs e)
        {
            // The exact type check skips senders whose type derives from LayoutDocument.
            if (sender.GetType() == typeof(LayoutDocument))
            {
                LayoutDocument layout_document = (LayoutDocument)sender;

                MainWindow.ClosedTab closed_tab = new MainWindow.ClosedTab();
                closed_tab.Title = layout_document.Title;
                // The cast holds for tabs made by AddNewLayout, which always stores a UserControl
                // as content.
                closed_tab.Content = (UserControl)layout_document.Content;

                ((MainWindow)Application.Current.MainWindow).ClosedTabs.Add(closed_tab);

                ((MainWindow)Application.Current.MainWindow).ClosedTabsMenuItem.ItemsSource = null;
                ((MainWindow)Application.Current.MainWindow).ClosedTabsMenuItem.ItemsSource = ((MainWindow)Application.Current.MainWindow).ClosedTabs;
            }
        }

        public void RemoveLayouts()
        {
            // Iterating a copy keeps the loop independent of any change to Layouts while tabs
            // close.
            foreach (var layout in Layouts.ToList())
            {
                // The main window is only reached on the UI thread, and a worker that finds its
                // port closed calls this from its own thread.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    if (((MainWindow)Application.Current.MainWindow).ClosedTabs.Any(pred => pred.Content == layout.Content))
                    {
                        var x = ((MainWindow)Application.Current.MainWindow).ClosedTabs.First(pred => pred.Content == layout.Content);
                        ((MainWindow)Application.Current.MainWindow).ClosedTabs.Remove(x);
                        ((MainWindow)Application.Current.MainWindow).ClosedTabsMenuItem.ItemsSource = null;
                        ((MainWindow)Application.Current.MainWindow).ClosedTabsMenuItem.ItemsSource = ((MainWindow)Application.Current.MainWindow).ClosedTabs;
                    }

                    try
                    {
                        // Unhooking before Close keeps a tab closed from code out of ClosedTabs.
                        // An exception from Close is swallowed, so the remaining tabs are still
                        // handled.
                        layout.Closed -= Layout_Closed;
                        layout.Close();
                    }
                    catch
                    {

                    }
                });
            }
        }
        public class LogRecord
        {
            public LogRecord(DateTimeOffset time, string data)
            {
                this.Time = time;
                this.Data = data;
            }

            public DateTimeOffset Time { get; set; }
            public string Data { get; set; }

            public string Text
            {
                get
                {
                    // A time of 14:05:09.12345 with data "abc" gives "14:05:09.1234Z,abc". The
                    // ffff specifier keeps four fraction digits, and the Z is copied literally
                    // whatever the offset is.
                    string ret = Time.ToString("HH:mm:ss.ffffZ");
                    ret += "," + Data;

                    return ret;
                }
            }
        }
        /// <summary>
        /// Does nothing but show a message when the list is empty. Otherwise it sorts the caller's
        /// list in place, so its order changes after the call.
        /// </summary>
        public static void SaveRecords(List<LogRecord> records, string name = "u2309")
        {
            if (records.Count > 0)
            {
                ChooseDialog choose_dialog = new ChooseDialog("what record duration from now?");
                choose_dialog.AddChoiceWithCaption(10, "10 seconds");
                choose_dialog.AddChoiceWithCaption(60, "1 minute");
                choose_dialog.AddChoiceWithCaption(300, "5 minutes");
                choose_dialog.AddChoiceWithCaption(1200, "20 minutes");
                choose_dialog.AddChoiceWithCaption(3600, "1 hour");
                choose_dialog.AddChoiceWithCaption(18000, "5 hours");
                // Zero selects every record, since the loop writes all of them when the duration
                // is 0.
                choose_dialog.AddChoiceWithCaption(0, "max");
                choose_dialog.ShowDialog();

                // A null selection returns without writing a file. Otherwise the boxed int stored
                // by AddChoiceWithCaption is unboxed.
                if (choose_dialog.GetSelectedObject() == null)
                    return;
                int record_duration = (int)choose_dialog.GetSelectedObject();

                // The name carries the UTC time only to the minute, and StreamWriter overwrites an
                // existing file, so two saves with the same name in one minute share one file.
                string path = System.IO.Path.Combine(System.IO.Path.GetTempPath(),
                                           name + "_" + DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH-mm") + ".txt");

                records.Sort((LogRecord x, LogRecord y) => { return x.Time.CompareTo(y.Time); });
                // The window is measured back from the newest record, not from the clock.
                DateTimeOffset now = records[records.Count - 1].Time;

                using (var sw = new System.IO.StreamWriter(path))
                {
                    foreach (var record in records)
                    {
                        if (record_duration == 0)
                        { sw.WriteLine(record.Text); continue; }

                        // With a duration of 60 and the newest record at 12:00:00, a record at
                        // 11:59:00.5 is 59.5 seconds back and is written. One at exactly 11:59:00
                        // is 60 seconds back and is skipped.
                        if (now.Subtract(record.Time).TotalSeconds < record_duration)
                        {
                            sw.WriteLine(record.Text);
                        }
                    }
                }
                System.Diagnostics.Process.Start(path);
            }
            else
                MessageBox.Show("there are no records to save  :/");
        }
    }
}
