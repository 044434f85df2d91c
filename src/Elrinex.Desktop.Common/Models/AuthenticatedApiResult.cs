using Elrinex.Desktop.Common.Models.Agent;

namespace Elrinex.Desktop.Common.Models;

/// <summary>
/// Typed outcome of a backend call: the mapped status, the deserialized body and the response signature.
/// </summary>
public class AuthenticatedApiResult<T>
{
    public ResponseCode StatusCode { get; set; }

    /// <summary>
    /// Holds the default of T unless a body was deserialized into it.
    /// </summary>
    public T? ResponseData { get; set; }

    public byte[]? ResponseSignature { get; set; }
}
