namespace Elrinex.Desktop.Common.Helpers;

/// <summary>
/// The <c>api-version</c> query value of each backend call, keyed by the name of the method that makes it.
/// </summary>
public static class ApiVersionHelper
{
    private const string DefaultApiVersion = "1.0";

    private static readonly Dictionary<string, string> ApiVersions = new()
    {
        // Agents
        { "IsAgentActivatedAsync", "1.0" },
        { "AutoActivateAsync", "1.0" },
        { "ActivateKeyAsync", "1.0" },
        { "ReactivateTokensAsync", "1.0" },
        { "DeactivateAsync", "1.0" },
        { "UpdatePreferencesAsync", "1.0" },
        { "HeartbeatAsync", "1.0" },
        { "UpdateCompatibilityReportAsync", "1.0" },
        // Installers
        { "VerifyInstallerIdAndGetSettingsAsync", "1.0" },
        // General, feedback, app updates, survey
        { "FetchChecklist", "1.0" },
        { "SubmitFeedbackAsync", "1.0" },
        { "SubmitVersionDetailsRequest", "1.0" },
        { "GetSurveyQuestionsResponseAsync", "1.0" },
        { "SubmitSurveyAsync", "1.0" },
        { "SkipSurveyAsync", "1.0" }
    };

    public static string GetApiVersion(this string methodName)
    {
        return ApiVersions.TryGetValue(methodName, out var apiVersion) ? apiVersion : DefaultApiVersion;
    }
}
