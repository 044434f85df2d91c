/*
 * User-entered problem report with the user's name, domain and description, plus flags for
 * automation, a system summary and app logs.
 */
namespace Elrinex.Desktop.Common.Models.Feedback;

public class ProblemDetail
{
    public bool IsAutomatedFeedback { get; set; }
    public bool IncludeSystemSummary { get; set; }
    public bool IncludeAppLogs { get; set; }
    public string Username { get; set; } = string.Empty;
    public string UserDomain { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
}
