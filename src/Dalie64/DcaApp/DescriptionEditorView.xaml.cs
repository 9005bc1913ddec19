// BUS description editor

using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Xml;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Collections.ObjectModel;
using System.Windows.Input;

using Microsoft.Win32;

namespace Dalie64.DcaApp
{
    public partial class DescriptionEditorView : UserControl, INotifyPropertyChanged
    {
        #region Constants
        /// <summary>
        /// Each value picks one list of the active channel for the grid. NoDescription is the state
        /// before the first fill, and FillEditableItems ignores it. Export names the XML root
        /// element with Utils.GetEnumDescription of the visible value, and import looks for an
        /// element of that same name, so a file only loads into the list type it was exported from.
        /// </summary>
        public enum DescriptionType
        {
            [Description("NO_TEXT")] NoDescription,
            [Description("GRP_TEXT")] GroupDescription,
            [Description("ECG_TEXT")] EcgDescription,
            [Description("MD_TEXT")] MDDescription,
            [Description("PB_TEXT")] PBDescription,
            [Description("GI_TEXT")] GIDescription
        }
        #endregion


        #region Members
        /// <summary>
        /// The view keeps this one collection instance for its whole life. Loaded hands it to the
        /// grid once, and every later fill clears and re-adds items in place, so the grid never
        /// needs a new ItemsSource.
        /// </summary>
        private ObservableCollection<ControllerItem> mEditableItems;
        /// <summary>
        /// Starts as NoDescription, so a channel switch that arrives before the first fill refills
        /// nothing.
        /// </summary>
        private DescriptionType mVisibleDescription;
        #endregion


        #region public properties
        // Construction
        public DescriptionEditorView()
        {
            mVisibleDescription = DescriptionType.NoDescription;
            mEditableItems = new ObservableCollection<ControllerItem>();
            InitializeComponent();

            // Setup that needs the parent, the resources and the DataContext waits for Loaded; the
            // constructor only hooks the events.
            Loaded += DescriptionEditorView_Loaded;
            // Hooked before Loaded runs, so when Loaded assigns a DataContext the new
            // ChannelManager is already subscribed to.
            DataContextChanged += DescriptionEditorView_DataContextChanged;
        }

        internal ObservableCollection<ControllerItem> EditableItems
        {
            get { return mEditableItems; }
        }

        /// <summary>
        /// Changing the value also raises change events for all five Is*Visible flags, so the
        /// bindings on those flags refresh together. After any change exactly one flag is true, or
        /// none if the value is NoDescription.
        /// </summary>
        internal DescriptionType VisibleDescription
        {
            get { return mVisibleDescription; }
            set
            {
                if (value != mVisibleDescription)
                {
                    mVisibleDescription = value;
                    NotifyPropertyChanged();
                    NotifyPropertyChanged("IsGroupVisible");
                    NotifyPropertyChanged("IsEcgVisible");
                    NotifyPropertyChanged("IsMdVisible");
                    NotifyPropertyChanged("IsPbVisible");
                    NotifyPropertyChanged("IsGiVisible");
                }
            }
        }

        public bool IsGroupVisible { get { return mVisibleDescription == DescriptionType.GroupDescription; } }
        public bool IsEcgVisible { get { return mVisibleDescription == DescriptionType.EcgDescription; } }
        public bool IsMdVisible { get { return mVisibleDescription == DescriptionType.MDDescription; } }
        public bool IsPbVisible { get { return mVisibleDescription == DescriptionType.PBDescription; } }
        public bool IsGiVisible { get { return mVisibleDescription == DescriptionType.GIDescription; } }
        #endregion


        #region public methods
        // Member PropertyChanged event
        public event PropertyChangedEventHandler PropertyChanged;

        // PropertyChanged event wrapper
        protected virtual void NotifyPropertyChanged([CallerMemberName] string thePropertyName = "")
        {
            // An empty name is dropped rather than sent as an event. CallerMemberName fills in the
            // caller's property name when no name is passed.
            if (PropertyChanged != null && !string.IsNullOrEmpty(thePropertyName))
            {
                PropertyChanged(this, new PropertyChangedEventArgs(thePropertyName));
            }
        }

