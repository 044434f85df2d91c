/*
 * Prepares and sends user feedback. CreateFeedbackAsync has the file service build a zip under a
 * fresh GUID name, then reads the zip's bytes into a FeedbackDetail stamped with the current
 * agent's workspace and agent ids. A finally block always deletes the temporary zip and clears the
 * name, so the file does not outlive the call. SubmitFeedbackAsync refreshes authorization tokens,
 * then posts the request gzip-compressed with access-token authentication.
 */
using Elrinex.Desktop.Common.Helpers;
using Elrinex.Desktop.Common.Models;
using Elrinex.Desktop.Common.Models.Agent;
using Elrinex.Desktop.Common.Models.Feedback;

namespace Elrinex.Desktop.Common.Services.Impl;

public class FeedbackService : IFeedbackService
{
    /// <summary>
    /// 1048576 is 1024 * 1024, used only to log the attachment size in MB.
    /// </summary>
    private const float _BytesInOneMB = 1048576F;
    private readonly IFeedbackFileService _fileService;
    private readonly IAgentService _agentService;
    private readonly IRestApiClient _apiClient;
    private readonly IUserContextService _context;
    private readonly Serilog.ILogger _logger;

    public FeedbackService(IFeedbackFileService fileService, IAgentService agentService,
         IUserContextService context, IRestApiClient apiClient, Serilog.ILogger logger)
    {
        _fileService = fileService;
        _agentService = agentService;
        _context = context;
        _apiClient = apiClient;
        _logger = logger;
    }

    /// <summary>
    /// Returns null when zip creation reported an error or no agent is signed in. Any exception is
    /// wrapped in FeedbackPreparationFailedException.
    /// </summary>
    public async Task<FeedbackDetail> CreateFeedbackAsync(string description, short sentimentType)
    {
        _logger.Information("FeedbackService.CreateFeedbackAsync() called.");
        try
        {
            // The file service holds a single attachment name, so overlapping calls would share
            // that state.
            var attachmentName = Guid.NewGuid().ToString();
            _logger.Information($"FeedbackService.CreateFeedbackAsync() desc: {description} attch: {attachmentName}");
            var result = _fileService.WriteLogFilesBySelection(new() { Description = description }, attachmentName);
            var agentInfo = _context.Context.Agent;
            // An empty result from the file service means the zip was written.
            if (string.IsNullOrEmpty(result) && agentInfo != null)
            {
                var feedbackDetail = new FeedbackDetail
                {
                    WorkspaceId = agentInfo.WorkspaceId,
                    AgentId = agentInfo.AgentId,
                    Description = description,
                    SentimentType = sentimentType,
                    AttachmentName = attachmentName,
                    ElrinexUniqueId = _context.Context.ElrinexUniqueId,
                    CreatedAtUtc = DateTime.UtcNow
                };
                // If the zip is missing, Attachment stays unset and the detail is still returned.
                if (
                    !string.IsNullOrEmpty(feedbackDetail.AttachmentName) &&
                    File.Exists(_fileService.AttachmentFilePath))
                {
                    feedbackDetail.Attachment = await File.ReadAllBytesAsync(_fileService.AttachmentFilePath);
                }
                return feedbackDetail;
            }
            _logger.Error($"FeedbackService.CreateFeedbackAsync() error {result}, agent is {(_context.Context.Agent != null ? "not null" : "null")} ");
            return null;
        }
        catch (Exception ex)
        {
            _logger.Error($"FeedbackService.CreateFeedbackAsync() error {ex.Message}");
            throw new FeedbackPreparationFailedException(ex.Message);
        }
        finally
        {
            // Removal needs the current name to build the path, so the name is cleared only
            // afterwards.
            _fileService.RemoveTemporaryAttachment();
            _fileService.ClearAttachmentName();
        }
    }

    public async Task<RestApiResult> SubmitFeedbackAsync(int workspaceId, FeedbackRequest request)
    {
        // The null-conditionals yield null, logged as blank, when there is no detail or
        // attachment. For example, 2097152 bytes logs as 2 MB.
        _logger.Information($"FeedbackService.SubmitFeedbackAsync() called with attachment size of " +
            $"{(request.FeedbackDetail?.Attachment?.Length / _BytesInOneMB)} MB");
        try
        {
            // Tokens are validated or renewed before the post, because the post uses the access
            // token.
            await _agentService.ValidateOrRequestNewAuthorizationTokens();
            return await _apiClient.PostAsyncWithoutResponseAuth<FeedbackRequest, RestApiResult>(
                $"/api/Feedback?api-version={ApiVersionHelper.GetApiVersion(nameof(SubmitFeedbackAsync))}",
                request,
                useGZipCompression: true,
                authenticationType: RequestAuthenticationType.AccessToken);
        }
        catch (HttpRequestException ex)
        {
            // HttpRequestException is logged and rethrown. Any other exception is logged and the
            // method returns null.
            _logger.Error($"FeedbackService.SubmitFeedbackAsync() {ex.Message}");
            throw;
        }
        catch (Exception ex)
        {
            _logger.Error($"FeedbackService.SubmitFeedbackAsync() {ex.Message}");
        }
        return null;
    }
}
