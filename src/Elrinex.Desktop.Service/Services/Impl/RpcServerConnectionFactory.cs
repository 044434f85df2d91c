/*
 * Builds a fresh RpcServerConnection on each call, handing every one the same logger and
 * auto-update manager, so all accepted clients share one update manager.
 */
using Elrinex.Desktop.Service.Rpc.Server;
using Serilog;

namespace Elrinex.Desktop.Service.Services.Impl;

public class RpcServerConnectionFactory : IRpcServerConnectionFactory
{
    private readonly ILogger _logger;
    private readonly IAutoUpdateManager _autoUpdateManager;

    public RpcServerConnectionFactory(ILogger logger, IAutoUpdateManager autoUpdateManager)
    {
        _logger = logger;
        _autoUpdateManager = autoUpdateManager;
    }

    public RpcServerConnection Create()
    {
        return new RpcServerConnection(_logger, _autoUpdateManager);
    }
}
