// Stand-in for CoreAudioLib.Win32.PropertyKeys (well-known device property keys).
namespace CoreAudioLib.Win32;

public static class PropertyKeys
{
    /// <summary>PKEY_Device_InstanceId: the PnP instance id of the device behind an endpoint.</summary>
    public static readonly PropertyKey DeviceInstanceId = new(new Guid("78C34FC8-104A-4ACA-9EA4-524D52996E57"), 256);
}
