/*
 * Drives a rating survey dialog: Initialize loads the question and its feedback reasons, picking a
 * rating filters which reasons are listed, and Submit or Close sends the result through the
 * manager service and then closes the window. Initialize must run before Submit, which reads the
 * stored survey details and reason collection. A shared processing flag keeps Close and Submit
 * from running at the same time.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Elrinex.Desktop.App.Services;
using Elrinex.Desktop.Common.Models.NpsSurvey;
using Serilog;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;

namespace Elrinex.Desktop.App.ViewModels;

public partial class NpsSurveyViewModel : ObservableObject
{
    private readonly INpsSurveyManagerService _npsManagerService;
    private readonly ILogger _logger;
    private NpsSurveyDetailsDto _surveyDetails;
    private int _selectedRating;
    private string _questionText = string.Empty;
    private bool _areSurveyFeedbackReasonsVisible;
    private bool _isSurveySubmitted;
    /// <summary>
    /// Set while a skip or submit call is in flight, so repeated clicks return early instead of
    /// sending a second request.
    /// </summary>
    private bool _isSurveyProcessing;

    public ObservableCollection<NpsSurveyFeedbackReasonDto> NpsSurveyFeedbackReasonDtos { get; private set; }
    /// <summary>
    /// Default collection view over the reasons, filtered by IsReasonShown.
    /// </summary>
    public ICollectionView FilteredNpsSurveyFeedbackReasonDtos { get; private set; }

    public int SelectedRating
    {
        get => _selectedRating;
        set
        {
            if (value == _selectedRating)
                return;

            _selectedRating = value;
            // Refresh runs the filter over every item again, which also clears each reason's
            // IsChecked, so changing the rating drops earlier choices. Setting the same rating
            // returns above and keeps them.
            FilteredNpsSurveyFeedbackReasonDtos?.Refresh();
            OnPropertyChanged(nameof(SelectedRating));
        }
    }

    public bool AreSurveyFeedbackReasonsVisible
    {
        get => _areSurveyFeedbackReasonsVisible;
        set => SetProperty(ref _areSurveyFeedbackReasonsVisible, value);
    }

    public string QuestionText
    {
        get => _questionText;
        set => SetProperty(ref _questionText, value);
    }

    public bool IsSurveySubmitted
    {
        get => _isSurveySubmitted;
        set
        {
            if (value == _isSurveySubmitted)
                return;

            _isSurveySubmitted = value;
            OnPropertyChanged(nameof(IsSurveySubmitted));
        }
    }

    /// <summary>
    /// Plain property without notification, set only in Initialize.
    /// </summary>
    public bool IsSkippable { get; private set; }

    public NpsSurveyViewModel(INpsSurveyManagerService managerService, ILogger logger)
    {
        _npsManagerService = managerService;
        _logger = logger;
    }

    /// <summary>
    /// Initializes the view model with survey details.
    /// </summary>
    /// <param name="surveyDetailsDto">The survey details containing questions and feedback reasons.</param>
    public void Initialize(NpsSurveyDetailsDto surveyDetailsDto)
    {
        _surveyDetails = surveyDetailsDto;
        QuestionText = surveyDetailsDto.Question.QuestionText;
        NpsSurveyFeedbackReasonDtos = new ObservableCollection<NpsSurveyFeedbackReasonDto>(surveyDetailsDto.Question.FeedbackReasons);
        FilteredNpsSurveyFeedbackReasonDtos = CollectionViewSource.GetDefaultView(NpsSurveyFeedbackReasonDtos);
        // Assigning the filter evaluates each item, so the reasons start unchecked and filtered
        // for rating 0, which falls in the low band.
        FilteredNpsSurveyFeedbackReasonDtos.Filter = IsReasonShown;
        IsSkippable = surveyDetailsDto.IsSkippable;
    }

    /// <summary>
    /// Determines whether a feedback reason is shown based on matching criteria.
    /// </summary>
    /// <param name="obj">The object to filter.</param>
    /// <returns>True if the reason should be shown, otherwise false.</returns>
    private bool IsReasonShown(object obj)
    {
        return obj is NpsSurveyFeedbackReasonDto reasonDto && FilterReasons(reasonDto);
    }

    /// <summary>
    /// Filters the reasons based on the selected rating.
    /// </summary>
    /// <param name="npsSurveyFeedbackReasonDto">The feedback reason.</param>
    /// <returns>True if the reason matches the selected rating, otherwise false.</returns>
    private bool FilterReasons(NpsSurveyFeedbackReasonDto npsSurveyFeedbackReasonDto)
    {
        // Clearing the flag here makes every filter pass reset the checkboxes, even for reasons
        // that stay visible.
        npsSurveyFeedbackReasonDto.IsChecked = false;
        // Ratings 0 to 3 show LowRating reasons, 4 shows Neutral, and 5 or higher shows
        // HighRating; for example, choosing 4 lists only Neutral reasons.
        return SelectedRating switch
        {
            <= 3 => npsSurveyFeedbackReasonDto.ContentType == NpsFeedbackTypeDto.LowRating,
            4 => npsSurveyFeedbackReasonDto.ContentType == NpsFeedbackTypeDto.Neutral,
            _ => npsSurveyFeedbackReasonDto.ContentType == NpsFeedbackTypeDto.HighRating
        };
    }

    /// <summary>
    /// Handles the selection of a rating from the radio button.
    /// </summary>
    /// <param name="selectedRating">The selected rating as a string.</param>
    [RelayCommand]
    private void SelectRadioButton(string selectedRating)
    {
        AreSurveyFeedbackReasonsVisible = true;
        // A string that is not a number makes Convert.ToInt32 throw, and null gives 0.
        SelectedRating = Convert.ToInt32(selectedRating);
    }

    /// <summary>
    /// Closes the survey and skips submission.
    /// </summary>
    /// <param name="window">The window to close.</param>
    [RelayCommand]
    private async Task Close(Window window)
    {
        if (_isSurveyProcessing)
            return;

        try
        {
            _isSurveyProcessing = true;
            // A failed skip is only logged, and the window still closes in finally.
            await _npsManagerService.SkipSurveyAsync();
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "NpsSurveyViewModel.Close: Failed to skip survey.");
        }
        finally
        {
            _isSurveyProcessing = false;
            window?.Close();
        }
    }

    /// <summary>
    /// Submits the survey feedback and rating.
    /// </summary>
    /// <param name="window">The window to close after submission.</param>
    [RelayCommand]
    private async Task Submit(Window window)
    {
        if (_isSurveyProcessing)
            return;

        try
        {
            _isSurveyProcessing = true;
            // Reads the whole collection, not just the filtered view; hidden reasons were
            // unchecked the last time the filter ran.
            var selectedReasons = NpsSurveyFeedbackReasonDtos.Where(t => t.IsChecked);
            var submitSurveyDto = new NpsSurveySubmitDto
            {
                SurveyId = _surveyDetails.SurveyId,
                Questions =
                [
                    new NpsSurveySubmitQuestionDto
                    {
                        // Exactly one question is sent, with the rating as text and the IDs of the
                        // checked reasons.
                        SurveyContentId = _surveyDetails.Question.QuestionId,
                        Response = _selectedRating.ToString(),
                        FeedbackReasons = [..selectedReasons.Select(t => t.FeedbackReasonId).ToList()]
                    }
                ]
            };
            var submitSurveyApiResponse = await _npsManagerService.SubmitSurveyAsync(submitSurveyDto);
            // A false result leaves the dialog unchanged and closes it right away without logging
            // anything.
            if (submitSurveyApiResponse)
            {
                AreSurveyFeedbackReasonsVisible = false;
                // Switches the view to its submitted state and keeps it open for five seconds
                // before the finally block closes the window.
                IsSurveySubmitted = true;
                await Task.Delay(5 * 1000);
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "NpsSurveyViewModel.Submit: Failed to submit survey.");
        }
        finally
        {
            _isSurveyProcessing = false;
            // Runs after both success and failure, so the dialog always closes once a submit
            // attempt ends.
            window?.Close();
        }
    }
}
