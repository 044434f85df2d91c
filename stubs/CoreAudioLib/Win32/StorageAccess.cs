// Stand-in for CoreAudioLib.Win32.StorageAccess (the STGM access mode of a property store).
namespace CoreAudioLib.Win32;

public enum StorageAccess
{
    Read = 0
}
