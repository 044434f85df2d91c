/*
 * Telemetry envelope with a name, a time string, a key, string tags and a Data body. Tags and Data
 * start non-null.
 */
namespace Elrinex.Desktop.Common.Models.Installer;

public class AppInsightsPayload
{
    public string Name { get; set; } = string.Empty;
    public string Time { get; set; } = string.Empty;
    public string IKey { get; set; } = string.Empty;
    public Dictionary<string, string> Tags { get; set; } = new Dictionary<string, string>();
    public Data Data { get; set; } = new Data();
}
