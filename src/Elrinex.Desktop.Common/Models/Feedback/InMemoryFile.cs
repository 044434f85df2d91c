namespace Elrinex.Desktop.Common.Models.Feedback;

/// <summary>
/// A file held in memory, to be packed into the feedback attachment.
/// </summary>
public class InMemoryFile
{
    public string FileName { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to an empty array, so Content is not null unless something assigns null.
    /// </summary>
    public byte[] Content { get; set; } = [];
}
