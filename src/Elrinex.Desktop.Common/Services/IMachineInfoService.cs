/*
 * Contract for reading facts about the host machine. Properties give the user, domain and machine
 * names, device id, OS, MAC address, processor, and app and engine versions. Methods query memory,
 * disk space, CPU details, virtual-machine status and the audio drivers. Total memory and free
 * disk space are nullable, so they can come back with no value. Audio drivers come as a sequence
 * of string dictionaries, and the system summary comes as raw bytes.
 */
using System.Collections.Generic;
using Elrinex.Desktop.Common.Models;
using Elrinex.Desktop.Common.Models.Feedback;

namespace Elrinex.Desktop.Common.Services
{
    public interface IMachineInfoService
    {
        string UserName { get; }

        string UserDomainName { get; }

        string MachineName { get; }

        string DeviceId { get; }

        string OsVersion { get; }

        string NetworkMacAddress { get; }

        string OperatingSystemName { get; }

        ProcessorBrand ProcessorBrand { get; }

        string ProcessorIdentifier { get; }

        string DeviceName { get; }

        string AppVersion { get; }

        string EngineVersion { get; }

        IEnumerable<Dictionary<string, string>> QueryAudioDrivers();

        bool GetIsVirtualMachine();

        ulong? GetTotalMemory();

        long? GetAvailableFreeSpaceOnDisk();

        CpuInfo GetCpuInfo();

        uint GetCpuPhysicalCores();

        string GetCpuManufacturerName();

        string GetCpuName();

        uint GetCpuClockSpeed();

        byte[] GetSystemSummaryBytes();
    }
}