        /// <summary>
        /// Setting the event to null drops every handler in one step.
        /// </summary>
        public virtual void Dispose()
        {
            PropertyChanged = null;
        }
        #endregion


        #region Commands and handler registration
        /// <summary>
        /// The three commands get no keyboard gesture; their handlers are hooked up by
        /// Command.RegisterBindings in Loaded.
        /// </summary>
        public static readonly Command CmdDescExport = Command.Create("CmdDescExport", ModifierKeys.None, Key.None);
        public static readonly Command CmdDescImport = Command.Create("CmdDescImport", ModifierKeys.None, Key.None);
        public static readonly Command CmdDescEmpty = Command.Create("CmdDescEmpty", ModifierKeys.None, Key.None);

        private void DescriptionEditorView_Loaded(object sender, RoutedEventArgs e)
        {
            // When hosted in a ScrollViewer, the view takes the viewport size so the grid fills
            // the visible area.
            if (Parent != null && Parent is ScrollViewer)
            {
                Width = (Parent as ScrollViewer).ViewportWidth;
                Height = (Parent as ScrollViewer).ViewportHeight;
            }

            // set data context if not already done
            // this must be done because descriptioneditor could be opened two times at different times
            if (DataContext == null)
                DataContext = (((Parent as MainDialog).DataContext as DaliDcaVM).ActiveDevice);

            // set context menus
            ContextMenu = TryFindResource("descContextMenu") as ContextMenu;

            // Register all command handlers of this view.
            Command.RegisterBindings(this);

            // fill group descriptions (default)
            FillEditableItems(DescriptionType.GroupDescription);

            // attach editable list to data grid
            dataGrid1.ItemsSource = mEditableItems;
        }

        /// <summary>
        /// Fills the shared collection with the chosen list of the active channel and then records
        /// which list is shown. Groups and ECGs go through the shared copy block below. MD, PB and
        /// GI copy their items inside their own case, so items stays null for them and that block
        /// is skipped. Nothing happens when the DataContext is not a ChannelManager.
        /// </summary>
        private void FillEditableItems(DescriptionType theDescription)
        {
            ControllerItem[] items = null;

            // define source descriptions
            ChannelManager channelManager = DataContext as ChannelManager;

            if (channelManager != null)
            {
                switch (theDescription)
                {
                    case DescriptionType.GroupDescription:
                        items = channelManager.ActiveChannel.Groups;
                    break;

                    case DescriptionType.EcgDescription:
                        items = channelManager.ActiveChannel.ECGs;
                    break;

                    case DescriptionType.MDDescription:
                        mEditableItems.Clear();

                        foreach (ControllerItem item in channelManager.ActiveChannel.MDs)
                        {
                            mEditableItems.Add(item);
                        }
                    break;

                    case DescriptionType.PBDescription:
                        mEditableItems.Clear();

                        foreach (ControllerItem item in channelManager.ActiveChannel.PBs)
                        {
                            mEditableItems.Add(item);
                        }
                    break;

                    case DescriptionType.GIDescription:
                        mEditableItems.Clear();

                        foreach (ControllerItem item in channelManager.ActiveChannel.GIs)
                        {
                            mEditableItems.Add(item);
                        }
                    break;

                    // NoDescription and any unknown value return here, before the change event and
                    // before VisibleDescription is set.
                    default:
                    return;
                }


                // Only reached for the Groups and ECGs cases. Clearing before copying makes sure
                // the grid never shows the old and new lists mixed.
                if (items != null)
                {
                    mEditableItems.Clear();

                    foreach (ControllerItem item in items)
                    {
                        mEditableItems.Add(item);
                    }
                }

                NotifyPropertyChanged("EditableItems");
                // Set last, so the Is*Visible flags change only after the list content matches
                // them.
                VisibleDescription = theDescription;
            }
        }

