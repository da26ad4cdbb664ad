/*
 * WPF validation rule that accepts only ASCII letters, digits, underscore and dot, and takes its
 * error text from application resources.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using System.Windows;

namespace DotNetAgent.SettingsUI.Validation
{
    public class KeyValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            // A null value converts to an empty string, which the * quantifier accepts as valid.
            var keyValue = Convert.ToString(value);
            Regex regex = new Regex("^[a-zA-Z0-9_.]*$");
            bool isValid = regex.IsMatch(keyValue);

            if (!isValid) return new ValidationResult(false,Convert.ToString(Application.Current.Resources["AlphaNumericErrorMessage"]));
            return new ValidationResult(true, null);
        }
    }
}
