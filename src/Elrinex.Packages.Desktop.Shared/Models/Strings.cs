/*
 * Holds company, product and virtual-audio names, two app names that can be reassigned at run
 * time, and words listed as unsupported input devices.
 */
namespace Elrinex.Packages.Desktop.Shared.Models
{
	public static class Strings
	{
		public const string CompanyName = "Elrinex.ai";

		public const string VadName = "Elrinex Virtual Audio";

		public static string AppName { get; set; } = "Elrinex Accent Translator";


		public static string InternalAppName { get; set; } = "DesktopApp";


		public static readonly string[] UnsupportedInputDevices = new string[] { "array", "webcam", "camera" };
	}
}
