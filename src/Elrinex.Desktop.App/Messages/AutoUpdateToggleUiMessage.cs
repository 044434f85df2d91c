/*
 * Immutable record pairing an AutoUpdateUiState with start and end times kept as strings, plus
 * updated and restart-required flags.
 */
using Elrinex.Desktop.Common.Models.AutoUpdate;

namespace Elrinex.Desktop.App.Messages
{
    public sealed record AutoUpdateToggleUiMessage(AutoUpdateUiState State, string StartTime, string EndTime, bool AppHasBeenUpdated, bool IsRestartRequired);
}
