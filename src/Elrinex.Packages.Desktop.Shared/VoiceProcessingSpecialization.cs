/*
 * Three specializations, written to JSON as their names, not numbers.
 */
using System.Text.Json.Serialization;

namespace Elrinex.Packages.Desktop.Shared
{
	[JsonConverter(typeof(JsonStringEnumConverter))]
	public enum VoiceProcessingSpecialization
	{
		VE,
		PHL,
		IND
	}
}
