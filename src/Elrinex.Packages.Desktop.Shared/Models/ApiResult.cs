using System;
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Elrinex.Packages.Desktop.Shared.Models;

/// <summary>
/// Outcome record for a call; a new instance describes success: Info level, OK status and a UTC
/// creation time.
/// </summary>
public record ApiResult
{
    public enum ErrorLevel
    {
        Info,
        Warning,
        Error
    }

    #region Fields

    private string message = string.Empty;
    private ErrorLevel level;
    private string? source;
    private HttpStatusCode statusCode = HttpStatusCode.OK;
    /// <summary>
    /// Stamped in UTC when the instance is built, not when it is shown or logged.
    /// </summary>
    private DateTime dateCreated = DateTime.UtcNow;

    #endregion

    #region Properties

    public string Message
    {
        get => message;
        set => message = value;
    }

    public ErrorLevel Level
    {
        get => level;
        set => level = value;
    }

    public string? Source
    {
        get => source;
        set => source = value;
    }

    public HttpStatusCode StatusCode
    {
        get => statusCode;
        set => statusCode = value;
    }

    public DateTime DateCreated
    {
        get => dateCreated;
        set => dateCreated = value;
    }

    #endregion

    /// <summary>
    /// Creates an ApiResult from an exception.
    /// </summary>
    /// <param name="ex">The exception to convert to an ApiResult.</param>
    /// <param name="source">The source of the exception.</param>
    /// <returns>An ApiResult with an error level and the message from the exception.</returns>
    public static ApiResult FromException(Exception ex, string? source = null)
    {
        // Every exception maps to BadRequest whatever its type; only the message is kept, not the
        // stack trace.
        return new ApiResult
        {
            Level = ErrorLevel.Error,
            Message = ex.Message,
            Source = source,
            StatusCode = HttpStatusCode.BadRequest
        };
    }
}
