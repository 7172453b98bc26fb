/*
 * Accepts text only when it parses as a whole number between MinPort and MaxPort, both bounds
 * included. Non-numeric text and out-of-range numbers fail with different messages.
 */
using System;
using System.Globalization;
using System.Windows.Controls;

namespace LFSRecord2.View.Validators
{
    public class InSimPortValidationRule : ValidationRule
    {
        public int MinPort { get; set; }
        public int MaxPort { get; set; }

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            int port;
            // The value is cast to string before parsing; TryParse rejects blank text and numbers
            // outside the int range. Example: with MinPort 1000 and MaxPort 2000, "999" fails the
            // range check and "2000" passes.
            if (!Int32.TryParse((String)value, out port))
                return new ValidationResult(false, "Not a whole number.");

            if ((port < MinPort) || (port > MaxPort))
            {
                String errorMessage = String.Format(CultureInfo.InvariantCulture, "Port must be between {0} and {1}.", MinPort, MaxPort);
                return new ValidationResult(false, errorMessage);
            }

            return new ValidationResult(true, null);
        }
    }
}
