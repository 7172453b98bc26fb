/*
 * Checks project FPS text by parsing it as a Byte, so only 0 to 255 can pass, and then against the
 * inclusive MinFps to MaxFps range.
 */
using System;
using System.Globalization;
using System.Windows.Controls;

namespace LFSRecord2.View.Validators
{
	public class ProjectFpsValidationRule : ValidationRule
	{
		public int MinFps
		{
			get;
			set;
		}

		public int MaxFps
		{
			get;
			set;
		}

		public override ValidationResult Validate(object value, CultureInfo cultureInfo)
		{
			Byte input;
			
			// Negative or over-255 text fails here, e.g. "300" gives "Not a number.".
			if (!Byte.TryParse((string)value, out input))
			{
				return new ValidationResult(false, "Not a number.");
			}

			if (input < this.MinFps || input > this.MaxFps)
			{
				string message = string.Format(CultureInfo.InvariantCulture, "Project FPS must be between {0} and {1}.", 
											   this.MinFps, this.MaxFps);
				return new ValidationResult(false, message);
			}

			return new ValidationResult(true, null);
		}
	}

}
