// Stand-in for Telerik UI for WPF: the tree list view (a grid that lists a tree depth-first and
// raises cell-edit and drop events) and the multi-column combo box, on WPF's DataGrid and ComboBox.
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Telerik.Windows.Controls.GridView;

namespace Telerik.Windows.Controls
{
    /// <summary>
    /// A grid of the items source that raises BeginningEdit and CellEditEnded with the edited cell,
    /// and PreviewDragEnded when selected rows are dragged onto a row (upper quarter: before it,
    /// lower quarter: after it, else inside it).
    /// </summary>
    public class RadTreeListView : RadGridView
    {
        private Point? dragStart;
        private IEnumerable roots;
        private IEnumerable rows;
        private readonly List<INotifyCollectionChanged> watched = new();

        public RadTreeListView()
        {
            AllowDrop = true;
        }

        /// <summary>The first definition's ItemsSource binding names the property that holds an item's children.</summary>
        public ObservableCollection<TreeListViewTableDefinition> ChildTableDefinitions { get; } = new();

        /// <summary>
        /// Given roots and a child definition, the grid lists every item depth-first, and lists
        /// them again when any child collection changes.
        /// </summary>
        protected override void OnItemsSourceChanged(IEnumerable oldValue, IEnumerable newValue)
        {
            base.OnItemsSourceChanged(oldValue, newValue);
            if (!ReferenceEquals(newValue, rows) && ChildPath != null)
            {
                roots = newValue;
                ListRows();
            }
        }

        private string ChildPath => (ChildTableDefinitions.FirstOrDefault()?.ItemsSource as Binding)?.Path?.Path;

        private void ListRows()
        {
            foreach (var collection in watched)
            {
                collection.CollectionChanged -= OnChildrenChanged;
            }
            watched.Clear();
            var list = new List<object>();
            AddRows(roots, list);
            rows = new ObservableCollection<object>(list);
            SetCurrentValue(ItemsSourceProperty, rows);
        }

        private void AddRows(IEnumerable items, List<object> list)
        {
            if (items == null)
            {
                return;
            }
            if (items is INotifyCollectionChanged changing)
            {
                changing.CollectionChanged += OnChildrenChanged;
                watched.Add(changing);
            }
            foreach (object item in items)
            {
                list.Add(item);
                AddRows(item?.GetType().GetProperty(ChildPath)?.GetValue(item) as IEnumerable, list);
            }
        }

        private void OnChildrenChanged(object sender, NotifyCollectionChangedEventArgs e) => ListRows();

        public new event EventHandler<GridViewBeginningEditRoutedEventArgs> BeginningEdit;

        public event EventHandler<GridViewCellEditEndedEventArgs> CellEditEnded;

        public event EventHandler<RadTreeListViewDragEndedEventArgs> PreviewDragEnded;

        protected override void OnBeginningEdit(DataGridBeginningEditEventArgs e)
        {
            base.OnBeginningEdit(e);
            var args = new GridViewBeginningEditRoutedEventArgs { Cell = CellFor(e.Column, e.Row.Item) };
            BeginningEdit?.Invoke(this, args);
            if (args.Cancel == true)
            {
                e.Cancel = true;
            }
        }

        protected override void OnCellEditEnding(DataGridCellEditEndingEventArgs e)
        {
            base.OnCellEditEnding(e);
            var args = new GridViewCellEditEndedEventArgs
            {
                Cell = CellFor(e.Column, e.Row.Item),
                EditAction = e.EditAction == DataGridEditAction.Commit ? GridViewEditAction.Commit : GridViewEditAction.Cancel
            };
            // Raised once the edited value has reached the item.
            Dispatcher.BeginInvoke(() => CellEditEnded?.Invoke(this, args));
        }

        private static GridViewCell CellFor(DataGridColumn column, object item)
            => new GridViewCell { EditedColumn = column as GridViewColumn, DataContext = item };

        protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseLeftButtonDown(e);
            dragStart = e.GetPosition(this);
        }

        protected override void OnPreviewMouseMove(MouseEventArgs e)
        {
            base.OnPreviewMouseMove(e);
            if (e.LeftButton != MouseButtonState.Pressed || dragStart == null || SelectedItems.Count == 0)
            {
                return;
            }
            Vector moved = e.GetPosition(this) - dragStart.Value;
            if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance)
            {
                return;
            }
            dragStart = null;
            IList dragged = SelectedItems.ToList();
            DragDrop.DoDragDrop(this, new DataObject(typeof(IList), dragged), DragDropEffects.Move);
        }

        protected override void OnDrop(DragEventArgs e)
        {
            base.OnDrop(e);
            var row = FindRow(e.OriginalSource as DependencyObject);
            if (row == null || e.Data.GetData(typeof(IList)) is not IList dragged)
            {
                return;
            }
            double y = e.GetPosition(row).Y;
            var position = y < row.ActualHeight / 4 ? TreeListViewDropPosition.Before
                : y > row.ActualHeight * 3 / 4 ? TreeListViewDropPosition.After
                : TreeListViewDropPosition.Inside;
            PreviewDragEnded?.Invoke(this, new RadTreeListViewDragEndedEventArgs { DraggedItems = dragged, DropPosition = position, TargetDropItem = row });
            e.Handled = true;
        }

        private static DataGridRow FindRow(DependencyObject element)
        {
            while (element != null && element is not DataGridRow)
            {
                element = element is Visual ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element);
            }
            return element as DataGridRow;
        }
    }

    /// <summary>Names, through its ItemsSource binding, the property that holds a tree list item's children.</summary>
    public class TreeListViewTableDefinition
    {
        public BindingBase ItemsSource { get; set; }
    }

    /// <summary>A combo box whose SelectionChanged hands the added and removed items.</summary>
    public class RadMultiColumnComboBox : ComboBox
    {
        public new event EventHandler<SelectionChangeEventArgs> SelectionChanged;

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);
            SelectionChanged?.Invoke(this, new SelectionChangeEventArgs(e.RemovedItems, e.AddedItems));
        }

        public void CloseDropDown()
        {
            IsDropDownOpen = false;
        }
    }
}
