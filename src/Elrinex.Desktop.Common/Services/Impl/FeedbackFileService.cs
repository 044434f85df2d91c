/*
 * Builds a zip attachment for a problem report inside the logs directory and later deletes it.
 * WriteLogFilesBySelection stores the attachment name in _currentAttachment, and
 * AttachmentFilePath turns that name into the zip path. The system summary, an optional
 * description, the newest application and common logs, and any temp setup or installer logs are
 * loaded into memory and zipped in one pass. WriteLogFilesBySelection returns an empty string on
 * success and a message on failure. The name is instance state shared by the path, the write and
 * the removal, so callers must write, then read the zip, then call RemoveTemporaryAttachment
 * before ClearAttachmentName.
 */
using Elrinex.Desktop.Common.Models.Feedback;
using System.IO.Compression;
using System.Text;

#pragma warning disable S3925

namespace Elrinex.Desktop.Common.Services.Impl;

public sealed class FeedbackFileService : IFeedbackFileService
{
    private readonly Serilog.ILogger _logger;
    private readonly ICommonSettings _commonSettings;
    private readonly IMachineInfoService _machineInfoService;

    /// <summary>
    /// Empty until a write. While it is empty, RemoveTemporaryAttachment does nothing.
    /// </summary>
    private string _currentAttachment = string.Empty;

    public FeedbackFileService(ICommonSettings commonSettings, Serilog.ILogger logger, IMachineInfoService machineInfoService)
    {
        _logger = logger;
        _commonSettings = commonSettings;
        _machineInfoService = machineInfoService;
    }

    /// <summary>
    /// For example, the name "abc" resolves to "&lt;LogsDir&gt;/abc.zip". The zip sits beside the
    /// logs, but the "*.log" search never picks it up.
    /// </summary>
    public string AttachmentFilePath => Path.Combine(_commonSettings.LogsDir, _currentAttachment + ".zip");

    public void ClearAttachmentName()
    {
        _currentAttachment = string.Empty;
    }
    public void RemoveTemporaryAttachment()
    {
        // The empty-name guard stops it from deleting a bare ".zip" in the logs dir. A delete
        // failure is only logged.
        if (!string.IsNullOrEmpty(_currentAttachment))
        {
            try
            {
                if (File.Exists(AttachmentFilePath))
                {
                    File.Delete(AttachmentFilePath);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex.Message);
            }
        }
    }

    public string WriteLogFilesBySelection(LogFilesSelection filesSelection, string attachmentName)
    {
        try
        {
            // The name must be set before the write, because AttachmentFilePath reads it.
            _currentAttachment = attachmentName;
            return TryWriteLogFilesBySelection(filesSelection);
        }
        catch (Exception ex)
        {
            // The message is never empty, so callers that treat an empty result as success see
            // this as a failure.
            var message = "Create zip file for problem report error: " + ex.Message;
            _logger.Error(message);
            return message;
        }
    }

    /// <summary>
    /// Has no catch of its own, so a missing LogsDir or an unreadable setup log throws to the
    /// caller. The system summary is always the first entry.
    /// </summary>
    public string TryWriteLogFilesBySelection(LogFilesSelection filesSelection)
    {
        var inMemoryFiles = new List<InMemoryFile>();
        var systemSummaryBytes = _machineInfoService.GetSystemSummaryBytes();
        inMemoryFiles.Add(new InMemoryFile
        {
            Content = systemSummaryBytes,
            FileName = "SystemSummary.json"
        });

        // A whitespace-only description is skipped. The entry holds the description's raw UTF-8
        // text.
        if (!string.IsNullOrWhiteSpace(filesSelection.Description))
        {
            inMemoryFiles.Add(new InMemoryFile
            {
                Content = Encoding.UTF8.GetBytes(filesSelection.Description),
                FileName = "ProblemDescription.json"
            });
        }

        IEnumerable<string> logFilenames = [.. GetLatestApplicationLogFilenames()];

        return WriteLogFiles(inMemoryFiles, logFilenames, AttachmentFilePath);
    }

