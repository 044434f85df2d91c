// Stand-in for the PipeMethodCalls package (not served by NuGet here): the server end of a two-way
// RPC over a named pipe. It runs the client's calls on the THandling handler it is given and calls
// back TRequesting's methods on the client.
using System.IO.Pipes;
using System.Linq.Expressions;

namespace PipeMethodCalls;

public class PipeServerWithCallback<TRequesting, THandling> : IDisposable
{
    private readonly IPipeSerializer _serializer;
    private readonly NamedPipeServerStream _pipeStream;
    private readonly Func<THandling> _handlerFactory;
    private PipeMessenger? _messenger;

    public PipeServerWithCallback(IPipeSerializer serializer, NamedPipeServerStream pipeStream, Func<THandling> handlerFactory)
    {
        _serializer = serializer;
        _pipeStream = pipeStream;
        _handlerFactory = handlerFactory;
    }

    public async Task WaitForConnectionAsync(CancellationToken cancellationToken = default)
    {
        await _pipeStream.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);
        _messenger = new PipeMessenger(_pipeStream, _serializer, typeof(THandling), () => _handlerFactory());
    }

    public Task WaitForRemotePipeCloseAsync(CancellationToken cancellationToken = default)
    {
        return GetMessenger().Closed.WaitAsync(cancellationToken);
    }

    public Task InvokeAsync(Expression<Action<TRequesting>> expression, CancellationToken cancellationToken = default)
    {
        return GetMessenger().InvokeAsync(expression, null, cancellationToken);
    }

    private PipeMessenger GetMessenger()
    {
        return _messenger ?? throw new InvalidOperationException("No client is connected; call WaitForConnectionAsync first.");
    }

    public void Dispose()
    {
        _messenger?.Dispose();
        _pipeStream.Dispose();
    }
}
