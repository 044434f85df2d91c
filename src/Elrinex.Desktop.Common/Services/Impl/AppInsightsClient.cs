/*
 * Provides two Application Insights helpers: an HTTP client preset with the configured API base
 * URL, a 30-second timeout and a JSON Accept header, and a telemetry processor that limits how
 * many bytes of telemetry are passed on each day. The processor sits in a processor chain. It
 * measures each item as UTF-8 JSON and adds it to a running total under a lock. It forwards the
 * item to the next processor only while that total stays within the configured capacity.
 */
using System;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Extensibility;
using Elrinex.Desktop.Common.Helpers;
using Serilog;
using System.Net.Http;
using System.Text.Json;

namespace Elrinex.Desktop.Common.Services.Impl
{
    public class AppInsightsClient : RestApiClientBase
    {
        public AppInsightsClient(IUserContextService userContext, ILogger logger) 
        {
            Context = userContext;
            Logger = logger;
            Client = new HttpClient()
            {
                BaseAddress = new System.Uri(AppInsightsConfig.AppInsightsApiUrl),
                Timeout = System.TimeSpan.FromSeconds(30)
            };
            Client.DefaultRequestHeaders.Add("Accept", "application/json");
        }
        public override HttpClient Client { get; init; }
        public override ILogger Logger { get; init; }
        public override IUserContextService Context { get; init; }
    }

    public class AppInsightsProcessor : ITelemetryProcessor
    {
        private Microsoft.ApplicationInsights.Extensibility.ITelemetryProcessor NextProcess { get; set; }

        public long TotalSize { get; private set; }

        /// <summary>
        /// Start of the next day; an item stamped at or after it resets the running total to zero.
        /// </summary>
        private DateTime _nextRolloverTime;

        private readonly object _lock = new();

        public AppInsightsProcessor(ITelemetryProcessor nextProcess) 
        {
            NextProcess = nextProcess;
            TotalSize = 0;
            _nextRolloverTime = DateTime.UtcNow.Date.AddDays(1);
        }

        public void Process(Microsoft.ApplicationInsights.Channel.ITelemetry item)
        {
            string serializedItem = JsonSerializer.Serialize(item);
            long itemSize = System.Text.Encoding.UTF8.GetByteCount(serializedItem);

            bool isWithinCapacity;
            lock (_lock)
            {
                if (item.Timestamp >= _nextRolloverTime)
                {
                    TotalSize = 0;
                    _nextRolloverTime = item.Timestamp.Date.AddDays(1);
                }

                TotalSize += itemSize;
                // Rejected items still count toward TotalSize. For example, with a capacity of
                // 1000 and a total of 900, a 150-byte item brings the total to 1050 and is not
                // forwarded.
                isWithinCapacity = TotalSize <= AppInsightsMaxTransmissionStorageCapacity;
            }

            if (isWithinCapacity)
                NextProcess?.Process(item);
        }

        private static int AppInsightsMaxTransmissionStorageCapacity => AppInsightsConfig.AppInsightsMaxTransmissionStorageCapacity;
    }
}
