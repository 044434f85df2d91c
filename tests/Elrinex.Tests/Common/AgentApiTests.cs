/*
 * Tests AgentService, RestApiClient, HeartbeatService and FeedbackService as the app joins them,
 * against a local HTTP server with canned replies. The nested Backend joins them over a user
 * context that stores whatever is written into it, and the survey tests reuse it. The tests cover
 * activation and the product-type check, token refresh before a call, which failure statuses mean
 * a disabled agent, heartbeat sign-out, and gzip feedback upload. Each test checks the server's
 * recorded method, path, headers and JSON body.
 */
using System.IO.Compression;
using System.Reflection;
using System.Text.Json;
using CommunityToolkit.Mvvm.Messaging;
using Elrinex.Desktop.Common.Exceptions;
using Elrinex.Desktop.Common.Messages;
using Elrinex.Desktop.Common.Models.Agent;
using Elrinex.Desktop.Common.Models.Feedback;
using Elrinex.Desktop.Common.Models.UserContext;
using Elrinex.Desktop.Common.Services;
using Elrinex.Desktop.Common.Services.Impl;
using Serilog.Core;

namespace Elrinex.Tests.Common;

/// <summary>Activation, heartbeat and feedback through AgentService and RestApiClient against a local backend.</summary>
public class AgentApiTests
{
    /// <summary>AgentService over RestApiClient as the app joins them; the user context (PasswordVault-backed in the
    /// app) is a stub that holds what is stored in it.</summary>
    internal sealed class Backend
    {
        /// <summary>
        /// Agent 5 with tokens "access" and "refresh". It is mutable because UpdateContext writes
        /// back into it, so a refreshed or activated token shows up here.
        /// </summary>
        public readonly UserContext Context = new()
        {
            LoginId = "agent@example", WorkspaceKey = "workspace", Agent = new AgentInfo { AgentId = 5, LoginId = "agent@example" },
            AgentTokenConfig = new AgentTokenConfig { AccessToken = "access", RefreshToken = "refresh" }
        };
        public readonly IUserContextService ContextService;
        public readonly Stub<IUserContextService> Store;
        public readonly RestApiClient Api;
        public readonly AgentService Agent;

        /// <summary>
        /// accessValid and refreshValid set the answers to the two token-validity checks, which
        /// decide whether a refresh happens or a new activation is required.
        /// </summary>
        public Backend(LocalHttpServer server, bool accessValid = true, bool refreshValid = true)
        {
            (ContextService, Store) = Stub<IUserContextService>.Create();
            Store.On["get_Context"] = _ => Context;
            Store.On["IsAccessTokenValid"] = _ => accessValid;
            Store.On["IsRefreshTokenValid"] = _ => refreshValid;
            // Sets the UserContext property named by the first argument to the second argument.
            // The third argument is ignored here but checked by the activation test.
            Store.On["UpdateContext"] = args => { typeof(UserContext).GetProperty(args[0]!.ToString()!)!.SetValue(Context, args[1]); return null; };
            // Points the API base URL at the local server and sets the product type to NC.
            var settings = Stub<ICommonSettings>.Of(new()
            {
                ["get_ApiUrl"] = _ => server.BaseUrl, ["get_ProductType"] = _ => ProductType.NC, ["get_FireHeartbeatDurationMinutes"] = _ => 30
            });
            Api = new RestApiClient(ContextService, settings, Logger.None);
            Agent = new AgentService(Logger.None, ContextService, Api, settings, null!);
        }
    }

    /// <summary>
    /// A successful activation reply that carries new tokens and the given product type.
    /// </summary>
    private static string Activated(string product) =>
        $$"""{"success":true,"agentInfo":{"agentId":5,"loginId":"agent@example"},"accessToken":"new-access","refreshToken":"new-refresh","modelType":"{{product}}"}""";

    [Theory]
    [InlineData("NC", false)]
    [InlineData("AT", true)] // a key of the other product: stored for that product, refused here
    public async Task Activation_with_a_user_key_stores_the_agent_and_refuses_a_key_of_the_other_product(string product, bool mismatch)
    {
        using var server = new LocalHttpServer((_, _) => (200, Activated(product)));
        var backend = new Backend(server);

        // Not awaited yet, so the mismatch case can await it inside ThrowsAsync.
        var activation = backend.Agent.ActivateKeyAsync(new AgentActivateRequest { LicenseKey = "key", SkipLastLoginCheck = true });

        if (mismatch)
            await Assert.ThrowsAsync<ProductTypeMismatchException>(() => activation);
        else
            Assert.Equal("agent@example", (await activation)!.Agent.LoginId);
        // Exactly one request must be made, even on the refused path.
        var request = Assert.Single(server.Requests);
        Assert.Equal("POST /api/Agents/authenticate?api-version=1.0", $"{request.Method} {request.Path}");
        Assert.Equal("key", JsonDocument.Parse(request.Body).RootElement.GetProperty("licenseKey").GetString());
        // Agent, LoginId and AgentTokenConfig are written in that order on both paths.
        Assert.Equal(["Agent", "LoginId", "AgentTokenConfig"], backend.Store.Calls.Where(c => c.Name == "UpdateContext").Select(c => c.Args[0]!.ToString()));
        // The third argument of each write is true only when the key belongs to the other product.
        Assert.All(backend.Store.Calls.Where(c => c.Name == "UpdateContext"), c => Assert.Equal(mismatch, c.Args[2]));
        // The new access token is stored even when the product is refused.
        Assert.Equal("new-access", backend.Context.AgentTokenConfig!.AccessToken);
    }

