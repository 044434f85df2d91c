namespace Elrinex.Desktop.Common.Services;

/// <summary>
/// Application Insights settings shared by the service, the updater and the app.
/// </summary>
public static class AppInsightsConfig
{
    /// <summary>
    /// Ingestion endpoint that <c>AppInsightsClient</c> posts <c>/v2/track</c> to.
    /// </summary>
    public static string AppInsightsApiUrl => "https://appinsights.example/";

    /// <summary>
    /// Supplied by the maker's release build (instrumentation key and ingestion endpoint); empty in this tree.
    /// </summary>
    public static string AppInsightsConnectionString => string.Empty;

    /// <summary>
    /// The service, the updater and the app share these limits, so changing one alters buffering in
    /// all three. The storage limit is 2 * 1024 * 1024 = 2,097,152 bytes.
    /// </summary>
    public static int AppInsightsMaxTelemetryBufferCapacity => 1;

    public static int AppInsightsMaxTransmissionBufferCapacity => 10;

    /// <summary>
    /// 2 MB.
    /// </summary>
    public static int AppInsightsMaxTransmissionStorageCapacity => 2 * 1024 * 1024;
}
