/*
 * Two WPF binding converters between bool and Visibility: one shows the element for true, the
 * other hides it for true. Each has its own fallback when the input is not the expected type.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Quarivio.Models
{
    /// <summary>
    /// Converts boolean value to Visibility.
    /// </summary>
    public class BoolToVisibilityConverter : IValueConverter
    {
        #region Methods

        /// <summary>
        /// Only Visible and Collapsed are produced, never Hidden, so a false value frees the
        /// element's layout space.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool boolValue)
            {
                return boolValue ? Visibility.Visible : Visibility.Collapsed;
            }
            return Visibility.Collapsed;
        }

        /// <summary>
        /// Hidden and Collapsed both read back as false, and any non-Visibility value also gives
        /// false.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is Visibility visibility)
            {
                return visibility == Visibility.Visible;
            }
            return false;
        }

        #endregion
    }

    /// <summary>
    /// Converts boolean value to inverse Visibility.
    /// </summary>
    public class InverseBoolToVisibilityConverter : IValueConverter
    {
        #region Methods

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool boolValue)
            {
                return boolValue ? Visibility.Collapsed : Visibility.Visible;
            }
            // Null or non-bool input shows the element, the opposite default to
            // BoolToVisibilityConverter.
            return Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is Visibility visibility)
            {
                // Only Collapsed reads back as true; a Hidden value gives false.
                return visibility == Visibility.Collapsed;
            }
            return false;
        }

        #endregion
    }
}
