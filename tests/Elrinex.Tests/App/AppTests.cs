/*
 * Tests the app's survey manager, agent activation states, launch manager, feedback page, debug
 * page and page messaging. The survey tests share ProcessSurveyAsync: it feeds NPS configs to
 * NpsSurveyManagerService as AppConfigChangedMessages and waits for a verdict, which is either a
 * UI message on the messenger or a log line that refuses the survey. A local HTTP server records
 * every request so that paths, headers and bodies can be checked. The other tests build services
 * and view models with null for most constructor arguments, then assert on the calls recorded by
 * the Stub objects passed for the rest.
 */
using System.Text.Json;
using CommunityToolkit.Mvvm.Messaging;
using Elrinex.Desktop.App.Messages;
using Elrinex.Desktop.App.Services;
using Elrinex.Desktop.App.Services.Impl;
using Elrinex.Desktop.App.ViewModels;
using Elrinex.Desktop.Common.Messages;
using Elrinex.Desktop.Common.Models;
using Elrinex.Desktop.Common.Models.Agent;
using Elrinex.Desktop.Common.Models.Feedback;
using Elrinex.Desktop.Common.Models.NpsSurvey;
using Elrinex.Desktop.Common.Models.Telemetry.Events;
using Elrinex.Desktop.Common.Models.UserContext;
using Elrinex.Desktop.Common.Services;
using Elrinex.Desktop.Common.Services.Impl;
using Elrinex.Tests.Common;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace Elrinex.Tests.App;

public class AppTests
{
    /// <summary>
    /// Hands each rendered log message to a callback, so that decisions which send no messenger
    /// message can still be awaited.
    /// </summary>
    private sealed class LogSink(Action<string> onMessage) : ILogEventSink
    {
        public void Emit(LogEvent logEvent) => onMessage(logEvent.RenderMessage());
    }

    /// <summary>
    /// The window opens one day before now and closes one day after, so the date check always
    /// passes and only the submitted and skip fields decide the outcome.
    /// </summary>
    private static NpsSurveyConfig SurveyConfig(bool isSubmitted = false, int timesSkipped = 0, int surveyId = 7) => new()
    {
        IsSkippable = true, LatestSurveyId = surveyId, IsSubmitted = isSubmitted, TimesSkipped = timesSkipped,
        StartDateInUtc = DateTimeOffset.UtcNow.AddDays(-1), EndDateInUtc = DateTimeOffset.UtcNow.AddDays(1)
    };

