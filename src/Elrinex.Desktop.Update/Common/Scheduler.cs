/*
 * Registers, looks up and removes one Windows Task Scheduler task under a fixed name from
 * UpdateSettings, with each call opening and disposing its own TaskService connection. The
 * registered task runs the given executable as SYSTEM at the highest run level, one minute after a
 * user logs on.
 */
using Serilog;
using System;
using System.Linq;
using Microsoft.Win32.TaskScheduler;

namespace Elrinex.Desktop.Update.Common;

internal class Scheduler
{
    public static void CreateTask(string exePath, string args, ILogger logger)
    {
        // Any failure is logged and swallowed, so the caller gets no sign that registration did
        // not happen.
        try
        {
            logger.Information("Scheduler.CreateTask");

            using TaskService scheduler = new TaskService();

            // Create a new task definition and assign properties
            TaskDefinition task = scheduler.NewTask();
            task.RegistrationInfo.Author = "Elrinex desktop service";
            task.RegistrationInfo.Description = "Run autoupdate application";

            task.Triggers.Add(new LogonTrigger() { Delay = TimeSpan.FromMinutes(1d) });
            task.Principal.RunLevel = TaskRunLevel.Highest;
            task.Principal.UserId = "SYSTEM";

            ExecAction action = new ExecAction(exePath);
            action.Arguments = args;
            int lastBackSlashAt = exePath.LastIndexOf('\\');
            if (lastBackSlashAt != -1)
            {
                action.WorkingDirectory = exePath.Substring(0, lastBackSlashAt);
            }
            task.Actions.Add(action);
            scheduler.RootFolder.RegisterTaskDefinition(UpdateSettings.SchedulerTaskName, task);
        }
        catch (Exception ex)
        {
            logger.Error($"Can't create scheduler task: {ex.HResult} - {ex.Message}");
        }
    }

    // This check currently not used
    public static bool ExistTask()
    {
        using TaskService scheduler = new TaskService();
        // The comparison lowercases both names, so matching ignores case. Only tasks directly in
        // the root folder are searched.
        var exist = scheduler.RootFolder.GetTasks().Where(a => a.Name.ToLower() == UpdateSettings.SchedulerTaskName.ToLower()).FirstOrDefault();
        return exist is not null;
    }

    public static void DeleteTask(ILogger logger)
    {
        logger.Information("Scheduler.DeleteTask");
        using TaskService scheduler = new TaskService();
        // With exceptionOnNotExists false, deleting a task that is not there does nothing. This
        // lets PerformUpdateCommand's finally block call it on every run.
        scheduler.RootFolder.DeleteTask(UpdateSettings.SchedulerTaskName, exceptionOnNotExists: false);
    }

}
