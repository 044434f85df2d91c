/*
 * Factory contract that wraps the current process, or creates one for a file path and argument
 * list, and returns an IProcessWrapper.
 */
using System.Collections.Generic;
using System.IO.Pipes;
using Elrinex.Desktop.Common.Helpers;
using Elrinex.Desktop.Common.Rpc.Shared;
using SystemProcess = System.Diagnostics.Process;

namespace Elrinex.Desktop.Common.Services
{
    public interface IProcessFactory
    {
        IProcessWrapper GetCurrentProcess();
        IProcessWrapper CreateProcess(string filePath, IEnumerable<string> args);
    }
}
