/*
 * Drives a feedback page on which the user picks a sentiment, gets a matching list of feedback
 * items and submits one for the current agent. Changing the sentiment rebuilds FeedbackItems and
 * preselects the first item. SubmitFeedback builds a feedback detail through the feedback service
 * and posts it on a background task, reporting each outcome as a NotificationMessage and, when a
 * telemetry service is present, as telemetry. Agent login and deactivation messages flip
 * IsUserActivated on the UI dispatcher; that flag, the sentiment and the selected item together
 * gate the submit command. ResetState returns the page to "no sentiment" after each attempt, on
 * cancel, on navigation home and on a reset message.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Elrinex.Desktop.App.Messages;
using Elrinex.Desktop.Common.Helpers;
using Elrinex.Desktop.Common.Messages;
using Elrinex.Desktop.Common.Models.Agent;
using Elrinex.Desktop.Common.Models.Feedback;
using Elrinex.Desktop.Common.Models.Telemetry.Events;
using Elrinex.Desktop.Common.Services;
using Serilog;

namespace Elrinex.Desktop.App.ViewModels;

using Elrinex.Desktop.App.Services;

/// <summary>
///   Defines a feedback page view model.
/// </summary>
[ObservableRecipient]
public partial class FeedbackPageViewModel :
  ObservableObject,
  IRecipient<AgentLoginMessage>,
  IRecipient<AgentDeactivateMessage>,
  IRecipient<ResetFeedbackSubmissionMessage>
{
  private readonly IFeedbackService _feedbackService;
  private readonly ICommonSettings _commonSettings;
  /// <summary>
  /// Optional; every use below is null-conditional, so telemetry is simply skipped when none is
  /// injected.
  /// </summary>
  private readonly ITelemetryService? _telemetryService;
  private readonly ILogger _logger;
  /// <summary>
  /// Supplies the fallback agent when no login message has set _currentAgent.
  /// </summary>
  private readonly IUserContextService _credentialCache;
  private readonly IAgentActivationService _agentActivationService;
  private readonly IDispatcher _uiDispatcher;
  private readonly IThreadDispatcher _threadDispatcher;

  /// <summary>
  /// -1 means no sentiment chosen, 0 positive, 1 negative; any change rebuilds FeedbackItems
  /// through OnSelectedSentimentChanged.
  /// </summary>
  [ObservableProperty]
  private short _selectedSentiment;

  [ObservableProperty]
  private ObservableCollection<FeedbackItem> _feedbackItems;

  /// <summary>
  /// Changing the selection re-raises CanExecuteChanged so the submit button re-checks the item
  /// type.
  /// </summary>
  [NotifyCanExecuteChangedFor(nameof(SubmitFeedbackCommand))]
  [NotifyCanExecuteChangedFor(nameof(CancelFeedbackSubmissionCommand))]
  [ObservableProperty]
  private FeedbackItem? _selectedFeedbackItem;

  [ObservableProperty]
  private bool _isBusyIndicatorVisible;

  [NotifyCanExecuteChangedFor(nameof(SubmitFeedbackCommand))]
  [NotifyCanExecuteChangedFor(nameof(CancelFeedbackSubmissionCommand))]
  [ObservableProperty]
  private bool _isUserActivated;

  /// <summary>
  /// Set true only after a successful response; cleared by the reset message and by navigating
  /// home, but not by ResetState or cancel.
  /// </summary>
  [ObservableProperty]
  private bool _feedbackSubmitted;

  /// <summary>
  ///   Initializes a new instance of the <see cref="FeedbackPageViewModel" /> class.
  /// </summary>
  /// <param name="logger">Serilog logger to be used by the object.</param>
  /// <param name="messenger">The messenger used by MVVM framework.</param>
  /// <param name="feedbackService">The feedback service.</param>
  /// <param name="commonSettings">The settings.</param>
  /// <param name="telemetryService">The telemetry service instance.</param>
  /// <param name="agentActivationService">Instance of agent activation service.</param>
  /// <param name="credentialCache">The user context service.</param>
  /// <param name="dispatcher">The UI dispatcher.</param>
  /// <param name="threadDispatcher">The background thread dispatcher.</param>
  [SuppressMessage("ReSharper", "ArrangeThisQualifier", Justification = "needed to init auto generated commands")]
  [SuppressMessage("ReSharper", "DisableAutoPropertyAccessor", Justification = "needed to init auto generated enums")]
  [SuppressMessage("ReSharper", "AutoPropertyCanBeMadeGetOnly.Global", Justification = "needed to init auto generated enums")]
  [SuppressMessage("ReSharper", "VirtualMemberCallInConstructor", Justification = "reviewed and approved")]
  public FeedbackPageViewModel(
    ILogger logger,
    IMessenger messenger,
    IFeedbackService feedbackService,
    ICommonSettings commonSettings,
    ITelemetryService? telemetryService,
    IAgentActivationService agentActivationService,
    IUserContextService credentialCache,
    IDispatcher dispatcher,
    IThreadDispatcher threadDispatcher)
  {
    _logger = logger;
    _feedbackService = feedbackService;
    _commonSettings = commonSettings;
    _telemetryService = telemetryService;
    _agentActivationService = agentActivationService;
    _credentialCache = credentialCache;
    _uiDispatcher = dispatcher;
    _threadDispatcher = threadDispatcher;

    // Messenger must be assigned before RegisterAll, which subscribes this instance for all three
    // IRecipient message types.
    this.Messenger = messenger;
    this.Messenger.RegisterAll(this);

    // Initial activation state; later updates arrive through login and deactivation messages.
    this._isUserActivated = agentActivationService.IsAgentActivated;
    // Assigning the field directly skips OnSelectedSentimentChanged, so FeedbackItems is not
    // populated until the first sentiment change.
    this._selectedSentiment = -1;
    this._feedbackSubmitted = false;
  }

#nullable disable

  /// <summary>
  ///   Gets or sets the parent view instance.
  /// </summary>
  public Views.FeedbackPage View { get; set; }

#nullable enable

  /// <inheritdoc />
  public void Receive(ResetFeedbackSubmissionMessage message)
  {
    // Clears the transient selection and also the submitted flag, so the page can take a new
    // submission.
    this.ResetState();
    this.FeedbackSubmitted = false;
  }

  /// <summary>
  /// Set by login and cleared by deactivation; SubmitFeedback prefers it over the agent held in the
  /// user context.
  /// </summary>
  private AgentInfo? _currentAgent = null;

  /// <inheritdoc />
  public void Receive(AgentLoginMessage message)
  {
    // Queued onto the UI thread so the property-change and CanExecute notifications are raised
    // there.
    this._uiDispatcher.BeginInvoke(
      () =>
        {
          this._currentAgent = message.Agent;
          this.IsUserActivated = true;
        });
  }

  /// <inheritdoc />
  public void Receive(AgentDeactivateMessage message)
  {
    this._uiDispatcher.BeginInvoke(() =>
                                     {
                                       this._currentAgent = null;
                                       this.IsUserActivated = false;
                                     });
  }

  [RelayCommand]
  private void NavigateToHome()
  {
    this.Messenger.Send(new HideElrinexDisableWarningMessage());
    this.Messenger.Send(new PageNavigationMessage(PageNavigationTarget.Home));
    this.ResetState();
    this.FeedbackSubmitted = false;
  }

  [RelayCommand]
  private void CancelFeedbackSubmission()
  {
    // Unlike NavigateToHome, this leaves FeedbackSubmitted as it is.
    this.ResetState();
  }

  [RelayCommand(CanExecute = nameof(CanExecuteSubmitFeedback))]
  private void SubmitFeedback()
  {
    // Shown on the calling thread before the work is queued; the finally block below hides it
    // again.
    this.IsBusyIndicatorVisible = true;

    // Not awaited: the command returns at once, and every exception is caught inside, so nothing
    // escapes the task.
    Task.Run(async () =>
    {
      try
      {
        this._logger.Information("FeedbackPageViewModel.SubmitFeedback() Attempt to submit: " + SelectedFeedbackItem?.FeedbackDisplay);
        if (SelectedFeedbackItem is null)
        {
          throw new FeedbackPreparationFailedException("selected feedback item is null");
        }

        // A null detail is turned into a preparation failure, so the user sees "Feedback creation
        // failed".
        var feedbackDetail = await this._feedbackService.CreateFeedbackAsync(SelectedFeedbackItem.FeedbackDisplay, this.SelectedSentiment)
                               ?? throw new FeedbackPreparationFailedException("null");

        // If both agents are null, the dereference below throws and the general catch reports
        // "Feedback submission failed".
        var agent = this._currentAgent ?? this._credentialCache.Context.Agent;
        var response = await this._feedbackService.SubmitFeedbackAsync(agent!.WorkspaceId, new FeedbackRequest
        {
          LoginId = agent.LoginId,
          FeedbackDetail = feedbackDetail,
        });

        // Three outcomes: success sets the flag and logs an event, a non-success status logs an
        // error, and a null response only notifies the user.
        if (response is not null)
        {
          if (response.IsSuccess)
          {
            FeedbackSubmitted = true;
            this._telemetryService?.LogEvent(new FeedbackEvent (feedbackDetail.SentimentType, feedbackDetail.AttachmentName, SelectedFeedbackItem.FeedbackDisplay, false));
          }
          else
          {
            this._logger.Error($"FeedbackPageViewModel.SubmitFeedback() Error submitting feedback, response {response.StatusCode} recieved");

            Messenger.Send(new NotificationMessage("Feedback submission failed"));
            this._telemetryService?.LogEvent(new FeedbackExceptionEvent());
          }
        }
        else
        {
          Messenger.Send(new NotificationMessage("Failed to submit, try again later."));
        }
      }
      catch (FeedbackPreparationFailedException e)
      {
        this._logger.Error("FeedbackPageViewModel.SubmitFeedback() Error preparing feedback: " + e.Message);
        Messenger.Send(new NotificationMessage("Feedback creation failed"));
        this._telemetryService?.LogExceptionEvent(new FeedbackExceptionEvent (), e, isUnhandled: false, "SubmitFeedback");
      }
      catch (HttpRequestException e)
      {
        this._logger.Error("FeedbackPageViewModel.SubmitFeedback() Error http error: " + e.Message);
        Messenger.Send(new NotificationMessage("Please check your network connection"));
        this._telemetryService?.LogExceptionEvent(new FeedbackExceptionEvent (), e, isUnhandled: false, "SubmitFeedback");
      }
      catch (Exception e)
      {
        this._logger.Error("FeedbackPageViewModel.SubmitFeedback() Error submitting: " + e.Message);
        Messenger.Send(new NotificationMessage("Feedback submission failed"));
        this._telemetryService?.LogExceptionEvent(new FeedbackExceptionEvent (), e, isUnhandled: false, "SubmitFeedback");
      }
      finally
      {
        // Runs on every path, including failures, so the busy indicator never stays on.
        this.ResetState();
      }
    });
  }

  /// <summary>
  /// Setting the sentiment to -1 also fires OnSelectedSentimentChanged, which empties the list and
  /// nulls the selection, disabling submit.
  /// </summary>
  private void ResetState()
  {
    this._uiDispatcher.BeginInvoke(() =>
                                     {
                                       this.SelectedSentiment = -1;
                                       this.IsBusyIndicatorVisible = false;
                                     });
  }

  /// <summary>
  /// Example: activated, sentiment 0, item type PositiveFeedbackType.Other gives false. A null item
  /// passes the type test, so the sentiment check alone rules out the empty state.
  /// </summary>
  private bool CanExecuteSubmitFeedback => this.IsUserActivated &&
                                             this.SelectedSentiment != -1 &&
                                             this.SelectedFeedbackItem?.FeedbackType is not PositiveFeedbackType.Other and not NegativeFeedbackType.Other;

  /// <summary>
  /// Example: value 1 gives the negative types without NativeLanguageSpeaker; for ProductType.AT it
  /// is appended back at the end. Values other than 0 and 1 give an empty list, so the selection
  /// becomes null.
  /// </summary>
  partial void OnSelectedSentimentChanged(short value)
  {
    IEnumerable<Enum> feedbackTypes = value switch
    {
      0 => Enum.GetValues(typeof(PositiveFeedbackType)).Cast<Enum>(),
      1 => Enum.GetValues(typeof(NegativeFeedbackType)).Cast<Enum>().Where(e => !e.Equals(NegativeFeedbackType.NativeLanguageSpeaker)),
      _ => Enumerable.Empty<Enum>(),
    };
    if (value == 1 && this._commonSettings.ProductType == ProductType.AT)
    {
      feedbackTypes = feedbackTypes.Append(NegativeFeedbackType.NativeLanguageSpeaker);
    }

    // A new collection replaces the old one rather than being changed in place, so bindings see a
    // FeedbackItems change.
    FeedbackItems = new ObservableCollection<FeedbackItem>(feedbackTypes.Select(e => new FeedbackItem(e)));
    SelectedFeedbackItem = this.FeedbackItems.FirstOrDefault();
  }
}
