/*
 * Maps a bool or bool? to Visible or Collapsed for WPF bindings, and maps back. An optional string
 * parameter inverts the mapping in both directions when it parses as true.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Cyvanix.Client.Win.Converters
{
    [ValueConversion(typeof(bool), typeof(Visibility))]
    public class BoolToVisibilityConverter : IValueConverter
    {
        /// <summary>
        /// Null returns Collapsed before the invert step, so "True" cannot make a null value
        /// visible. The parameter goes through bool.Parse, which throws for anything but "True" or
        /// "False" in any casing.
        /// </summary>
        public Object Convert(Object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
        {

            // Stays false for any non-null value of another type, so such input gives Collapsed,
            // or Visible when inverted.
            bool original = false;

            // empty value
            if (value == null) return Visibility.Collapsed;

            // bool
            if (value is bool)
                original = (bool)value;
            // bool?
            else if (value is bool?)
                original = ((bool?)value).GetValueOrDefault();

            // invert
            if (parameter != null && bool.Parse((String)parameter))
                original = !original;

            // result
            return original ? Visibility.Visible : Visibility.Collapsed;

        }
        /// <summary>
        /// Only Visibility.Visible counts as true; Hidden, Collapsed and non-Visibility values give
        /// false before the invert.
        /// </summary>
        public Object ConvertBack(Object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
        {

            // value
            bool result = ((value is Visibility) && ((Visibility)value) == Visibility.Visible);

            // invert
            if (parameter != null && bool.Parse((String)parameter))
                result = !result;

            // result
            return result;

        }
    }
}
