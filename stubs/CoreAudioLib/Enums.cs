// Stand-in for CoreAudioLib (Windows Core Audio COM interop, not served by NuGet here).
// Devices are not rebuilt: these are the plain types the Elrinex code compiles against.
namespace CoreAudioLib.Enums;

[Flags]
public enum DeviceState
{
    Active = 1,
    Disabled = 2,
    NotPresent = 4,
    Unplugged = 8,
    All = 15
}
