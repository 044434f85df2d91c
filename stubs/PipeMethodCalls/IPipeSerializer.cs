// Stand-in for the PipeMethodCalls package (not served by NuGet here): the serializer seam that
// turns call arguments and results into bytes for the pipe and back.
namespace PipeMethodCalls;

public interface IPipeSerializer
{
    byte[] Serialize(object? o);

    object? Deserialize(byte[] data, Type type);
}
