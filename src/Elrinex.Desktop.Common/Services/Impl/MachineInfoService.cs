/*
 * Collects machine, OS, processor, network and driver details from Environment, the registry, WMI
 * queries, network interfaces and file version resources. The app version, engine version, first
 * Win32_Processor object and built CpuInfo are held in static fields. These are filled on first
 * use and shared by every instance. GetSystemSummaryBytes assembles an indented JSON report of
 * several WMI classes plus runtime DLL versions and returns it as UTF-8, or returns an error text
 * if building it throws.
 */
using System.IO.Pipes;
using System.Net.NetworkInformation;
using System.Text;
using System.Management;
using Elrinex.Desktop.Common.Models;
using Elrinex.Desktop.Common.Helpers;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Elrinex.Desktop.Common.Models.Feedback;
using System.Diagnostics;
using System.DirectoryServices;

namespace Elrinex.Desktop.Common.Services.Impl;

public class MachineInfoService : IMachineInfoService
{
    private static Version? _appVersion;
    private static string? _engineVersion;
    private static CpuInfo? _processorInfo;
    /// <summary>
    /// Shared by the CPU getters; a null query result leaves it null, so the next getter queries
    /// again.
    /// </summary>
    private static ManagementObject? _win32ProcessorManagementObject;

    public string UserName => Environment.UserName;
    public string UserDomainName => Environment.UserDomainName;
    public string MachineName => Environment.MachineName;
    public string DeviceId => GetDeviceId();
    /// <summary>
    /// Builds "&lt;name&gt; &lt;release&gt; (build N)": build 19045 gives "Windows 10 22H2 (build
    /// 19045)", and build 22621 first gets the Windows 10 prefix, which is then replaced by Windows
    /// 11. A build missing from the table yields its number twice. A major version other than 10
    /// with a build below 22000 gets no name prefix.
    /// </summary>
    public string OsVersion
    {
        get
        {
            string osVersion = string.Empty;

            var os = Environment.OSVersion;
            if (os.Version.Major == 10)
            {
                osVersion = @"Windows 10 ";
            }

            if (os.Version.Build >= 22000)
            {
                osVersion = @"Windows 11 ";
            }

            osVersion += os.Version.Build switch
            {
                10240 => @"1507",
                10586 => @"1511",
                14393 => @"1607",
                15063 => @"1703",
                16299 => @"1709",
                17134 => @"1803",
                17763 => @"1809",
                18362 => @"1903",
                18363 => @"1909",
                19041 => @"2004",
                19042 => @"20H2",
                19043 => @"21H1",
                19044 => @"21H2",
                19045 => @"22H2",
                22000 => @"21H2", //windows 11
                22621 => @"22H2",
                23000 => @"23H1",
                _ => $"{os.Version.Build}"
            };

            osVersion += $" (build {os.Version.Build})";

            return osVersion;
        }

    }
    public string OperatingSystemName
    {
        get
        {
            var versionString = $"{Environment.OSVersion.Version.Major}.{Environment.OSVersion.Version.Minor}.{Environment.OSVersion.Version.Build}.{Environment.OSVersion.Version.MajorRevision}";
            // Removes a space plus the four-part version from VersionString, so "Microsoft Windows
            // NT 10.0.19045.0" becomes "Microsoft Windows NT". If the version formatted here
            // differs from the one in the string, the string is returned unchanged.
            return Environment.OSVersion.VersionString.Replace(" " + versionString, string.Empty, StringComparison.CurrentCultureIgnoreCase);
        }
    }

    public string NetworkMacAddress
    {
        get
        {
            // Takes the first interface that is up and not loopback, in the order
            // GetAllNetworkInterfaces lists them. PhysicalAddress.ToString gives hex digits
            // without separators, and no match gives an empty string.
            string? mac = (from nic in NetworkInterface.GetAllNetworkInterfaces()
                    where nic.OperationalStatus == OperationalStatus.Up && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback
                select nic.GetPhysicalAddress().ToString()).FirstOrDefault();

            return mac ?? string.Empty;
        }
    }

