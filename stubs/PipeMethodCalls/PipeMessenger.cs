// Stand-in for the PipeMethodCalls package (not served by NuGet here): the two-way engine shared by
// PipeClientWithCallback and PipeServerWithCallback. Over one connected duplex pipe stream it sends
// method calls taken from expressions (method name + evaluated arguments) and answers the calls
// the other end sends by running them on the local handler. Requests and responses are
// interleaved on the stream and matched by call id.
//
// Wire format: every frame is a 4-byte length followed by the payload; the payload is a kind byte
// (request/response) and a call id, then for a request the method name and the serialized
// arguments, for a response a success flag and the serialized result or the error text.
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Reflection;

namespace PipeMethodCalls;

internal sealed class PipeMessenger : IDisposable
{
    private const byte RequestKind = 0;
    private const byte ResponseKind = 1;

    private readonly Stream _stream;
    private readonly IPipeSerializer _serializer;
    private readonly Type _handlingType;
    private readonly Func<object?> _handlerFactory;
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private readonly ConcurrentDictionary<long, TaskCompletionSource<byte[]?>> _pendingCalls = new();
    private readonly TaskCompletionSource _closed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly CancellationTokenSource _readCts = new();
    private long _lastCallId;
    private bool _disposed;

    public PipeMessenger(Stream stream, IPipeSerializer serializer, Type handlingType, Func<object?> handlerFactory)
    {
        _stream = stream;
        _serializer = serializer;
        _handlingType = handlingType;
        _handlerFactory = handlerFactory;
        _ = Task.Run(ReadLoopAsync);
    }

    /// <summary>Completes when the pipe is closed by the remote end or disposed here.</summary>
    public Task Closed => _closed.Task;

    public async Task<object?> InvokeAsync(LambdaExpression expression, Type? resultType, CancellationToken cancellationToken)
    {
        if (expression.Body is not MethodCallExpression call || call.Object != expression.Parameters[0])
        {
            throw new ArgumentException("The expression must be a method call on its parameter.", nameof(expression));
        }

        var args = call.Arguments.Select(EvaluateArgument).ToArray();

        var callId = Interlocked.Increment(ref _lastCallId);
        var pending = new TaskCompletionSource<byte[]?>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pendingCalls[callId] = pending;
        try
        {
            if (_closed.Task.IsCompleted)
            {
                throw PipeClosed(null);
            }

            try
            {
                await WriteFrameAsync(writer =>
                {
                    writer.Write(RequestKind);
                    writer.Write(callId);
                    writer.Write(call.Method.Name);
                    writer.Write(args.Length);
                    foreach (var arg in args)
                    {
                        WriteBytes(writer, _serializer.Serialize(arg));
                    }
                }, cancellationToken).ConfigureAwait(false);
            }
            catch (IOException e)
            {
                throw PipeClosed(e); // the remote end dropped the connection
            }

            var resultData = await pending.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
            return resultType == null || resultData == null ? null : _serializer.Deserialize(resultData, resultType);
        }
        finally
        {
            _pendingCalls.TryRemove(callId, out _);
        }
    }

    private static object? EvaluateArgument(Expression argument)
    {
        if (argument is ConstantExpression constant)
        {
            return constant.Value;
        }

        var getValue = Expression.Lambda<Func<object?>>(Expression.Convert(argument, typeof(object)));
        return getValue.Compile(preferInterpretation: true)();
    }

    private async Task ReadLoopAsync()
    {
        try
        {
            var lengthBuffer = new byte[4];
            while (true)
            {
                var read = await _stream.ReadAtLeastAsync(lengthBuffer, 4, throwOnEndOfStream: false, _readCts.Token).ConfigureAwait(false);
                if (read < 4)
                {
                    break; // remote end closed the pipe
                }

                var payload = new byte[BitConverter.ToInt32(lengthBuffer)];
                await _stream.ReadExactlyAsync(payload, _readCts.Token).ConfigureAwait(false);
                ReadFrame(payload);
            }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or OperationCanceledException or EndOfStreamException)
        {
            // broken or disposed pipe: the connection is over
        }
        finally
        {
            _closed.TrySetResult();
            foreach (var callId in _pendingCalls.Keys)
            {
                if (_pendingCalls.TryRemove(callId, out var pending))
                {
                    pending.TrySetException(PipeClosed(null));
                }
            }
        }
    }

