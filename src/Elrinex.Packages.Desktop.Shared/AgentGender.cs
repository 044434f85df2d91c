/*
 * JsonStringEnumConverter serializes the value as its name, such as "Female", rather than as a
 * number.
 */
using System.Text.Json.Serialization;

namespace Elrinex.Packages.Desktop.Shared
{
	[JsonConverter(typeof(JsonStringEnumConverter))]
	public enum AgentGender
	{
		Unknown,
		Female,
		Male
	}
}
