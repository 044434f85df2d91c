/*
 * Validates every public instance property of a derived settings class against its DataAnnotations
 * attributes, collecting failures in a per-instance map keyed by property name. IsValid and
 * Validate both clear and rebuild that map. PrintErrors formats whatever the last run left behind.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Elrinex.Packages.Desktop.Shared.Models
{
	public abstract class SettingsBase
	{
		private readonly Dictionary<string, string?> _errors = new Dictionary<string, string?>();

		public virtual bool IsValid()
		{
			Validate(silent: true);
			// Validation here is silent, so IsValid reports failures through its result and never
			// throws them.
			return _errors.Count == 0;
		}

		public virtual void Validate(bool silent = false)
		{
			_errors.Clear();
			foreach (PropertyInfo property in GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
			{
				ValidateProperty(property);
			}

			if (_errors.Count > 0 && !silent)
			{
				// Throws only after every property has been checked, so the message lists all
				// failures.
				throw new ValidationException(PrintErrors());
			}
		}

		public string PrintErrors()
		{
			StringBuilder stringBuilder = new StringBuilder();
			foreach (KeyValuePair<string, string?> error in _errors)
			{
				stringBuilder.AppendLine($"{error.Key} : {error.Value}");
			}

			return stringBuilder.ToString();
		}

		private void ValidateProperty(PropertyInfo pi)
		{
			List<ValidationResult> results = new List<ValidationResult>(1);
			ValidationContext validationContext = new ValidationContext(this, null, null);
			validationContext.MemberName = pi.Name;
			if (!Validator.TryValidateProperty(pi.GetValue(this), validationContext, results))
			{
				// Keeps only the first error message for each property.
				_errors[pi.Name] = results.First().ErrorMessage;
			}
			else if (_errors.ContainsKey(pi.Name))
			{
				_errors.Remove(pi.Name);
			}
		}
	}
}
