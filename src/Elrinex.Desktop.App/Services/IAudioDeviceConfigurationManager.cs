using System;

namespace Elrinex.Desktop.Common.Services
{
    public interface IAudioDeviceConfigurationManager : IDisposable
    {
        void PlugOutElrinexDevices();
    }
}
