/*
 * Declares a disposable contract for calling a REST backend with GET, POST and PATCH. Results come
 * back either as typed AuthenticatedApiResult<TOut> values or, from the WithoutResponseAuth
 * methods, as plain RestApiResult values. Each call takes a route, an optional payload, and
 * whether and how to authorize the request. A static helper sorts numeric HTTP statuses into the
 * app's ResponseCode categories.
 */
using System.Net;
using Elrinex.Desktop.Common.Models;
using Elrinex.Desktop.Common.Models.Agent;

namespace Elrinex.Desktop.Common.Services;

public interface IRestApiClient : IDisposable
{
    Task<AuthenticatedApiResult<TOut>> GetAsync<TOut>(string route, bool authorize = false, RequestAuthenticationType type = RequestAuthenticationType.None);

    Task<AuthenticatedApiResult<TOut>> PostAsync<TIn, TOut>(string route, TIn item, bool authorize = false,
        RequestAuthenticationType type = RequestAuthenticationType.None, Dictionary<string, string>? queryParameters = null);

    /// <summary>
    /// Unlike GetAsync and PostAsync, authorize and type have no defaults and must always be
    /// passed.
    /// </summary>
    Task<AuthenticatedApiResult<TOut>> PatchAsync<TIn, TOut>(string route, TIn item, bool authorize,
        RequestAuthenticationType type);

    Task<RestApiResult> GetAsyncWithoutResponseAuth<TOut>(string route, bool authorize, RequestAuthenticationType type);

    /// <summary>
    /// Unlike GetAsync and PostAsync, this defaults to authorizing with the access token, and it
    /// also takes extra headers and a GZip compression flag.
    /// </summary>
    Task<RestApiResult> PostAsyncWithoutResponseAuth<TIn, TOut>(string route, TIn item, bool authorize = true,
        RequestAuthenticationType authenticationType = RequestAuthenticationType.AccessToken,
        Dictionary<string, string>? additionalHeaders = null, bool useGZipCompression = false);

    Task<RestApiResult> PatchAsyncWithoutResponseAuth<TIn, TOut>(string route, TIn item, bool authorize,
        RequestAuthenticationType type);

    /// <summary>
    /// Only 200, 400, 401, 403 and 404 get their own codes; for example, 401 gives Unauthorized and
    /// 503 gives BackendDown.
    /// </summary>
    public static ResponseCode GetHttpResponseCode(
        int statusCode)
    {
        // 5xx 	Backend server internal failure - server error, the app needs to handle this error and treat as Backend down
        // 503  Backend down - server down
        // 500  Backend internal error
        // 404	URL not found
        // 400	Format error of some sort
        // 401	Need authorization
        // 403	Authorization failure
        var responseCode = ResponseCode.BackendDown;

        if (statusCode == (int)HttpStatusCode.OK)
        {
            responseCode = ResponseCode.Success;
        }
        else if (statusCode == (int)HttpStatusCode.BadRequest)
        {
            responseCode = ResponseCode.BadRequest;
        }
        else if (statusCode == (int)HttpStatusCode.Unauthorized)
        {
            responseCode = ResponseCode.Unauthorized;
        }
        else if (statusCode == (int)HttpStatusCode.Forbidden)
        {
            responseCode = ResponseCode.Forbidden;
        }
        else if (statusCode == (int)HttpStatusCode.NotFound)
        {
            responseCode = ResponseCode.NotFound;
        }
        else if (statusCode is >= 500 and <= 599)
        {
            responseCode = ResponseCode.BackendDown;
        }

        return responseCode;
    }
}
