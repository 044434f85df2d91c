/*
 * Plugs and unplugs the Elrinex virtual microphone and speaker through native calls in
 * VoiceConversionEngine.dll, then confirms each change by waiting for a Core Audio device-state
 * notification. PlugMicrophone and PlugSpeaker first look up the active capture or render endpoint
 * by friendly name and return early when it is already in the requested state. Otherwise they
 * reset one shared ManualResetEvent, call the native jack or unjack function, and block until
 * OnDeviceStateChanged sets that event for a matching device or the timeout runs out. A native
 * function reports failure by returning an ANSI message, which NativeMethods turns into an
 * exception.
 */
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using CoreAudioLib;
using CoreAudioLib.Enums;
using Elrinex.Desktop.Common.Exceptions;
using Serilog;

namespace Elrinex.Desktop.Common.Services.Impl;

internal class ElrinexVadActivator : IDisposable
{
    private readonly ILogger _logger;

    public const string VadName = "Elrinex Virtual Audio";

    /// <summary>
    /// One enumerator instance serves every lookup and is created on first use; Dispose releases
    /// it.
    /// </summary>
    private readonly Lazy<MMDeviceEnumerator> _enumerator = new(() => new MMDeviceEnumerator());
    private readonly MMNotificationClient _notificationClient = new();
    /// <summary>
    /// Shared by PlugMicrophone and PlugSpeaker; being manual-reset, it stays signaled after Set
    /// until the next Reset, so a notification raised before WaitOne starts is still seen.
    /// </summary>
    private readonly ManualResetEvent _elrinexDeviceStateChangedEvent = new(false);

    public ElrinexVadActivator(ILogger logger)
    {
        _logger = logger;
        // Subscribing here means notifications can arrive and set the event before any Plug call
        // runs, which is why each Plug call resets the event first.
        _notificationClient.DeviceStateChanged += OnDeviceStateChanged;
    }

