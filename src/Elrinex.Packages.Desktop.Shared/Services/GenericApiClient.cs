/*
 * Sends JSON requests to one HTTP API with Newtonsoft.Json and turns non-success responses into
 * exceptions. The HttpClient and token are static, so the first instance's base URL serves every
 * later instance and the authorization header is shared process-wide. Before each request,
 * AuthenticateClientAsync fetches license details while no token is set and stores a Basic
 * credential built from the customer and license ids. Get and route-only Delete send no body. The
 * Put, Post, Patch and Delete-with-item methods go through the RequestAsync overloads, which
 * serialize the item as the body. Dispose only sets a flag and leaves the shared client in place.
 */
using System;
using System.Data;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Elrinex.Packages.Desktop.Shared.Models;

// ReSharper disable once CheckNamespace

namespace Elrinex.Packages.Desktop.Shared.Services;

public class GenericApiClient : IDisposable
{
    /// <summary>
    /// An empty token means not yet authenticated and makes the next request call the licensing
    /// endpoint.
    /// </summary>
    private static string _token = string.Empty;
    private static HttpClient? _client;
    private bool _isDisposed;
    private readonly string _licenseKey = string.Empty;

    public GenericApiClient(string baseUrl)
    {

        // Only the first constructor call creates the client; the baseUrl passed to later
        // instances is ignored.
        if (_client == null)
        {
            _client = new HttpClient
            {
                BaseAddress = new Uri(baseUrl)
            };
            _client.DefaultRequestHeaders.Add("Accept", "application/json");
        }
    }

    public static string Token
    {
        get => _token;
        // Setting the token also replaces the Basic Authorization header on the shared client, so
        // a constructor must have created the client first.
        internal set
        {
            _token = value;
            _client!.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Basic", value);
        }
    }

    public async Task<TOut> GetAsync<TOut>(
        string route)
    {
        await AuthenticateClientAsync();
        using var request = new HttpRequestMessage(HttpMethod.Get, route);
        // Only the URI of the request message is used; a relative route resolves against the
        // client's BaseAddress.
        var response = await _client!.GetAsync(request.RequestUri);
        var content = await response.Content.ReadAsStringAsync();

        // A body of JSON null deserializes to null and is returned as is; on failure the body is
        // read as an error description.
        return response.IsSuccessStatusCode
            ? JsonConvert.DeserializeObject<TOut>(content)!
            : throw ErrorToException(content, response.StatusCode);
    }

    public async Task<TOut> GetAsync<TOut>(
        string route,
        TOut defaultValue)
    {
        await AuthenticateClientAsync();
        using var request = new HttpRequestMessage(HttpMethod.Get, route);
        var response = await _client!.GetAsync(request.RequestUri);
        var content = await response.Content.ReadAsStringAsync();

        // Unlike the overload above, a null deserialization result, such as a body of "null",
        // returns defaultValue.
        return response.IsSuccessStatusCode
            ? JsonConvert.DeserializeObject<TOut>(content) ?? defaultValue
            : throw ErrorToException(content, response.StatusCode);
    }

    public async Task<TOut> PutAsync<TIn, TOut>(
        string route,
        TIn item) => await RequestAsync<TIn, TOut>(HttpMethod.Put, route, item);

    public async Task<TOut> PostAsync<TIn, TOut>(
        string route,
        TIn item) => await RequestAsync<TIn, TOut>(HttpMethod.Post, route, item);

    public async Task PutAsync<TIn>(
        string route,
        TIn item) => await RequestAsync(HttpMethod.Put, route, item);

    public async Task PostAsync<TIn>(
        string route,
        TIn item) => await RequestAsync(HttpMethod.Post, route, item);

    public async Task<TOut> PatchAsync<TIn, TOut>(
        string route,
        TIn item) => await RequestAsync<TIn, TOut>(HttpMethod.Patch, route, item);

    public async Task PatchAsync<TIn>(
        string route,
        TIn item) => await RequestAsync(HttpMethod.Patch, route, item);

    public async Task DeleteAsync(
        string route)
    {
        await AuthenticateClientAsync();
        using var request = new HttpRequestMessage(HttpMethod.Delete, route);
        var response = await _client!.SendAsync(request);
        // A successful delete returns without reading the response body.
        if (response.IsSuccessStatusCode) return;

        var content = await response.Content.ReadAsStringAsync();
        throw ErrorToException(content);
    }

    public async Task DeleteAsync<TIn>(
        string route,
        TIn item) =>
        await RequestAsync(HttpMethod.Delete, route, item);

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (_isDisposed) return;
        _isDisposed = true;
    }

    /// <summary>
    /// A failure body with a Message becomes a DataException carrying that text; without one, a
    /// generic "Bad request" exception is returned.
    /// </summary>
    private static Exception ErrorToException(
        string content)
    {
        var error = JsonConvert.DeserializeObject<ApiResult>(content);
        return error?.Message == null
            ? new Exception("Bad request")
            : new DataException(error.Message);
    }

    /// <summary>
    /// The status code is not used, so the exception depends only on the body.
    /// </summary>
    private static Exception ErrorToException(
        string content,
        HttpStatusCode statusCode) => ErrorToException(content);

    private async Task AuthenticateClientAsync()
    {
        // The lookup runs only while the token is empty; a failed call or a null license leaves it
        // empty, so the next request tries again.
        if (string.IsNullOrEmpty(Token))
        {
            using var request = new HttpRequestMessage(HttpMethod.Get,
                                                       $"Api/Licensing/Details/{_licenseKey}/Accent Translator Managed");
            var response = await _client!.GetAsync(request.RequestUri);
            var json = await response.Content.ReadAsStringAsync();

            if (response.IsSuccessStatusCode)
            {
                var license = JsonConvert.DeserializeObject<LicenseInfo>(json);

                if (license != null)
                {
                    // A customer id 7 with license id 42 gives the Base64 of the UTF-8 text
                    // "7:42", which the Token setter sends as the Basic credential.
                    Token = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{license.CustomerId}:{license.Id}"));
                }
            }
        }
    }

    private async Task RequestAsync<TIn>(
        HttpMethod method,
        string route,
        TIn item)
    {
        await AuthenticateClientAsync();

        using var request = new HttpRequestMessage(method, route);

        // The item is serialized to JSON and sent with a UTF-8 application/json content type.
        request.Content = new StringContent(
            JsonConvert.SerializeObject(item),
            Encoding.UTF8,
            "application/json");

        var result = await _client!.SendAsync(request);
        if (result.IsSuccessStatusCode) return;

        var content = await result.Content.ReadAsStringAsync();
        throw ErrorToException(content, result.StatusCode);
    }

    private async Task<TOut> RequestAsync<TIn, TOut>(
        HttpMethod method,
        string route,
        TIn item)
    {
        await AuthenticateClientAsync();

        using var request = new HttpRequestMessage(method, route);

        request.Content = new StringContent(
            JsonConvert.SerializeObject(item),
            Encoding.UTF8,
            "application/json");

        var result = await _client!.SendAsync(request);
        // The body is read before the status check because both the success and the error path
        // need it.
        var json = await result.Content.ReadAsStringAsync();

        return result.IsSuccessStatusCode
            ? JsonConvert.DeserializeObject<TOut>(json)!
            : throw ErrorToException(json);
    }
}
