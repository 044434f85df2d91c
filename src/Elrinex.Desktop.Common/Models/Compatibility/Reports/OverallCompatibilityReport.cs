namespace Elrinex.Desktop.Common.Models.Compatibility.Reports;

/// <summary>
/// The machine's compatibility report sent to the backend (PATCH /api/agents/{id}/icp).
/// Each report is keyed by its type name, as CompatibilityService keys them.
/// </summary>
public class OverallCompatibilityReport
{
    public OverallCompatibilityReport(ICollection<ICompatibilityReport> reports, CompatibilityState overallState, string machineName, bool? isAutomatedCheck)
    {
        foreach (var report in reports)
        {
            // This assigns through the indexer rather than calling Add, so two reports of the same
            // runtime type keep only the last one and throw no duplicate-key exception.
            Reports[report.GetType().Name] = report;
        }

        OverallState = overallState;
        MachineName = machineName;
        IsAutomatedCheck = isAutomatedCheck;
    }

    public IDictionary<string, ICompatibilityReport> Reports { get; } = new Dictionary<string, ICompatibilityReport>();

    public CompatibilityState OverallState { get; }

    public string MachineName { get; }

    public bool? IsAutomatedCheck { get; }
}
