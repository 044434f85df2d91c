// Stand-in for the PipeMethodCalls package (not served by NuGet here): the client end of a two-way
// RPC over a named pipe. It calls TRequesting's methods on the server and runs the server's calls
// on the THandling handler it is given.
using System.IO.Pipes;
using System.Linq.Expressions;

namespace PipeMethodCalls;

public class PipeClientWithCallback<TRequesting, THandling> : IDisposable
{
    private readonly IPipeSerializer _serializer;
    private readonly string _pipeName;
    private readonly Func<THandling> _handlerFactory;
    private NamedPipeClientStream? _pipeStream;
    private PipeMessenger? _messenger;

    public PipeClientWithCallback(IPipeSerializer serializer, string pipeName, Func<THandling> handlerFactory)
    {
        _serializer = serializer;
        _pipeName = pipeName;
        _handlerFactory = handlerFactory;
    }

    public async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        _pipeStream = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        await _pipeStream.ConnectAsync(cancellationToken).ConfigureAwait(false);
        _messenger = new PipeMessenger(_pipeStream, _serializer, typeof(THandling), () => _handlerFactory());
    }

    public async Task<TResult> InvokeAsync<TResult>(Expression<Func<TRequesting, Task<TResult>>> expression, CancellationToken cancellationToken = default)
    {
        return (TResult)(await GetMessenger().InvokeAsync(expression, typeof(TResult), cancellationToken).ConfigureAwait(false))!;
    }

    private PipeMessenger GetMessenger()
    {
        return _messenger ?? throw new InvalidOperationException("The pipe client is not connected; call ConnectAsync first.");
    }

    public void Dispose()
    {
        _messenger?.Dispose();
        _pipeStream?.Dispose();
    }
}
