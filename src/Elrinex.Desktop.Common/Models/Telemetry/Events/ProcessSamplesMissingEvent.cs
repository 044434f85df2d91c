namespace Elrinex.Desktop.Common.Models.Telemetry.Events;

/// <summary>
/// Telemetry payload emitted for process_samples_missing events.
/// </summary>
/// <param name="WindowSeconds">Detection window in seconds.</param>
/// <param name="IsVoiceConversionEnabled">Whether voice conversion was enabled.</param>
public sealed record ProcessSamplesMissingEvent(int WindowSeconds, bool IsVoiceConversionEnabled);
