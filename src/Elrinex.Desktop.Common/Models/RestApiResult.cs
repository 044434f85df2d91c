namespace Elrinex.Desktop.Common.Models;

/// <summary>
/// Raw outcome of a backend call: HTTP status, body and, when the backend signed the response,
/// the signature from its <c>X-ResponseSignature</c> header.
/// </summary>
public class RestApiResult
{
    public int StatusCode { get; set; }

    public string? Content { get; set; }

    /// <summary>
    /// HTTP reason phrase.
    /// </summary>
    public string? Message { get; set; }

    public bool IsSuccess { get; set; }

    /// <summary>
    /// ResponseSignature carries a value only when this flag is true; otherwise it may be null.
    /// </summary>
    public bool IsResponseSigned { get; set; }

    public byte[]? ResponseSignature { get; set; }
}
