/*
 * Shows a list of DeviceTable rows in a data grid inside a Telerik RadWindow and lets the user
 * pick rows plus a quantity. The caller passes the rows to SetViewSource, which binds them through
 * a CollectionViewSource resource. That view sorts the rows ascending and, when the constructor
 * flag is set, filters them by PartTypeId. On OK with at least one row selected, the picks and the
 * quantity go into public properties, Host.DialogResult is set to true and the window closes, so
 * the caller reads SelectedDeviceTables and SelectedQty after the dialog returns. Eight brush
 * dependency properties carry the Green palette colors for the XAML to bind to.
 */
using jalnenex.workingdb;
using Telerik.Windows.Controls;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace zalrora.UI
{
    /// <summary>
    /// ProjectPartSelectionControl は、プロジェクト用部材（プリセット／グループ）選択コントロールです。
    /// （@jalnenexTaskGetParts で表示するデバイスを選択するユーザーコントロール画面側）
    /// </summary>
    public partial class ProjectPartSelectionControl : UserControl
    {
        /// <summary>設定・AC部材の場合は、ACコンセント・ACスイッチ・配線器具・信号線の部材のみ表示する</summary>
        private readonly bool _showCardsOnly = false;

        /// <summary>親RadWindowへの参照。DialogResult / Close に使用。</summary>
        public Telerik.Windows.Controls.RadWindow Host { get; set; }

        /// <summary>
        /// The flag is fixed here and read by ViewSource_Filter on every view refresh; the field is
        /// readonly, so it cannot change after construction.
        /// </summary>
        public ProjectPartSelectionControl(bool showCardsOnly)
        {
            //エンドユーザー向けの配布はすべてGreen
            Telerik.Windows.Controls.GreenPalette.LoadPreset(Telerik.Windows.Controls.GreenPalette.ColorVariation.Light);
            // The preset is loaded just above, before these reads, so each brush takes the Light
            // variation's color. The brushes are assigned before InitializeComponent, so XAML
            // bindings to them already have values when the markup loads.
            MarkerBrush = new SolidColorBrush(Telerik.Windows.Controls.GreenPalette.Palette.MarkerColor);
            PrimaryBrush = new SolidColorBrush(Telerik.Windows.Controls.GreenPalette.Palette.PrimaryColor);
            MainBrush = new SolidColorBrush(Telerik.Windows.Controls.GreenPalette.Palette.MainColor);
            StrongBrush = new SolidColorBrush(Telerik.Windows.Controls.GreenPalette.Palette.StrongColor);
            AccentLowBrush = new SolidColorBrush(Telerik.Windows.Controls.GreenPalette.Palette.AccentLowColor);
            AccentHighBrush = new SolidColorBrush(Telerik.Windows.Controls.GreenPalette.Palette.AccentHighColor);
            SelectedBrush = new SolidColorBrush(Telerik.Windows.Controls.GreenPalette.Palette.SelectedColor);
            AlternativeBrush = new SolidColorBrush(Telerik.Windows.Controls.GreenPalette.Palette.AlternativeColor);

            _showCardsOnly = showCardsOnly;
            InitializeComponent();

        }

        /// <summary>
        /// Registered as dependency properties so the XAML can bind to them on this control; the
        /// null default lasts only until the constructor assigns each brush.
        /// </summary>
        public static readonly DependencyProperty AlternativeBrushProperty = DependencyProperty.Register("AlternativeBrush", typeof(SolidColorBrush), typeof(ProjectPartSelectionControl), new PropertyMetadata(null));
        public static readonly DependencyProperty SelectedBrushProperty = DependencyProperty.Register("SelectedBrush", typeof(SolidColorBrush), typeof(ProjectPartSelectionControl), new PropertyMetadata(null));
        public static readonly DependencyProperty AccentHighBrushProperty = DependencyProperty.Register("AccentHighBrush", typeof(SolidColorBrush), typeof(ProjectPartSelectionControl), new PropertyMetadata(null));
        public static readonly DependencyProperty AccentLowBrushProperty = DependencyProperty.Register("AccentLowBrush", typeof(SolidColorBrush), typeof(ProjectPartSelectionControl), new PropertyMetadata(null));
        public static readonly DependencyProperty MarkerBrushProperty = DependencyProperty.Register("MarkerBrush", typeof(SolidColorBrush), typeof(ProjectPartSelectionControl), new PropertyMetadata(null));
        public static readonly DependencyProperty MainBrushProperty = DependencyProperty.Register("MainBrush", typeof(SolidColorBrush), typeof(ProjectPartSelectionControl), new PropertyMetadata(null));
        public static readonly DependencyProperty PrimaryBrushProperty = DependencyProperty.Register("PrimaryBrush", typeof(SolidColorBrush), typeof(ProjectPartSelectionControl), new PropertyMetadata(null));
        public static readonly DependencyProperty StrongBrushProperty = DependencyProperty.Register("StrongBrush", typeof(SolidColorBrush), typeof(ProjectPartSelectionControl), new PropertyMetadata(null));

        public System.Windows.Media.SolidColorBrush AlternativeBrush
        {
            get
            {
                return (System.Windows.Media.SolidColorBrush)GetValue(AlternativeBrushProperty);
            }
            set
            {
                SetValue(AlternativeBrushProperty, value);
            }
        }

        public System.Windows.Media.SolidColorBrush SelectedBrush
        {
            get
            {
                return (System.Windows.Media.SolidColorBrush)GetValue(SelectedBrushProperty);
            }
            set
            {
                SetValue(SelectedBrushProperty, value);
            }
        }

        public System.Windows.Media.SolidColorBrush AccentHighBrush
        {
            get
            {
                return (System.Windows.Media.SolidColorBrush)GetValue(AccentHighBrushProperty);
            }
            set
            {
                SetValue(AccentHighBrushProperty, value);
            }
        }

        public System.Windows.Media.SolidColorBrush AccentLowBrush
        {
            get
            {
                return (System.Windows.Media.SolidColorBrush)GetValue(AccentLowBrushProperty);
            }
            set
            {
                SetValue(AccentLowBrushProperty, value);
            }
        }

        public System.Windows.Media.SolidColorBrush MarkerBrush
        {
            get
            {
                return (System.Windows.Media.SolidColorBrush)GetValue(MarkerBrushProperty);
            }
            set
            {
                SetValue(MarkerBrushProperty, value);
            }
        }

        public System.Windows.Media.SolidColorBrush MainBrush
        {
            get
            {
                return (System.Windows.Media.SolidColorBrush)GetValue(MainBrushProperty);
            }
            set
            {
                SetValue(MainBrushProperty, value);
            }
        }

        public System.Windows.Media.SolidColorBrush PrimaryBrush
        {
            get
            {
                return (System.Windows.Media.SolidColorBrush)GetValue(PrimaryBrushProperty);
            }
            set
            {
                SetValue(PrimaryBrushProperty, value);
            }
        }

        public System.Windows.Media.SolidColorBrush StrongBrush
        {
            get
            {
                return (System.Windows.Media.SolidColorBrush)GetValue(StrongBrushProperty);
            }
            set
            {
                SetValue(StrongBrushProperty, value);
            }
        }

        private void Cancel_Button_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// 対象の部材一覧を設定値と一緒にセットする
        /// </summary>
        /// <param name="viewSource">表示用の対象の部材一覧</param>
        public void SetViewSource(ObservableCollection<jalnenex.workingdb.DeviceTable> viewSource)
        {
            // The key returned by ar.ys must resolve to a CollectionViewSource in this control's
            // resources; the as-cast gives null for any other type.
            var viewSourceCollection = FindResource(ar.ys(-2141146651)) as CollectionViewSource;
            viewSourceCollection.Source = viewSource;
            // Clearing first keeps repeated calls from stacking sort keys, so the view is ordered
            // by the single property added next.
            viewSourceCollection.SortDescriptions.Clear();
            viewSourceCollection.SortDescriptions.Add(new System.ComponentModel.SortDescription() { Direction = System.ComponentModel.ListSortDirection.Ascending, PropertyName = ar.ys(-2141146427) });

            // 表示フィルター処理
            viewSourceCollection.Filter -= new FilterEventHandler(ViewSource_Filter);
            // Removing and then adding keeps exactly one handler attached however often
            // SetViewSource is called; without the removal each call would attach another handler
            // and the filter would run once more per item.
            viewSourceCollection.Filter += new FilterEventHandler(ViewSource_Filter);
            // Refresh reapplies the sort and the filter to the new source so the grid shows the
            // result at once.
            viewSourceCollection.View.Refresh();

        }

        /// <summary>
        /// When _showCardsOnly is false the handler leaves e.Accepted untouched; FilterEventArgs
        /// starts with Accepted true, so every item is shown.
        /// </summary>
        private void ViewSource_Filter(object sender, FilterEventArgs e)
        {
            if (_showCardsOnly) 
            {
                // 配線器具・信号線表示
                if (e.Item is jalnenex.workingdb.DeviceTable)
                {
                    jalnenex.workingdb.DeviceTable dt = e.Item as jalnenex.workingdb.DeviceTable;
                    // Only PartTypeId 0, 2 or 3 pass; a row with PartTypeId 1 or 4, for example,
                    // is hidden.
                    if (dt.PartTypeId == 2 || dt.PartTypeId == 3 || dt.PartTypeId == 0)
                    {
                        // 表示する
                        e.Accepted = true;
                    }
                    else
                    {
                        // 表示しない
                        e.Accepted = false;
                    }
                }
                else
                {
                    // 表示しない
                    e.Accepted = false;
                }
            }
        }

        /// <summary>
        /// プリセットの選択項目
        /// </summary>
        public IEnumerable<jalnenex.workingdb.DeviceTable> SelectedDeviceTables { get; set; }

        /// <summary>
        /// プリセットの選択項目の数量
        /// </summary>
        public int SelectedQty { get; set; } = 0;

        /// <summary>
        /// With nothing selected the click does nothing: the window stays open and both properties
        /// keep their earlier values, which are null and 0 until a first successful OK. The caller
        /// must set Host before this runs, since DialogResult and Close are called on it.
        /// </summary>
        private void Ok_Button_Click(object sender, RoutedEventArgs e)
        {
            // ここでOK
            if (mainDataGrid1.SelectedItems.Any()) // 選択されたアイテムがあるかどうか判定
            {
                // Cast is deferred, so the sequence reads the grid's selection when the caller
                // enumerates it rather than capturing it at click time.
                this.SelectedDeviceTables = mainDataGrid1.SelectedItems.Cast<DeviceTable>();
                // An empty field gives 0 through GetValueOrDefault, and the int cast drops any
                // fraction, so 2.7 becomes 2.
                this.SelectedQty = (int)aDataEntryField_Number.Value.GetValueOrDefault(0);
                // ダイアログ指定：ここから
                Host.DialogResult = true; // ← ここで明示的に OK
                                          // ダイアログ指定：ここまで
                Host.Close();

            }
        }

        private void mainDataGrid1_SelectionChanged(object sender, System.Windows.RoutedEventArgs e)
        {

        }

    }
}
