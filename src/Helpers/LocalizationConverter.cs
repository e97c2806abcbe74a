/*
 * Turns a bound string id into its localized text. Non-string values, and ids with no localized
 * text, pass through unchanged, and converting back always yields null.
 */
using System;
using System.Globalization;
using System.Resources;
using System.Text;
using System.Windows.Data;

namespace MelraVik.Helpers
{
    public class LocalizationConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string stringId = value as string;

            if (stringId != null)
            {
                stringId = LocalizationHelper.Instance.GetString(stringId);
            }

            return !string.IsNullOrEmpty(stringId) ? stringId : value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
