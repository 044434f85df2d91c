/*
 * Contract for storing the last online and last offline activation times in UTC, with a reset for
 * the offline time and a CanOfflineActivate flag.
 */
using System;

namespace Elrinex.Desktop.Common.Services
{
    public interface IOfflineActivationCachingService
    {
        bool CanOfflineActivate { get; set; }
        DateTime LoadLastOnlineActivationTimestampUtc();
        void SaveLastOnlineActivationTimestamp(DateTime timestampUtc);
        DateTime LoadLastOfflineActivationTimestampUtc();
        void SaveLastOfflineActivationTimestamp(DateTime timestampUtc);
        void ResetLastOfflineActivationTimestamp();
    }
}
