/*
 * Provides a WPF selection control, hosted in a RadWindow, that lists the conduit tables of the
 * working database and hands the chosen one back to its caller. The constructor loads the dark
 * green palette and copies its colours into brush dependency properties before
 * InitializeComponent, so the markup can bind to them. When the control loads outside the
 * designer, it opens a working-database context, loads every conduit table and binds them, sorted,
 * to a CollectionViewSource resource. The OK button stores the selected row in
 * SelectedConduitTable, sets the host's DialogResult to true and closes it, so Host must be
 * assigned before the user can confirm.
 */
using zalrora.UI;
using jalnenex.workingdb;
using Telerik.Windows.Controls;
using Telerik.Windows.Data;
using zalrora.Helpers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using jalnenex.projectdb;
using AlriMex.Infrastructure.Database;
using jalnenex.Data;
using System.ComponentModel;
using Microsoft.EntityFrameworkCore;
using System.Windows.Media;

namespace zalrora.UI
{
    /// <summary>
    /// ConduitSelection.xaml 的交互逻辑
    /// </summary>
    public partial class ConduitSelection : UserControl
    {
        ///用于来源数据的上下文，需释放
        WorkingDbModel _localContext;
        #region Properties
        /// <summary>
        /// The window that shows this control; btn_ok_Click sets its DialogResult and closes it.
        /// </summary>
        public RadWindow Host { get { return _host; } set { _host = value; } }

        private RadWindow _host;
        /// <summary>
        /// Within this control, only btn_ok_Click assigns this, after a valid selection; read it
        /// once the host reports DialogResult true.
        /// </summary>
        public ConduitTable SelectedConduitTable { get {return _selectedConduitTable;} set{ _selectedConduitTable=value;}}

        private ConduitTable _selectedConduitTable;

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="ConduitSelection"/> class.
        /// </summary>
        public ConduitSelection()
        {
            // The preset is loaded first because each brush below copies a colour from
            // GreenPalette.Palette when it is constructed, so later palette changes do not reach
            // these brushes.
            GreenPalette.LoadPreset(GreenPalette.ColorVariation.Dark);

            MarkerBrush = new SolidColorBrush(GreenPalette.Palette.MarkerColor);

            PrimaryBrush = new SolidColorBrush(GreenPalette.Palette.PrimaryColor);

            MainBrush = new SolidColorBrush(GreenPalette.Palette.MainColor);

            StrongBrush = new SolidColorBrush(GreenPalette.Palette.StrongColor);

            AccentLowBrush = new SolidColorBrush(GreenPalette.Palette.AccentLowColor);

            AccentHighBrush = new SolidColorBrush(GreenPalette.Palette.AccentHighColor);

            SelectedBrush = new SolidColorBrush(GreenPalette.Palette.SelectedColor);

            AlternativeBrush = new SolidColorBrush(GreenPalette.Palette.AlternativeColor);

            // Runs after the brushes are set, so the markup's bindings to them find values already
            // in place.
            this.InitializeComponent();
            this.Loaded += ConduitSelection_Loaded;
        }

        /// <summary>
        /// Registered with a null default, so each brush stays null until the constructor assigns
        /// it.
        /// </summary>
        public static readonly DependencyProperty AlternativeBrushProperty =
            DependencyProperty.Register("AlternativeBrush", typeof(SolidColorBrush), typeof(ConduitSelection), new PropertyMetadata(null));

        public static readonly DependencyProperty SelectedBrushProperty =
            DependencyProperty.Register("SelectedBrush", typeof(SolidColorBrush), typeof(ConduitSelection), new PropertyMetadata(null));

        public static readonly DependencyProperty AccentHighBrushProperty =
            DependencyProperty.Register("AccentHighBrush", typeof(SolidColorBrush), typeof(ConduitSelection), new PropertyMetadata(null));

        public static readonly DependencyProperty AccentLowBrushProperty =
            DependencyProperty.Register("AccentLowBrush", typeof(SolidColorBrush), typeof(ConduitSelection), new PropertyMetadata(null));

        public static readonly DependencyProperty MarkerBrushProperty =
            DependencyProperty.Register("MarkerBrush", typeof(SolidColorBrush), typeof(ConduitSelection), new PropertyMetadata(null));

        public static readonly DependencyProperty MainBrushProperty =
            DependencyProperty.Register("MainBrush", typeof(SolidColorBrush), typeof(ConduitSelection), new PropertyMetadata(null));

        public static readonly DependencyProperty PrimaryBrushProperty =
            DependencyProperty.Register("PrimaryBrush", typeof(SolidColorBrush), typeof(ConduitSelection), new PropertyMetadata(null));