    private void ReadFrame(byte[] payload)
    {
        using var reader = new BinaryReader(new MemoryStream(payload));
        var kind = reader.ReadByte();
        var callId = reader.ReadInt64();

        if (kind == ResponseKind)
        {
            var succeeded = reader.ReadBoolean();
            if (!_pendingCalls.TryGetValue(callId, out var pending))
            {
                return; // the caller gave up (cancelled) before the answer came
            }

            if (succeeded)
            {
                pending.TrySetResult(ReadBytes(reader));
            }
            else
            {
                // A remote failure surfaces here as an InvalidOperationException carrying only the
                // error text, where PipeMethodCalls throws its PipeInvokeFailedException.
                pending.TrySetException(new InvalidOperationException(reader.ReadString()));
            }

            return;
        }

        var methodName = reader.ReadString();
        var args = new byte[reader.ReadInt32()][];
        for (var i = 0; i < args.Length; i++)
        {
            args[i] = ReadBytes(reader)!;
        }

        _ = Task.Run(() => HandleRequestAsync(callId, methodName, args));
    }

    private async Task HandleRequestAsync(long callId, string methodName, byte[][] args)
    {
        byte[]? resultData = null;
        string? error = null;
        try
        {
            var method = _handlingType.GetMethods()
                .Concat(_handlingType.GetInterfaces().SelectMany(i => i.GetMethods()))
                .FirstOrDefault(m => m.Name == methodName && m.GetParameters().Length == args.Length)
                ?? throw new MissingMethodException(_handlingType.FullName, methodName);

            var parameters = method.GetParameters();
            var values = new object?[args.Length];
            for (var i = 0; i < args.Length; i++)
            {
                values[i] = _serializer.Deserialize(args[i], parameters[i].ParameterType);
            }

            object? result;
            try
            {
                result = method.Invoke(_handlerFactory(), values);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                throw e.InnerException;
            }

            if (result is Task task)
            {
                await task.ConfigureAwait(false);
                result = method.ReturnType.IsGenericType
                    ? method.ReturnType.GetProperty(nameof(Task<object>.Result))!.GetValue(task)
                    : null;
            }

            if (method.ReturnType != typeof(void) && method.ReturnType != typeof(Task))
            {
                resultData = _serializer.Serialize(result);
            }
        }
        catch (Exception e)
        {
            error = $"{methodName} failed on the remote end: {e.GetType().FullName}: {e.Message}";
        }

        try
        {
            await WriteFrameAsync(writer =>
            {
                writer.Write(ResponseKind);
                writer.Write(callId);
                writer.Write(error == null);
                if (error == null)
                {
                    WriteBytes(writer, resultData);
                }
                else
                {
                    writer.Write(error);
                }
            }, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException)
        {
            // the pipe closed before the answer could be sent; nobody is waiting for it
        }
    }

    private async Task WriteFrameAsync(Action<BinaryWriter> writePayload, CancellationToken cancellationToken)
    {
        using var buffer = new MemoryStream();
        using (var writer = new BinaryWriter(buffer, System.Text.Encoding.UTF8, leaveOpen: true))
        {
            writer.Write(0); // length, filled in below
            writePayload(writer);
        }

        var frame = buffer.GetBuffer();
        BitConverter.TryWriteBytes(frame.AsSpan(0, 4), (int)buffer.Length - 4);

        await _writeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await _stream.WriteAsync(frame.AsMemory(0, (int)buffer.Length), cancellationToken).ConfigureAwait(false);
            await _stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    private static ObjectDisposedException PipeClosed(Exception? inner)
    {
        return new ObjectDisposedException("The pipe connection is closed.", inner);
    }

    private static void WriteBytes(BinaryWriter writer, byte[]? data)
    {
        writer.Write(data?.Length ?? -1);
        if (data != null)
        {
            writer.Write(data);
        }
    }

    private static byte[]? ReadBytes(BinaryReader reader)
    {
        var length = reader.ReadInt32();
        return length < 0 ? null : reader.ReadBytes(length);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _readCts.Cancel();
        _stream.Dispose();
        _closed.TrySetResult();
        _readCts.Dispose();
    }
}
