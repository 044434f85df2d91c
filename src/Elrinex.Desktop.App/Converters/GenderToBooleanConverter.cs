/*
 * Links an AgentGenderDisplayItem to radio buttons whose parameter is a display name, and matches
 * names case-insensitively in both directions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using Elrinex.Desktop.Common.Models;
using Elrinex.Desktop.Common.Models.UI;

namespace Elrinex.Desktop.App.Converters
{
    public class GenderToBooleanConverter : IValueConverter
    {
        /// <summary>
        /// ConvertBack returns items from this fixed male/female list, so the source receives these
        /// instances rather than the one originally bound.
        /// </summary>
        private readonly List<AgentGenderDisplayItem> _genders = new()
        {
            new AgentGenderDisplayItem(AgentGender.Male),
            new AgentGenderDisplayItem(AgentGender.Female)
        };

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null || parameter == null)
                return false;

            var genderName = parameter as string;

            // A non-null value of any other type makes this cast throw.
            return ((AgentGenderDisplayItem)value).DisplayName.Equals(genderName, StringComparison.OrdinalIgnoreCase);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool boolValue && boolValue)
            {
                var genderParam = parameter as string;
                // Single throws unless exactly one display name matches the parameter, so a
                // misspelled parameter fails the first time a button is checked.
                return _genders.Single(item => item.DisplayName.Equals(genderParam, StringComparison.OrdinalIgnoreCase));
            }

            return Binding.DoNothing;
        }
    }
}
