/*
 * Declares the deployment environments and the Application Insights settings: storage directory,
 * connection string, three buffer and storage capacities, and the current environment.
 */
namespace Elrinex.Desktop.Common.Services
{
    public enum ProductEnvironment
    {
        Prod,
        Uat,
        Staging,
        Dev,
        Pr
    }

    public interface ITelemetrySettings
    {
        string AppInsightsStorageDir { get; }
        string AppInsightsConnectionString { get; }

        int AppInsightsMaxTelemetryBufferCapacity { get; }
        int AppInsightsMaxTransmissionBufferCapacity { get; }
        int AppInsightsMaxTransmissionStorageCapacity { get; }
        ProductEnvironment ProductEnvironment { get; }
    }
}
