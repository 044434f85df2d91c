/*
 * A setting of name, user name and nullable value. Its Clone is a shallow MemberwiseClone, which
 * shares only immutable strings.
 */
namespace Elrinex.Packages.Desktop.Shared.Models
{
	public class Setting : Interfaces.ICloneable<Setting>
	{
		public string Name { get; set; } = string.Empty;

		public string UserName { get; set; } = string.Empty;

		public string? Value { get; set; }

		public Setting Clone()
		{
			return (Setting)MemberwiseClone();
		}
	}
}