    private static string WriteLogFiles(List<InMemoryFile> inMemoryFiles, IEnumerable<string> logFilenames,
            string outputFilename)
    {
        var sb = new StringBuilder();
        // Each log is read in its own try, so one unreadable file does not abort the zip. Failures
        // are collected in sb and become ReadLogFileErrors.txt.
        foreach (var logFilename in logFilenames)
        {
            try
            {
                var logFile = LoadFromFile(logFilename);
                inMemoryFiles.Add(logFile);
            }
            catch (Exception ex)
            {
                sb.AppendLine("Read log file error!");
                sb.AppendLine("Filename: " + logFilename);
                sb.AppendLine("Error message: " + ex.Message);
            }
        }

        var path = Path.GetTempPath();
        var additionalLogs = new string[]
        {
            Path.Combine(path, "elrinex-at-setup.log"),
            Path.Combine(path, "elrinex-at-installer.log")
        };
        // Unlike the loop above, these reads are not guarded, so a read error here propagates
        // instead of being recorded.
        inMemoryFiles.AddRange(additionalLogs.Where(setupLog => File.Exists(setupLog))
            .Select(setupLog => LoadFromFile(setupLog)));

        var inMemoryFile = CreateErrorLogFile(sb);
        if (inMemoryFile != null)
        {
            inMemoryFiles.Add(inMemoryFile);
        }

        // The whole archive is built in memory and written with a single call. A write failure
        // returns a message that includes the output path.
        var zipArchive = GetZipArchive([.. inMemoryFiles]);

        try
        {
            File.WriteAllBytes(outputFilename, zipArchive);
        }
        catch (Exception ex)
        {
            return nameof(FeedbackFileService) + "." + nameof(WriteLogFiles) + "()"
                + outputFilename + "err: " + ex.Message;
        }
        return string.Empty;
    }

    private static InMemoryFile LoadFromFile(string path)
    {
        // FileShare.ReadWrite allows reading a log that another handle still has open for writing.
        using var fileStream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var memoryStream = new MemoryStream();
        fileStream.CopyTo(memoryStream);
        memoryStream.Seek(0, SeekOrigin.Begin);
        return new()
        {
            Content = memoryStream.ToArray(),
            FileName = Path.GetFileName(path)
        };
    }

    private static InMemoryFile CreateErrorLogFile(StringBuilder sb)
    {
        // Returns null when nothing failed, so the zip gets no empty error entry.
        if (sb.Length == 0)
        {
            return null;
        }

        var bytes = Encoding.UTF8.GetBytes(sb.ToString());
        return new()
        {
            Content = bytes,
            FileName = "ReadLogFileErrors.txt"
        };
    }

    private static byte[] GetZipArchive(params InMemoryFile[] files)
    {
        using var stream = new MemoryStream();
        // leaveOpen is true so that disposing the archive finishes writing it without closing the
        // stream. The explicit Dispose below must run before ToArray, or the returned bytes are
        // incomplete.
        using var archive = new ZipArchive(stream, ZipArchiveMode.Create, true);

        foreach (var file in files)
        {
            var zipArchiveEntry = archive.CreateEntry(file.FileName, CompressionLevel.Optimal);

            // The entry stream is disposed at the end of each iteration, before the next
            // CreateEntry. Create mode allows only one open entry at a time.
            using var zipStream = zipArchiveEntry.Open();

            zipStream.Write(file.Content, 0, file.Content.Length);
        }

        archive.Dispose();
        return stream.ToArray();
    }


    /// <summary>
    /// Takes up to 12 newest "*.log" files from LogsDir, plus up to 12 from the common
    /// Elrinex.ai\Logs folder when it exists, so at most 24 paths. A missing LogsDir throws.
    /// </summary>
    private string[] GetLatestApplicationLogFilenames()
    {
        var appLogsDirInfo = new DirectoryInfo(_commonSettings.LogsDir);
        var appLogsFilenames = appLogsDirInfo.GetFiles("*.log")
     .OrderByDescending(f => f.LastWriteTime)
     .Take(12);

        var commonLogsDirInfo = new DirectoryInfo(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Elrinex.ai", "Logs"));
        var commonLogsFilenames = (commonLogsDirInfo.Exists ? commonLogsDirInfo.GetFiles("*.log") : [])
            .OrderByDescending(f => f.LastWriteTime)
            .Take(12);

        appLogsFilenames = appLogsFilenames.Union(commonLogsFilenames);

        return appLogsFilenames.Select(f => f.FullName).ToArray();
    }
}