    /// <summary>Runs the survey manager against a local backend until it decides whether to show each survey in turn;
    /// a shown one stays open (pending) while the next arrives.</summary>
    private static async Task<(NpsSurveyDetailsDto? Shown, bool Cancelled, LocalHttpServer Server, NpsSurveyManagerService Manager)> ProcessSurveyAsync(
        params NpsSurveyConfig[] configs)
    {
        // Backend JSON for one survey, with question 11 and reasons 21, 22 and 23 of kinds
        // LowRating, Neutral and HighRating. The id is inserted without quotes, so it must be
        // numeric text. The appearance and skip limits here are the ones that the theory and the
        // second-survey test run into.
        string Survey(string id) => $$"""
            {"surveyId":{{id}},"title":"NPS","startDate":"{{DateTimeOffset.UtcNow.AddDays(-1):O}}","endDate":"{{DateTimeOffset.UtcNow.AddDays(1):O}}",
             "maxAppearancePerDay":1,"minAppearanceGapInHours":0,"maxSkipsAllowed":3,
             "questions":[{"contentId":11,"contentText":"Would you recommend us?","contentType":"Predefined","feedbackReasons":[
               {"contentId":21,"contentText":"Choppy audio","contentType":"LowRating","displayOrder":1},
               {"contentId":22,"contentText":"Could be easier","contentType":"Neutral","displayOrder":2},
               {"contentId":23,"contentText":"Clear calls","contentType":"HighRating","displayOrder":3}]}]}
            """;
        // Segments[^1] is the last path segment without the query, so
        // /api/Survey/8?api-version=1.0 returns the survey with id 8. Any /agent/ path gets 200
        // with an empty body, and every other path gets 404.
        var server = new LocalHttpServer((request, _) => request.Url!.AbsolutePath.StartsWith("/api/Survey/") ? (200, Survey(request.Url.Segments[^1]))
            : request.Url.AbsolutePath.StartsWith("/agent/") ? (200, "") : (404, "{}"));
        // Gives the manager a user context that holds agent 5 and access token "access", plus the
        // AgentService and RestApiClient that call the server.
        var backend = new AgentApiTests.Backend(server);
        // This is replaced for each config. TrySetResult is used because the log sink and a UI
        // message can both fire for the same decision.
        var decided = new TaskCompletionSource();
        // Verbose level lets the CanShowSurvey lines reach the sink. A CanShowSurvey line without
        // "Survey can be shown" counts as a refusal, while a positive verdict waits for the UI
        // message.
        var logger = new LoggerConfiguration().MinimumLevel.Verbose()
            .WriteTo.Sink(new LogSink(m => { if (m.Contains("CanShowSurvey: ") && !m.Contains("Survey can be shown")) decided.TrySetResult(); }))
            .CreateLogger();
        var messenger = new StrongReferenceMessenger();
        NpsSurveyDetailsDto? shown = null;
        var cancelled = false;
        // Each registration uses a new object as its recipient. shown keeps the DTO from the most
        // recent UI message.
        messenger.Register<NpsSurveyDetailsUiMessage>(new object(), (_, m) => { shown = m.NpsSurveyDetailsDto; decided.TrySetResult(); });
        messenger.Register<NpsSurveyDetailsUiCancelMessage>(new object(), (_, _) => { cancelled = true; decided.TrySetResult(); });
        // App version "1.2.3" from machine info is the value the submit test later finds in the
        // answer metadata.
        var manager = new NpsSurveyManagerService(new DateTimeService(), messenger, new NullDispatcher(), backend.ContextService, logger,
            Stub<IMachineInfoService>.Of(new() { ["get_AppVersion"] = _ => "1.2.3" }), Stub<ICommonSettings>.Create().Object, backend.Agent, backend.Api);

        foreach (var config in configs)
        {
            if (shown is not null)
            {
                // Marks the survey that was already shown as still open before the next config
                // arrives.
                manager.IsActiveSurveyPending = true;
                await Task.Delay(TimeSpan.FromSeconds(11)); // configs are taken at most every 10 s
            }

            // A fresh source stops the previous decision from satisfying this wait. If no verdict
            // comes within 10 s, WaitAsync throws TimeoutException and the test fails.
            decided = new TaskCompletionSource();
            manager.Receive(new AppConfigChangedMessage(new AppConfig { NpsSurveyConfig = config }));
            await decided.Task.WaitAsync(TimeSpan.FromSeconds(10));
        }

        // The server is handed back undisposed so callers can read its requests. Each caller
        // disposes it with using.
        return (shown, cancelled, server, manager);
    }

    [Fact]
    public async Task NpsSurvey_is_fetched_and_shown_with_its_reasons_grouped_by_rating()
    {
        // Default config: survey 7, not submitted and never skipped, so the manager should fetch
        // it and show it.
        var (shown, _, server, _) = await ProcessSurveyAsync(SurveyConfig());
        using var _ = server;

        Assert.NotNull(shown);
        // The tuple compares the survey id, title, skippable flag, question id and question text
        // in one assertion.
        Assert.Equal((7, "NPS", true, 11, "Would you recommend us?"),
            (shown.SurveyId, shown.Title, shown.IsSkippable, shown.Question.QuestionId, shown.Question.QuestionText));
        // The survey window filters reasons by these kinds (ratings up to 3, 4, and 5).
        Assert.Equal(new[] { (21, NpsFeedbackTypeDto.LowRating), (22, NpsFeedbackTypeDto.Neutral), (23, NpsFeedbackTypeDto.HighRating) },
            shown.Question.FeedbackReasons.Select(r => (r.FeedbackReasonId, r.ContentType)));
    }