    /// <summary>
    /// Returns the first active capture endpoint whose friendly name contains VadName, ignoring
    /// case, and skips names that are empty or the literal text null.
    /// </summary>
    public MMDevice? GetElrinexInputMMDevice()
    {
        using var devices = _enumerator.Value.EnumAudioEndpoints(DataFlow.Capture, DeviceState.Active);
        return devices.FirstOrDefault(x =>
            !string.IsNullOrEmpty(x.FriendlyName) &&
            !x.FriendlyName.Equals("null", StringComparison.OrdinalIgnoreCase) &&
            x.FriendlyName.Contains(VadName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Same matching rule as GetElrinexInputMMDevice, applied to active render endpoints.
    /// </summary>
    public MMDevice? GetElrinexOutputMMDevice()
    {
        using var devices = _enumerator.Value.EnumAudioEndpoints(DataFlow.Render, DeviceState.Active);
        return devices.FirstOrDefault(x =>
            !string.IsNullOrEmpty(x.FriendlyName) &&
            !x.FriendlyName.Equals("null", StringComparison.OrdinalIgnoreCase) &&
            x.FriendlyName.Contains(VadName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns true at once when the virtual mic is already in the requested state. Otherwise
    /// success needs both a true report from the native call and a matching state notification
    /// within timeoutMs. Example: plugin true, no device, native call returns true, no event within
    /// 5000 ms: isSuccess becomes false, the timeout is logged and ElrinexDriverNotLoadedException
    /// is thrown. The same failure while unplugging just returns false.
    /// </summary>
    public bool PlugMicrophone(bool plugin, int timeoutMs)
    {
        if (plugin && GetElrinexInputMMDevice() != null)
        {
            _logger.Information("ElrinexVadActivator.PlugMicrophone(): Elrinex MIC already plugged in");
            return true;
        }
        if (!plugin && GetElrinexInputMMDevice() == null)
        {
            _logger.Information("ElrinexVadActivator.PlugMicrophone(): Elrinex MIC already plugged out");
            return true;
        }

        // Reset comes before the native call, so a signal left over from an earlier operation does
        // not count, while one raised during the native call still does.
        _elrinexDeviceStateChangedEvent.Reset();
        _logger.Information($"ElrinexVadActivator.PlugMicrophone(): Trying to plug Elrinex MIC, plugin: {plugin}, max timeout: {timeoutMs}");
        bool isSuccess = plugin ? JackInVirtualMic() : UnJackVirtualMic();
        // Short-circuit: when the native call reports false, WaitOne is skipped and no time is
        // spent waiting.
        isSuccess = isSuccess && _elrinexDeviceStateChangedEvent.WaitOne(timeoutMs);
        // This branch also covers the native call reporting false, not only an expired wait.
        if (!isSuccess)
        {
            _logger.Information("ElrinexVadActivator.PlugMicrophone(): Operation timeout");
        }
        // Only a failed plug-in throws; a failed unplug is reported through the false return
        // value.
        if (plugin && !isSuccess)
        {
            throw new ElrinexDriverNotLoadedException("Elrinex device not found.\n" +
                                                    "Please restart machine to use Elrinex.\n" +
                                                    "If issue persists, please reach out to administrator for assistance.");
        }

        return isSuccess;
    }

    /// <summary>
    /// Mirrors PlugMicrophone for the render endpoint, using GetElrinexOutputMMDevice and the
    /// native speaker functions.
    /// </summary>
    public bool PlugSpeaker(bool plugin, int timeoutMs)
    {
        if (plugin && GetElrinexOutputMMDevice() != null)
        {
            _logger.Information("ElrinexVadActivator.PlugSpeaker(): Elrinex Speaker already plugged in");
            return true;
        }
        if (!plugin && GetElrinexOutputMMDevice() == null)
        {
            _logger.Information("ElrinexVadActivator.PlugSpeaker(): Elrinex Speaker already plugged out");
            return true;
        }

        // Same reset-before-call order as PlugMicrophone, on the event both methods share.
        _elrinexDeviceStateChangedEvent.Reset();
        _logger.Information($"ElrinexVadActivator.PlugSpeaker(): Trying to plug Elrinex Speaker, plugin: {plugin}, max timeout: {timeoutMs}");
        bool isSuccess = plugin ? JackInVirtualSpeaker() : UnJackVirtualSpeaker();
        isSuccess = isSuccess && _elrinexDeviceStateChangedEvent.WaitOne(timeoutMs);
        if (!isSuccess)
        {
            _logger.Information("ElrinexVadActivator.PlugSpeaker(): Operation timeout");
        }
        if (plugin && !isSuccess)
        {
            throw new ElrinexDriverNotLoadedException("Elrinex device not found.\n" +
                                                    "Please restart machine to use Elrinex.\n" +
                                                    "If issue persists, please reach out to administrator for assistance.");
        }

        return isSuccess;
    }

    /// <summary>
    /// Returns null for a null or empty id without enumerating; otherwise returns the first
    /// endpoint in the given flow and state whose id matches, ignoring case.
    /// </summary>
    public MMDevice? GetMMDeviceByDeviceId(DataFlow dataFlow, string deviceId, DeviceState deviceState = DeviceState.Active)
    {
        if (string.IsNullOrEmpty(deviceId))
        {
            return null;
        }
        var collection = _enumerator.Value.EnumAudioEndpoints(dataFlow, deviceState);
        return collection.FirstOrDefault(x => string.Equals(x.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase));
    }

    private void OnDeviceStateChanged(object? sender, DeviceStateChangedEventArgs e)
    {
        // the device is looked up in any state: an unplugged one is no longer active
        var device = GetMMDeviceByDeviceId(DataFlow.All, e.DeviceId, DeviceState.All);
        // Only a change to Active or Unplugged on a device whose name contains VadName releases
        // the waiting Plug call; other states, such as Disabled, are ignored.
        if (device != null && device.FriendlyName.Contains(VadName, StringComparison.OrdinalIgnoreCase) &&
            (e.DeviceState == DeviceState.Active || e.DeviceState == DeviceState.Unplugged))
        {
            _logger.Information($"ElrinexVadActivator.OnDeviceStateChanged(): Device {device.FriendlyName} state changed. New state: {e.DeviceState}");
            _elrinexDeviceStateChangedEvent.Set();
        }
    }

    /// <summary>
    /// P/Invoke bindings for the native proxy. Each returns a pointer to an ANSI error message and
    /// writes a flag through its out parameter, which the wrappers below return.
    /// </summary>
    internal static class NativeMethods
    {
        [DllImport("VoiceConversionEngine.dll", EntryPoint = "ElrinexVadProxy_JackInVirtualMic", ExactSpelling = true, CharSet = CharSet.Unicode)]
        internal static extern IntPtr ElrinexVadProxy_JackInVirtualMic(out bool isMicConnected);

        [DllImport("VoiceConversionEngine.dll", EntryPoint = "ElrinexVadProxy_JackInVirtualSpeaker", ExactSpelling = true, CharSet = CharSet.Unicode)]
        internal static extern IntPtr ElrinexVadProxy_JackInVirtualSpeaker(out bool isSpeakerConnected);

        [DllImport("VoiceConversionEngine.dll", EntryPoint = "ElrinexVadProxy_UnJackVirtualMic", ExactSpelling = true, CharSet = CharSet.Unicode)]
        internal static extern IntPtr ElrinexVadProxy_UnJackVirtualMic(out bool isMicUnjacked);

        [DllImport("VoiceConversionEngine.dll", EntryPoint = "ElrinexVadProxy_UnJackVirtualSpeaker", ExactSpelling = true, CharSet = CharSet.Unicode)]
        internal static extern IntPtr ElrinexVadProxy_UnJackVirtualSpeaker(out bool isSpeakerUnjacked);

        internal static void Invoke(Func<IntPtr> nativeMethod)
        {
            var result = nativeMethod();
            ThrowIfFailed(result);
        }

        /// <summary>
        /// A null pointer gives a null string, and an empty message counts as success; any other
        /// text becomes the exception message.
        /// </summary>
        internal static void ThrowIfFailed(IntPtr result)
        {
            var msg = Marshal.PtrToStringAnsi(result);
            if (!string.IsNullOrEmpty(msg))
            {
                throw new ElrinexDriverNotLoadedException(msg);
            }
        }
    }

    /// <summary>
    /// The lambda captures the local, so the out value written by the native call is visible here
    /// after Invoke. If Invoke throws, the exception leaves PlugMicrophone instead of a false
    /// result.
    /// </summary>
    private static bool JackInVirtualMic()
    {
        var isConnected = false;
        NativeMethods.Invoke(() =>
        {
            return NativeMethods.ElrinexVadProxy_JackInVirtualMic(out isConnected);
        });
        return isConnected;
    }

    private static bool JackInVirtualSpeaker()
    {
        var isConnected = false;
        NativeMethods.Invoke(() =>
        {
            return NativeMethods.ElrinexVadProxy_JackInVirtualSpeaker(out isConnected);
        });
        return isConnected;
    }

    /// <summary>
    /// The unplug wrappers follow the same pattern, so a native error message throws even though an
    /// unplug failure otherwise only returns false.
    /// </summary>
    private static bool UnJackVirtualMic()
    {
        var isUnjacked = false;
        NativeMethods.Invoke(() =>
        {
            return NativeMethods.ElrinexVadProxy_UnJackVirtualMic(out isUnjacked);
        });
        return isUnjacked;
    }

    private static bool UnJackVirtualSpeaker()
    {
        var isUnjacked = false;
        NativeMethods.Invoke(() =>
        {
            return NativeMethods.ElrinexVadProxy_UnJackVirtualSpeaker(out isUnjacked);
        });
        return isUnjacked;
    }

    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Releases the event, detaches the handler before disposing the notification client, and
    /// disposes the enumerator. Reading Value creates the enumerator if no lookup ever ran.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            _elrinexDeviceStateChangedEvent.Dispose();
            _notificationClient.DeviceStateChanged -= OnDeviceStateChanged;
            _notificationClient.Dispose();
            _enumerator.Value.Dispose();
        }
    }
}
