/*
 * Writes log markers showing the milliseconds elapsed since this service was created, starting
 * with a marker for its own construction.
 */
using System.Diagnostics;
using Serilog;

namespace Elrinex.Desktop.Common.Services.Impl
{
    public class AppTimingService : IAppTimingService
    {
        readonly ILogger _logger;
        /// <summary>
        /// Started when the service is constructed and never reset.
        /// </summary>
        Stopwatch _stopwatch = Stopwatch.StartNew();
        public AppTimingService(ILogger logger) 
        { 
            _logger = logger;
            LogMarker(nameof(AppTimingService) + "() Service creation complete.");
        }

        public void LogMarker(string metadata)
        {
            _logger.Information($"AppTimingService() -> ({metadata}  [ {_stopwatch.ElapsedMilliseconds} ms ]");
        }
    }
}
