/*
 * Settable UTC clock that gives the current time as a DateTime and as a DateTimeOffset.
 */
using System;

namespace Elrinex.Desktop.Common.Services
{
    public interface IDateTimeService
    {
        DateTime UtcNow { get; set;  }
        DateTimeOffset UtcNowOffset { get; set; }
    }
}