    public ProcessorBrand ProcessorBrand
    {
        get
        {
            // Matched case-insensitively against vendor strings in the PROCESSOR_IDENTIFIER
            // variable; an unset variable gives an empty identifier and so Unknown.
            var identifier = ProcessorIdentifier;
            if (identifier.Contains("genuineintel", StringComparison.OrdinalIgnoreCase))
            {
                return ProcessorBrand.Intel;
            }

            if (identifier.Contains("authenticamd", StringComparison.OrdinalIgnoreCase))
            {
                return ProcessorBrand.AMD;
            }

            return ProcessorBrand.Unknown;
        }
    }

    public string ProcessorIdentifier => Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? string.Empty;
    public string DeviceName => Environment.MachineName;
    public string AppVersion => (_appVersion ??= ProductVersionHelper.GetAppVersion()).ToString();
    /// <summary>
    /// Cached once per process; if the version lookup throws, for example because the DLL is
    /// missing, nothing is cached and the next read tries again.
    /// </summary>
    public string EngineVersion => _engineVersion ??= GetEngineVersion();      
    /// <summary>
    /// Returns one dictionary per driver row matching the fixed ClassGuid, each holding all nine
    /// keys, with a missing property stored as an empty string. Each row is disposed once copied,
    /// and the searcher and collection are disposed on return.
    /// </summary>
    public IEnumerable<Dictionary<string, string>> QueryAudioDrivers()
    {
        string[] keys = new string[] { "Description", "DeviceName", "DeviceID", "DriverDate", "DriverName", "DriverProviderName", "DriverVersion", "FriendlyName", "InfName" };
        List<Dictionary<string, string>> result = new List<Dictionary<string, string>>();

        using ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select * from Win32_PnPSignedDriver where ClassGuid = '{4d36e96c-e325-11ce-bfc1-08002be10318}'");
        using ManagementObjectCollection collection = searcher.Get();
        foreach (ManagementObject device in collection)
        {
            Dictionary<string, string> info = new Dictionary<string, string>();
            foreach (string key in keys) 
            {
                info[key] = device[key]?.ToString() ?? string.Empty;
            }
            result.Add(info);
            device.Dispose();
        }

        return result;
    }

    public static string GetEngineVersion()
    {
        FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(Path.Combine(AppContext.BaseDirectory, "nn_framework_voiceconverter.dll"));
        return versionInfo.FileVersion ?? string.Empty;
    }

    /// <summary>
    /// Returns the registry MachineId as an upper-case GUID string, or Guid.Empty formatted the
    /// same way when the key or value is absent. A value that is not a GUID makes Guid.Parse throw.
    /// </summary>
    public static string GetDeviceId()
    {
        using RegistryKey? key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\SQMClient");
        var machineId = key?.GetValue("MachineId") is null ? Guid.Empty : Guid.Parse((string)key.GetValue("MachineId")!);

        return machineId.ToString().ToUpper();
    }

