/*
 * Converts a bool to Visibility in reverse: true gives Collapsed, while false, null or a non-bool
 * value gives Visible.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace jalnenex.master.Converters
{
	public class BoolToCollapsedConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			try
			{
				if ( value == null )
				{
					return Visibility.Visible;
				}

				// A non-bool value makes this cast throw, and the catch returns Visible.
				var originalValue = (bool)value;

				if ( originalValue )
				{
					return Visibility.Collapsed;
				}

				return Visibility.Visible;
			}
			catch
			{
				return Visibility.Visible;
			}
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return 0;
		}
	}
}
