using jalnenex.master.Enums;
using jalnenex.master.Classes;
using System;
using System.Linq;
using System.Windows.Data;

namespace jalnenex.Converters
{
    /// <summary>
    /// Converts the type of connection the user selects.
    /// </summary>
    [ValueConversion(typeof(ConnectionTypeEnum), typeof(ConnectionType))]
    public class ConnectionTypeConverter : IValueConverter
    {
        /// <summary>
        /// Converts from a ConnectionTypeEnum value to a ConnectionType object.
        /// </summary>
        /// <param name="value">The ConnectionTypeEnum value to convert to a ConnectionType object.</param>
        /// <param name="targetType">The ConnectionType object.</param>
        /// <param name="parameter">Not used.</param>
        /// <param name="culture">The culture information object.</param>
        /// <returns>A ConnectionType object.</returns>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A value that is not a ConnectionTypeEnum makes the cast throw and lands in the
            // catch.
            try
            {
                // Finds the ConnectionType object that matches the ConnectionTypeEnum value.
                if (value == null)
                {
                    // A null value selects the SQL Server authentication option, so the selector
                    // is never left blank on new data.
                    return ConnectionType.ConnectionTypes.FirstOrDefault(ct => ct.ConnectionTypeId == (int)ConnectionTypeEnum.SqlServerAuth);
                }
                // FirstOrDefault returns null when no option in ConnectionTypes has this id.
                return ConnectionType.ConnectionTypes.FirstOrDefault(ct => ct.ConnectionTypeId == (int)(ConnectionTypeEnum)value);
            }
            catch
            {
                // There was an error, default to SQL Server authentication.
                return ConnectionTypeEnum.SqlServerAuth;
            }
        }

        /// <summary>
        /// Converts from a ConnectionType object to a ConnectionTypeEnum value.
        /// </summary>
        /// <param name="value">The ConnectionType to convert.</param>
        /// <param name="targetType">The ConnectionTypeEnum value type.</param>
        /// <param name="parameter">Not used.</param>
        /// <param name="culture">The culture info object.</param>
        /// <returns>A ConnectionTypeEnum value matching what the user selected.</returns>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Kept as the result whenever the value is null or is not a ConnectionType.
            ConnectionTypeEnum ret = ConnectionTypeEnum.SqlServerAuth;

            try
            {
                // A null value or a failed "as" cast throws NullReferenceException here, which the
                // empty catch swallows, so the SQL Server authentication default is kept.
                ret = (ConnectionTypeEnum)(value as ConnectionType).ConnectionTypeId;
            }
            catch (Exception) { }

            // return the ConnectionTypeEnum value that the user selected
            return ret;
        }
    }
}