    /// <summary>
    /// Case one: a submitted config sends the cancel message and makes no request. Case two: three
    /// skips against maxSkipsAllowed 3 makes one fetch and shows nothing.
    /// </summary>
    [Theory]
    [InlineData(true, 0, 0)] // submitted: the shown survey is withdrawn and nothing is fetched
    [InlineData(false, 3, 1)] // skipped as often as allowed: fetched, never shown
    public async Task NpsSurvey_is_not_shown_once_submitted_or_skipped_too_often(bool isSubmitted, int timesSkipped, int requests)
    {
        var (shown, cancelled, server, _) = await ProcessSurveyAsync(SurveyConfig(isSubmitted, timesSkipped));
        using var _ = server;

        Assert.Null(shown);
        Assert.Equal(isSubmitted, cancelled);
        // Counts every request the server received, including the survey fetch.
        Assert.Equal(requests, server.Requests.Count);
    }

    [Fact]
    public async Task NpsSurvey_answer_and_skip_reach_their_endpoints_with_their_bodies()
    {
        // survey 8 arrives while 7 is open and is weighed on its own (here the daily limit keeps it back): 7 stays the one skipped
        var (_, _, server, manager) = await ProcessSurveyAsync(SurveyConfig(), SurveyConfig(surveyId: 8));
        using var _ = server;

        // Response "9" with reason 23 answers question 11 of survey 7.
        Assert.True(await manager.SubmitSurveyAsync(new NpsSurveySubmitDto
        {
            SurveyId = 7, Questions = { new NpsSurveySubmitQuestionDto { SurveyContentId = 11, Response = "9", FeedbackReasons = { 23 } } }
        }));
        Assert.True(await manager.SkipSurveyAsync());

        // Requests[0] is the fetch of survey 7 and is skipped here. After it come the fetch of
        // survey 8, the submit for agent 5 (the agent id in the Backend context) and the skip.
        Assert.Equal(["/api/Survey/8?api-version=1.0", "/agent/submit/5?api-version=1.0", "/agent/skip?api-version=1.0"], server.Requests.Skip(1).Select(r => r.Path));
        // Skip(2) leaves only the submit and the skip, which must carry the context's access
        // token.
        Assert.All(server.Requests.Skip(2), r => Assert.Equal("Bearer access", r.Headers["Authorization"]));
        var answer = JsonDocument.Parse(server.Requests[2].Body).RootElement;
        var question = answer.GetProperty("questions")[0];
        // Traces the answer body: survey 7, content 11, answer "9", reason 23, app version "1.2.3"
        // from machine info, and the context login as userId.
        Assert.Equal((7, 11, "9", 23, "1.2.3", "agent@example"), (answer.GetProperty("surveyId").GetInt32(), question.GetProperty("contentId").GetInt32(),
            question.GetProperty("answerValue").GetString(), question.GetProperty("contents")[0].GetProperty("contentId").GetInt32(),
            answer.GetProperty("metadata").GetProperty("appVersion").GetString(), answer.GetProperty("metadata").GetProperty("userId").GetString()));
        var skip = JsonDocument.Parse(server.Requests[3].Body).RootElement;
        // The skip names survey 7 even though survey 8 arrived later, along with agent 5 and the
        // context login.
        Assert.Equal((7, 5, "agent@example"), (skip.GetProperty("surveyId").GetInt32(), skip.GetProperty("agentId").GetInt32(), skip.GetProperty("loginId").GetString()));
    }

    /// <summary>
    /// Keeps the Stub handles for the timer and compatibility services so their recorded calls can
    /// be inspected. Every other dependency is null or a no-op dispatcher.
    /// </summary>
    private static (AgentActivationService Service, Stub<IOfflineActivationTimerService> Timer, Stub<ICompatibilityService> Compatibility) ActivationService()
    {
        var (timer, timerStub) = Stub<IOfflineActivationTimerService>.Create();
        var (compatibility, compatibilityStub) = Stub<ICompatibilityService>.Create();
        var service = new AgentActivationService(null, Logger.None, new NullThreadDispatcher(), null, new StrongReferenceMessenger(),
            null, null, null, null, null, null, timer, null, null, new NullDispatcher(), null, compatibility, null);
        return (service, timerStub, compatibilityStub);
    }

