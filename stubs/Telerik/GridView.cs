// Stand-in for Telerik UI for WPF: RadGridView and its columns, cells and event arguments, on WPF's DataGrid.
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Telerik.Windows.Controls.GridView;

namespace Telerik.Windows.Controls
{
    public class SelectionChangeEventArgs : EventArgs
    {
        public SelectionChangeEventArgs(IList removedItems, IList addedItems)
        {
            RemovedItems = removedItems;
            AddedItems = addedItems;
        }

        public IList AddedItems { get; }

        public IList RemovedItems { get; }
    }

    /// <summary>A data grid whose SelectionChanged hands the added and removed items.</summary>
    public class DataControl : DataGrid
    {
        private System.Collections.ObjectModel.ObservableCollection<object> selectedItems;
        private bool syncingSelection;

        public new event EventHandler<SelectionChangeEventArgs> SelectionChanged;

        /// <summary>The selected rows as a typed collection, kept in step with the grid's own selection both ways.</summary>
        public new System.Collections.ObjectModel.ObservableCollection<object> SelectedItems
        {
            get
            {
                if (selectedItems == null)
                {
                    selectedItems = new System.Collections.ObjectModel.ObservableCollection<object>(base.SelectedItems.Cast<object>());
                    selectedItems.CollectionChanged += (_, _) => SyncSelection(() =>
                    {
                        base.SelectedItems.Clear();
                        foreach (object item in selectedItems) base.SelectedItems.Add(item);
                    });
                }
                return selectedItems;
            }
        }

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);
            if (selectedItems != null)
            {
                SyncSelection(() =>
                {
                    selectedItems.Clear();
                    foreach (object item in base.SelectedItems) selectedItems.Add(item);
                });
            }
            SelectionChanged?.Invoke(this, new SelectionChangeEventArgs(e.RemovedItems, e.AddedItems));
        }

        private void SyncSelection(Action sync)
        {
            if (syncingSelection) return;
            syncingSelection = true;
            try { sync(); }
            finally { syncingSelection = false; }
        }
    }

    public class RadGridView : GridViewDataControl
    {
        /// <summary>
        /// None of these switches has any effect in this stub, which draws no group panel, footers,
        /// column-freezing splitter or search panel, unlike Telerik, which shows each one when it
        /// is set.
        /// </summary>
        public bool ShowGroupPanel { get; set; }

        public bool ShowColumnFooters { get; set; }

        public bool ShowGroupFooters { get; set; }

        public bool CanUserFreezeColumns { get; set; }

        public bool ShowSearchPanel { get; set; }

        /// <summary>Brings the row at the index, and the column, into view.</summary>
        public void ScrollIndexIntoView(int index, DataGridColumn column)
        {
            if (index >= 0 && index < Items.Count) ScrollIntoView(Items[index], column);
        }

        /// <summary>Rebuilds the rows from the items source.</summary>
        public void Rebind()
        {
            Items.Refresh();
        }

        /// <summary>
        /// IsFilteringAllowed and GroupRenderMode are ignored in this stub, whereas Telerik shows
        /// column filters when filtering is allowed.
        /// </summary>
        public bool IsFilteringAllowed { get; set; }

        public string GroupRenderMode { get; set; }

        /// <summary>Adds the given items to the selection.</summary>
        public void Select(IEnumerable items)
        {
            foreach (object item in items.Cast<object>().ToList())
            {
                SelectedItems.Add(item);
            }
        }

        public Visibility RowIndicatorVisibility
        {
            get => HeadersVisibility.HasFlag(DataGridHeadersVisibility.Row) ? Visibility.Visible : Visibility.Collapsed;
            set => HeadersVisibility = value == Visibility.Visible ? HeadersVisibility | DataGridHeadersVisibility.Row : HeadersVisibility & ~DataGridHeadersVisibility.Row;
        }
    }

    /// <summary>A text column that may show its cells through CellTemplate; UniqueName defaults to the bound path.</summary>
    public class GridViewColumn : DataGridTextColumn
    {
        private string uniqueName;

        public string UniqueName
        {
            get => uniqueName ?? (Binding as Binding)?.Path?.Path;
            set => uniqueName = value;
        }

        public DataTemplate CellTemplate { get; set; }

        protected override FrameworkElement GenerateElement(DataGridCell cell, object dataItem)
        {
            if (CellTemplate == null)
            {
                return base.GenerateElement(cell, dataItem);
            }
            return new ContentPresenter { Content = dataItem, ContentTemplate = CellTemplate };
        }

        static GridViewColumn()
        {
            // A cell style written for GridViewCell is applied to the grid's cells.
            CellStyleProperty.OverrideMetadata(typeof(GridViewColumn), new FrameworkPropertyMetadata(null, null, (d, value) => AsCellStyle((Style)value)));
        }

        private static Style AsCellStyle(Style style)
        {
            if (style?.TargetType == null || style.TargetType.IsAssignableFrom(typeof(DataGridCell)))
            {
                return style;
            }
            var cellStyle = new Style(typeof(DataGridCell));
            foreach (var setter in style.Setters)
            {
                cellStyle.Setters.Add(setter);
            }
            foreach (var trigger in style.Triggers)
            {
                cellStyle.Triggers.Add(trigger);
            }
            return cellStyle;
        }
    }

    public class GridViewDataColumn : GridViewColumn
    {
        public BindingBase DataMemberBinding
        {
            get => Binding;
            set => Binding = value;
        }
    }

    public class GridViewCheckBoxColumn : GridViewDataColumn
    {
        protected override FrameworkElement GenerateElement(DataGridCell cell, object dataItem)
            => CellTemplate != null ? base.GenerateElement(cell, dataItem) : CheckBoxFor(false);

        protected override FrameworkElement GenerateEditingElement(DataGridCell cell, object dataItem) => CheckBoxFor(true);

        private CheckBox CheckBoxFor(bool editing)
        {
            var box = new CheckBox { IsHitTestVisible = editing, HorizontalAlignment = HorizontalAlignment.Center };
            if (Binding != null)
            {
                box.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, Binding);
            }
            return box;
        }
    }

    /// <summary>A column whose cells edit through a combo box over ItemsSource.</summary>
    public class GridViewComboBoxColumn : GridViewDataColumn
    {
        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(
            "ItemsSource", typeof(IEnumerable), typeof(GridViewComboBoxColumn));

        public IEnumerable ItemsSource
        {
            get => (IEnumerable)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        /// <summary>
        /// Outside editing, this column in the stub shows the bound value itself through the text
        /// column, whereas Telerik shows the DisplayMemberPath of the matching item.
        /// </summary>
        public string DisplayMemberPath { get; set; }

        public string SelectedValueMemberPath { get; set; }

        protected override FrameworkElement GenerateEditingElement(DataGridCell cell, object dataItem)
        {
            var box = new ComboBox { ItemsSource = ItemsSource, DisplayMemberPath = DisplayMemberPath, SelectedValuePath = SelectedValueMemberPath };
            if (Binding != null)
            {
                box.SetBinding(SelectedValueMemberPath == null ? System.Windows.Controls.Primitives.Selector.SelectedItemProperty : System.Windows.Controls.Primitives.Selector.SelectedValueProperty, Binding);
            }
            return box;
        }
    }
}

