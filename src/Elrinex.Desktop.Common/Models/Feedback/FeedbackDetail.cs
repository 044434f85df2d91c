/*
 * One feedback submission: ids, description, sentiment, tracking data, creation time and an
 * optional attachment.
 */
using Elrinex.Desktop.Common.Helpers;

namespace Elrinex.Desktop.Common.Models.Feedback;

public sealed record FeedbackDetail
{
    public FeedbackDetail()
    {
        // Each new instance takes the running app's version from ProductVersionHelper; an
        // initializer or deserializer that sets AppVersion afterwards overrides it.
        AppVersion = ProductVersionHelper.GetAppVersion().ToString();
    }

    public int FeedbackId { get; set; }
    public int WorkspaceId { get; set; }
    public int AgentId { get; set; }
    public string AppVersion { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public short SentimentType { get; set; }
    public string AttachmentName { get; set; } = string.Empty;
    public string TrackingNumber { get; set; } = string.Empty;
    public string ElrinexUniqueId { get; set; } = string.Empty;
    public DateTime CreatedAtUtc { get; set; }
    /// <summary>
    /// Record equality compares this array by reference, not by its bytes.
    /// </summary>
    public byte[]? Attachment { get; set; }
}
