/*
 * Builds HTTP requests for a REST backend and sends them through a subclass-supplied HttpClient.
 * Each verb helper fills a RestApiRequest.Builder and may add one auth header through
 * AddAuthorizationTokens. It then hands the built request to one of two paths. RequestAsync
 * deserializes the body into TOut and copies the response signature.
 * RequestAsyncWithoutResponseAuthorization returns the raw RestApiResult and can gzip the body
 * first. Both paths go through CreateHttpRequestMessage and SendAsync, which reads the body as a
 * string and decodes a base64 X-ResponseSignature header when one is present.
 */
using Elrinex.Desktop.Common.Helpers;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Net.Http;
using Elrinex.Desktop.Common.Models;
using System.Security.Cryptography;
using System.Text.Json;
using Elrinex.Desktop.Common.Models.Agent;

namespace Elrinex.Desktop.Common.Services.Impl
{
    /// <summary>
    /// Subclasses provide the client, logger and user context; token values are read from Context
    /// on every authorized call, so they are never cached here.
    /// </summary>
    public abstract class RestApiClientBase : DisposableObj, IRestApiClient
    {
        /// <summary>
        /// Used only for outgoing JSON bodies, so a property named Name is sent as "name";
        /// responses are read with Crypto.SerializerOptions instead.
        /// </summary>
        protected static readonly JsonSerializerOptions ApiJsonSerializerOptions = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };

        /// <summary>
        /// When authorize is true, type must be AccessToken, RefreshToken or ApiKey; leaving the
        /// default None makes AddAuthorizationTokens throw ArgumentOutOfRangeException.
        /// </summary>
        public  async Task<AuthenticatedApiResult<TOut>> GetAsync<TOut>(string route, bool authorize = false, RequestAuthenticationType type = RequestAuthenticationType.None)
        {
            var restApiRequestBuilder = new RestApiRequest.Builder(HttpMethod.Get, route);
            if (authorize)
            {
                AddAuthorizationTokens(restApiRequestBuilder, type);
            }

            return await RequestAsync<TOut>(restApiRequestBuilder.Build());
        }

        /// <summary>
        /// If routes are relative, this client needs a BaseAddress for the request URI to resolve.
        /// </summary>
        public abstract HttpClient Client { get; init; }
        public abstract ILogger Logger { get; init; }
        public abstract IUserContextService Context { get; init; }

        /// <summary>
        /// The body is returned as the raw string in RestApiResult.Content and is not deserialized.
        /// </summary>
        public async Task<RestApiResult> GetAsyncWithoutResponseAuth<TOut>(string route, bool authorize, RequestAuthenticationType type)
        { 
            var restApiRequestBuilder = new RestApiRequest.Builder(HttpMethod.Get, route);
            if (authorize)
            {
                AddAuthorizationTokens(restApiRequestBuilder, type);
            }

            return await RequestAsyncWithoutResponseAuthorization(restApiRequestBuilder.Build());
        }

        public async Task<AuthenticatedApiResult<TOut>> PostAsync<TIn, TOut>(string route, TIn item, bool authorize = false, RequestAuthenticationType type = RequestAuthenticationType.None, Dictionary<string, string> queryParameters = null)
        {
            var restApiRequestBuilder = new RestApiRequest.Builder(HttpMethod.Post, route).WithBody(item);
            if (authorize)
            {
                AddAuthorizationTokens(restApiRequestBuilder, type);
            }

            // A null dictionary adds no query parameters; each entry is added after the auth
            // header is set.
            if (queryParameters != null)
            {
                foreach (var queryParameter in queryParameters)
                {
                    restApiRequestBuilder.AddQuery(queryParameter.Key, queryParameter.Value);
                }
            }

            return await RequestAsync<TOut>(restApiRequestBuilder.Build());
        }

