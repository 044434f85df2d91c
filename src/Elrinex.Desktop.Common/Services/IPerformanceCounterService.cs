/*
 * Disposable contract for sampling system performance, with flags for whether sampling is enabled
 * and whether the help page is visible.
 */
using System;
using Elrinex.Desktop.Common.Models;

namespace Elrinex.Desktop.Common.Services
{
    public interface IPerformanceCounterService : IDisposable
    {
        public bool IsEnabled { get; set; }

        public bool IsHelpPageVisible { get; set; }

        SystemPerformanceInfo GetPerformanceInfo();
    }
}
