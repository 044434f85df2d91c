namespace Elrinex.Desktop.Common.Messages;

/// <summary>
/// Represents an error that occurred in the audio pipeline.
/// </summary>
/// <param name="Message">The error message.</param>
public record AudioPipelineErrorMessage(string Message);
