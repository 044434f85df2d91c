// Stand-in for CoreAudioLib.Win32.PropertyKey (the Win32 PROPERTYKEY: format id and property id).
namespace CoreAudioLib.Win32;

public readonly record struct PropertyKey(Guid FormatId, int PropertyId);
