/*
 * Starts or stops a named Windows service through ServiceController, waiting up to 30 seconds for
 * it to reach the target state. Both methods run synchronously and return an already completed
 * Task. Neither throws: any failure, including a wait that times out or a service name that cannot
 * be found, is caught and written to the log.
 */
using System.ServiceProcess;
using Serilog;

namespace Elrinex.Desktop.Common.Helpers;

public static class WindowsServiceHelper
{
    public static Task StartService(string serviceName, ILogger logger)
    {
        try
        {
            using var service = new ServiceController(serviceName);
            /* SAN-7580: Start the service if currently stopped or in a pending state */
            if (service.Status == ServiceControllerStatus.Stopped ||
                service.Status == ServiceControllerStatus.StopPending)
            {
                /* A stopping service must reach Stopped before it can be started */
                if (service.Status == ServiceControllerStatus.StopPending)
                {
                    // Start would fail while the service is still stopping, so this waits first;
                    // if the 30 seconds run out, the catch below logs the failure and Start is
                    // never called.
                    service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                }

                service.Start();
                logger.Information("Start request sent to the service " + serviceName + ".");

                /* Wait for the service to reach the Running state */
                service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                // Reached only if the wait succeeded; a timeout throws and is logged by the catch
                // instead.
                logger.Information($"Service {serviceName} status is {service.Status}");
            }
            else
            {
                // Every status other than Stopped and StopPending lands here, including
                // StartPending and Paused, and the service is left untouched.
                logger.Information($"Service {serviceName} is in running state. Current status: {service.Status}");
            }
        }
        catch (Exception ex)
        {
            logger.Error("Failed to start the service " + serviceName + ": " + ex.Message);
        }

        // The returned task is already complete whatever happened, so awaiting callers can only
        // learn the outcome from the log.
        return Task.CompletedTask;
    }

    public static Task StopService(string serviceName, ILogger logger)
    {
        try
        {
            using var service = new ServiceController(serviceName);
            // Only these three states trigger a stop; Paused, StartPending and the stopped states
            // fall to the else branch and are left as they are.
            if (service.Status is ServiceControllerStatus.Running or
                ServiceControllerStatus.ContinuePending or
                ServiceControllerStatus.PausePending)
            {
                service.Stop();
                logger.Information("Stop request sent to the service " + serviceName + ".");

                /* Wait for the service to reach the Stopped state */
                service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                // Reached only when the wait succeeded; a timeout skips this line and is logged as
                // a failure below.
                logger.Information("Service " + serviceName + " has stopped successfully.");
            }
            else
            {
                logger.Information($"Service {serviceName} is not in a running state. Current status: {service.Status}");
            }
        }
        catch (Exception ex)
        {
            logger.Error("Failed to stop the service " + serviceName + ": " + ex.Message);
        }

        return Task.CompletedTask;
    }
}
