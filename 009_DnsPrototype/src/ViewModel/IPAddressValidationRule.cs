/*
 * Validates a bound value as an IP address, using the same IPUtility.IsIP check that gates the
 * start command.
 */
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Data;
using ValidationResult = System.Windows.Controls.ValidationResult;

namespace DnsPrototype.ViewModel
{
	internal class IPAddressValidationRule : ValidationRule
	{
		public IPAddressValidationRule()
		{
		}

		public override ValidationResult Validate(object value, CultureInfo cultureInfo)
		{
			try
			{
				// Any exception while reading the value, including an unsupported input type,
				// becomes a generic invalid result instead of propagating.
				string input = GetBoundString(value);
				if (Torvabex.DNS.Lib.DnsCore.Net.IPUtility.IsIP(input))
				{
					return ValidationResult.ValidResult;
				}
				return new ValidationResult(false, "The value '" + input + "' is not a invalid IP address");
			}
			catch
			{
				return new ValidationResult(false, "The value is invalid");
			}
		}

		private string GetBoundString(object value)
		{
			if (value is BindingExpression)
			{
				BindingExpression be = (BindingExpression)value;
				object dataitem = be.DataItem;
				// The path is looked up as a single property name on the data item; a dotted or
				// indexed path finds no property and throws, which Validate catches.
				string property = be.ParentBinding.Path.Path;
				return (string)dataitem.GetType().GetProperty(property).GetValue(dataitem, null);
			}
			if (value is string)
			{
				return (string)value;
			}
			throw new TypeLoadException();
		}
	}
}
