/*
 * Makes a new RpcServerListener on each call. All of them share one logger and one connection
 * factory, so every listener produces connections built the same way.
 */
using Serilog;

namespace Elrinex.Desktop.Service.Services.Impl;

public class RpcServerListenerFactory: IRpcServerListenerFactory
{
    private readonly ILogger _logger;
    private readonly IRpcServerConnectionFactory _rpcServerConnectionFactory;

    public RpcServerListenerFactory(ILogger logger, IRpcServerConnectionFactory rpcServerConnectionFactory)
    {
        _logger = logger;
        _rpcServerConnectionFactory = rpcServerConnectionFactory;
    }

    public IRpcServerListener Create()
    {
        return new RpcServerListener(_logger, _rpcServerConnectionFactory);
    }
}
