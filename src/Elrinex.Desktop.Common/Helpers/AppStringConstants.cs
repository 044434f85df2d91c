using Strings = Elrinex.Packages.Desktop.Shared.Models.Strings;

namespace Elrinex.Desktop.Common.Helpers;

/// <summary>
/// Product name (the registry key under <c>Software\Elrinex.ai</c>) and audio-device filters.
/// The product name and the input-device filter are those of the shared package's <see cref="Strings"/>,
/// so both libraries use the name configured here.
/// </summary>
public static class AppStringConstants
{
    /// <summary>
    /// This is read on each access, so a later Configure call is seen here.
    /// </summary>
    public static string AppName => Strings.AppName;

    /// <summary>
    /// Name parts of input devices that are not offered (microphone arrays, webcams).
    /// </summary>
    public static string[] UnsupportedInputDevices => Strings.UnsupportedInputDevices;

    /// <summary>
    /// Name parts of output devices that are not offered; no output device is filtered.
    /// </summary>
    public static string[] UnsupportedOutputDevices { get; } = [];

    /// <summary>
    /// Sets the product name the app runs as (e.g. "Elrinex Noise Cancellation").
    /// </summary>
    public static void Configure(string productName)
    {
        // This writes the shared package's value, so both libraries see the new name. It must run
        // before anything reads AppName.
        Strings.AppName = productName;
    }
}
