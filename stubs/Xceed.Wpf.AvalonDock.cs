// Stand-in for Xceed.Wpf.AvalonDock, the docking library (no registry serves the version this code was
// written for here). DockingManager shows the documents of the first document pane of its layout as
// closable tabs; the layout classes are plain CLR classes. The real AvalonDock replaces it on a bench PC.
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Markup;
using Xceed.Wpf.AvalonDock.Layout;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/avalondock", "Xceed.Wpf.AvalonDock")]
[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/avalondock", "Xceed.Wpf.AvalonDock.Layout")]

namespace Xceed.Wpf.AvalonDock.Layout
{
    [ContentProperty("Children")]
    public class LayoutGroup
    {
        public ObservableCollection<object> Children { get; } = new ObservableCollection<object>();
    }

    public class LayoutRoot : LayoutGroup { }

    public class LayoutPanel : LayoutGroup { }

    public class LayoutDocumentPaneGroup : LayoutGroup { }

    public class LayoutDocumentPane : LayoutGroup
    {
        public LayoutDocumentPane()
        {
            Children.CollectionChanged += (sender, e) =>
            {
                if (e.OldItems != null)
                    foreach (LayoutContent content in e.OldItems.OfType<LayoutContent>())
                        content.Parent = null;
                if (e.NewItems != null)
                    foreach (LayoutContent content in e.NewItems.OfType<LayoutContent>())
                        content.Parent = this;
            };
        }
    }

    public class LayoutContent
    {
        public string Title { get; set; }
        public object Content { get; set; }
        /// <summary>
        /// CanClose starts false in this stub, so a tab gets no close button unless it is set,
        /// unlike AvalonDock, where content can be closed by default.
        /// </summary>
        public bool CanClose { get; set; }
        internal LayoutDocumentPane Parent;

        public event EventHandler Closed;

        /// <summary>
        /// Takes the content out of its pane and raises Closed.
        /// </summary>
        public void Close()
        {
            // Nothing can cancel the close here, unlike AvalonDock, which raises a cancelable
            // Closing event before the content leaves its pane.
            if (Parent != null)
                Parent.Children.Remove(this);
            if (Closed != null)
                Closed(this, EventArgs.Empty);
        }
    }

    public class LayoutDocument : LayoutContent { }
}

namespace Xceed.Wpf.AvalonDock
{
    [ContentProperty("Layout")]
    public class DockingManager : TabControl
    {
        private LayoutRoot layout;
        private LayoutDocumentPane shownPane;

        public LayoutRoot Layout
        {
            get { return layout; }
            set
            {
                layout = value;
                if (shownPane != null)
                    shownPane.Children.CollectionChanged -= Pane_CollectionChanged;
                shownPane = layout == null ? null : layout.Children.OfType<LayoutPanel>().SelectMany(panel => panel.Children.OfType<LayoutDocumentPaneGroup>())
                    .SelectMany(group => group.Children.OfType<LayoutDocumentPane>()).FirstOrDefault();
                if (shownPane != null)
                    shownPane.Children.CollectionChanged += Pane_CollectionChanged;
                ShowTabs();
            }
        }

        private void Pane_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            ShowTabs();
        }

        private void ShowTabs()
        {
            // a content can only sit in one tab, so the old tabs let go of theirs first
            foreach (TabItem old in Items.OfType<TabItem>())
                old.Content = null;
            Items.Clear();
            if (shownPane == null)
                return;
            foreach (LayoutContent document in shownPane.Children.OfType<LayoutContent>())
            {
                LayoutContent shown = document;
                StackPanel header = new StackPanel { Orientation = Orientation.Horizontal };
                header.Children.Add(new TextBlock { Text = shown.Title });
                if (shown.CanClose)
                {
                    Button close = new Button { Content = "x", Margin = new System.Windows.Thickness(4, 0, 0, 0) };
                    close.Click += (sender, e) => shown.Close();
                    header.Children.Add(close);
                }
                Items.Add(new TabItem { Header = header, Content = shown.Content });
            }
            if (SelectedIndex < 0 && Items.Count > 0)
                SelectedIndex = 0;
        }
    }
}
