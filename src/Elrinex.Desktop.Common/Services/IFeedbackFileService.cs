/*
 * Contract for writing the selected log files into an attachment, exposing its path and clearing
 * or removing the temporary attachment.
 */
using Elrinex.Desktop.Common.Models.Feedback;

namespace Elrinex.Desktop.Common.Services
{
    public interface IFeedbackFileService
    {
        string AttachmentFilePath { get; }
        void ClearAttachmentName();
        void RemoveTemporaryAttachment();
        string WriteLogFilesBySelection(LogFilesSelection filesSelection, string attachmentName);
    }
}
