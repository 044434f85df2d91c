/*
 * Declares audio endpoint discovery, returning CoreAudioLib MMDevice objects or AudioDeviceInfo
 * models. It extends IDisposable, so its owner disposes it.
 */
using CoreAudioLib;
using CoreAudioLib.Enums;
using Elrinex.Desktop.Common.Models;
using System;
using System.Collections.Generic;

namespace Elrinex.Desktop.Common.Services
{
    /// <summary>
    /// Finds audio endpoints, plugs the Elrinex virtual devices in or out and makes them the default devices.
    /// </summary>
    public interface IAudioDiscoveryService : IDisposable
    {
        MMDevice GetElrinexInputMMDevice();
        MMDevice GetElrinexOutputMMDevice();
        MMDevice GetMMDeviceByDeviceId(DataFlow dataFlow, string deviceId);
        /// <summary>
        /// The dataFlow argument picks the endpoint direction, and excludeVadDevice is a flag
        /// passed by the caller.
        /// </summary>
        IEnumerable<AudioDeviceInfo> GetAudioDevices(DataFlow dataFlow, bool excludeVadDevice);
        IEnumerable<MMDevice> GetUsbInputDevices();
        /// <summary>
        /// Both default lookups may return null. Only the input lookup takes a Role.
        /// </summary>
        AudioDeviceInfo? GetDefaultInputDevice(Role role);
        AudioDeviceInfo? GetDefaultOutputDevice();
        /// <summary>
        /// Reports the communication and multimedia default states separately through two out
        /// parameters.
        /// </summary>
        void IsElrinexSpeakerDefaultOutputDevice(out bool isDefaultCommunication, out bool isDefaultMultiMedia);
        void IsElrinexMicrophoneDefaultInputDevice(out bool isDefaultCommunication, out bool isDefaultMultiMedia);
        void PlugElrinexMicrophone(bool plugin);
        void PlugElrinexSpeaker(bool plugin);
        void EnableElrinexDevices();
        /// <summary>
        /// These return a bool result, while the plug and enable methods return nothing.
        /// </summary>
        bool SetElrinexMicrophoneAsDefaultDevice();
        bool SetElrinexSpeakerAsDefaultDevice();
    }
}
