using Elrinex.Desktop.Common.Models.Compatibility;

namespace Elrinex.Desktop.Common.Messages;

/// <summary>
/// Reports the audio session to the app for its compatibility evaluation.
/// </summary>
/// <param name="Report">The report to send.</param>
public sealed record AudioSessionAppReportMessage(ICompatibilityReport Report);
