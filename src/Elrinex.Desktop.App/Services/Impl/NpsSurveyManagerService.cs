/*
 * Decides when to show a survey prompt and carries the user's answer or skip back to a REST
 * service. A non-cached app config message starts ProcessSurveyConfigAsync. That method is
 * throttled by a non-blocking semaphore and a 10-second cooldown, and it does nothing while an
 * audio session is active. It cancels any shown survey when the config is null, already submitted
 * or outside its UTC window; otherwise it fetches the survey, maps it, runs CanShowSurvey's limits
 * and dispatches a UI message. _timeShown and _npsSurveyDetails hold the showing history between
 * calls. Submit and skip refresh tokens, post a request and return false on any failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Messaging;
using CoreAudioLib.Enums;
using Elrinex.Desktop.Common.Helpers;
using Elrinex.Desktop.Common.Messages;
using Elrinex.Desktop.Common.Models;
using Elrinex.Desktop.Common.Models.Agent;
using Elrinex.Desktop.Common.Models.NpsSurvey;
using Elrinex.Desktop.Common.Services;
using Serilog;

#pragma warning disable S3881

namespace Elrinex.Desktop.App.Services.Impl;

/// <summary>
/// Handles config, agent deactivation and audio messages, all registered at once in the
/// constructor.
/// </summary>
public sealed class NpsSurveyManagerService : INpsSurveyManagerService, IDisposable,
    IRecipient<AppConfigChangedMessage>,
    IRecipient<AgentDeactivateMessage>,
    IRecipient<AudioSessionChangedMessage>
{
    private readonly IDateTimeService _dateTimeService;
    private readonly IMessenger _messenger;
    private readonly IDispatcher _dispatcher;
    private readonly IUserContextService _context;
    private readonly ILogger _logger;
    private readonly IMachineInfoService _machineInfoService;
    private readonly ICommonSettings _commonSettings;
    private readonly IRestApiClient _apiClient;
    /// <summary>
    /// Used only with a zero timeout, so a second config message that arrives during processing is
    /// dropped, not queued.
    /// </summary>
    private readonly SemaphoreSlim _semaphore = new(1, 1);
    private readonly IAgentService _agentService;
    /// <summary>
    /// Seeded with MinValue so Last() never throws and the first gap check passes. Its year-1 date
    /// never matches today, so the seed never counts toward the daily limit. The list grows by one
    /// entry per accepted showing until agent deactivation resets it.
    /// </summary>
    private IList<DateTimeOffset> _timeShown = [DateTimeOffset.MinValue];
    /// <summary>
    /// Survey last accepted by CanShowSurvey; used for the duplicate check and as the SurveyId of
    /// skip requests.
    /// </summary>
    private NpsSurveyDetails? _npsSurveyDetails;
    /// <summary>
    /// Last config received, kept only to tell whether a null config follows an earlier one.
    /// </summary>
    private NpsSurveyConfig? _npsSurveyConfig;
    /// <summary>
    /// Kept current by audio messages; the Active state blocks config processing.
    /// </summary>
    private AudioSessionState _audioSessionState;
    /// <summary>
    /// Cleared for 10 seconds after each run that gets the semaphore, which limits processing to
    /// one run per window.
    /// </summary>
    private bool _canExecute = true;

    /// <summary>
    /// When true and the incoming survey has the same ID as _npsSurveyDetails, CanShowSurvey
    /// refuses to send it again.
    /// </summary>
    public bool IsActiveSurveyPending { get; set; }

    public NpsSurveyManagerService(IDateTimeService dateTimeService, IMessenger messenger,
        IDispatcher dispatcher, IUserContextService userContext, ILogger logger,
        IMachineInfoService machineInfoService, ICommonSettings commonSettings, IAgentService agentService,
        IRestApiClient apiClient)
    {
        _dateTimeService = dateTimeService;
        _messenger = messenger;
        _dispatcher = dispatcher;
        _context = userContext;
        _logger = logger;
        _commonSettings = commonSettings;
        _machineInfoService = machineInfoService;
        _agentService = agentService;
        _apiClient = apiClient;
        // Subscribes every IRecipient<T> this class implements, so the three Receive methods start
        // getting messages from here on.
        _messenger.RegisterAll(this);
    }

    /// <summary>
    /// Returns false without posting when the context has no agent; otherwise maps the DTO and uses
    /// the private overload.
    /// </summary>
    public async Task<bool> SubmitSurveyAsync(NpsSurveySubmitDto surveySubmitDto)
    {
        var agentId = _context.Context.Agent?.AgentId;
        if (agentId is null)
        {
            _logger.Warning("[NpsSurveyManagerService.SubmitSurveyAsync]: Failed to get agentId");
            return false;
        }

        var request = MapToSubmitRequest(surveySubmitDto);
        return await SubmitSurveyAsync(request, agentId.Value);
    }

    public async Task<bool> SkipSurveyAsync()
    {
        // Falls back to SurveyId 0 before any survey has been accepted, and to AgentId 0 when no
        // agent is set.
        var request = new NpsSkipSurveyRequest
        {
            SkipTimeUtc = _dateTimeService.UtcNow,
            SurveyId = _npsSurveyDetails?.SurveyId ?? 0,
            LoginId = _context.Context.LoginId,
            AgentId = _context.Context.Agent?.AgentId ?? 0
        };

        return await SkipSurveyAsync(request);
    }

    public void Dispose()
    {
        _semaphore.Dispose();
    }

    /// <summary>
    /// async void, so nothing awaits this call; ProcessSurveyConfigAsync catches its own
    /// exceptions. Cached configs are ignored because they may be stale.
    /// </summary>
    public async void Receive(AppConfigChangedMessage message)
    {
        if (message.IsCached)
        {
            _logger.Debug(
                "NpsSurveyManagerService.Receive(AppConfigChangedMessage): Agent is in offline mode. Survey config might not be valid. Do not try to show survey.");
            return;
        }

        _logger.Debug(
            "NpsSurveyManagerService.Receive(AppConfigChangedMessage): Agent is in online mode. Try to show survey.");
        await ProcessSurveyConfigAsync(message.AppConfig.NpsSurveyConfig);
    }

    public void Receive(AgentDeactivateMessage message)
    {
        // Resetting to the seed clears today's count and the gap, so the next agent can see a
        // survey at once. The cancel is sent through the dispatcher.
        _timeShown = [DateTimeOffset.MinValue];
        _dispatcher.BeginInvoke(() => { _messenger.Send(new NpsSurveyDetailsUiCancelMessage()); });
    }

    public void Receive(AudioSessionChangedMessage message)
    {
        _audioSessionState = message.State;
    }

    /// <summary>
    /// Sends the survey to the UI only when CanShowSurvey accepts it, and uses the dispatcher so
    /// the send happens there.
    /// </summary>
    private void ProcessSurveyDetails(NpsSurveyDetails surveyDetails)
    {
        if (!CanShowSurvey(surveyDetails))
            return;

        var surveyUiMessage = new NpsSurveyDetailsUiMessage(ToNpsSurveyDetailsDto(surveyDetails));

        _dispatcher.BeginInvoke(() => { _messenger.Send(surveyUiMessage); });
    }

    /// <summary>
    /// Checks run in order and the first failure returns false. Acceptance has side effects: it
    /// stores the survey and appends the current time, so each true result counts as one showing.
    /// </summary>
    private bool CanShowSurvey(NpsSurveyDetails surveyDetails)
    {
        if (IsActiveSurveyPending && _npsSurveyDetails is not null &&
            surveyDetails.SurveyId == _npsSurveyDetails.SurveyId)
        {
            _logger.Debug(
                $"{nameof(NpsSurveyManagerService)}.{nameof(CanShowSurvey)}: Same Survey is already sent to UI.");
            return false;
        }

        // Only skippable surveys are limited by skips; for example, MaxSkipsAllowed 3 with
        // TimesSkipped 3 blocks the survey for good.
        if (surveyDetails.IsSkippable && surveyDetails.TimesSkipped >= surveyDetails.MaxSkipsAllowed)
        {
            _logger.Debug(
                $"{nameof(NpsSurveyManagerService)}.{nameof(CanShowSurvey)}: The survey has reached the maximum count of skipping times and will never be shown to the user.");
            return false;
        }

        var now = _dateTimeService.UtcNowOffset;

        // Compared in local time with inclusive bounds, so a time equal to StartDate or EndDate
        // still passes.
        if (now.LocalDateTime < surveyDetails.StartDate.LocalDateTime ||
            now.LocalDateTime > surveyDetails.EndDate.LocalDateTime)
        {
            _logger.Debug(
                $"{nameof(NpsSurveyManagerService)}.{nameof(CanShowSurvey)}: Survey cannot be shown: it is not active for current time.");
            return false;
        }

        // Counts entries whose local calendar date is today. With MaxAppearancePerDay 2 and two
        // entries today the survey is blocked; a limit of 0 always blocks, since any count is >=
        // 0.
        if (_timeShown.Count(t =>
                t.LocalDateTime.Day == _dateTimeService.UtcNowOffset.LocalDateTime.Day &&
                t.LocalDateTime.Month == _dateTimeService.UtcNowOffset.LocalDateTime.Month &&
                t.LocalDateTime.Year == _dateTimeService.UtcNowOffset.LocalDateTime.Year) >= surveyDetails.MaxAppearancePerDay)
        {
            _logger.Debug(
                $"{nameof(NpsSurveyManagerService)}.{nameof(CanShowSurvey)}: Survey cannot be shown: It has already benn shown {surveyDetails.MaxAppearancePerDay} times today.");
            return false;
        }

        // LastSkipTime is read as UTC; the later of the last showing and the last skip starts the
        // gap.
        var lastShownAt = Max(_timeShown.Last(), new DateTimeOffset(surveyDetails.LastSkipTime, TimeSpan.Zero));

        // With a 24-hour gap and the last showing yesterday at 08:00, now 07:00 gives 23 hours and
        // blocks; 08:00 passes.
        if (now - lastShownAt < TimeSpan.FromHours(surveyDetails.MinAppearanceGapInHours))
        {
            _logger.Debug(
                $"{nameof(NpsSurveyManagerService)}.{nameof(CanShowSurvey)}: Survey cannot be shown: It has already benn shown {(now - lastShownAt).TotalHours} hours ago.");
            return false;
        }

        _npsSurveyDetails = surveyDetails;
        _timeShown.Add(_dateTimeService.UtcNowOffset);

        _logger.Debug(
            $"{nameof(NpsSurveyManagerService)}.{nameof(CanShowSurvey)}: Survey can be shown. Current time: {_dateTimeService.UtcNowOffset}");
        return true;
    }

    /// <summary>
    /// Returns the first argument when the two are equal.
    /// </summary>
    private static DateTimeOffset Max(DateTimeOffset dateTimeOffset1, DateTimeOffset dateTimeOffset2)
    {
        return dateTimeOffset1 > dateTimeOffset2 ? dateTimeOffset1 : dateTimeOffset2;
    }

    private async Task ProcessSurveyConfigAsync(NpsSurveyConfig? config)
    {
        // A zero timeout returns false at once if another run holds the semaphore, and this
        // message is then skipped.
        if (!await _semaphore.WaitAsync(0))
            return;

        try
        {
            if (!_canExecute)
                return;

            // Set before the audio and config checks, so even a run that stops early blocks
            // further runs for 10 seconds. The early return above is inside try, so finally still
            // releases the semaphore.
            _canExecute = false;

            // Fire-and-forget: the flag is reset on a pool thread after the delay and never
            // awaited.
            _ = Task.Run(async () =>
            {
                await Task.Delay(TimeSpan.FromSeconds(10));
                _canExecute = true;
            });

            if (_audioSessionState is AudioSessionState.AudioSessionStateActive)
            {
                _logger.Debug(
                    $"{nameof(NpsSurveyManagerService)}.{nameof(ProcessSurveyConfigAsync)}: Audio session is Active, survey cannot be shown.");
                return;
            }

            // With no earlier config and no new one, nothing can be on screen, so no cancel is
            // sent.
            if (_npsSurveyConfig is null && config is null)
            {
                _logger.Information("There is not new survey to show.");
                return;
            }

            // Stored before the validity checks; a null stored here makes the next null config
            // take the early return above.
            _npsSurveyConfig = config;

            _logger.Debug(
                $"{nameof(NpsSurveyManagerService)}.{nameof(ProcessSurveyConfigAsync)}: Survey config: {JsonSerializer.Serialize(config)}");

            // Cancels any shown survey when the config is null or already submitted, has no
            // positive survey ID, or now falls outside its UTC window. Times equal to the start or
            // end still pass.
            if (config is null || config is not null && (config.IsSubmitted || config.LatestSurveyId <= 0 ||
                                                         config.StartDateInUtc > _dateTimeService.UtcNowOffset ||
                                                         config.EndDateInUtc < _dateTimeService.UtcNowOffset))
            {
                _dispatcher.BeginInvoke(() => { _messenger.Send(new NpsSurveyDetailsUiCancelMessage()); });
                return;
            }

            // Null here means the request failed or returned no data.
            var surveyResponse = await GetSurveyQuestionsResponseAsync(config.LatestSurveyId);

            if (surveyResponse is not null)
            {
                // The mapping throws when the survey has no questions; the catch below logs it.
                ProcessSurveyDetails(MapToNpsSurveyDetails(config, surveyResponse));
                return;
            }

            _logger.Error(
                $"{nameof(NpsSurveyManagerService)}.{nameof(ProcessSurveyConfigAsync)}: Failed to get NPS survey.");
        }
        catch (Exception ex)
        {
            _logger.Error(ex,
                $"{nameof(NpsSurveyManagerService)}.{nameof(ProcessSurveyConfigAsync)}:Failed to process NPS survey.");
        }
        finally
        {
            // Runs on every exit from the try, including the cooldown and audio returns.
            _semaphore.Release();
        }
    }

    /// <summary>
    /// Plain GET with no authentication. Any exception is logged and turned into null, so callers
    /// only test for null.
    /// </summary>
    private async Task<NpsSurveyDetailsResponse?> GetSurveyQuestionsResponseAsync(int surveyId)
    {
        try
        {
            // The API version is looked up by this method's name.
            var apiVersion = ApiVersionHelper.GetApiVersion(nameof(GetSurveyQuestionsResponseAsync));
            var getResult = await _apiClient.GetAsync<NpsSurveyDetailsResponse>(
                $"/api/Survey/{surveyId}?api-version={apiVersion}", false, RequestAuthenticationType.None);

            _logger.Debug(
                $"{nameof(NpsSurveyManagerService)}.{nameof(GetSurveyQuestionsResponseAsync)}: Survey details: {JsonSerializer.Serialize(getResult.ResponseData)}");

            return getResult.ResponseData;
        }
        catch (HttpRequestException ex)
        {
            _logger.Error(ex,
                $"{nameof(NpsSurveyManagerService)}.{nameof(GetSurveyQuestionsResponseAsync)}: Failed to get NPS survey response: {ex.Message}");
        }
        catch (Exception ex)
        {
            _logger.Error(ex,
                $"{nameof(NpsSurveyManagerService)}.{nameof(GetSurveyQuestionsResponseAsync)}: Failed to get NPS survey response: {ex.Message}");
        }

        return null;
    }

    /// <summary>
    /// Schedule and limits come from the server response, skip state and skippability from the
    /// config. Only the first question is used.
    /// </summary>
    private static NpsSurveyDetails MapToNpsSurveyDetails(NpsSurveyConfig config, NpsSurveyDetailsResponse response)
    {
        if (response.Questions == null || response.Questions.Count == 0)
            throw new InvalidOperationException("Survey must contain at least one question.");

        var q = response.Questions.First();

        var question = new NpsSurveyQuestion
        {
            QuestionId = q.ContentId,
            QuestionText = q.ContentText,
            FeedbackReasons = q.FeedbackReasons.Select(fr => new NpsSurveyFeedbackReason
            {
                FeedbackReasonId = fr.ContentId,
                FeedbackReasonText = fr.ContentText,
                ContentType = fr.ContentType,
                DisplayOrder = fr.DisplayOrder
            }).ToList()
        };

        return new NpsSurveyDetails
        {
            SurveyId = response.SurveyId,
            Title = response.Title,
            StartDate = response.StartDate,
            EndDate = response.EndDate,
            MaxAppearancePerDay = response.MaxAppearancePerDay,
            MinAppearanceGapInHours = response.MinAppearanceGapInHours,
            IsSkippable = config.IsSkippable,
            MaxSkipsAllowed = response.MaxSkipsAllowed,
            TimesSkipped = config.TimesSkipped,
            LastSkipTime = config.LastSkipTimeUtc,
            Question = question
        };
    }

    /// <summary>
    /// Tokens are refreshed before the access-token POST. A non-success result or any exception
    /// gives false, so callers never see a throw.
    /// </summary>
    private async Task<bool> SubmitSurveyAsync(NpsSurveySubmitRequest responseRequest, int agentId)
    {
        try
        {
            await _agentService.ValidateOrRequestNewAuthorizationTokens();

            var apiVersion = ApiVersionHelper.GetApiVersion(nameof(SubmitSurveyAsync));
            var addResult = await _apiClient.PostAsyncWithoutResponseAuth<NpsSurveySubmitRequest, RestApiResult>(
                $"/agent/submit/{agentId}?api-version={apiVersion}", responseRequest, true, RequestAuthenticationType.AccessToken);

            if (!addResult.IsSuccess)
            {
                _logger.Warning(
                    $"{nameof(NpsSurveyManagerService)}.{nameof(SubmitSurveyAsync)}: Failed to submit survey. Error code: {addResult.StatusCode}. Message: {addResult.Message}");
                return false;
            }

            _logger.Debug(
                $"{nameof(NpsSurveyManagerService)}.{nameof(SubmitSurveyAsync)}: User successfully submitted survey: {JsonSerializer.Serialize(responseRequest)}");
            return true;
        }
        catch (HttpRequestException ex)
        {
            _logger.Error(ex, $"{nameof(NpsSurveyManagerService)}.{nameof(SubmitSurveyAsync)}: {ex.Message}");
        }
        catch (Exception ex)
        {
            _logger.Error(ex, $"{nameof(NpsSurveyManagerService)}.{nameof(SubmitSurveyAsync)}: {ex.Message}");
        }

        return false;
    }

    /// <summary>
    /// Same flow as submit: refresh tokens, post with the access token, and return false on failure
    /// or exception.
    /// </summary>
    private async Task<bool> SkipSurveyAsync(NpsSkipSurveyRequest request)
    {
        try
        {
            await _agentService.ValidateOrRequestNewAuthorizationTokens();

            var apiVersion = ApiVersionHelper.GetApiVersion(nameof(SkipSurveyAsync));
            var addResult = await _apiClient.PostAsyncWithoutResponseAuth<NpsSkipSurveyRequest, RestApiResult>(
                $"/agent/skip?api-version={apiVersion}", request, true, RequestAuthenticationType.AccessToken);

            if (!addResult.IsSuccess)
            {
                _logger.Error(
                    $"{nameof(NpsSurveyManagerService)}.{nameof(SkipSurveyAsync)}: Failed to skip survey. Error code: {addResult.StatusCode}. Message: {addResult.Message}");
                return false;
            }

            _logger.Debug(
                $"{nameof(NpsSurveyManagerService)}.{nameof(SkipSurveyAsync)}: User successfully skipped survey.");
            return true;
        }
        catch (HttpRequestException ex)
        {
            _logger.Error(ex, $"{nameof(NpsSurveyManagerService)}.{nameof(SkipSurveyAsync)}: {ex.Message}");
        }
        catch (Exception ex)
        {
            _logger.Error(ex, $"{nameof(NpsSurveyManagerService)}.{nameof(SkipSurveyAsync)}: {ex.Message}");
        }

        return false;
    }

    /// <summary>
    /// Copies only what the UI needs; the schedule and limit fields stay in the service.
    /// </summary>
    private static NpsSurveyDetailsDto ToNpsSurveyDetailsDto(NpsSurveyDetails model)
    {
        ArgumentNullException.ThrowIfNull(model);

        return new NpsSurveyDetailsDto
        {
            Question = ToQuestionDto(model.Question),
            SurveyId = model.SurveyId,
            Title = model.Title,
            IsSkippable = model.IsSkippable
        };
    }

    private static NpsSurveyQuestionDto ToQuestionDto(NpsSurveyQuestion model)
    {
        ArgumentNullException.ThrowIfNull(model);

        return new NpsSurveyQuestionDto
        {
            QuestionId = model.QuestionId,
            QuestionText = model.QuestionText,
            FeedbackReasons = model.FeedbackReasons.Select(t => new NpsSurveyFeedbackReasonDto
            {
                ContentType = t.ContentType switch
                {
                    NpsFeedbackType.Predefined => NpsFeedbackTypeDto.Predefined,
                    NpsFeedbackType.Text => NpsFeedbackTypeDto.Text,
                    NpsFeedbackType.Link => NpsFeedbackTypeDto.Link,
                    NpsFeedbackType.None => NpsFeedbackTypeDto.None,
                    NpsFeedbackType.LowRating => NpsFeedbackTypeDto.LowRating,
                    NpsFeedbackType.Neutral => NpsFeedbackTypeDto.Neutral,
                    NpsFeedbackType.HighRating => NpsFeedbackTypeDto.HighRating,
                    _ => NpsFeedbackTypeDto.Predefined
                },
                DisplayOrder = t.DisplayOrder,
                FeedbackReasonId = t.FeedbackReasonId,
                FeedbackReasonText = t.FeedbackReasonText
            }).ToList()
        };
    }

    /// <summary>
    /// Metadata is stamped with the time of mapping, just before the post.
    /// </summary>
    private NpsSurveySubmitRequest MapToSubmitRequest(NpsSurveySubmitDto dto)
    {
        ArgumentNullException.ThrowIfNull(dto);

        return new NpsSurveySubmitRequest
        {
            SurveyId = dto.SurveyId,
            Questions = MapQuestions(dto.Questions),
            Metadata = GenerateMetadata()
        };
    }

    private static System.Collections.ObjectModel.Collection<NpsSurveySubmitQuestion>
        MapQuestions(System.Collections.ObjectModel.Collection<NpsSurveySubmitQuestionDto> questions)
    {
        var result = new System.Collections.ObjectModel.Collection<NpsSurveySubmitQuestion>();

        // Each feedback reason ID becomes one NpsResponseValue with that ContentId.
        foreach (var q in questions)
        {
            result.Add(new NpsSurveySubmitQuestion
            {
                SurveyContentId = q.SurveyContentId,
                Response = q.Response,
                FeedbackReasons = new System.Collections.ObjectModel.Collection<NpsResponseValue>(q.FeedbackReasons
                    .Select(t => new NpsResponseValue { ContentId = t })
                    .ToList())
            });
        }

        return result;
    }

    /// <summary>
    /// The environment is sent as its enum name.
    /// </summary>
    private NpsSurveySubmitMetadata GenerateMetadata()
    {
        return new NpsSurveySubmitMetadata
        {
            AppVersion = _machineInfoService.AppVersion,
            Environment = _commonSettings.ProductEnvironment.ToString(),
            SubmittedAtTimestampUtc = _dateTimeService.UtcNowOffset,
            UserId = _context.Context.LoginId
        };
    }
}
