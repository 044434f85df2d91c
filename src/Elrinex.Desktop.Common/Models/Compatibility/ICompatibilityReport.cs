/*
 * Read-only view of a check's outcome; only DisplayIndex can be set after creation.
 */
namespace Elrinex.Desktop.Common.Models.Compatibility;

public interface ICompatibilityReport
{
    CompatibilityState CompatibilityState { get; }

    CompatibilityCategory CompatibilityCategory { get; }

    string CurrentValue { get; }

    string DisplayIndex { get; set; }

    DateTime LastCheckTimeUtc { get; }
}