        /// <summary>
        /// Unlike the other helpers, authorization defaults to on with the access token.
        /// </summary>
        public async Task<RestApiResult> PostAsyncWithoutResponseAuth<TIn, TOut>(string route, TIn item, bool authorize = true, RequestAuthenticationType authenticationType = RequestAuthenticationType.AccessToken, Dictionary<string, string> additionalHeaders = null, bool useGZipCompression = false)
        {
            var restApiRequestBuilder = new RestApiRequest.Builder(HttpMethod.Post, route).WithBody(item);
            if (authorize)
            {
                AddAuthorizationTokens(restApiRequestBuilder, authenticationType);
            }

            var request = restApiRequestBuilder.Build();
            // The extra headers are written into the built request's header map, so an entry with
            // the same key is replaced rather than duplicated.
            if (additionalHeaders != null)
            {
                foreach (var header in additionalHeaders)
                {
                    request.HeaderParameters[header.Key] = header.Value;
                }
            }

            return await RequestAsyncWithoutResponseAuthorization(request, useGZipCompression);
        }

        public async Task<AuthenticatedApiResult<TOut>> PatchAsync<TIn, TOut>(string route, TIn item, bool authorize, RequestAuthenticationType type)
        {
            var restApiRequestBuilder = new RestApiRequest.Builder(HttpMethod.Patch, route).WithBody(item);
            if (authorize)
            {
                AddAuthorizationTokens(restApiRequestBuilder, type);
            }

            return await RequestAsync<TOut>(restApiRequestBuilder.Build());
        }

        public async Task<RestApiResult> PatchAsyncWithoutResponseAuth<TIn, TOut>(string route, TIn item, bool authorize, RequestAuthenticationType type)
        {
            var restApiRequestBuilder = new RestApiRequest.Builder(HttpMethod.Patch, route).WithBody(item);
            if (authorize)
            {
                AddAuthorizationTokens(restApiRequestBuilder, type);
            }

            return await RequestAsyncWithoutResponseAuthorization(restApiRequestBuilder.Build());
        }

