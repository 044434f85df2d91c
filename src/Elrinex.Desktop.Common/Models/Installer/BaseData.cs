/*
 * Named, versioned record whose string key-value properties start as an empty dictionary.
 */
namespace Elrinex.Desktop.Common.Models.Installer;

public class BaseData
{
    public int Ver { get; set; }
    public string Name { get; set; } = string.Empty;
    public Dictionary<string, string> Properties { get; set; } = new Dictionary<string, string>();
}