    /// <summary>
    /// Both paths end in OfflineActivated. The timer starts once on the first offline activation
    /// and not again when the agent was already offline.
    /// </summary>
    [Theory]
    [InlineData(false, ActivationState.OfflineActivated, 1)] // first offline activation starts the online-retry timer
    [InlineData(true, ActivationState.ErrorOnOnlineActivation, 0)] // an offline session whose online retry fails stays offline, timer kept
    public void Activation_offline_keeps_one_retry_timer(bool wasOfflineActivated, ActivationState entered, int timersStarted)
    {
        var (service, timer, compatibility) = ActivationService();
        // Puts the service in the state of an earlier offline activation before the transition is
        // tried.
        service.IsAgentOfflineActivated = wasOfflineActivated;

        service.ChangeState(entered);

        // Case two asks for ErrorOnOnlineActivation but must still end in OfflineActivated.
        Assert.Equal(ActivationState.OfflineActivated, service.CurrentState);
        Assert.True(service.IsAgentActivated);
        Assert.Equal(timersStarted, timer.Calls.Count(c => c.Name == "StartTimer"));
        // Each path must set the compatibility service's OfflineActivated property to true.
        Assert.Contains(compatibility.Calls, c => c.Name == "set_OfflineActivated" && (bool)c.Args[0]!);
    }

    [Fact]
    public void Activation_request_is_ignored_while_online_activated()
    {
        var (service, _, _) = ActivationService();
        // Sets the state directly, so no transition runs before the request.
        service.CurrentState = ActivationState.OnlineActivated;

        service.ChangeState(ActivationState.InitiateOfflineActivation);

        // The offline request leaves the online state unchanged.
        Assert.Equal(ActivationState.OnlineActivated, service.CurrentState);
    }

    // The auto-launched choice looks for the other product's executable in HKLM (RegSettings, no seam), so only a launch
    // by hand, which proceeds before that lookup and before the product preference is weighed, runs here.
    [Fact]
    public void AppLaunch_by_hand_proceeds_without_weighing_the_product_preference()
    {
        var (settings, settingsStub) = Stub<ICommonSettings>.Create();
        // Product name and type are set to the NC product for the launch check.
        settingsStub.On["get_ProductName"] = _ => "Elrinex Noise Cancellation";
        settingsStub.On["get_ProductType"] = _ => ProductType.NC;
        var (dispatcher, dispatcherStub) = Stub<IDispatcher>.Create();

        // Initialize returns whether the app should shut down. A manual, non-installer launch must
        // return false.
        var shouldShutdown = new AppLaunchManagerService(settings, null, dispatcher, Logger.None).Initialize(autoLaunch: false, isInstallerLaunch: false);

        Assert.False(shouldShutdown);
        Assert.Empty(dispatcherStub.Calls);
        // The dispatcher must get no calls and the product preference must never be read.
        Assert.DoesNotContain(settingsStub.Calls, c => c.Name == "get_AgentProductPreference");
    }

