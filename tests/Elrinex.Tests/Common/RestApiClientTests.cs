/*
 * Runs RestApiClient against a LocalHttpServer that records each request and returns a fixed
 * status and body. The tests then check the request as the server saw it and the result the client
 * parsed. ClientOf supplies a user context with access and refresh tokens and points the API URL
 * at the server. The tests cover camelCase JSON bodies with escaped query values, the header each
 * authentication type adds, gzip posts with extra headers, and how error statuses map to
 * ResponseCode.
 */
using Elrinex.Desktop.Common.Models.Agent;
using Elrinex.Desktop.Common.Models.UserContext;
using Elrinex.Desktop.Common.Services;
using Elrinex.Desktop.Common.Services.Impl;

namespace Elrinex.Tests.Common;

public class RestApiClientTests
{
    public record Item(int Id, string ItemName);

    internal static RestApiClient ClientOf(LocalHttpServer server) => new(
        Stub<IUserContextService>.Of(new()
        {
            ["get_Context"] = _ => new UserContext { AgentTokenConfig = new AgentTokenConfig { AccessToken = "access", RefreshToken = "refresh" } }
        }),
        Stub<ICommonSettings>.Of(new() { ["get_ApiUrl"] = _ => server.BaseUrl }),
        Serilog.Core.Logger.None);

    [Fact]
    public async Task Posts_camelCase_json_with_its_query_and_reads_the_reply()
    {
        // The reply spells Id in PascalCase while the request is written in camelCase, so reading
        // is expected to ignore case.
        using var server = new LocalHttpServer((_, _) => (200, "{\"Id\":5,\"itemName\":\"saved\"}"));
        using var client = ClientOf(server);

        var result = await client.PostAsync<Item, Item>("api/items", new Item(0, "a b"),
            queryParameters: new Dictionary<string, string> { ["q"] = "x&y" });

        Assert.Equal(ResponseCode.Success, result.StatusCode);
        Assert.Equal(new Item(5, "saved"), result.ResponseData);
        var request = Assert.Single(server.Requests);
        // The & in the query value is escaped as %26, while the space inside the JSON body is sent
        // unchanged.
        Assert.Equal(("POST", "/api/items?q=x%26y", "{\"id\":0,\"itemName\":\"a b\"}"), (request.Method, request.Path, request.Body));
        Assert.Equal("application/json", request.Headers["Accept"]);
    }

    [Theory]
    [InlineData(RequestAuthenticationType.AccessToken, "Authorization", "Bearer access")]
    [InlineData(RequestAuthenticationType.RefreshToken, "X-Refresh-Token", "refresh")]
    [InlineData(RequestAuthenticationType.ApiKey, "X-Api-Key", "")] // ApiKeyHelper's key: the maker's release build supplies it
    [InlineData(RequestAuthenticationType.None, null, null)]
    public async Task Authorized_requests_carry_the_header_of_their_kind(RequestAuthenticationType type, string? header, string? value)
    {
        using var server = new LocalHttpServer((_, _) => (200, "{}"));
        using var client = ClientOf(server);

        // authorize is false only for None, so that case expects none of the three headers.
        await client.GetAsync<Item>("api/items", authorize: type != RequestAuthenticationType.None, type);

        var headers = Assert.Single(server.Requests).Headers;
        foreach (var name in new[] { "Authorization", "X-Refresh-Token", "X-Api-Key" })
        {
            // All three headers are checked on every request, so a request may carry only the
            // header of its own kind.
            Assert.Equal(name == header ? value : null, headers[name]);
        }
    }

    [Fact]
    public async Task Gzip_posts_send_the_compressed_json_with_the_extra_headers()
    {
        using var server = new LocalHttpServer((_, _) => (202, "accepted"));
        using var client = ClientOf(server);

        // The recorded body is compared as plain JSON even though Content-Encoding says gzip.
        var result = await client.PostAsyncWithoutResponseAuth<Item, object>("api/telemetry", new Item(1, "x"), authorize: false,
            additionalHeaders: new Dictionary<string, string> { ["X-Batch"] = "7" }, useGZipCompression: true);

        var request = Assert.Single(server.Requests);
        Assert.Equal("gzip", request.Headers["Content-Encoding"]);
        Assert.StartsWith("application/json", request.Headers["Content-Type"]);
        Assert.Equal("{\"id\":1,\"itemName\":\"x\"}", request.Body);
        Assert.Equal("7", request.Headers["X-Batch"]);
        // A 202 counts as success, and the raw content is returned without parsing.
        Assert.Equal((true, 202, "accepted"), (result.IsSuccess, result.StatusCode, result.Content));
    }

    [Theory]
    [InlineData(400, ResponseCode.BadRequest)]
    [InlineData(401, ResponseCode.Unauthorized)]
    [InlineData(403, ResponseCode.Forbidden)]
    [InlineData(404, ResponseCode.NotFound)]
    [InlineData(500, ResponseCode.BackendDown)]
    public async Task Error_statuses_map_to_their_response_code(int status, ResponseCode expected)
    {
        // Each error status comes with an empty body. The result keeps no data, and 500 maps to
        // BackendDown.
        using var server = new LocalHttpServer((_, _) => (status, ""));
        using var client = ClientOf(server);

        var result = await client.GetAsync<Item>("api/items");

        Assert.Equal(expected, result.StatusCode);
        Assert.Null(result.ResponseData);
    }
}
