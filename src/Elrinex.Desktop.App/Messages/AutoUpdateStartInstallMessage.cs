/*
 * A sealed record carrying one AutoUpdateTriggerReason value, for sending through the messenger.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;
using Elrinex.Desktop.Common.Models.Telemetry.Events;

namespace Elrinex.Desktop.App.Messages
{
    public sealed record AutoUpdateStartInstallMessage(AutoUpdateTriggerReason Reason);
}