    /// <summary>
    /// Only the first row can submit: the agent is activated, a sentiment is chosen and the reason
    /// is not Other. Each other row breaks exactly one of these.
    /// </summary>
    [Theory]
    [InlineData(true, (short)0, PositiveFeedbackType.BackgroundNoiseRemoved, true)]
    [InlineData(true, (short)0, PositiveFeedbackType.Other, false)]
    [InlineData(true, (short)1, NegativeFeedbackType.Other, false)]
    [InlineData(true, (short)-1, PositiveFeedbackType.EasyToUse, false)] // no sentiment chosen
    [InlineData(false, (short)1, NegativeFeedbackType.VoiceDelayed, false)]
    public async Task Feedback_is_submitted_only_by_an_activated_user_with_a_sentiment_and_a_reason_beside_Other(
        bool activated, short sentiment, Enum reason, bool canSubmit)
    {
        var activation = Stub<IAgentActivationService>.Of(new() { ["get_IsAgentActivated"] = _ => activated });
        // Captures the first argument (the workspace id) and the request's LoginId as
        // SubmitFeedbackAsync sees them.
        var submitted = new TaskCompletionSource<(int, string)>();
        var feedback = Stub<IFeedbackService>.Of(new()
        {
            ["CreateFeedbackAsync"] = _ => Task.FromResult(new FeedbackDetail()),
            ["SubmitFeedbackAsync"] = args => { submitted.TrySetResult(((int)args[0]!, ((FeedbackRequest)args[1]!).LoginId)); return Task.FromResult(new RestApiResult()); }
        });
        // The user context supplies workspace 3 and the login id that the submission must carry.
        var context = Stub<IUserContextService>.Of(new() { ["get_Context"] = _ => new UserContext { Agent = new AgentInfo { WorkspaceId = 3, LoginId = "agent@example" } } });
        var viewModel = new FeedbackPageViewModel(Logger.None, new StrongReferenceMessenger(), feedback, Stub<ICommonSettings>.Create().Object, null,
            activation, context, new NullDispatcher(), new NullThreadDispatcher());

        viewModel.SelectedSentiment = sentiment;
        viewModel.SelectedFeedbackItem = new FeedbackItem(reason);

        // CanExecute alone decides the row. Only a row that can submit goes on to run the command.
        Assert.Equal(canSubmit, viewModel.SubmitFeedbackCommand.CanExecute(null));
        if (!canSubmit) return;
        viewModel.SubmitFeedbackCommand.Execute(null); // activated before the page was made: no login message reached it
        // Workspace 3 and the login come from the user context service, since no login message was
        // sent.
        Assert.Equal((3, "agent@example"), await submitted.Task.WaitAsync(TimeSpan.FromSeconds(5)));
    }

    [Fact]
    public void DebugPage_warns_of_the_Elrinex_default_device_only_while_it_is_default()
    {
        // The Stub records every LogEvent call made on the telemetry service.
        var (telemetry, telemetryStub) = Stub<ITelemetryService>.Create();
        var viewModel = new DebugPageViewModel(new NullThreadDispatcher(), new NullDispatcher(), Logger.None, new StrongReferenceMessenger(),
            Stub<ICommonSettings>.Create().Object, null, telemetry, Stub<IAudioDiscoveryService>.Create().Object);

        // The chained assignment runs right to left, so the microphone flag is set before the
        // speaker flag each time.
        viewModel.IsElrinexSpeakerDefault = viewModel.IsElrinexMicrophoneDefault = true;
        viewModel.IsElrinexSpeakerDefault = viewModel.IsElrinexMicrophoneDefault = false;

        // Only the two changes to true log an event, in the microphone-then-speaker order of the
        // assignments. The changes back to false log nothing.
        Assert.Equal(new[] { typeof(ElrinexMicrophoneIsDefaultCaptureDeviceEvent), typeof(ElrinexSpeakerIsDefaultRenderDeviceEvent) },
            telemetryStub.Calls.Where(c => c.Name == "LogEvent").Select(c => c.Args[0]!.GetType()));
    }

    [Fact]
    public async Task Messages_reach_the_pages_that_handle_them()
    {
        // Both view models take this shared messenger, and the test reaches them only through it.
        var messenger = new StrongReferenceMessenger();
        var authentication = new AuthenticationPageViewModel(null, Logger.None, messenger, null, new NullDispatcher(),
            null, null, null, null, null, null, null, null, null, null);
        var help = new HelpPageViewModel(Logger.None, new NullThreadDispatcher(), new NullDispatcher(), null, null, null,
            Stub<ICompatibilityService>.Create().Object, messenger);
        var compatibilityPageShown = new TaskCompletionSource();
        messenger.Register<DisplayCompatibilityPageMessage>(new object(), (_, _) => compatibilityPageShown.TrySetResult());

        // The login message must set the authentication page's IsAgentAuthenticated flag.
        messenger.Send(new AgentLoginMessage(new AgentInfo(), "id", "workspace", false, "user", "domain", string.Empty, false));
        // The help page's compatibility check must send DisplayCompatibilityPageMessage, which the
        // registration above waits up to 5 s to see.
        await help.CheckCompatibility();

        Assert.True(authentication.IsAgentAuthenticated);
        await compatibilityPageShown.Task.WaitAsync(TimeSpan.FromSeconds(5));
    }
}
