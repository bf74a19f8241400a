/*
 * Turns a bound row count into a Visibility so an element shows only while the source has no rows:
 * null or 0 gives Visible, and any other int gives Collapsed.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Globalization;

namespace jalnenex.WPF_Controls
{
    // ---------------------------------------------------------------------
    // Simple value converter to display an item if itemsource has no rows
    // ---------------------------------------------------------------------
    public class ItemSourceHasRowsToVisibilityConverter : IValueConverter
    {//== ItemSourceHasRowsToVisibilityConverter ============================
        /// <summary>
        /// Instantiates a new instance of the ItemSourceHasRowsToVisibilityConverter type.
        /// </summary>
        public ItemSourceHasRowsToVisibilityConverter( )
        {
        }



#region Methods

        public object Convert( object value, Type targetType, object parameter, CultureInfo culture )
        {//== Convert ===========================================================
            try
            {
                // A missing count is treated as empty, so the element shows.
                if( value == null ) return Visibility.Visible;
                // Unboxing needs an exact boxed int: 5 or -1 gives Collapsed, while a boxed long 0
                // throws here instead of matching.
                if( (int)value == 0 ) return Visibility.Visible;
                return Visibility.Collapsed;
            }//== try ==============================================================
            catch
            {
                // Unlike null, a value of the wrong type hides the element.
                return Visibility.Collapsed;
            }//== catch =============================================================
        }//== Convert ==========================================================



        public object ConvertBack( object value, Type targetType, object parameter, CultureInfo culture )
        {//== ConvertBack =======================================================
            return 0;
        }//== ConvertBack ======================================================

#endregion
    }//== ItemSourceHasRowsToVisibilityConverter ===========================
}
