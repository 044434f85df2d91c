namespace Elrinex.Desktop.Common.Services.Impl;

/// <summary>
/// A backend request as <see cref="RestApiClientBase"/> sends it: method, relative path with its query,
/// body and headers.
/// </summary>
public class RestApiRequest
{
    private const string AuthorizationHeader = "Authorization";
    private const string RefreshTokenHeader = "X-Refresh-Token";
    private const string ApiKeyHeader = "X-Api-Key";

    private RestApiRequest(HttpMethod httpMethod, string path, object? body, Dictionary<string, string> headerParameters)
    {
        HttpMethod = httpMethod;
        Path = path;
        Body = body;
        HeaderParameters = headerParameters;
    }

    public HttpMethod HttpMethod { get; }

    /// <summary>
    /// Route relative to the client's base address, including the query string.
    /// </summary>
    public string Path { get; }

    /// <summary>
    /// Object sent as JSON, or a <c>MultipartFormDataContent</c> sent as is; null for no body.
    /// </summary>
    public object? Body { get; }

    /// <summary>
    /// Each built request holds its own copy, so changes here do not reach the builder or other
    /// requests built from it.
    /// </summary>
    public Dictionary<string, string> HeaderParameters { get; }

    public class Builder
    {
        private readonly HttpMethod _httpMethod;
        private readonly string _path;
        private readonly Dictionary<string, string> _headerParameters = new();
        private readonly List<KeyValuePair<string, string>> _queryParameters = new();
        private object? _body;

        public Builder(HttpMethod method, string path)
        {
            _httpMethod = method;
            _path = path;
        }

        public Builder WithBody(object? body)
        {
            _body = body;
            return this;
        }

        /// <summary>
        /// Calling again replaces the earlier value. An empty token yields "Bearer " with nothing
        /// after it.
        /// </summary>
        public Builder AddAccessTokenHeader(string accessToken)
        {
            _headerParameters[AuthorizationHeader] = $"Bearer {accessToken}";
            return this;
        }

        public Builder AddRefreshTokenHeader(string refreshToken)
        {
            _headerParameters[RefreshTokenHeader] = refreshToken;
            return this;
        }

        public Builder AddApiKeyTokenHeader(string apiKey)
        {
            _headerParameters[ApiKeyHeader] = apiKey;
            return this;
        }

        /// <summary>
        /// Duplicate keys are kept and all sent, in the order added.
        /// </summary>
        public Builder AddQuery(string key, string value)
        {
            _queryParameters.Add(new KeyValuePair<string, string>(key, value));
            return this;
        }

        /// <summary>
        /// Builds the request; query parameters are escaped and appended to the path, after any query it already has.
        /// </summary>
        public RestApiRequest Build()
        {
            var path = _path;
            if (_queryParameters.Count > 0)
            {
                var query = string.Join("&", _queryParameters.Select(p =>
                    $"{Uri.EscapeDataString(p.Key)}={Uri.EscapeDataString(p.Value)}"));
                // Example: path "items?a=1" with key "b" and value "x y" becomes
                // "items?a=1&b=x%20y".
                path += (path.Contains('?') ? "&" : "?") + query;
            }

            // Copies the headers so later builder calls leave this request unchanged.
            return new RestApiRequest(_httpMethod, path, _body, new Dictionary<string, string>(_headerParameters));
        }
    }
}
