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
			return _errors.Count == 0;
		}

		public virtual void Validate(bool silent = false)
		{
			_errors.Clear();
			foreach (PropertyInfo item in GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
			{
				ValidateProperty(item);
			}

			if (_errors.Count > 0 && !silent)
			{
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
			List<ValidationResult> list = new List<ValidationResult>(1);
			ValidationContext validationContext = new ValidationContext(this, null, null);
			validationContext.MemberName = pi.Name;
			bool flag = Validator.TryValidateProperty(pi.GetValue(this), validationContext, list);
			if (!flag)
			{
				ValidationResult result = list.First();
				_errors[pi.Name] = result.ErrorMessage;
			}
			else if (_errors.ContainsKey(pi.Name))
			{
				_errors.Remove(pi.Name);
			}
		}
	}
}
