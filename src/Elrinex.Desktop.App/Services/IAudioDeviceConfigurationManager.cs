/*
 * Disposable audio device configuration contract with one parameterless void operation.
 */
using System;

namespace Elrinex.Desktop.App.Services
{
    public interface IAudioDeviceConfigurationManager : IDisposable
    {
        void PlugOutElrinexDevices();
    }
}