    /// <summary>
    /// Returns true on the first Win32_ComputerSystem row that matches any rule, all
    /// case-insensitive. The rules are: the platform vendor's exact manufacturer name with a model
    /// containing VIRTUAL, a manufacturer containing the second fixed vendor string, or a model
    /// equal to the fixed model string. For example, model "Virtual Machine" from that manufacturer
    /// matches.
    /// </summary>
    public bool GetIsVirtualMachine()
    {
        using var manSearcher = new ManagementObjectSearcher("Select * from Win32_ComputerSystem");
        using var manObjectCollection = manSearcher.Get();
        foreach (var manObject in manObjectCollection)
        {
            var manufacturer = manObject["Manufacturer"]?.ToString() ?? string.Empty;
            var model = manObject["Model"]?.ToString() ?? string.Empty;

            var isByWinMicrosoft = string.Compare(manufacturer, "microsoft corporation", StringComparison.OrdinalIgnoreCase) == 0;
            var isByModelVirtual = model.Contains(@"VIRTUAL", StringComparison.OrdinalIgnoreCase);
            var isByVmWare = manufacturer.Contains(@"vmware", StringComparison.OrdinalIgnoreCase);
            var isByVirtualBox = string.Compare(model, @"VirtualBox", StringComparison.OrdinalIgnoreCase) == 0;

            //check specific manufacturers
            if (isByWinMicrosoft && isByModelVirtual
                || isByVmWare
                || isByVirtualBox)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns the raw TotalVisibleMemorySize of the first Win32_OperatingSystem row with no unit
    /// conversion, or null when the query fails or returns no row.
    /// </summary>
    public ulong? GetTotalMemory()
    {
        var operatingSystemManObject = GetManagementObject("Win32_OperatingSystem");
        if (operatingSystemManObject is not null)
        {
            return Convert.ToUInt64(operatingSystemManObject["TotalVisibleMemorySize"]);
        }
        return null;
    }

    /// <summary>
    /// Reports free space on the drive that holds the system directory; any exception yields null.
    /// </summary>
    public long? GetAvailableFreeSpaceOnDisk()
    {
        try
        {
            var driveInfo = new DriveInfo(Environment.SystemDirectory);
            return driveInfo.AvailableFreeSpace;
        }
        catch (Exception)
        {
            // ignored
        }

        return null;
    }

    /// <summary>
    /// The first call builds CpuInfo from the processor Name, or from "Unknown" when no
    /// Win32_Processor object was found. Every later call on any instance returns that same object.
    /// </summary>
    public CpuInfo GetCpuInfo()
    {
        if (_processorInfo is not null)
        {
            return _processorInfo;
        }
        _win32ProcessorManagementObject ??= GetManagementObject("Win32_Processor");

        _processorInfo = new CpuInfo(_win32ProcessorManagementObject?["Name"].ToString() ?? @"Unknown");

        return _processorInfo;
    }

    /// <summary>
    /// Convert.ToUInt32 returns 0 for a null value, so this method and GetCpuClockSpeed give 0 when
    /// no processor object is available.
    /// </summary>
    public uint GetCpuPhysicalCores()
    {
        _win32ProcessorManagementObject ??= GetManagementObject("Win32_Processor");

        return Convert.ToUInt32(_win32ProcessorManagementObject?["NumberOfCores"]);
    }

    public string GetCpuManufacturerName()
    {
        _win32ProcessorManagementObject ??= GetManagementObject("Win32_Processor");

        return _win32ProcessorManagementObject?["Manufacturer"].ToString() ?? string.Empty;
    }

    public string GetCpuName()
    {
        _win32ProcessorManagementObject ??= GetManagementObject("Win32_Processor");

        return _win32ProcessorManagementObject?["Name"].ToString() ?? string.Empty;
    }

    public uint GetCpuClockSpeed()
    {
        _win32ProcessorManagementObject ??= GetManagementObject("Win32_Processor");

        return Convert.ToUInt32(_win32ProcessorManagementObject?["MaxClockSpeed"]);
    }

    /// <summary>
    /// Building the report never throws out of here: an exception yields UTF-8 text of "Get System
    /// Summary Error:" with the message on the next line.
    /// </summary>
    public byte[] GetSystemSummaryBytes()
    {
        try
        {
            var systemInfoJobject = GetSystemSummaryData();
            string systemInfoJsonString = systemInfoJobject.ToString(Formatting.Indented);

            return Encoding.UTF8.GetBytes(systemInfoJsonString);
        }
        catch (Exception e)
        {
            return Encoding.UTF8.GetBytes("Get System Summary Error:" + Environment.NewLine + e.Message);
        }
    }

    /// <summary>
    /// Runs SELECT * on the given WMI class and returns its first instance, or null when the class
    /// has no instances or the query throws.
    /// </summary>
    private static ManagementObject? GetManagementObject(string queryEndpoint)
    {
        try
        {
            var queryString = "SELECT * FROM " + queryEndpoint;
            var searcher = new ManagementObjectSearcher(queryString);
            var collection = searcher.Get();
            return collection.Cast<ManagementObject>().FirstOrDefault();
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Reports versions for a fixed list of three runtime DLLs in system32. A file whose version
    /// lookup throws still gets an entry, with null FileVersion and ProductVersion.
    /// </summary>
    private static List<JObject> GetDllListInfo()
    {
        var windowsFolder = Environment.GetFolderPath(Environment.SpecialFolder.Windows) + @"\system32\";
        string[] targetDlls = new string[] { @"vcruntime140.dll", "vcruntime140_1.dll", "msvcp140.dll" };

        var dlls = new List<JObject>();
        foreach (string dllName in targetDlls)
        {
            string fullname = windowsFolder + dllName;
            var fileInfo = TryGetFileInfo(fullname);
            JObject result = new JObject()
            {
                { "Fullname", fullname },
                { "Filename", dllName },
                { "FileVersion", fileInfo?.FileVersion },
                { "ProductVersion", fileInfo?.ProductVersion },
            };
            dlls.Add(result);
        }

        return dlls;
    }

    /// <summary>
    /// A readable file without version strings returns empty strings, which stay distinct from the
    /// null returned when the lookup throws.
    /// </summary>
    private static (string FileVersion, string ProductVersion)? TryGetFileInfo(string fullname)
    {
        try
        {
            var info = FileVersionInfo.GetVersionInfo(fullname);
            var fileVersion = info.FileVersion ?? string.Empty;
            var productVersion = info.ProductVersion ?? string.Empty;
            return (fileVersion, productVersion);
        }
        catch
        {
            return null;
        }
    }

    private static ManagementObjectCollection? GetManagementObjects(string queryEndpoint)
    {
        try
        {
            var searcher = new ManagementObjectSearcher("SELECT * FROM " + queryEndpoint);
            return searcher.Get();
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Copies only properties with non-null values, so the keys present can differ between objects
    /// of the same class; JToken.FromObject turns each value, including arrays, into JSON.
    /// </summary>
    private static JObject GetManagementObjectInfo(ManagementBaseObject obj)
    {
        JObject jsonObj = new JObject();
        foreach (var property in obj.Properties)
        {
            if (property.Value is not null)
            {
                jsonObj.Add(property.Name, JToken.FromObject(property.Value));
            }
        }

        return jsonObj;
    }

    /// <summary>
    /// When GetManagementObjects catches an exception, this list stays empty and the summary
    /// section becomes an empty array instead of failing.
    /// </summary>
    private static List<JObject> GetManagementObjectList(string queryEndpoint)
    {
        List<JObject> list = new List<JObject>() { };

        var objects = GetManagementObjects(queryEndpoint);
        if (objects is null)
        {
            return list;
        }

        foreach (var obj in objects)
        {
            list.Add(GetManagementObjectInfo(obj));
        }

        return list;
    }

    /// <summary>
    /// The report has AppVersion and DeviceId at the top, then one array each for SoundDevices,
    /// ComputerSystem, OS, CPU and DLL, with every WMI instance copied whole. An exception here is
    /// caught by GetSystemSummaryBytes.
    /// </summary>
    private JObject GetSystemSummaryData()
    {
        JObject jObj = new()
        {
            { "AppVersion", JToken.FromObject(ProductVersionHelper.GetAppVersion()) },
            { "DeviceId", JToken.FromObject(DeviceId) }
        };

        List<JObject> winSoundDevices = GetManagementObjectList("Win32_SoundDevice");
        jObj.Add("SoundDevices", JArray.FromObject(winSoundDevices));

        List<JObject> winComputerSystem = GetManagementObjectList("Win32_ComputerSystem");
        jObj.Add("ComputerSystem", JArray.FromObject(winComputerSystem));

        List<JObject> winOs = GetManagementObjectList("Win32_OperatingSystem");
        jObj.Add("OS", JArray.FromObject(winOs));

        List<JObject> winCpu = GetManagementObjectList("Win32_Processor");
        jObj.Add("CPU", JArray.FromObject(winCpu));

        List<JObject> winDll = GetDllListInfo();
        jObj.Add("DLL", JArray.FromObject(winDll));

        return jObj;
    }
}