        /// <summary>
        /// Starts editing as soon as a cell gets focus and moves focus to its first visual child
        /// Control, so one click is enough to type. Focus events raised by elements other than a
        /// cell are ignored.
        /// </summary>
        private void DataGrid_CellGotFocus(object sender, RoutedEventArgs e)
        {
            if (e.OriginalSource is DataGridCell)
            {
                // Firstly get all the information we need about the various controls 
                Control element = WpfUtils.GetFirstVisualChild<Control>(e.OriginalSource as DataGridCell);
                if (element != null)
                {
                    ((DataGrid)sender).BeginEdit(e);
                    element.Focus();
                }
            }
        }
        #endregion

        #region Event handler
        /// <summary>
        /// Follows the channel manager in the DataContext, so that a channel switch refills the list.
        /// </summary>
        private void DescriptionEditorView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Unhooking the old manager stops a channel switch there from refilling this view.
            if (e.OldValue is ChannelManager)
            {
                (e.OldValue as ChannelManager).PropertyChanged -= ChannelManager_PropertyChanged;
            }
            if (e.NewValue is ChannelManager)
            {
                (e.NewValue as ChannelManager).PropertyChanged += ChannelManager_PropertyChanged;
            }
        }

        /// <summary>
        /// A channel switch (ActiveChannelIdx raises ActiveChannel) shows the same list of the new
        /// channel. Before the first fill, VisibleDescription is NoDescription and nothing changes.
        /// </summary>
        private void ChannelManager_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "ActiveChannel")
            {
                FillEditableItems(VisibleDescription);
            }
        }

        private void GroupDescriptions_Click(object sender, RoutedEventArgs e)
        {
            FillEditableItems(DescriptionType.GroupDescription);
            e.Handled = true;
        }

        private void EcgDescriptions_Click(object sender, RoutedEventArgs e)
        {
            FillEditableItems(DescriptionType.EcgDescription);
            e.Handled = true;
        }

        private void MDDescriptions_Click(object sender, RoutedEventArgs e)
        {
            FillEditableItems(DescriptionType.MDDescription);
            e.Handled = true;
        }

        private void PBDescriptions_Click(object sender, RoutedEventArgs e)
        {
            FillEditableItems(DescriptionType.PBDescription);
            e.Handled = true;
        }

        private void GIDescriptions_Click(object sender, RoutedEventArgs e)
        {
            FillEditableItems(DescriptionType.GIDescription);
            e.Handled = true;
        }

        // export
        private void CmdDescExport_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            ChannelManager channelManager = DataContext as ChannelManager;

            // Export runs only with a ChannelManager as DataContext and only while it is not busy.
            e.CanExecute = (channelManager != null) && !channelManager.IsBusy;
            e.Handled = true;
        }

        // import
        private void CmdDescImport_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            ChannelManager channelManager = DataContext as ChannelManager;

            e.CanExecute = (channelManager != null) && !channelManager.IsBusy;
            e.Handled = true;
        }

        // empty all
        private void CmdDescEmpty_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            ChannelManager channelManager = DataContext as ChannelManager;
            // Same rule as export and import; the conditional only turns the same result into a
            // bool.
            bool state = (channelManager != null) && !channelManager.IsBusy ? true : false;

            e.CanExecute = state;
            e.Handled = true;
        }

        /// <summary>
        /// Asks for a target file, then writes the visible list in a background task. The .xml
        /// extension, compared without regard to case, selects XML, and every other extension gets
        /// plain text. The view is disabled while the task runs and is enabled again by
        /// BackgroundWork_Completed.
        /// </summary>
        private void CmdDescExport_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            SaveFileDialog saveDialog = new SaveFileDialog();

            saveDialog.Title = Localization.XmlLangDictionary.Get("DIALOG_EXPORT_TITLE", "Export");
            saveDialog.Filter = "XML files (*.xml)|*.xml|Text files (*.txt)|*.txt|All files (*.*)|*.*";
            saveDialog.FilterIndex = 1;

            if (saveDialog.ShowDialog() == true && !string.IsNullOrEmpty(saveDialog.FileName))
            {
                ProgressTask exportTask = new ProgressTask((IProgressIndicator)(DataContext as ChannelManager)?.Context.View.DataContext);

                exportTask.DoWork += (worker, param) =>
                {
                    bool xmlFormatted = Path.GetExtension(saveDialog.FileName).Equals(".xml", StringComparison.CurrentCultureIgnoreCase);
                    // The grid's items (mEditableItems) are passed as the worker argument: the grid
                    // itself can't be read off the UI thread.
                    var items = param.Argument as Collection<ControllerItem>;

                    // create XML oder text export
                    if (xmlFormatted)
                    {
                        XmlDocument xmlExport = new XmlDocument();

                        // For example, item Number 3 with the description "Hall" becomes a text
                        // element with index "3" and description "Hall" under the root. The index
                        // comes from Number, not from the item's position in the list.
                        XmlElement tableNode = xmlExport.CreateElement(Utils.GetEnumDescription(VisibleDescription));
                        XmlDeclaration declaration = xmlExport.CreateXmlDeclaration("1.0", "UTF-8", "yes");

                        xmlExport.AppendChild(declaration);
                        xmlExport.AppendChild(tableNode);

                        foreach (ControllerItem item in items)
                        {
                            XmlElement textNode = xmlExport.CreateElement("text");

                            textNode.SetAttribute("index", item.Number.ToString());
                            textNode.SetAttribute("description", item.Description);

                            tableNode.AppendChild(textNode);

                        }
                        // Save overwrites an existing file.
                        xmlExport.Save(saveDialog.FileName);
                    }
                    else
                    {
                        // The text format has one line per item, in list order, with no index, so
                        // import matches lines to items only by position.
                        using (StreamWriter outputFile = new StreamWriter(saveDialog.FileName, false, Encoding.UTF8))
                        {
                            foreach (ControllerItem item in items)
                            {
                                string buffer = item.Description;
                                // An empty description is written as two single quotes so its line
                                // is not blank. Import turns that marker back into an empty
                                // string.
                                if (buffer.Length == 0)
                                {
                                    buffer = "''";
                                }
                                outputFile.WriteLine(buffer);
                            }
                            outputFile.Close();
                        }
                    }
                };

                exportTask.RunWorkerCompleted += BackgroundWork_Completed;
                // The same collection the grid shows is passed as the worker argument and read
                // there as Collection<ControllerItem>.
                exportTask.RunWorkerAsync(mEditableItems);

                // Disabling the view stops edits and new commands until the task completes.
                IsEnabled = false;
            }

            e.Handled = true;
        }

        /// <summary>
        /// Overwrites the visible list's descriptions from a file, after the user confirms with OK.
        /// XML or text is chosen by extension, as in export. The view stays disabled until
        /// BackgroundWork_Completed runs.
        /// </summary>
        private void CmdDescImport_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            ChannelManager channelManager = DataContext as ChannelManager;

            if (channelManager != null && MessageBox.Show(Window.GetWindow(channelManager.Context.View),
                Localization.XmlLangDictionary.Get("MSGBOX_DESC_IMPORT", "Current descriptions will be overwritten!\nAre you sure?"),
                Localization.XmlLangDictionary.Get("MSGBOX_TITLE_CONFIRM", "Confirmation"), MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK)
            {
                OpenFileDialog openDialog = new OpenFileDialog();

                openDialog.Title = Localization.XmlLangDictionary.Get("DIALOG_IMPORT_TITLE", "Import");
                openDialog.Filter = "XML files (*.xml)|*.xml|Text files (*.txt)|*.txt|All files (*.*)|*.*";
                openDialog.FilterIndex = 1;

                if (openDialog.ShowDialog() == true && !string.IsNullOrEmpty(openDialog.FileName))
                {
                    ProgressTask importTask = new ProgressTask((IProgressIndicator)channelManager.Context.View.DataContext);

                    importTask.DoWork += (worker, param) =>
                    {
                        bool xmlFormatted = Path.GetExtension(openDialog.FileName).Equals(".xml", StringComparison.CurrentCultureIgnoreCase);
                        var items = param.Argument as Collection<ControllerItem>;

                        // read XML or text import
                        if (xmlFormatted)
                        {
                            XmlDocument xmlImport = new XmlDocument();
                            // With no resolver, loading the file does not fetch external resources
                            // it refers to.
                            xmlImport.XmlResolver = null;
                            xmlImport.Load(openDialog.FileName);

                            XmlNodeList nodes = xmlImport.GetElementsByTagName(Utils.GetEnumDescription(VisibleDescription));
                            // The root element must appear exactly once. A file for another list
                            // type, or one where the name repeats, changes nothing.
                            if (nodes.Count == 1)
                            {
                                nodes = (nodes.Item(0) as XmlElement).GetElementsByTagName("text");

                                foreach (XmlElement node in nodes)
                                {
                                    string buffer = node.GetAttribute("index");
                                    int attribValue;

                                    // get index
                                    if (int.TryParse(buffer, out attribValue) && attribValue > 0 && attribValue <= mEditableItems.Count)
                                    {
                                        // get description
                                        buffer = node.GetAttribute("description");
                                        // GetAttribute returns an empty string for a missing
                                        // attribute, so a missing description clears the item.
                                        if (string.IsNullOrEmpty(buffer))
                                        {
                                            buffer = string.Empty;
                                        }

                                        // set description
                                        items[attribValue - 1].Description = buffer;
                                    }
                                }
                                NotifyPropertyChanged("EditableItems");
                            }
                        }
                        else
                        {
                            using (StreamReader inputFile = new StreamReader(openDialog.FileName, Encoding.UTF8))
                            {
                                string buffer;
                                ushort index = 0;
                                // Stops at whichever comes first: the end of the list or the end
                                // of the file. Extra lines are ignored, and if the file is
                                // shorter, the rest of the items keep their text.
                                while (index < items.Count && (buffer = inputFile.ReadLine()) != null)
                                {
                                    // TrimEnd with an empty array removes trailing white space
                                    // only.
                                    buffer = buffer.TrimEnd(Array.Empty<Char>());
                                    // The '' marker written by export, a blank line and a line of
                                    // only white space all become an empty description.
                                    items[index].Description = ("''".Equals(buffer) || string.IsNullOrWhiteSpace(buffer)) ? string.Empty : buffer;
                                    ++index;
                                }
                                inputFile.Close();
                            }
                        }
                    };

                    importTask.RunWorkerCompleted += BackgroundWork_Completed;
                    importTask.RunWorkerAsync(mEditableItems);

                    IsEnabled = false;
                }
            }

            e.Handled = true;
        }

        /// <summary>
        /// Clears the description of every item in the visible list. Other lists of the channel are
        /// not touched.
        /// </summary>
        private void CmdDescEmpty_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            // delete all text
            foreach (ControllerItem item in mEditableItems)
            {
                item.Description = string.Empty;
            }

            NotifyPropertyChanged("EditableItems");
        }

        /// <summary>
        /// Shared by import and export. It enables the view again after either task ends, whether
        /// or not the task succeeded.
        /// </summary>
        private void BackgroundWork_Completed(object sender, RunWorkerCompletedEventArgs e)
        {
            IsEnabled = true;
        }
        #endregion

        // Cell editing state
        public bool IsEditing { get; set; }

        /// <summary>
        /// IsEditing follows the grid: it is true from the start of a cell edit until that edit
        /// ends, whether the edit is committed or cancelled.
        /// </summary>
        private void DataGrid_BeginEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            IsEditing = true;
        }

        private void DataGrid_EndEdit(object sender, DataGridCellEditEndingEventArgs e)
        {
            IsEditing = false;
        }
    }
}