        /// <summary>
        /// With no AgentTokenConfig, the access and refresh headers are still added but carry an
        /// empty string.
        /// </summary>
        internal void AddAuthorizationTokens(RestApiRequest.Builder builder, RequestAuthenticationType type)
        {
            var agentTokenConfig = Context.Context.AgentTokenConfig;
            switch (type)
            {
                case RequestAuthenticationType.AccessToken:
                    builder.AddAccessTokenHeader(agentTokenConfig?.AccessToken ?? string.Empty);
                    break;
                case RequestAuthenticationType.RefreshToken:
                    builder.AddRefreshTokenHeader(agentTokenConfig?.RefreshToken ?? string.Empty);
                    break;
                case RequestAuthenticationType.ApiKey:
                    builder.AddApiKeyTokenHeader(ApiKeyHelper.GetApiKey());
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(type));
            }
        }

        internal async Task<RestApiResult> RequestAsyncWithoutResponseAuthorization(RestApiRequest request, bool useGZipCompression = false)
        {
            var requestMessage = CreateHttpRequestMessage(request);
            using (requestMessage)
            {
                // A bodyless request such as a GET is never compressed, even when compression is
                // requested.
                if (useGZipCompression && requestMessage.Content != null)
                {
                    requestMessage.Content = await CompressWithGZipAsync(requestMessage.Content);
                }

                return await SendAsync(requestMessage);
            }
        }

        /// <summary>
        /// A status code outside the success range is not treated as an error here. A non-empty
        /// error body is still deserialized into TResult, and an empty body leaves ResponseData at
        /// its default.
        /// </summary>
        internal async Task<AuthenticatedApiResult<TResult>> RequestAsync<TResult>(RestApiRequest request)
        {
            var requestMessage = CreateHttpRequestMessage(request);
            using (requestMessage)
            {
                var response = await SendAsync(requestMessage);

                var apiResult = new AuthenticatedApiResult<TResult>() { StatusCode = IRestApiClient.GetHttpResponseCode(response.StatusCode) };
                if (!string.IsNullOrEmpty(response?.Content))
                {
                    apiResult.ResponseSignature = response.ResponseSignature;
                    apiResult.ResponseData =
                        JsonSerializer.Deserialize<TResult>(response?.Content, Crypto.SerializerOptions);
                }

                return apiResult;
            }
        }

        /// <summary>
        /// A non-success status does not throw. It only sets IsSuccess to false. An
        /// HttpRequestException is rethrown unchanged. Any other failure is rethrown as an
        /// InvalidOperationException carrying the URI and message but not the original exception.
        /// This includes a timeout cancellation or a malformed base64 signature.
        /// </summary>
        internal async Task<RestApiResult> SendAsync(HttpRequestMessage httpRequestMessage)
        {
            try
            {
                var httpResponse = await Client.SendAsync(httpRequestMessage);


                var apiResult = new RestApiResult()
                {
                    IsSuccess = httpResponse.IsSuccessStatusCode,
                    Content = await httpResponse.Content.ReadAsStringAsync(),
                    Message = httpResponse.ReasonPhrase,
                    StatusCode = (int)httpResponse.StatusCode
                };

                if (httpResponse.Headers.TryGetValues("X-ResponseSignature", out var v))
                {
                    apiResult.IsResponseSigned = true;
                    // Only the first header value is decoded when several are present.
                    apiResult.ResponseSignature = Convert.FromBase64String(v.First());
                }

                return apiResult;

            }
            catch (HttpRequestException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Exception occurred while sending a request to URL {httpRequestMessage.RequestUri}. Message : {ex.Message}");
            }
        }

        internal HttpRequestMessage CreateHttpRequestMessage(RestApiRequest apiRequest)
        {
            var httpRequestMessage = new HttpRequestMessage(apiRequest.HttpMethod, apiRequest.Path)
            {
                Content = apiRequest.Body == null ? null : GetHttpContent(apiRequest.Body)
            };

            foreach (var header in apiRequest.HeaderParameters)
            {
                // HttpRequestHeaders.Add rejects content-header names such as Content-Type, so
                // those cannot be passed through HeaderParameters.
                httpRequestMessage.Headers.Add(header.Key, header.Value);
            }

            return httpRequestMessage;
        }

        /// <summary>
        /// The check compares only the simple type name, so an instance of exactly
        /// MultipartFormDataContent is passed through unchanged. Any other object is serialized, so
        /// new { Name = "x" } becomes {"name":"x"} sent as application/json; charset=utf-8.
        /// </summary>
        internal HttpContent GetHttpContent(object body)
        {
            HttpContent content;
            var bodyDataTypeName = body.GetType().Name;
            if (bodyDataTypeName == "MultipartFormDataContent")
            {
                content = (MultipartFormDataContent)body;
            }
            else
            {
                content = new StringContent(JsonSerializer.Serialize(body, ApiJsonSerializerOptions), Encoding.UTF8, "application/json");
            }
            return content;
        }

        /// <summary>
        /// The original content is disposed once its bytes are copied, so callers must use the
        /// returned content in its place.
        /// </summary>
        internal static async Task<HttpContent> CompressWithGZipAsync(HttpContent content)
        {
            using (content)
            {
                using var compressed = new MemoryStream();
                // The gzip stream must be closed before ToArray so its final block and footer are
                // written. leaveOpen keeps the memory stream readable afterwards.
                using (var gzip = new GZipStream(compressed, CompressionLevel.Optimal, leaveOpen: true))
                {
                    await content.CopyToAsync(gzip);
                }

                var compressedContent = new ByteArrayContent(compressed.ToArray());
                // The original media type is kept and Content-Encoding: gzip is added so the
                // server knows to decompress.
                compressedContent.Headers.ContentType = content.Headers.ContentType;
                compressedContent.Headers.ContentEncoding.Add("gzip");
                return compressedContent;
            }
        }
    }
}
