/*
 * Wraps the current process, or a new unstarted process built from a file path and argument list,
 * in IProcessWrapper.
 */
using System.Collections.Generic;
using System.Diagnostics;
using Elrinex.Desktop.Common.Helpers;

namespace Elrinex.Desktop.Common.Services.Impl;

public class ProcessFactory : IProcessFactory
{
    public IProcessWrapper GetCurrentProcess()
    {
        return new ProcessWrapper(Process.GetCurrentProcess());
    }

    public IProcessWrapper CreateProcess(string filePath, IEnumerable<string>? args)
    {
        var process = new Process
        {
            StartInfo = new ProcessStartInfo(filePath, args)
        };
        return new ProcessWrapper(process);
    }
}
