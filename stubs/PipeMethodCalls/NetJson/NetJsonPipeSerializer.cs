// Stand-in for the PipeMethodCalls.NetJson package (not served by NuGet here): an IPipeSerializer
// built on System.Text.Json.
using System.Text.Json;

namespace PipeMethodCalls.NetJson;

public class NetJsonPipeSerializer : IPipeSerializer
{
    public byte[] Serialize(object? o)
    {
        return JsonSerializer.SerializeToUtf8Bytes(o, o?.GetType() ?? typeof(object));
    }

    public object? Deserialize(byte[] data, Type type)
    {
        return JsonSerializer.Deserialize(data, type);
    }
}
