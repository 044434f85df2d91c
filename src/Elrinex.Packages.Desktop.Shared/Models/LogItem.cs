/*
 * Plain data holder for one log entry: category, message, optional content and stack trace, user
 * name, machine name and creation time, with no behavior.
 */
using System;

namespace Elrinex.Packages.Desktop.Shared.Models;

public class LogItem
{
    public string Category { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string? Content { get; set; }
    public string UserName { get; set; } = string.Empty;
    public string? StackTrace { get; set; }
    public DateTime DateCreated { get; set; }
    public string? MachineName { get; set; }
}
