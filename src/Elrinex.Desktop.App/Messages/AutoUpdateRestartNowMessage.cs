using CommunityToolkit.Mvvm.Messaging.Messages;
using Elrinex.Desktop.Common.Models;

namespace Elrinex.Desktop.Common.Messages
{
    public sealed record AutoUpdateRestartNowMessage();
}
