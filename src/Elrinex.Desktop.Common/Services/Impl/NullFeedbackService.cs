/*
 * Implements IFeedbackService without sending anything: each method yields for about a millisecond
 * and then completes with null, so callers must handle a null FeedbackDetail or RestApiResult.
 */
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Elrinex.Desktop.Common.Models;
using Elrinex.Desktop.Common.Models.Feedback;

namespace Elrinex.Desktop.Common.Services.Impl
{
    [SuppressMessage("Usage", "VSTHRD200:Use \"Async\" suffix for async methods")]
    public class NullFeedbackService : IFeedbackService
    {
        public async Task<FeedbackDetail> CreateFeedbackAsync(string description, short sentimentType)
        {
           await Task.Delay(1);
           return null;
        }

        public async Task<RestApiResult> SubmitFeedbackAsync(int workspaceId, FeedbackRequest request)
        {
           await Task.Delay(1);
           return null;
        }
    }
}
