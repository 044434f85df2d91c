/*
 * Builds a new RpcClient on each call, passing the shared logger and the given callback handler; a
 * null handler means callbacks do nothing.
 */
using Elrinex.Desktop.Common.Rpc.Shared;
using Serilog;

namespace Elrinex.Desktop.Common.Rpc.Client
{
    public class RpcClientFactory : IRpcClientFactory
    {
        private readonly ILogger _logger;

        public RpcClientFactory(ILogger logger)
        {
            _logger = logger;
        }

        public IRpcClient Create(IRpcCallbackApi? callbackHandler)
        {
            return new RpcClient(_logger, callbackHandler);
        }
    }
}
