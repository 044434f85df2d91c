/*
 * Configures an HttpClient for the settings' API base URL with a 30-second timeout and a JSON
 * Accept header, and supplies it with the user context and logger to RestApiClientBase through
 * init-only overrides.
 */
using System;
using System.Net.Http;
using Serilog;

namespace Elrinex.Desktop.Common.Services.Impl;

public class RestApiClient : RestApiClientBase
{
    public RestApiClient(IUserContextService userContext, ICommonSettings commonSettings, ILogger logger)
    {
        Context = userContext;
        Logger = logger;
        // Each instance creates its own HttpClient; requests with relative paths resolve against
        // ApiUrl.
        Client = new HttpClient
        {
            BaseAddress = new Uri(commonSettings.ApiUrl),
            Timeout = TimeSpan.FromSeconds(30)
        };
        Client.DefaultRequestHeaders.Add("Accept", "application/json");
    }

    public override HttpClient Client { get; init; }
    public override ILogger Logger { get; init; }
    public override IUserContextService Context { get; init; }
}
