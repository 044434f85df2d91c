namespace Elrinex.Desktop.Common.Models.Feedback;

/// <summary>
/// Unlike the other feedback models, Description here defaults to null.
/// </summary>
public class LogFilesSelection
{
	/// <summary>
	/// Description text entered into the feedback form
	/// </summary>
	public string? Description { get; set; }
}
