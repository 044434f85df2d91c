/*
 * Disposable monitor with explicit Start and Stop calls that raises ProcessSamplesMissing, which
 * carries event data about missing samples.
 */
using System;
using Elrinex.Desktop.Common.Models.Audio;

namespace Elrinex.Desktop.Common.Services
{
    public interface IProcessSamplesMonitor : IDisposable
    {
        event EventHandler<ProcessSamplesMissingEventArgs> ProcessSamplesMissing;

        void Start();

        void Stop();
    }
}
