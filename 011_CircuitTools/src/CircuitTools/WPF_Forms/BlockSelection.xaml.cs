/*
 * Lets the user pick a block definition from the active AutoCAD drawing, with a preview, and hands
 * its name back through SelectedBlockName. On load, the block table is read under a document lock
 * and a transaction. Records that are external references, overlays or layouts are dropped, and
 * the remaining names are bound to blockList in sorted order. Each selection change calls
 * UpdatePreview, which draws the chosen block in blockPreview. Select or double-click sets the
 * name and DialogResult true; cancel clears the name and returns false.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using zalrora.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;

namespace CircuitTools.WPF_Forms
{
    public partial class BlockSelection : Window
    {
        private string selectedBlockName;

        /// <summary>
        /// The value stays null unless the user confirms a selection, so callers should read it
        /// only when ShowDialog returns true.
        /// </summary>
        public string SelectedBlockName
        {
            get => selectedBlockName;
            set => selectedBlockName = value;
        }

        public BlockSelection()
        {
            InitializeComponent();
            SourceInitialized += Window_SourceInitialized;
        }

        /// <summary>
        /// Pencere Açılırken çalışacak olan fonksiyon. BlockSelection Window ile beraber ana autocad çiziminin bloklarını
        /// gösterir.
        /// </summary>
        private void Window_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                if (System.ComponentModel.DesignerProperties.GetIsInDesignMode(this))
                    return;

                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // Key and value are both the block name. UpdatePreview casts SelectedItem back to
                // this pair type.
                var blocks = new Dictionary<string, string>();
                if (doc != null)
                {
                    Database db = doc.Database;
                    // The document lock is held for the whole transaction so the drawing database
                    // can be read from this window.
                    using (var dl = doc.LockDocument())
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        try
                        {
                            var blockTable = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                            if (blockTable != null)
                            {
                                foreach (ObjectId en in blockTable)
                                {
                                    var record = tr.GetObject(en, OpenMode.ForRead) as BlockTableRecord;
                                    // Only ordinary block definitions are kept; blocks from
                                    // referenced drawings and layout blocks are left out.
                                    if (record != null && !record.IsFromExternalReference && !record.IsFromOverlayReference &&
                                        !record.IsLayout)
                                    {
                                            blocks.Add(record.Name, record.Name);
                                    }
                                }
                            }
                            tr.Commit();
                        }
                        catch
                        {
                            // On failure, the transaction is aborted and the list shows whatever
                            // names were collected before the error.
                            tr.Abort();
                        }
                    }
                    blockList.ItemsSource = blocks.OrderBy(a => a.Value);
                    // The preview is attached before any item is selected, so this first
                    // UpdatePreview call has no selection and draws nothing.
                    blockPreview.Attach(doc, db);
                    UpdatePreview();
                }
                // The handler is hooked only after the list is filled, so setting SelectedIndex to
                // 0 below raises SelectionChanged and previews the first block alphabetically. If
                // there is no document, the list stays empty and nothing is selected.
                blockList.SelectionChanged += BlockList_SelectionChanged;
                if (blockList.Items.Count > 0)
                {
                    blockList.SelectedIndex = 0;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Bloklar dosyasından gelen blok seçildiğinde, blok önizleme chartını açar.
        /// </summary>
        private void BlockList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            UpdatePreview();
        }

        /// <summary>
        /// Bloklar dosyasından gelen blok seçildiğinde, blok önizleme chartını açar.
        /// </summary>
        private void UpdatePreview()
        {
            try
            {
                if (System.ComponentModel.DesignerProperties.GetIsInDesignMode(this))
                    return;

                if (blockList.SelectedItem != null)
                {
                    // This cast only works while the ItemsSource holds KeyValuePair<string,
                    // string> items.
                    var selected = (KeyValuePair<string, string>)blockList.SelectedItem;
                    // The database is taken from the active document again at each call rather
                    // than kept from load.
                    Database database = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;
                    blockPreview.ShowBlock(database, selected.Value);
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Window kapandığındaki sonlanma fonksiyonu.
        /// </summary>
        private void CancelButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            SelectedBlockName = null;
            DialogResult = false;
        }

        /// <summary>
        /// Seçil block fonk.
        /// </summary>
        private void SelectButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (blockList.SelectedItem != null)
            {
                SelectedBlockName = blockList.SelectedValue.ToString();
                DialogResult = true;
            }
            else
            {
                // With nothing selected, the window stays open and shows a looked-up warning.
                WindowHelper.ShowMessageBox(StringLookup.LookupString(735088827), StringLookup.LookupString(735088786), MessageBoxButton.OK);
            }
        }

        /// <summary>
        /// Blocklist çift tıklandığında seçili bloğu seçer ve pencereyi kapatır.
        /// </summary>
        private void BlockList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Unlike the Select button, a double-click with no selection does nothing and shows no
            // message.
            if (blockList.SelectedItem != null)
            {
                SelectedBlockName = blockList.SelectedValue.ToString();
                DialogResult = true;
            }
        }

        private void Window_SourceInitialized(object sender, System.EventArgs e)
        {
            WindowHelper.DisableMinimize(this);
        }
    }
}
