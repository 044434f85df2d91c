/*
 * An empty sealed record used as a messenger signal; its type carries all the information.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;
using Elrinex.Desktop.Common.Models;

namespace Elrinex.Desktop.App.Messages
{
    public sealed record AutoUpdateRestartNowMessage();
}
