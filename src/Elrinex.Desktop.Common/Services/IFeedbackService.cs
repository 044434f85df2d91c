/*
 * Creates feedback from a description and a short sentiment code, and submits a feedback request
 * for a workspace id, returning a REST result.
 */
using System.Threading.Tasks;
using Elrinex.Desktop.Common.Models;
using Elrinex.Desktop.Common.Models.Feedback;

namespace Elrinex.Desktop.Common.Services
{
    public interface IFeedbackService
    {
        Task<FeedbackDetail> CreateFeedbackAsync(string description, short sentimentType);
        Task<RestApiResult> SubmitFeedbackAsync(int workspaceId, FeedbackRequest request);
    }
}
