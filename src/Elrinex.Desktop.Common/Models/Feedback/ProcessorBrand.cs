namespace Elrinex.Desktop.Common.Models.Feedback;

/// <summary>
/// CPU vendor of the machine.
/// </summary>
public enum ProcessorBrand
{
    /// <summary>
    /// As the zero value, this is what an undetected vendor defaults to.
    /// </summary>
    Unknown,
    Intel,
    AMD
}