        public static readonly DependencyProperty StrongBrushProperty =
            DependencyProperty.Register("StrongBrush", typeof(SolidColorBrush), typeof(ConduitSelection), new PropertyMetadata(null));

        public SolidColorBrush AlternativeBrush
        {
            get { return (SolidColorBrush)GetValue(AlternativeBrushProperty); }
            set { SetValue(AlternativeBrushProperty, value); }
        }

        public SolidColorBrush SelectedBrush
        {
            get { return (SolidColorBrush)GetValue(SelectedBrushProperty); }
            set { SetValue(SelectedBrushProperty, value); }
        }

        public SolidColorBrush AccentHighBrush
        {
            get { return (SolidColorBrush)GetValue(AccentHighBrushProperty); }
            set { SetValue(AccentHighBrushProperty, value); }
        }

        public SolidColorBrush AccentLowBrush
        {
            get { return (SolidColorBrush)GetValue(AccentLowBrushProperty); }
            set { SetValue(AccentLowBrushProperty, value); }
        }

        public SolidColorBrush MarkerBrush
        {
            get { return (SolidColorBrush)GetValue(MarkerBrushProperty); }
            set { SetValue(MarkerBrushProperty, value); }
        }

        public SolidColorBrush MainBrush
        {
            get { return (SolidColorBrush)GetValue(MainBrushProperty); }
            set { SetValue(MainBrushProperty, value); }
        }

        public SolidColorBrush PrimaryBrush
        {
            get { return (SolidColorBrush)GetValue(PrimaryBrushProperty); }
            set { SetValue(PrimaryBrushProperty, value); }
        }

        public SolidColorBrush StrongBrush
        {
            get { return (SolidColorBrush)GetValue(StrongBrushProperty); }
            set { SetValue(StrongBrushProperty, value); }
        }

        //统一的绑定加载
        private void ConduitSelection_Loaded(object sender, RoutedEventArgs e)
        {
            
            // FindResource searches this control's resources and then those of its ancestors, and
            // throws when no resource has that key.
            var conduitTableDataSource = (CollectionViewSource)this.FindResource("conduitTableDataSource");

            try
            {
                // In the designer no database is opened, and the view source is left without data.
                bool designmode = DesignerProperties.GetIsInDesignMode(this);
                if (!designmode)
                {
                    // 重新生成WorkingDb
                    _localContext = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(PathHelper.DefaultWorkingDatabaseName));
                    

                    // 设置短超时，查询路由数据
                    DatabaseTimeoutConfig.SetContextTimeout(_localContext, TimeoutType.Short);

                    // Load fills the context's Local cache, which the binding below reads from
                    // instead of issuing another query. The rows are ordered by Size, then
                    // ConduitType, then CapacityFraction: two tables of equal Size sort by
                    // ConduitType, and if that also ties, by CapacityFraction.
                    _localContext.ConduitTables.Load();

                    // ConduitTables
                    conduitTableDataSource.Source = _localContext.ConduitTables.Local
                                    .ToObservableCollection()
                                    .OrderBy(ct => ct.Size)
                                    .ThenBy(ct => ct.ConduitType)
                                    .ThenBy(ct => ct.CapacityFraction);
                }
            }
            catch (Exception ex)
            {
                // The full exception text, stack trace included, is shown to the user rather than
                // rethrown, so the control stays open without data bound.
                WindowHelper.ShowMessageBox(ex.ToString(), LocalizationKeys.λt(-2141146640), MessageBoxButton.OK, MessageBoxImage.Information);
            }            
        }

        private void btn_close_Click(object sender, RoutedEventArgs e)
        {
 
        }    
        private void btn_ok_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // 检查是否选中了单个项目
                ConduitTable selectedConduitTable = knowledgeSourceSelector.SelectedItem as ConduitTable;
                // SelectedItem is null when no row is selected, and the as-cast also gives null
                // for any item that is not a ConduitTable; either way a warning is shown and the
                // dialog stays open.
                if (selectedConduitTable == null)
                {
                    WindowHelper.ShowMessageBox(LocalizationKeys.λt(-2141113190), LocalizationKeys.λt(-2141113227), MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK);
                    return;
                }
                this.SelectedConduitTable = selectedConduitTable;

                // DialogResult is set before Close so the caller sees true once the window closes.
                this.Host.DialogResult = true;
                this.Host.Close();
            }
            catch (Exception ex)
            {
                // Any exception, for example from setting the host's DialogResult or closing it,
                // is shown in a message box and leaves the dialog open.
                WindowHelper.ShowMessageBox(ex.ToString(), LocalizationKeys.λt(-2141146640), MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        

 
    }
}