    [Fact]
    public async Task An_expired_access_token_is_refreshed_before_the_call()
    {
        using var server = new LocalHttpServer((_, _) => (200, Activated("NC")));
        var backend = new Backend(server, accessValid: false);

        // With the access token marked invalid, the call must first reauthenticate with the
        // refresh token and then use the new access token.
        await backend.Agent.AutoActivateAsync(5, new AgentAutoAuthenticateRequest());

        Assert.Equal(["/api/Agents/reauthenticate?api-version=1.0", "/api/Agents/5/autologin?api-version=1.0"], server.Requests.Select(r => r.Path));
        // The refresh token goes in a header, and the retried call carries the token returned by
        // reauthenticate.
        Assert.Equal("refresh", server.Requests[0].Headers["X-Refresh-Token"]);
        Assert.Equal("Bearer new-access", server.Requests[1].Headers["Authorization"]);
    }

    [Fact]
    public async Task With_every_token_expired_the_user_must_activate_again()
    {
        using var server = new LocalHttpServer((_, _) => (200, Activated("NC")));
        var backend = new Backend(server, accessValid: false, refreshValid: false);

        // With both tokens invalid, the call must fail before any request is sent.
        var error = await Assert.ThrowsAsync<AgentAuthorizationException>(() => backend.Agent.AutoActivateAsync(5, new AgentAutoAuthenticateRequest()));

        Assert.Equal("Activate user again", error.Message);
        Assert.Empty(server.Requests);
    }

    [Theory]
    [InlineData(403, true)]
    [InlineData(404, true)]
    [InlineData(500, false)]
    public async Task A_refused_agent_call_is_the_disabled_state_only_for_403_and_404(int status, bool disabled)
    {
        // Every request gets the status under test with an empty body.
        using var server = new LocalHttpServer((_, _) => (status, ""));

        var result = await new Backend(server).Agent.UpdatePreferencesAsync(5, new AgentPreferencesUpdateRequest());

        // ActionResult is false for all three statuses. Only 403 and 404 set IsDisabled.
        Assert.Equal((disabled, false), (result!.IsDisabled, result.ActionResult));
    }

    [Theory]
    [InlineData("{\"isDisabled\":true}", ExpiryReason.Disabled)]
    [InlineData("{\"isLoginExpired\":true}", ExpiryReason.SessionExpired)]
    public async Task Heartbeat_signs_out_a_disabled_agent_and_an_expired_session(string reply, ExpiryReason reason)
    {
        using var server = new LocalHttpServer((_, _) => (200, reply));
        var backend = new Backend(server);
        var messenger = new StrongReferenceMessenger();
        var signedOut = new TaskCompletionSource<ExpiryReason>();
        // Records the expiry reason of the first sign-out message.
        messenger.Register<AgentLoginExpiredMessage>(signedOut, (_, m) => signedOut.TrySetResult(m.Reason));
        using var heartbeat = new HeartbeatService(backend.Agent, Logger.None, Stub<ICommonSettings>.Of(new() { ["get_FireHeartbeatDurationMinutes"] = _ => 30 }),
            messenger, Stub<IMachineInfoService>.Create().Object, new NullDispatcher());
        // Initialize gives the service agent 5, whose id appears in the heartbeat path.
        heartbeat.Initialize(backend.Context.Agent!, "workspace");

        // the tick of the 30-minute heartbeat timer
        typeof(HeartbeatService).GetMethod("HeartbeatTimer_Tick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(heartbeat, [null, EventArgs.Empty]);

        // A reply of isDisabled maps to Disabled and isLoginExpired to SessionExpired.
        Assert.Equal(reason, await signedOut.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal("/api/Agents/5/heartbeat?api-version=1.0", Assert.Single(server.Requests).Path);
    }

    [Fact]
    public async Task Feedback_reaches_the_backend_gzip_compressed_with_the_access_token()
    {
        using var server = new LocalHttpServer((_, _) => (200, ""));
        var backend = new Backend(server);
        // A temporary log folder holding one file that the feedback zip must include.
        var logs = Directory.CreateTempSubdirectory("elrinex-logs-");
        File.WriteAllText(Path.Combine(logs.FullName, "app.log"), "started");
        var files = new FeedbackFileService(Stub<ICommonSettings>.Of(new() { ["get_LogsDir"] = _ => logs.FullName }), Logger.None,
            Stub<IMachineInfoService>.Of(new() { ["GetSystemSummaryBytes"] = _ => "{}"u8.ToArray() }));
        var feedback = new FeedbackService(files, backend.Agent, backend.ContextService, backend.Api, Logger.None);

        // the app's logs are zipped with or without the machine-wide log folder (missing here)
        var detail = await feedback.CreateFeedbackAsync("My voice sounds clear", 1);
        // The folder is deleted before submitting, so the upload must use the attachment that
        // CreateFeedbackAsync already built.
        logs.Delete(true);
        var result = await feedback.SubmitFeedbackAsync(3, new FeedbackRequest { LoginId = "agent@example", FeedbackDetail = detail });

        // The attachment is a zip archive that contains app.log.
        Assert.Contains("app.log", new ZipArchive(new MemoryStream(detail!.Attachment!)).Entries.Select(e => e.Name));
        Assert.True(result.IsSuccess);
        var request = Assert.Single(server.Requests);
        // Method and path, gzip content encoding and the stored access token are checked in one
        // tuple.
        Assert.Equal(("POST /api/Feedback?api-version=1.0", "gzip", "Bearer access"),
            ($"{request.Method} {request.Path}", request.Headers["Content-Encoding"], request.Headers["Authorization"]));
        var body = JsonDocument.Parse(request.Body).RootElement;
        // The JSON body keeps the login id and the description passed to CreateFeedbackAsync.
        Assert.Equal(("agent@example", "My voice sounds clear"),
            (body.GetProperty("loginId").GetString(), body.GetProperty("feedbackDetail").GetProperty("description").GetString()));
    }
}