namespace Telerik.Windows.Controls.GridView
{
    /// <summary>A data grid that raises PastingCellClipboardContent for the current cell before pasting text into it.</summary>
    public class GridViewDataControl : DataControl
    {
        public GridViewDataControl()
        {
            CommandBindings.Add(new CommandBinding(ApplicationCommands.Paste, (_, _) => PasteIntoCurrentCell(), (_, e) => e.CanExecute = CurrentCell.IsValid && Clipboard.ContainsText()));
        }

        public event EventHandler<GridViewCellClipboardEventArgs> PastingCellClipboardContent;

        /// <summary>
        /// This stub pastes the whole clipboard text into the single current cell, whereas Telerik
        /// splits tabbed and multi-line text across cells and raises the event once for each cell.
        /// </summary>
        private void PasteIntoCurrentCell()
        {
            var args = new GridViewCellClipboardEventArgs(CurrentCell, Clipboard.GetText().TrimEnd('\r', '\n'));
            PastingCellClipboardContent?.Invoke(this, args);
            if (!args.Cancel)
            {
                CurrentCell.Column.OnPastingCellClipboardContent(CurrentCell.Item, args.Value);
            }
        }
    }

    public class GridViewCellClipboardEventArgs : EventArgs
    {
        public GridViewCellClipboardEventArgs(DataGridCellInfo cell, object value)
        {
            Cell = cell;
            Value = value;
        }

        public DataGridCellInfo Cell { get; }

        public object Value { get; set; }

        public bool Cancel { get; set; }
    }

    public class GridViewCell : DataGridCell
    {
        internal GridViewColumn EditedColumn;

        public new GridViewColumn Column => EditedColumn ?? base.Column as GridViewColumn;
    }

    public enum GridViewEditAction
    {
        Commit,
        Cancel
    }

    public class GridViewBeginningEditRoutedEventArgs : RoutedEventArgs
    {
        public GridViewCell Cell { get; set; }

        public bool? Cancel { get; set; }
    }

    public class GridViewCellEditEndedEventArgs : RoutedEventArgs
    {
        public GridViewCell Cell { get; set; }

        public GridViewEditAction EditAction { get; set; }
    }
}

namespace Telerik.Windows.Controls
{
    public enum TreeListViewDropPosition
    {
        Before,
        After,
        Inside
    }

    public class RadTreeListViewDragEndedEventArgs : RoutedEventArgs
    {
        public IList DraggedItems { get; set; }

        public bool IsCanceled { get; set; }

        public TreeListViewDropPosition DropPosition { get; set; }

        /// <summary>The row the items were dropped on.</summary>
        public FrameworkElement TargetDropItem { get; set; }
    }
}
