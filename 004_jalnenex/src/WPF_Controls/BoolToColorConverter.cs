/*
 * Maps a bound boolean to a brush: true gives red, while false, null and any value that is not a
 * boxed bool give green.
 */
using System;
using System.Windows.Data;
using System.Globalization;

namespace jalnenex.WPF_Controls
{
    public class BoolToColorConverter : IValueConverter
    {//== BoolToColorConverter =====================================================
        /// <summary>
        /// Instantiates a new instance of the BoolToColorConverter type.
        /// </summary>
        public BoolToColorConverter( )
        {
        }



#region Methods

        public object Convert( object value, Type targetType, object parameter, CultureInfo culture )
        {//== Convert ===========================================================
            try
            {
                // Null is checked first because unboxing null to bool throws, and it shares the
                // colour of false.
                if( value == null ) return System.Windows.Media.Brushes.Green;
                // Unboxing needs an exact boxed bool, so a string "true" or an int 1 throws here
                // and ends up green in the catch.
                if( (bool)value ) return System.Windows.Media.Brushes.Red;
                return System.Windows.Media.Brushes.Green;
            }//== try ==============================================================
            catch
            {
                // Any failed conversion shows green, the same as false.
                return System.Windows.Media.Brushes.Green;
            }//== catch =============================================================
        }//== Convert ==========================================================



        public object ConvertBack( object value, Type targetType, object parameter, CultureInfo culture )
        {//== ConvertBack =======================================================
            return 0;
        }//== ConvertBack ======================================================

#endregion
    }//== BoolToColorConverter =============================================
}
