/*
 * Code-behind for a WPF commissioning view. Device ECGs found on the active channel
 * (treeViewDeviceItems) are mapped onto configured ECGs (dataGrid1), and ECGs are linked into
 * groups (treeViewGroups), mostly by drag and drop. A drag starts in Ctrl_PreviewMouseMove once
 * the pointer has moved past the system drag distance from mStartPoint. It carries a DragInfo
 * naming its source control, and each target's DragEnter, DragOver and Drop handlers use that
 * source to decide what to accept. mIsDragging and IsEditing keep cell editing and dragging apart.
 * Bus actions either send one CommandProp directly or run in a ProgressTask, with the view
 * disabled until BackgroundWork_Completed runs.
 */
using static Dalie64.DcaApp.ETSParameters;
using Dalie64.Localization;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Dalie64.DcaApp
{
    public partial class CommissioningView : UserControl
    {
        /// <summary>
        /// Payload that both start-drag methods wrap in a DataObject. The drop-side handlers
        /// compare Src by reference with dataGrid1, treeViewGroups and treeViewDeviceItems, and
        /// that comparison is how they tell a grid drag from a tree drag.
        /// </summary>
        internal class DragInfo
        {
            /// <summary>
            /// Either one item (a tree's SelectedItem or the grid's single SelectedItem) or, for a
            /// multi-row grid drag, the grid's SelectedItems collection itself. TreeViewGroups_Drop
            /// tries it as IEnumerable before trying it as ECG.
            /// </summary>
            public object DraggedItem { get; }
            /// <summary>
            /// The control the drag started from: dataGrid1, treeViewGroups or treeViewDeviceItems.
            /// </summary>
            public object Src { get; }
            /// <summary>
            /// Number of items carried: 1 for tree drags and single-row grid drags,
            /// SelectedItems.Count for multi-row grid drags.
            /// </summary>
            public int Count { get; }

            /// <summary>
            /// theCount defaults to 1, so single-item callers may leave it out.
            /// </summary>
            public DragInfo(object theItem, object theSource, int theCount = 1)
            {
                DraggedItem = theItem;
                Src = theSource;
                Count = theCount;
            }
        }

        /// <summary>
        /// These commands are created with ModifierKeys.None and Key.None. Their handlers below
        /// follow the CmdName_Execute / CmdName_CanExecute naming, and
        /// Command.RegisterBindings(this) is called at the end of the Loaded handler.
        /// </summary>
        public static readonly Command CmdExport = Command.Create("CmdExport", ModifierKeys.None, Key.None);
        public static readonly Command CmdImport = Command.Create("CmdImport", ModifierKeys.None, Key.None);
        public static readonly Command CmdBroadcast = Command.Create("CmdBroadcast", ModifierKeys.None, Key.None);
        public static readonly Command CmdSwitchEcg = Command.Create("CmdSwitchEcg", ModifierKeys.None, Key.None);
        public static readonly Command CmdSwitchGroup = Command.Create("CmdSwitchGroup", ModifierKeys.None, Key.None);
        public static readonly Command CmdUnlinkEcg = Command.Create("CmdUnlinkEcg", ModifierKeys.None, Key.None);
        public static readonly Command CmdDeleteEcg = Command.Create("CmdDeleteEcg", ModifierKeys.None, Key.None);
        public static readonly Command CmdConverterInhibit = Command.Create("CmdConverterInhibit", ModifierKeys.None, Key.None);
        public static readonly Command CmdExecFuncTest = Command.Create("CmdExecFuncTest", ModifierKeys.None, Key.None);
        public static readonly Command CmdCopyGTIN = Command.Create("CmdCopyGTIN", ModifierKeys.None, Key.None);
        public static readonly Command CmdSetDescription = Command.Create("CmdSetDescription", ModifierKeys.None, Key.None);

        /// <summary>
        /// Pointer position relative to the window root, from GetPosition(null), recorded on each
        /// left-button press in any of the three controls. Ctrl_PreviewMouseMove measures drag
        /// distance from it in the same coordinate space.
        /// </summary>
        private Point mStartPoint = new Point();
        /// <summary>
        /// True only while DragDrop.DoDragDrop runs inside a start-drag method, which blocks until
        /// the drop ends. A finally block resets it. While it is set, DataGrid_BeginEdit cancels
        /// cell edits and Ctrl_PreviewMouseMove starts no second drag.
        /// </summary>
        private bool mIsDragging = false;
        /// <summary>
        /// How many dummy ECGs the add-button still has to create. DummyEcgsWanted_TextChanged
        /// clamps it to the active channel's FreeDevEcgSlots, and btnAddDummiesClick counts it
        /// down.
        /// </summary>
        private int mDummiesWanted = 0;
        /// <summary>
        /// The one grid row whose details are expanded, or null. It is collapsed before a grid drag
        /// starts and when another row is double-clicked.
        /// </summary>
        private DataGridRow mVisibleDetailRow = null;

        public CommissioningView()
        {
            // Event wiring is left to the Loaded handler, which also needs Parent and DataContext,
            // and those are only known once the control is in the tree.
            InitializeComponent();
            Loaded += new RoutedEventHandler(CommissioningView_Loaded);
        }

        /// <summary>
        /// Loaded can fire more than once in WPF, for example each time the control is put back
        /// into a visual tree. Everything here is therefore written to be safe on a repeat run.
        /// </summary>
        private void CommissioningView_Loaded(object sender, RoutedEventArgs e)
        {
            // Set the dimension of the main window layout to arrange all controls
            if (Parent != null && Parent is ScrollViewer)
            {
                // Sizes the control to the visible viewport of a hosting ScrollViewer, so the
                // layout fills the visible area rather than growing with the scroll extent.
                Width = (Parent as ScrollViewer).ViewportWidth;
                Height = (Parent as ScrollViewer).ViewportHeight;
            }

            // Workaround for the port and channel selection dlg - not part of main frame
            if (DataContext == null)
            {
                // Assumes the parent is a MainDialog whose DataContext is a DaliDcaVM. The view
                // then binds to that view-model's ActiveDevice, which the rest of the file reads
                // as a ChannelManager.
                DataContext = ((Parent as MainDialog).DataContext as DaliDcaVM).ActiveDevice;
            }

            // Add event handler for group ecg dragging
            dataGrid1.PreviewMouseLeftButtonDown -= new MouseButtonEventHandler(Ctrl_PreviewMouseLeftButtonDown);
            // Each subscription is removed before it is added. Removing a handler that is not
            // attached does nothing, so every handler stays attached exactly once however often
            // Loaded runs.
            dataGrid1.PreviewMouseLeftButtonDown += new MouseButtonEventHandler(Ctrl_PreviewMouseLeftButtonDown);
            dataGrid1.PreviewMouseMove -= new MouseEventHandler(Ctrl_PreviewMouseMove);
            dataGrid1.PreviewMouseMove += new MouseEventHandler(Ctrl_PreviewMouseMove);
            dataGrid1.DragOver -= new DragEventHandler(DataGrid_DragOver);
            dataGrid1.DragOver += new DragEventHandler(DataGrid_DragOver);
            dataGrid1.Drop -= new DragEventHandler(DataGrid_Drop);
            dataGrid1.Drop += new DragEventHandler(DataGrid_Drop);
            dataGrid1.ContextMenuOpening -= new ContextMenuEventHandler(DataGrid1_ContextMenuOpening);
            dataGrid1.ContextMenuOpening += new ContextMenuEventHandler(DataGrid1_ContextMenuOpening);

            // Add event handler for group assignment
            treeViewGroups.PreviewMouseLeftButtonDown -= new MouseButtonEventHandler(Ctrl_PreviewMouseLeftButtonDown);
            // The group tree is both a drag source (ECGs or groups) and a drop target for grid
            // rows.
            treeViewGroups.PreviewMouseLeftButtonDown += new MouseButtonEventHandler(Ctrl_PreviewMouseLeftButtonDown);
            treeViewGroups.PreviewMouseMove -= new MouseEventHandler(Ctrl_PreviewMouseMove);
            treeViewGroups.PreviewMouseMove += new MouseEventHandler(Ctrl_PreviewMouseMove);
            treeViewGroups.DragEnter -= new DragEventHandler(TreeViewGroups_DragEnter);
            treeViewGroups.DragEnter += new DragEventHandler(TreeViewGroups_DragEnter);
            treeViewGroups.DragOver -= new DragEventHandler(TreeViewGroups_DragOver);
            treeViewGroups.DragOver += new DragEventHandler(TreeViewGroups_DragOver);
            treeViewGroups.Drop -= new DragEventHandler(TreeViewGroups_Drop);
            treeViewGroups.Drop += new DragEventHandler(TreeViewGroups_Drop);

            // Add event handler for ecg assignment
            treeViewDeviceItems.PreviewMouseLeftButtonDown -= new MouseButtonEventHandler(Ctrl_PreviewMouseLeftButtonDown);
            // The right-button preview selects the item under the pointer, so that the context
            // menu and the command CanExecute handlers that read SelectedItem see the clicked
            // device.
            treeViewDeviceItems.PreviewMouseLeftButtonDown += new MouseButtonEventHandler(Ctrl_PreviewMouseLeftButtonDown);
            treeViewDeviceItems.PreviewMouseRightButtonDown -= new MouseButtonEventHandler(TreeViewDeviceItems_PreviewMouseRightButtonDown);
            treeViewDeviceItems.PreviewMouseRightButtonDown += new MouseButtonEventHandler(TreeViewDeviceItems_PreviewMouseRightButtonDown);
            treeViewDeviceItems.PreviewMouseMove -= new MouseEventHandler(Ctrl_PreviewMouseMove);
            treeViewDeviceItems.PreviewMouseMove += new MouseEventHandler(Ctrl_PreviewMouseMove);
            treeViewDeviceItems.DragEnter -= new DragEventHandler(TreeViewDeviceItems_DragEnter);
            treeViewDeviceItems.DragEnter += new DragEventHandler(TreeViewDeviceItems_DragEnter);
            treeViewDeviceItems.DragOver -= new DragEventHandler(TreeViewDeviceItems_DragOver);
            treeViewDeviceItems.DragOver += new DragEventHandler(TreeViewDeviceItems_DragOver);
            treeViewDeviceItems.Drop -= new DragEventHandler(TreeViewDeviceItems_Drop);
            treeViewDeviceItems.Drop += new DragEventHandler(TreeViewDeviceItems_Drop);
            treeViewDeviceItems.ContextMenuOpening -= new ContextMenuEventHandler(TreeViewDeviceItems_ContextMenuOpening);
            treeViewDeviceItems.ContextMenuOpening += new ContextMenuEventHandler(TreeViewDeviceItems_ContextMenuOpening);

            // The handler is detached while the index is set to 0. Otherwise
            // CbAutoBlink_SelectionChanged would send a reset-blink command (mode 4) to the
            // selected device during load.
            cbAutoBlink.SelectionChanged -= new SelectionChangedEventHandler(CbAutoBlink_SelectionChanged);
            cbAutoBlink.SelectedIndex = 0;
            cbAutoBlink.SelectionChanged += new SelectionChangedEventHandler(CbAutoBlink_SelectionChanged);

            // Add dummy ecgs
            mDummiesWanted = 0;
            var ecgSlots = ((DataContext as ChannelManager).ActiveChannel).FreeDevEcgSlots;
            // The text is written with TextChanged detached, so the clamping handler does not run
            // on this reset.
            dummyEcgsWanted.TextChanged -= DummyEcgsWanted_TextChanged;
            dummyEcgsWanted.Text = mDummiesWanted.ToString();
            dummyEcgsWanted.TextChanged += DummyEcgsWanted_TextChanged;

            Command.RegisterBindings(this);
        }

        /// <summary>
        /// Runs on every edit of the dummy-count box. Text that does not parse as an int leaves
        /// mDummiesWanted unchanged. A parsed value is clamped to FreeDevEcgSlots; for example,
        /// typing 10 with 3 free slots stores 3 and rewrites the box to "3".
        /// </summary>
        private void DummyEcgsWanted_TextChanged(object sender, TextChangedEventArgs e)
        {
            var mgr = DataContext as ChannelManager;
            int value = 0;
            if (mgr != null && int.TryParse(dummyEcgsWanted.Text, out value))
            {
                // Math.Min only caps from above, so a negative entry such as -2 is kept.
                // btnAddDummiesClick then creates nothing, because its loop needs a value above 0.
                mDummiesWanted = Math.Min(value, mgr.ActiveChannel.FreeDevEcgSlots);
                if (mDummiesWanted != value)
                {
                    // The handler is detached around the rewrite so the corrected text does not
                    // re-enter this method.
                    dummyEcgsWanted.TextChanged -= DummyEcgsWanted_TextChanged;
                    dummyEcgsWanted.Text = mDummiesWanted.ToString();
                    dummyEcgsWanted.TextChanged += DummyEcgsWanted_TextChanged;
                }
            }
        }

        /// <summary>
        /// Creates the requested dummies one at a time on the active channel and stops at the first
        /// failed CreateDummyEcg.
        /// </summary>
        private void btnAddDummiesClick(object sender, RoutedEventArgs e)
        {
            var mgr = DataContext as ChannelManager;
            if (mgr != null)
            {
                // The loop needs mDummiesWanted above 0, so zero or negative requests do nothing.
                while (mDummiesWanted > 0)
                {
                    if (mgr.ActiveChannel.CreateDummyEcg())
                    {
                        mDummiesWanted--;
                        // The text is set with the handler still attached, so
                        // DummyEcgsWanted_TextChanged runs again and clamps the remaining count
                        // against the channel's current FreeDevEcgSlots.
                        dummyEcgsWanted.Text = mDummiesWanted.ToString();
                    }
                    else
                    {
                        // Writing "0" through the attached TextChanged handler also sets
                        // mDummiesWanted to 0, which drops the rest of the request.
                        dummyEcgsWanted.Text = "0";
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Resolves the TreeViewItem that holds the clicked element, since OriginalSource is
        /// usually an element inside the item template rather than the item itself.
        /// </summary>
        private void TreeViewDeviceItems_PreviewMouseRightButtonDown(Object sender, MouseButtonEventArgs e)
        {
            var treeViewItem = WpfUtils.FindAncestor<TreeViewItem>(e.OriginalSource as DependencyObject);
            if (treeViewItem != null)
            {
                treeViewItem.Focus();
                treeViewItem.IsSelected = true;
            }
        }

        #region DataGrid/DevicesDatagrid drag and drop handling

        private void DataGrid_DragOver(object sender, DragEventArgs e)
        {
            // Starts from None, so any drag that does not carry a DragInfo is refused.
            e.Effects = DragDropEffects.None;

            if (e.Data.GetDataPresent(typeof(DragInfo)))
            {
                var dragInfo = e.Data.GetData(typeof(DragInfo)) as DragInfo;

                // The grid accepts moves from either tree. Drags that start in the grid stay at
                // None here.
                if ((dragInfo.Src == treeViewDeviceItems) || (dragInfo.Src == treeViewGroups))
                {
                    e.Effects = DragDropEffects.Move;
                }

                e.Handled = true;
            }
        }

        /// <summary>
        /// Packs the grid selection into a DragInfo and runs DoDragDrop. The drop handlers run
        /// inside that call, while mIsDragging is set.
        /// </summary>
        private void DataGrid_StartDrag(DataGrid theSender, MouseEventArgs e)
        {
            mIsDragging = true;

            try
            {
                // With no selected rows no drag starts, and the event is left unhandled.
                if (theSender.SelectedItems.Count > 0)
                {
                    // Two or more selected rows put the SelectedItems collection itself into the
                    // payload with its count. One row puts just SelectedItem with a count of 1.
                    var dragData = (theSender.SelectedItems.Count > 1) ? new DataObject(new DragInfo(theSender.SelectedItems, theSender, theSender.SelectedItems.Count)) : new DataObject(new DragInfo(theSender.SelectedItem, theSender, 1));
                    if (dragData != null)
                    {
                        // An expanded details row is collapsed before the drag, and its tracking
                        // is cleared.
                        if (mVisibleDetailRow != null)
                        {
                            mVisibleDetailRow.DetailsVisibility = Visibility.Collapsed;
                            mVisibleDetailRow = null;
                        }

                        // A drag with the right button held allows all effects, while a
                        // left-button drag allows only Move.
                        DragDropEffects dropEffect = e.RightButton == MouseButtonState.Pressed ? DragDropEffects.All : DragDropEffects.Move;
                        DragDrop.DoDragDrop(theSender, dragData, dropEffect);
                    }

                    e.Handled = true;
                }
            }
            finally
            {
                // In a finally block so the flag is cleared even if DoDragDrop throws. Otherwise
                // cell editing would stay blocked.
                mIsDragging = false;
            }
        }

        /// <summary>
        /// Two outcomes. A drop from the group tree unlinks ECGs from their group. Otherwise the
        /// row under the pointer is found, and if its ECG matches the type of the dragged DevECG,
        /// the device is assigned to it.
        /// </summary>
        private void DataGrid_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(typeof(DragInfo)))
            {
                var dragInfo = e.Data.GetData(typeof(DragInfo)) as DragInfo;
                if (dragInfo != null)
                {
                    var mgr = DataContext as ChannelManager;
                    // A single ECG dragged from the group tree is unlinked alone. A dragged Group
                    // unlinks each ECG in its ECGs list.
                    if (dragInfo.Src == treeViewGroups)
                    {
                        if (dragInfo.DraggedItem is ECG)
                        {
                            (dragInfo.DraggedItem as ECG).UnlinkGroup();
                        }
                        else if (dragInfo.DraggedItem is Group)
                        {
                            // Dragged item is a group: Remove all grouped ecgs
                            foreach (var it in ((dragInfo.DraggedItem as Group).ECGs))
                            {
                                it.UnlinkGroup();
                            }
                        }
                    }
                    else
                    {
                        // Get the ecg where item has been dragged to
                        Point p = e.GetPosition(sender as IInputElement);
                        // The drop point is hit-tested against the grid and its visual is climbed
                        // to the enclosing row. A drop on empty grid space finds no row, and
                        // nothing changes.
                        DataGridRow dataGridRow = WpfUtils.FindAncestor<DataGridRow>(VisualTreeHelper.HitTest(sender as Visual, p).VisualHit);
                        if (dataGridRow != null)
                        {
                            var controllerItem = dataGridRow.DataContext as ControllerItem;
                            if ((controllerItem != null) && (controllerItem is ECG))
                            {
                                var ecg = controllerItem as ECG;

                                // Assignment happens only for drops that come from outside the
                                // grid, or for a grid row dropped onto its own ECG.
                                if ((dragInfo.Src != dataGrid1) || (ecg == dragInfo.DraggedItem))
                                {
                                    // Assign the new address or ask to continue
                                    var devEcg = dragInfo.DraggedItem as DevECG;
                                    if (devEcg != null)
                                    {
                                        // MatchType decides whether the device may fill this
                                        // configured ECG. A mismatch shows the error box, and the
                                        // assignment is skipped.
                                        if (ecg.MatchType(devEcg))
                                        {
                                            mgr.ActiveChannel.AssignEcg(ecg, devEcg);

                                            // With auto-blink at index 1, once a device from the
                                            // device tree is assigned and that tree shows no items
                                            // any more, the assigned device gets a reset-blink
                                            // command (mode 4).
                                            if ((dragInfo.Src == treeViewDeviceItems) && (cbAutoBlink.SelectedIndex == 1) && (treeViewDeviceItems.Items.Count == 0))
                                            {
                                                SwitchLight(4, devEcg);
                                            }
                                        }
                                        else
                                        {
                                            MessageBox.Show(Window.GetWindow(mgr.Context.View),
                                                            XmlLangDictionary.Get("MSGBOX_TEXT_MATCHERR", "Device type does not match ETS configuration. Assignment ignored."),
                                                            XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"),
                                                            MessageBoxButton.OKCancel,
                                                            MessageBoxImage.Error);
                                        }
                                    }
                                }
                                // The target row is selected whether or not an assignment took
                                // place.
                                dataGrid1.SelectedItem = ecg;
                            }
                        }
                    }
                }
                // Set only for DragInfo drops, so other data keeps its default handling.
                e.Handled = true;
            }
        }

        /// <summary>
        /// Shares the ecgContextMenu resource with the device-tree menu handler. Entries are
        /// addressed by position counted from the end, so each opening resets all five positions it
        /// uses.
        /// </summary>
        private void DataGrid1_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // Handled = true stops the menu from opening. It is cleared only once a grid ECG is
            // selected and the menu has been set up.
            e.Handled = true;

            ECG ecg = dataGrid1.SelectedItem as ECG;
            if (ecg != null)
            {
                var menu = (ContextMenu)Resources["ecgContextMenu"];
                // More than 6 items keeps Count - 6 at index 1 or above. For a 9-item menu,
                // positions 8, 7, 6, 5 and 3 are set.
                if (menu.HasItems && menu.Items.Count > 6)
                {
                    (menu.Items[menu.Items.Count - 4] as Control).Visibility = ecg.HasGroup ? Visibility.Visible : Visibility.Collapsed;
                    (menu.Items[menu.Items.Count - 1] as Control).Visibility = Visibility.Visible;
                    (menu.Items[menu.Items.Count - 2] as Control).Visibility = Visibility.Collapsed;
                    (menu.Items[menu.Items.Count - 3] as Control).Visibility = Visibility.Collapsed;
                    (menu.Items[menu.Items.Count - 6] as Control).Visibility = (ecg.DeviceEcg != null) ? ecg.DeviceEcg.IdentSearchVisibility : Visibility.Collapsed;
                    // Only here is the menu allowed to open.
                    e.Handled = false;
                }
            }

        }

        /// <summary>
        /// Toggles the details of the double-clicked row. At most one row is expanded, and only
        /// rows whose ECG is assigned can expand.
        /// </summary>
        private void DataGridRow_DblClicked(Object sender, MouseButtonEventArgs e)
        {
            ECG ecg = dataGrid1.SelectedItem as ECG;
            if (ecg != null)
            {
                // The currently expanded row, if any, is always collapsed first.
                if (mVisibleDetailRow != null)
                {
                    mVisibleDetailRow.DetailsVisibility = Visibility.Collapsed;
                }
                if (ecg.IsAssigned)
                {
                    DataGridRow row = sender as DataGridRow;
                    // A second double-click on the expanded row leaves it collapsed and clears
                    // tracking. A different row is expanded and takes focus.
                    if(mVisibleDetailRow != row)
                    {
                        row.DetailsVisibility = Visibility.Visible;
                        mVisibleDetailRow = row;
                        mVisibleDetailRow.Focus();
                    }
                    else
                    {
                        mVisibleDetailRow = null;
                    }
                }
            }
        }

        #endregion

        #region DataGrid Combobox editing

        /// <summary>
        /// True from an accepted BeginningEdit until CellEditEnding. While set,
        /// Ctrl_PreviewMouseMove starts no drag, so mouse moves inside an open cell editor stay
        /// with the editor.
        /// </summary>
        public bool IsEditing { get; set; }

        /// <summary>
        /// When a cell that holds a Control gains focus, editing starts at once and the control is
        /// focused. A single click therefore opens the cell's editor.
        /// </summary>
        private void DataGrid_CellGotFocus(object sender, RoutedEventArgs e)
        {
            if (e.OriginalSource is DataGridCell)
            {
                var combo = WpfUtils.GetFirstVisualChild<Control>(e.OriginalSource as DataGridCell);
                if (combo != null)
                {
                    (sender as DataGrid).BeginEdit(e);
                    combo.Focus();
                }
            }
        }
        private void DataGrid_BeginEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            // Edits are refused while a drag is running, so focus changes during a drop cannot
            // open an editor. IsEditing is set only for edits that are allowed.
            e.Cancel = mIsDragging;
            if (!e.Cancel)
                IsEditing = true;
        }
        private void DataGrid_EndEdit(object sender, DataGridCellEditEndingEventArgs e)
        {
            // Also runs for cancelled edits, which frees dragging again.
            IsEditing = false;
        }

        #endregion

        #region TreeViews drag and drop handling

        /// <summary>
        /// Same start point for all three controls, since only one can be pressed at a time.
        /// </summary>
        private void Ctrl_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            mStartPoint = e.GetPosition(null);
        }
        /// <summary>
        /// Shared by the grid and both trees. A drag starts only with a button down, no cell
        /// editing and no drag running, on something other than a scrollbar part, and once the
        /// pointer has moved further than the system minimum on either axis.
        /// </summary>
        private void Ctrl_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (!IsEditing && !mIsDragging)
            {
                // Only dragging if a mouse button is pressed
                if ((e.LeftButton == MouseButtonState.Pressed) || (e.RightButton == MouseButtonState.Pressed))
                {
                    // Dragging not started by scrollbar
                    if ((e.OriginalSource is System.Windows.Controls.Primitives.Thumb) || (e.OriginalSource is ScrollViewer) || (e.OriginalSource is System.Windows.Controls.Primitives.Track) || (e.OriginalSource is System.Windows.Controls.Primitives.RepeatButton))
                    {
                        return;
                    }

                    // The distances are absolute, so either direction counts. With a threshold of
                    // 4, a move from x = 100 to x = 105 starts the drag, while a move to x = 104
                    // does not.
                    if ((Math.Abs(e.GetPosition(null).X - mStartPoint.X) > SystemParameters.MinimumHorizontalDragDistance) || (Math.Abs(e.GetPosition(null).Y - mStartPoint.Y) > SystemParameters.MinimumVerticalDragDistance))
                    {
                        // Get the dragged item
                        Point p = e.GetPosition(sender as IInputElement);
                        // The hit test uses sender-relative coordinates, while the distance check
                        // uses window coordinates.
                        HitTestResult hitTest = VisualTreeHelper.HitTest(sender as Visual, p);

                        // hitTest may be null as mouse button can get pressed at any position at all
                        if ((hitTest != null) && (hitTest.VisualHit != null))
                        {
                            if (sender is TreeView)
                            {
                                // The drag carries the tree's SelectedItem. The hit test only
                                // makes sure the gesture began on some tree item.
                                TreeViewItem treeViewItem = WpfUtils.FindAncestor<TreeViewItem>(hitTest.VisualHit);
                                if (treeViewItem != null)
                                {
                                    // Nothing can be done if mouse drag starts at empty space in the tree view

                                    Treeview_StartDrag(sender as TreeView, e);
                                    // Marked handled after the drag, which includes the whole
                                    // drop, has finished.
                                    e.Handled = true;
                                }
                            }
                            else if (sender is DataGrid)
                            {
                                // Grid drags must begin on a row. The drag then carries the grid's
                                // current selection.
                                DataGridRow dataGridRow = WpfUtils.FindAncestor<DataGridRow>(hitTest.VisualHit);
                                if (dataGridRow != null)
                                {
                                    // Nothing can be done if mouse drag starts at empty space in the data grid

                                    DataGrid_StartDrag(sender as DataGrid, e);
                                    e.Handled = true;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Tree counterpart of DataGrid_StartDrag. It always carries exactly one item, the current
        /// SelectedItem, and does nothing when the selection is empty.
        /// </summary>
        private void Treeview_StartDrag(TreeView theSender, MouseEventArgs e)
        {
            mIsDragging = true;

            try
            {
                object item = theSender.SelectedItem;
                if (item != null)
                {
                    var dragData = new DataObject(new DragInfo(item, theSender, 1));
                    if (dragData != null)
                    {
                        try
                        {
                            // Right-button drags allow all effects, left-button drags only Move.
                            DragDropEffects dropEffect = e.RightButton == MouseButtonState.Pressed ? DragDropEffects.All : DragDropEffects.Move;
                            DragDrop.DoDragDrop(theSender, dragData, dropEffect);
                        }
                        catch (ArgumentOutOfRangeException) { } // Avoid crash on ArgumentOutOfRangeException Exception

                    }
                    e.Handled = true;
                }
            }
            finally
            {
                // Cleared in a finally block so a failed drag cannot leave cell editing blocked.
                mIsDragging = false;
            }
        }

        /// <summary>
        /// The group tree accepts grid rows and its own items on entry. Drags from the device tree
        /// are refused.
        /// </summary>
        private void TreeViewGroups_DragEnter(object sender, DragEventArgs e)
        {
           if (e.Data.GetDataPresent(typeof(DragInfo)))
            {
                var dragInfo = e.Data.GetData(typeof(DragInfo)) as DragInfo;
                if ((dragInfo.Src == dataGrid1) || (dragInfo.Src == (object)sender))
                {
                    e.Effects = DragDropEffects.Move;
                }
                else
                {
                    e.Effects = DragDropEffects.None;
                }

                e.Handled = true;
            }
        }

        /// <summary>
        /// Narrows what DragEnter allowed. Devices from the device tree, and whole groups dragged
        /// inside this tree, get None. Any exception is caught and ignored, which leaves the
        /// current effect unchanged.
        /// </summary>
        private void TreeViewGroups_DragOver(object sender, DragEventArgs e)
        {
            try
            {
                if (e.Data.GetDataPresent(typeof(DragInfo)))
                {
                    var dragInfo = e.Data.GetData(typeof(DragInfo)) as DragInfo;
                    if ((dragInfo.Src == treeViewDeviceItems) || ((dragInfo.Src == treeViewGroups) && (dragInfo.DraggedItem is Group)))
                    {
                        e.Effects = DragDropEffects.None;
                    }

                    e.Handled = true;
                }
            }
            catch(Exception)
            { }
        }
        /// <summary>
        /// Returns true when the caller should stop. The user is asked only when there is no
        /// manager or the channel allows notifications; otherwise it returns false and the work
        /// goes on unasked. A non-empty theMessage is shown as is; otherwise id 0 or 1 picks the
        /// text.
        /// </summary>
        private bool abortGroupAssign(int theMessageId=0, string theMessage=null)
        {
            var mgr = DataContext as ChannelManager;
            if ((mgr == null) || mgr.ActiveChannel.AllowNotification)
            {
                if (string.IsNullOrEmpty(theMessage))
                {
                    if (theMessageId == 0)
                    {
                        theMessage = XmlLangDictionary.Get("MSGBOX_TEXT_DELETEGROUPADDRESS", "This modification may unlink group addresses!\nDo you really want to continue?");
                    }
                    if (theMessageId == 1)
                    {
                        theMessage = XmlLangDictionary.Get("MSGBOX_TEXT_WRONGTYPE", "Ecg does not match group master/slave requirements.\nDo you really want to continue?");
                    }
                }
                // The dialog result is negated, so a true from MsgBox.showDialog (go on) becomes
                // false (do not abort).
                return (!MsgBox.showDialog(mgr.ActiveChannel, XmlLangDictionary.Get("DIALOG_CAPTION_WARN", "Warning"), theMessage));
            }
            return false;
        }
        /// <summary>
        /// Adds the dropped ECGs to the group under the pointer. A drop on an ECG item targets that
        /// ECG's group; an ECG with no group gives a null target, and nothing happens.
        /// </summary>
        private void TreeViewGroups_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(typeof(DragInfo)))
            {
                var mgr = DataContext as ChannelManager;
                var dragInfo = e.Data.GetData(typeof(DragInfo)) as DragInfo;

                // Find the target group where one or more ecgs has been dragged to
                Point p = e.GetPosition(sender as IInputElement);
                var treeViewItem = WpfUtils.FindAncestor<TreeViewItem>(VisualTreeHelper.HitTest(sender as Visual, p).VisualHit);
                if (treeViewItem != null)
                {
                    var groupTarget = treeViewItem.DataContext as ControllerItem;
                    if (groupTarget != null)
                    {
                        ECG ecg;
                        var firstAccessIssue = false;
                        // User may drag and drop an ecg to the group tree view
                        if (groupTarget is ECG)
                        {
                            // Select the group the ecg belongs to
                            groupTarget = (groupTarget as ECG).Group;
                        }
                        // We need a group here for further processing
                        if (groupTarget is Group)
                        {
                            var group = groupTarget as Group;
                            // A multi-row grid drag carries the SelectedItems collection, so it
                            // enters this branch. Elements that are not ECGs are skipped.
                            var draggedEcgs = dragInfo.DraggedItem as IEnumerable;
                            if (draggedEcgs != null)
                            {
                                foreach (var it in draggedEcgs)
                                {
                                    ecg = (it as ECG);
                                    if (ecg != null)
                                    {
                                        // Within one drop the user is asked at most once, for the
                                        // first ECG without a group. After a yes, firstAccessIssue
                                        // skips the question for the rest, and a no stops before
                                        // any ECG is added.
                                        if ((!firstAccessIssue) && (!ecg.HasGroup))
                                        {
                                            // Ask if unused ecg address is to be assigned
                                            if (abortGroupAssign())
                                            {
                                                return;
                                            }
                                            firstAccessIssue = true;
                                        }
                                        else
                                        {
                                            int index = ecg.Index;
                                            int numEcg = mgr.NumOfEcgs;
                                        }
                                        // Every ECG in the collection is added, including those
                                        // that already belong to another group.
                                        group.AddECG(ecg);
                                    }
                                }
                            }
                            else if (dragInfo.DraggedItem is ECG)
                            {
                                // Single ECG from a one-row grid drag or from this tree. An
                                // ungrouped ECG asks first, and a no stops without adding.
                                ecg = (dragInfo.DraggedItem as ECG);
                                if (ecg != null)
                                {
                                    if (!ecg.HasGroup)
                                    {
                                        // Ask if unused ecg address is to be assigned
                                        if (abortGroupAssign())
                                        {
                                            return;
                                        }
                                    }
                                    int index = ecg.Index;
                                    int numEcg = mgr.NumOfEcgs;
                                    group.AddECG(ecg);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sets up the shared ecgContextMenu for the device tree. Unlike the grid handler, it hides
        /// position Count - 4 and shows the last three positions.
        /// </summary>
        private void TreeViewDeviceItems_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            if (treeViewDeviceItems.SelectedItem != null)
            {
                var menu = (ContextMenu)Resources["ecgContextMenu"];
                (menu.Items[menu.Items.Count - 4] as Control).Visibility = Visibility.Collapsed;
                (menu.Items[menu.Items.Count - 1] as Control).Visibility = Visibility.Visible;
                (menu.Items[menu.Items.Count - 2] as Control).Visibility = Visibility.Visible;
                (menu.Items[menu.Items.Count - 3] as Control).Visibility = Visibility.Visible;
                // Position Count - 6 follows the selected device's IdentSearchVisibility. For
                // other item types it keeps its previous state.
                var ecg = treeViewDeviceItems.SelectedItem as DevECG;
                if (ecg != null)
                {
                    (menu.Items[menu.Items.Count-6] as MenuItem).Visibility = ecg.IdentSearchVisibility;
                }
            }
            else
            {
                // With nothing selected, the menu is suppressed.
                e.Handled = true;
            }
        }

        /// <summary>
        /// The device tree accepts only an ECG that is already assigned. Dropping it here undoes
        /// the assignment in TreeViewDeviceItems_Drop.
        /// </summary>
        private void TreeViewDeviceItems_DragEnter(object sender, DragEventArgs e)
        {
            e.Effects = DragDropEffects.None;

            if (e.Data.GetDataPresent(typeof(DragInfo)))
            {
                var dragInfo = e.Data.GetData(typeof(DragInfo)) as DragInfo;
                var unassignedEcg = dragInfo.DraggedItem as ECG;

                if ((unassignedEcg != null) && (unassignedEcg.IsAssigned))
                {
                    e.Effects = DragDropEffects.Move;
                }

                e.Handled = true;
            }
        }

        /// <summary>
        /// Refuses drags from this tree itself, from the group tree, and of unassigned ECGs. Any
        /// exception is caught and ignored.
        /// </summary>
        private void TreeViewDeviceItems_DragOver(object sender, DragEventArgs e)
        {
            try
            {
                if (e.Data.GetDataPresent(typeof(DragInfo)))
                {
                    var dragInfo = e.Data.GetData(typeof(DragInfo)) as DragInfo;

                    if ((dragInfo.Src == treeViewDeviceItems) || (dragInfo.Src == treeViewGroups) || ((dragInfo.DraggedItem is ECG) && !(dragInfo.DraggedItem as ECG).IsAssigned))
                    {
                        e.Effects = DragDropEffects.None;
                    }

                    e.Handled = true;
                }
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Unassigns the dropped ECG on the active channel, passing true as the second argument.
        /// Payloads that are not an ECG are ignored.
        /// </summary>
        private void TreeViewDeviceItems_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(typeof(DragInfo)))
            {
                var dragInfo = e.Data.GetData(typeof(DragInfo)) as DragInfo;
                var unassignedEcg = dragInfo.DraggedItem as ECG;
                if (unassignedEcg != null)
                {
                    if (unassignedEcg != null)
                    {
                        (DataContext as ChannelManager).ActiveChannel.UnassignEcg(unassignedEcg, true);
                    }
                }
            }
        }

        #endregion

        #region Service menu command handling

        /// <summary>
        /// With auto-blink above index 0, each newly selected device gets a blink command (mode 2).
        /// </summary>
        private void TreeViewDeviceItems_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Workaround as Command binding in commissioning view is not possible...
            if ((sender == treeViewDeviceItems) && (treeViewDeviceItems.SelectedItem != null))
            {
                var devEcg = (treeViewDeviceItems.SelectedItem as DevECG);
                if ((devEcg != null) && (cbAutoBlink.SelectedIndex > 0))
                {
                    SwitchLight(2, devEcg);
                }
            }
        }
        /// <summary>
        /// Switching auto-blink to index 0 sends reset-blink (mode 4) to the selected device; any
        /// other index sends blink (mode 2). Nothing is sent while no DevECG is selected.
        /// </summary>
        private void CbAutoBlink_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (treeViewDeviceItems.SelectedItem != null)
            {
                var devEcg = treeViewDeviceItems.SelectedItem as DevECG;
                if (devEcg != null)
                {
                    if (cbAutoBlink.SelectedIndex == 0)
                    {
                        SwitchLight(4, devEcg);
                    }
                    else
                    {
                        SwitchLight(2, devEcg);
                    }
                }
            }
            e.Handled = true;
        }

        /// <summary>
        /// Asks for confirmation, then runs the channel's Restore on a ProgressTask. The view stays
        /// disabled until BackgroundWork_Completed re-enables it.
        /// </summary>
        private void RestoreMenuItem_Click(object sender, RoutedEventArgs e)
        {
            object obj = DataContext as object;

            var mgr = DataContext as ChannelManager;
            if (mgr != null)
            {
                if (MessageBox.Show(Window.GetWindow(mgr.Context.View),
                    XmlLangDictionary.Get("MSGBOX_RESTORE_CONFIRM", "All device data will be overwritten!\nAre you sure?"),
                    XmlLangDictionary.Get("MSGBOX_TITLE_CONFIRM", "Confirmation"),
                    MessageBoxButton.OKCancel,
                    MessageBoxImage.Warning) == MessageBoxResult.OK)
                {
                    ProgressTask task = new ProgressTask((IProgressIndicator)mgr.Context.View.DataContext);

                    // DoWork's sender is the worker itself, used here as the progress indicator
                    // for logging and for Restore.
                    task.DoWork += delegate (object worker, DoWorkEventArgs param)
                    {
                        (worker as IProgressIndicator).LogMessage(XmlLangDictionary.Get("LOG_EXEC_RESTORE", "Restoring device data"));
                        mgr.ActiveChannel.Restore(worker as IProgressIndicator);
                    };
                    task.RunWorkerCompleted += BackgroundWork_Completed;

                    task.RunWorkerAsync(mgr);
                    // Disabled after starting, so the user cannot launch a second action
                    // meanwhile.
                    IsEnabled = false;
                }
            }
        }

        /// <summary>
        /// Same pattern as RestoreMenuItem_Click, but runs EasyReplace after its own confirmation.
        /// </summary>
        private void ReplaceMenuItem_Click(object sender, RoutedEventArgs e)
        {
            object obj = DataContext as object;

            var mgr = DataContext as ChannelManager;
            if (mgr != null)
            {
                if (MessageBox.Show(Window.GetWindow(mgr.Context.View),
                    XmlLangDictionary.Get("MSGBOX_REPLACE_CONFIRM", "Easy Replace will search for replaceable DALI devices!\nAre you sure?"),
                    XmlLangDictionary.Get("MSGBOX_TITLE_CONFIRM", "Confirmation"),
                    MessageBoxButton.OKCancel,
                    MessageBoxImage.Warning) == MessageBoxResult.OK)
                {
                    ProgressTask task = new ProgressTask((IProgressIndicator)mgr.Context.View.DataContext);

                    task.DoWork += delegate (object worker, DoWorkEventArgs param)
                    {
                        (worker as IProgressIndicator).LogMessage(XmlLangDictionary.Get("LOG_EXEC_REPLACE", "Replacing device data"));
                        mgr.ActiveChannel.EasyReplace(worker as IProgressIndicator);
                    };
                    task.RunWorkerCompleted += BackgroundWork_Completed;

                    task.RunWorkerAsync();
                    IsEnabled = false;
                }
            }
        }

        /// <summary>
        /// Runs StartCommissioning in the background. It has no catch, so its errors reach
        /// BackgroundWork_Completed.
        /// </summary>
        private void Commissioning_Click(Object sender, RoutedEventArgs e)
        {
            var mgr = DataContext as ChannelManager;
            if (mgr != null)
            {
                ProgressTask worker = new ProgressTask((IProgressIndicator)mgr.Context.View.DataContext);

                worker.DoWork += new DoWorkEventHandler(StartCommissioning);
                worker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(BackgroundWork_Completed);

                worker.RunWorkerAsync(mgr);
                IsEnabled = false;
            }
            e.Handled = true;
        }

        /// <summary>
        /// Confirm.confirmActionEx returns the requested address and gives a mode through out. A
        /// negative address means the dialog was cancelled. The address and mode travel to
        /// StartNewInstall with the manager in an object[].
        /// </summary>
        private void NewInstallation_Click(Object sender, RoutedEventArgs e)
        {
            var mgr = DataContext as ChannelManager;
            if (mgr != null)
            {
                byte requestMode;
                int requestAddr = Confirm.confirmActionEx(DataContext,
                                                          XmlLangDictionary.Get("MSGBOX_TITLE_NEWINSTALLATION", "New Installation"),
                                                          out requestMode,
                                                          XmlLangDictionary.Get("MSGBOX_TEXT_NEWINSTALLATION", "Do you really want to start a new installation?"),
                                                          false, false, true, true, false);
                if (requestAddr >= 0)
                {
                    ProgressTask worker = new ProgressTask((IProgressIndicator)mgr.Context.View.DataContext);
                    // Order matters: StartNewInstall reads index 0 as the manager, 1 as the
                    // address and 2 as the mode.
                    var args = new object[] { mgr, requestAddr, requestMode };

                    worker.DoWork += new DoWorkEventHandler(StartNewInstall);
                    worker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(BackgroundWork_Completed);

                    worker.RunWorkerAsync(args);
                    IsEnabled = false;
                }
            }

            e.Handled = true;
        }
        /// <summary>
        /// New installation is offered only with a manager that is not busy. The other CanExecute
        /// handlers below use the same base test.
        /// </summary>
        private void CmdNewInstall_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var mgr = DataContext as ChannelManager;

            var ok = (mgr != null) ? !mgr.IsBusy : false;

            e.CanExecute = ok;
            e.Handled = true;
        }

        /// <summary>
        /// Same flow as NewInstallation_Click, with no prompt text and different dialog flags,
        /// ending in StartPostInstall.
        /// </summary>
        private void PostInstallation_Click(Object sender, RoutedEventArgs e)
        {
            var mgr = DataContext as ChannelManager;
            if (mgr != null)
            {
                byte requestMode;

                int requestAddr = Confirm.confirmActionEx(DataContext,
                                                          XmlLangDictionary.Get("MSGBOX_TITLE_POSTINSTALLATION", "Post Installation"),
                                                          out requestMode,
                                                          null,
                                                          true, true, true, false, false);
                if (requestAddr >= 0)
                {
                    ProgressTask worker = new ProgressTask((IProgressIndicator)mgr.Context.View.DataContext);
                    var args = new object[] { mgr, requestAddr, requestMode };

                    worker.DoWork += new DoWorkEventHandler(StartPostInstall);
                    worker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(BackgroundWork_Completed);

                    worker.RunWorkerAsync(args);
                    IsEnabled = false;
                }
            }
        }
        private void CmdPostInstall_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var mgr = DataContext as ChannelManager;

            var ok = (mgr != null) ? !mgr.IsBusy : false;

            e.CanExecute = ok;
            e.Handled = true;
        }

        /// <summary>
        /// Runs StartSynchronizing in the background with the manager as its argument.
        /// </summary>
        private void Sync_Click(Object sender, RoutedEventArgs e)
        {
            var mgr = DataContext as ChannelManager;
            if (mgr != null)
            {
                ProgressTask worker = new ProgressTask((IProgressIndicator)mgr.Context.View.DataContext);

                worker.DoWork += new DoWorkEventHandler(StartSynchronizing);
                worker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(BackgroundWork_Completed);

                worker.RunWorkerAsync(mgr);
                IsEnabled = false;
            }
        }

        private void CmdSync_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var mgr = DataContext as ChannelManager;

            var ok = (mgr != null) ? !mgr.IsBusy : false;

            e.CanExecute = ok;
            e.Handled = true;
        }

        /// <summary>
        /// Refreshes device status data in the background through GetDeviceStatus.
        /// </summary>
        private void StatusMenuItem_Click(Object sender, RoutedEventArgs e)
        {
            var mgr = DataContext as ChannelManager;
            if (mgr != null)
            {
                ProgressTask worker = new ProgressTask((IProgressIndicator)mgr.Context.View.DataContext);

                worker.DoWork += new DoWorkEventHandler(GetDeviceStatus);
                worker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(BackgroundWork_Completed);

                worker.RunWorkerAsync(mgr);
                IsEnabled = false;
            }
        }

        /// <summary>
        /// Runs on the worker thread. The connection is disposed by using, and errors are shown
        /// through the indicator, so BackgroundWork_Completed receives no Error for them.
        /// </summary>
        void GetDeviceStatus(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            var mgr = e.Argument as ChannelManager;
            if (mgr != null)
            {
                try
                {
                    using (DeviceConnection conn = mgr.GetConnection(true))
                    {
                        mgr.ActiveChannel.UpdateStatusData(conn, sender as IProgressIndicator);
                    }
                }
                catch (Exception ex)
                {
                    (sender as IProgressIndicator).ShowMessageBox(ex.Message,
                                                                  XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"),
                                                                  MessageBoxButton.OK,
                                                                  MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Finds the target device. If the source's DataContext is the ChannelManager, the grid
        /// selection is used, but only with a connection; otherwise the source's DataContext is the
        /// item. A DevECG is used directly, an assigned ECG maps to its DeviceEcg, and anything
        /// else returns unhandled.
        /// </summary>
        private void CmdSwitchEcg_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            ControllerItem item = null;
            if ((e.OriginalSource as FrameworkElement).DataContext is ChannelManager)
            {
                if (((e.OriginalSource as FrameworkElement).DataContext as ChannelManager).IsConnectionAvailable)
                {
                    item = (dataGrid1.SelectedItem as ControllerItem);
                }
            }
            else
            {
                item = (e.OriginalSource as FrameworkElement).DataContext as ControllerItem;
            }
            if (item != null)
            {
                DevECG ecgSwitch = item as DevECG;
                if (ecgSwitch == null)
                {
                    if ((item is ECG) && (item as ECG).IsAssigned)
                    {
                        ecgSwitch = (item as ECG).DeviceEcg;
                    }
                    else
                    {
                        return;
                    }
                }
                // Convert.ToInt32 turns a parameter such as "2" into 2, and a null parameter into
                // 0. Mode 0 sends SetEcgValue with Param2 0.
                SwitchLight(Convert.ToInt32(e.Parameter), ecgSwitch);
            }
            e.Handled = true;
         }

        /// <summary>
        /// Beyond not-busy: from the grid the selected ECG must be assigned, and from the device
        /// tree there must be a selection and a connection. Other sources need only the base test.
        /// </summary>
        private void CmdSwitchEcg_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var mgr = DataContext as ChannelManager;

            var ok = (mgr != null) ? !mgr.IsBusy : false;
            if (ok)
            {
                if (e.OriginalSource == dataGrid1)
                {
                    var ecg = dataGrid1.SelectedItem as ECG;
                    ok = (ecg != null) ? ecg.IsAssigned : false;
                }
                else if (e.OriginalSource == treeViewDeviceItems)
                {
                    ok = (treeViewDeviceItems.SelectedItem != null) ? mgr.IsConnectionAvailable : false;
                }
            }

            e.CanExecute = ok;
            e.Handled = true;
        }

        private void CmdSwitchGroup_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            // The group comes from the source's DataContext. A non-Group gives null, and
            // SwitchGroup does nothing.
            SwitchGroup(Convert.ToInt32(e.Parameter), (e.OriginalSource as FrameworkElement).DataContext as Group);
            e.Handled = true;
        }

        private void CmdSwitchGroup_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var mgr = DataContext as ChannelManager;

            // Group and broadcast switching need a manager that is not busy and has a connection.
            var ok = (mgr != null) ? !mgr.IsBusy : false;
            ok = ok && ((mgr != null) ? mgr.IsConnectionAvailable : false);

            e.CanExecute = ok;
            e.Handled = true;
        }

        private void CmdBroadcast_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            SwitchBroadcast(Convert.ToInt32(e.Parameter));
            e.Handled = true;
        }

        private void CmdBroadcast_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var mgr = DataContext as ChannelManager;

            var ok = (mgr != null) ? !mgr.IsBusy : false;
            ok = ok && ((mgr != null) ? mgr.IsConnectionAvailable : false);

            e.CanExecute = ok;
            e.Handled = true;
        }

        /// <summary>
        /// Removes the selected grid ECG from its group. Nothing happens if it has none.
        /// </summary>
        private void CmdUnlinkEcg_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            var ecg = (dataGrid1.SelectedItem as ECG);
            if ((ecg != null) && (ecg.HasGroup))
            {
                ecg.UnlinkGroup();
            }
            e.Handled = true;
        }

        private void CmdUnlinkEcg_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var mgr = DataContext as ChannelManager;

            var ok = (mgr != null) ? !mgr.IsBusy : false;
            if (ok)
            {
                var ecg = (dataGrid1.SelectedItem as ECG);
                ok = (ecg != null) ? ecg.HasGroup : false;
            }
            e.CanExecute = ok;
            e.Handled = true;
        }

        /// <summary>
        /// After a Yes, sends RemoveShortAdr for the selected device's index and removes the DevECG
        /// from the model only when SendCommand reports success. A failed or throwing send leaves
        /// the model as it was.
        /// </summary>
        private void CmdDeleteEcg_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            var mgr = DataContext as ChannelManager;
            var ecg = treeViewDeviceItems.SelectedItem as DevECG;
            if ((mgr != null) && (ecg != null))
            {
                if (MessageBox.Show(XmlLangDictionary.Get("MSGBOX_TEXT_INITIALIZEECG", "Do you really want to delete this ECG?\nAfter initialization the ECG can be found via a new postinstallation only!"),
                                       XmlLangDictionary.Get("MSGBOX_TITLE_INITIALIZEECG", "Initialize ECG"),
                                       MessageBoxButton.YesNo,
                                       MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    try
                    {
                        using (DeviceConnection conn = mgr.GetConnection(true))
                        {
                            CommandProp cmd = new CommandProp()
                            {
                                Cmd = DeviceCommand.RemoveShortAdr,
                                Param1 = (byte)ecg.Index,
                                Param2 = 0
                            };

                            if (mgr.ActiveChannel.SendCommand(cmd, conn))
                            {
                                mgr.ActiveChannel.DeleteDeviceECG(ecg);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        mgr.Context.View.ShowMessageBox(ex.Message,
                                                                      XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"),
                                                                      MessageBoxButton.OK,
                                                                      MessageBoxImage.Error);
                    }
                }
            }
            e.Handled = true;
        }

        private void CmdDeleteEcg_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var mgr = DataContext as ChannelManager;

            var ok = (mgr != null) ? !mgr.IsBusy : false;
            if (ok)
            {
                // Needs the device-tree selection to be a DevECG.
                ok = treeViewDeviceItems.SelectedItem is DevECG;
            }

            e.CanExecute = ok;
            e.Handled = true;
        }

        /// <summary>
        /// Sends ConverterInhibit with both parameters 0 over a fresh connection. Errors are shown
        /// in the main view.
        /// </summary>
        private void CmdConverterInhibit_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            var mgr = DataContext as ChannelManager;
            try
            {
                using (DeviceConnection conn = mgr.GetConnection(true))
                {
                    CommandProp cmd = new CommandProp()
                    {
                        Cmd = DeviceCommand.ConverterInhibit,
                        Param1 = 0,
                        Param2 = 0
                    };

                    mgr.ActiveChannel.SendCommand(cmd, conn);
                }
            }
            catch (Exception ex)
            {
                mgr.Context.View.ShowMessageBox(ex.Message,
                                                              XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"),
                                                              MessageBoxButton.OK,
                                                              MessageBoxImage.Error);
            }
            e.Handled = true;
        }

        private void CmdConverterInhibit_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var mgr = DataContext as ChannelManager;
            // Needs a manager that is not busy and has a connection.
            e.CanExecute = (mgr != null) ? (!mgr.IsBusy && mgr.IsConnectionAvailable) : false;
            e.Handled = true;
        }

        /// <summary>
        /// The device is the device-tree selection when the source is a StackPanel, or the assigned
        /// device of the selected grid ECG when the source is the grid. Only DcaException is caught
        /// here; other exceptions leave the handler.
        /// </summary>
        private void CmdExecFuncTest_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            DevECG ecg = null;
            if ((DataContext as ChannelManager).IsConnectionAvailable)
            {
                if (e.OriginalSource is StackPanel)
                {
                    ecg = treeViewDeviceItems.SelectedItem as DevECG;
                }
                else if (e.OriginalSource == dataGrid1)
                {
                    var tmp = (dataGrid1.SelectedItem as ECG);
                    if ((tmp != null) && (tmp.IsAssigned))
                    {
                        ecg = tmp.DeviceEcg;
                    }
                }
                if (ecg != null)
                {
                    try
                    {
                        Exec_FuncTest(ecg);
                    }
                    catch (DcaException ex)
                    {
                        (DataContext as ChannelManager).Context.View.ShowMessageBox(ex.Message,
                                                                                    XmlLangDictionary.Get("MSGBOX_TITLE_SYNCERROR", "Sync Error"),
                                                                                    MessageBoxButton.OK,
                                                                                    MessageBoxImage.Error);
                    }
                }
            }
            e.Handled = true;
        }

        private void CmdExecFuncTest_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var mgr = DataContext as ChannelManager;

            var ok = (mgr != null) ? !mgr.IsBusy : false;
            if (ok)
            {
                // Only checks that something is selected. Execute later narrows this to DevECG or
                // an assigned ECG, and checks the connection.
                if (e.OriginalSource is StackPanel)
                {
                    ok = treeViewDeviceItems.SelectedItem != null;
                }
                else if (e.OriginalSource == dataGrid1)
                {
                    ok = dataGrid1.SelectedItem != null;
                }
            }

            e.CanExecute = ok;
            e.Handled = true;
        }

        /// <summary>
        /// Copies the GTINCode of the selected device, taken from the device tree for StackPanel
        /// sources or through the grid ECG's DeviceEcg, to the clipboard.
        /// </summary>
        private void CmdCopyGTIN_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            var mgr = DataContext as ChannelManager;
            if (mgr != null)
            {
                if (e.OriginalSource is StackPanel)
                {
                    var ecg = treeViewDeviceItems.SelectedItem as DevECG;
                    if (ecg != null)
                    {
                        WpfUtils.ToClipboard(ecg.GTINCode);
                    }
                }
                else if (e.OriginalSource == dataGrid1)
                {
                    var ecg = dataGrid1.SelectedItem as ECG;
                    if ((ecg != null) && (ecg.DeviceEcg != null))
                    {
                        WpfUtils.ToClipboard(ecg.DeviceEcg.GTINCode);
                    }
                }
            }
            e.Handled = true;
        }

        private void CmdCopyGTIN_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            Boolean ok = false;
            var mgr = DataContext as ChannelManager;

            if ((mgr != null) && (!mgr.IsBusy))
            {
                if (e.OriginalSource is StackPanel)
                {
                    var ecg = treeViewDeviceItems.SelectedItem as DevECG;
                    ok = ecg != null;
                }
                else if (e.OriginalSource == dataGrid1)
                {
                    var ecg = dataGrid1.SelectedItem as ECG;
                    if (ecg != null)
                    {
                        ok = ecg.DeviceEcg != null;
                    }
                }
            }

            e.CanExecute = ok;
            e.Handled = true;
        }

        private void CmdSetDescription_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Enabled only for a StackPanel whose DataContext is a Group, as in group tree items.
            e.CanExecute = ((e.OriginalSource as StackPanel) != null) && (((e.OriginalSource as StackPanel).DataContext as Group) != null);
            e.Handled = true;
        }
        /// <summary>
        /// Opens the description dialog pre-filled with the group's text. Only a true DialogResult
        /// writes the new text back; false or null leave it unchanged.
        /// </summary>
        private void CmdSetDescription_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            var mgr = DataContext as ChannelManager;
            if (mgr != null)
            {
                var spo = e.OriginalSource as StackPanel;
                if (spo != null)
                {
                    var group = spo.DataContext as Group;
                    if (group != null)
                    {
                        var dlg = new SetDescriptionDlg(XmlLangDictionary.Get("DLG_SETDESCRIPTION_TITLE", "Edit Description"), group.Description);
                        dlg.ShowDialog();
                        if (dlg.DialogResult != null)
                        {
                            if (dlg.DialogResult == true)
                            {
                                group.Description = dlg.Description;
                            }
                        }
                    }
                }
            }
            e.Handled = true;
        }

        #endregion

        #region Action command handling

        /// <summary>
        /// Shared by every background action. It re-enables the view that was disabled when the
        /// action started, and shows through the task's indicator an error that the action let
        /// out (commissioning lets out the errors of the connection and of the gateway).
        /// </summary>
        private void BackgroundWork_Completed(object sender, RunWorkerCompletedEventArgs e)
        {
            IsEnabled = true;
            // Error is set only for exceptions that escape DoWork. Handlers that catch their own
            // exceptions arrive here with it null.
            if (e.Error != null)
            {
                (sender as IProgressIndicator).ShowMessageBox(e.Error.Message,
                                                              XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"),
                                                              MessageBoxButton.OK,
                                                              MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Runs on the worker thread with the manager as argument. The connection is opened for the
        /// whole commissioning run and disposed by using.
        /// </summary>
        void StartCommissioning(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            var mgr = e.Argument as ChannelManager;
            if (mgr != null)
            {
                using (DeviceConnection conn = mgr.GetConnection(true))
                {
                    mgr.ActiveChannel.Commissioning(conn, sender as IProgressIndicator, false);
                }
            }
        }
        void StartNewInstall(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            // Unpacks the array built in NewInstallation_Click.
            object[] args = e.Argument as object[];
            var mgr = args[0] as ChannelManager;

            if (mgr != null)
            {
                // Convert.ToByte throws OverflowException for an address above 255. That happens
                // before the try, so it reaches BackgroundWork_Completed as e.Error.
                byte requestAddr = Convert.ToByte(args[1]);
                byte requestMode = Convert.ToByte(args[2]);

                try
                {
                    using (DeviceConnection conn = mgr.GetConnection(true))
                    {
                        (sender as IProgressIndicator).LogMessage(XmlLangDictionary.Get("LOG_EXEC_NEWINSTALL", "Executing new install action"));

                        CommandProp cmd = new CommandProp()
                        {
                            Cmd = DeviceCommand.NewInstallation,
                            Param1 = requestAddr,
                            Param2 = requestMode
                        };

                        // Step order: the command must be accepted before InitSync and the wait.
                        // The wait must succeed before Synchronize runs, receiving the mode and
                        // whether the address was 1.
                        if (mgr.ActiveChannel.SendCommand(cmd, conn))
                        {
                            mgr.ActiveChannel.InitSync();
                            if (mgr.ActiveChannel.WaitForAnswer(conn,
                                                                300,
                                                                sender as IProgressIndicator,
                                                                XmlLangDictionary.Get("PROGRESS_FOUNDECG", "Found ECGs...({0})")))
                            {
                                mgr.ActiveChannel.Synchronize(conn, sender as IProgressIndicator, requestMode, (requestAddr == 1), false);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    (sender as IProgressIndicator).ShowMessageBox(ex.Message,
                                                                  XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"),
                                                                  MessageBoxButton.OK,
                                                                  MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Like StartNewInstall, but it skips InitSync. WaitForAnswer runs only after a successful
        /// SendCommand, because &amp;&amp; short-circuits.
        /// </summary>
        void StartPostInstall(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            object[] args = e.Argument as object[];
            var mgr = args[0] as ChannelManager;

            if (mgr != null)
            {
                byte requestAddr = Convert.ToByte(args[1]);
                byte requestMode = Convert.ToByte(args[2]);

                try
                {
                    using (DeviceConnection conn = mgr.GetConnection(true))
                    {
                        (sender as IProgressIndicator).LogMessage(XmlLangDictionary.Get("LOG_EXEC_POSTINSTALL", "Executing new post-install action"));

                        CommandProp cmd = new CommandProp()
                        {
                            Cmd = DeviceCommand.PostInstallation,
                            Param1 = requestAddr,
                            Param2 = requestMode
                        };

                        // The progress format here has two placeholders, {1} and {0}, where new
                        // installation uses only {0}.
                        if (mgr.ActiveChannel.SendCommand(cmd, conn) && mgr.ActiveChannel.WaitForAnswer(conn,
                                                                                                         300,
                                                                                                         sender as IProgressIndicator,
                                                                                                         XmlLangDictionary.Get("PROGRESS_FOUNDECGPOST", "Found ECGs...({1})/Removed ECGs...({0})")))
                        {
                            mgr.ActiveChannel.Synchronize(conn, sender as IProgressIndicator, requestMode, false, false);
                        }
                    }
                }
                catch (Exception ex)
                {
                    (sender as IProgressIndicator).ShowMessageBox(ex.Message,
                                                                  XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"),
                                                                  MessageBoxButton.OK,
                                                                  MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Synchronizes with mode 0 and both flags false. Any failure shows the fixed sync-error
        /// text, and the exception's own message is not shown.
        /// </summary>
        void StartSynchronizing(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            var mgr = e.Argument as ChannelManager;
            if (mgr != null)
            {
                try
                {
                    using (DeviceConnection conn = mgr.GetConnection(true))
                    {
                        (sender as IProgressIndicator).LogMessage(XmlLangDictionary.Get("LOG_EXEC_SYNC", "Executing device synchronization action"));
                        mgr.ActiveChannel.Synchronize(conn, sender as IProgressIndicator, 0, false, false);
                    }
                }
                catch
                {
                    (sender as IProgressIndicator).ShowMessageBox(string.Format(XmlLangDictionary.Get("MSGBOX_TEXT_SYNCERROR", "Check phy. address")),
                                                                  XmlLangDictionary.Get("MSGBOX_TITLE_SYNCERROR", "Sync Error"),
                                                                  MessageBoxButton.OK,
                                                                  MessageBoxImage.None);
                }
            }
        }

        /// <summary>
        /// Sends one command for a single device. Mode 1 gives SetEcgValue with Param2 255; mode 2
        /// gives Blink with 0x40 ORed into the index; mode 4 gives Blink with 0x80 ORed in; any
        /// other mode gives SetEcgValue with Param2 0.
        /// </summary>
        private void SwitchLight(int theMode, DevECG theLight)
        {
            if (theLight != null)
            {
                var mgr = DataContext as ChannelManager;
                if (mgr != null)
                {
                    try
                    {
                        // The (byte) cast keeps the low 8 bits of Index.
                        CommandProp cmd = new CommandProp()
                        {
                            Cmd = DeviceCommand.SetEcgValue,
                            Param1 = (byte)theLight.Index,
                            Param2 = 0
                        };
                        if (theMode == 1)
                        {
                            cmd.Param2 = 255;
                        }
                        else if (theMode == 2)
                        {
                            // Blink: Blink once and reset to original value
                            cmd.Cmd = DeviceCommand.Blink;
                            // For index 5, 5 | 0x40 gives Param1 0x45 (69).
                            cmd.Param1 |= 0x40;
                        }
                        else if (theMode == 4)
                        {
                            // Reset blink
                            cmd.Cmd = DeviceCommand.Blink;
                            // For index 5, 5 | 0x80 gives Param1 0x85 (133).
                            cmd.Param1 |= 0x80;
                        }
                        // Sent without a connection argument, unlike the commands that open one
                        // with GetConnection. Errors go to the main view's message box.
                        mgr.ActiveChannel.SendCommand(cmd);
                    }
                    catch (Exception ex)
                    {
                        mgr.Context.View.ShowMessageBox(ex.Message,
                                                        XmlLangDictionary.Get("MSGBOX_TITLE_SYNCERROR", "Sync Error"),
                                                        MessageBoxButton.OK,
                                                        MessageBoxImage.Error);
                    }
                }
            }
        }

        /// <summary>
        /// Group counterpart of SwitchLight with SetGroupValue. Mode 2 sends Blink with the plain
        /// group index and no flag added. Mode 4 ORs in 0x80, so group 3 gives 0x83 (131).
        /// </summary>
        private void SwitchGroup(int theMode, Group theGroup)
        {
            if (theGroup != null)
            {
                var mgr = DataContext as ChannelManager;
                if (mgr != null)
                {
                    try
                    {
                        CommandProp cmd = new CommandProp()
                        {
                            Cmd = DeviceCommand.SetGroupValue,
                            Param1 = (byte)theGroup.Index,
                            Param2 = 0
                        };
                        if (theMode == 1)
                        {
                            cmd.Param2 = 255;
                        }
                        else if (theMode == 2)
                        {
                            // Blink
                            cmd.Cmd = DeviceCommand.Blink;
                        }
                        else if (theMode == 4)
                        {
                            // Reset blink
                            cmd.Cmd = DeviceCommand.Blink;
                            cmd.Param1 |= 0x80;
                        }
                        mgr.ActiveChannel.SendCommand(cmd);
                    }
                    catch (Exception ex)
                    {
                        mgr.Context.View.ShowMessageBox(ex.Message,
                                                        XmlLangDictionary.Get("MSGBOX_TITLE_SYNCERROR", "Sync Error"),
                                                        MessageBoxButton.OK,
                                                        MessageBoxImage.Error);
                    }
                }
            }
        }

        /// <summary>
        /// Broadcast to all ECGs, with the value in Param1 rather than Param2. Mode 1 gives
        /// SetAllEcg 255; mode 2 gives Blink 255; modes 3 and above give Blink 0x80; mode 0 and
        /// negative modes give SetAllEcg 0.
        /// </summary>
        private void SwitchBroadcast(int theMode)
        {
            var mgr = DataContext as ChannelManager;
            if (mgr != null)
            {
                try
                {
                    CommandProp cmd = new CommandProp()
                    {
                        Cmd = DeviceCommand.SetAllEcg,
                        Param1 = 0,
                        Param2 = 0
                    };
                    if (theMode == 1)
                    {
                        cmd.Param1 = 255;
                    }
                    else if (theMode >= 2)
                    {
                        // Blink ALL
                        cmd.Cmd = DeviceCommand.Blink;
                        cmd.Param1 = (byte)((theMode == 2) ? 255 : 0x80);
                    }
                    mgr.ActiveChannel.SendCommand(cmd);
                }
                catch (Exception ex)
                {
                    mgr.Context.View.ShowMessageBox(ex.Message,
                                                    XmlLangDictionary.Get("MSGBOX_TITLE_SYNCERROR", "Sync Error"),
                                                    MessageBoxButton.OK,
                                                    MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Reads the converter status first and starts ConverterTest on the same connection only
        /// when no test is running or pending. A device that is busy testing gets no second
        /// request.
        /// </summary>
        private void Exec_FuncTest(DevECG ecg)
        {
            var mgr = DataContext as ChannelManager;
            if (mgr != null)
            {
                using (DeviceConnection conn = mgr.GetConnection(true))
                {
                    // First read the functest condition
                    byte[] tmp = conn.ReadProperty(DeviceConnection.PropertyType.PropertyTypeConverterStatus, (ushort)(ecg.Index + 1), 1);
                    // A reply whose length differs from the expected size for this property type
                    // is ignored, and no test is started.
                    if (tmp.Length == DeviceConnection.ByteCount(DeviceConnection.PropertyType.PropertyTypeConverterStatus))
                    {
                        ConvStatusProp convStat = Utils.ToStructure<ConvStatusProp>(tmp);

                        // A test starts only when the state is not FT_Running and the FT_Pending
                        // flag is clear.
                        if ((convStat.State != ConvMachineState.FT_Running) && ((convStat.Flags & ConvMachineFlags.FT_Pending) == 0))
                        {
                            // After read, the device may be engaged in other activity -> no update
                            CommandProp cmd = new CommandProp()
                            {
                                Cmd = DeviceCommand.ConverterTest,
                                Param1 = (byte)ecg.Index,
                                Param2 = 0
                            };

                            mgr.ActiveChannel.SendCommand(cmd, conn);
                        }
                    }
                }
            }
        }

        #endregion
    }
}
