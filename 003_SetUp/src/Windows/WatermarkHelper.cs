/*
 * Converts two bound values into a WPF Visibility: Collapsed when both are bools and the first is
 * false, and Visible in every other case. Converting back is not supported and throws.
 */
using System;
using System.Windows.Data;
using System.Globalization;
using System.Windows;

namespace SetUp.Windows
{
    class WaterMarkHelper : IMultiValueConverter
    {
        #region IMultiValueConverter Members

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            bool found = false;
            // Any non-bool value, such as an unset binding, skips to the Visible result.
            if ((values[0] is bool) && (values[1] is bool))
            {
                bool isPassword = (bool)values[0];
                bool hasText = (bool)values[1];
                if (!isPassword)
                {
                    found = true;
                }
            
            if (found)
            {
                return Visibility.Collapsed;
            }

        }

return Visibility.Visible;

}

public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
{
throw new NotSupportedException();
}

#endregion
} // end of class WaterMarkHelper
}
