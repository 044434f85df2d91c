/*
 * Tests the compatibility checkers one at a time and then a whole CompatibilityService run. The
 * checkers are built over stubs that read a mutable Pc object, so a test sets memory, audio
 * driver, CPU name, headset or a failure flag before it checks. Each checker is rated against the
 * fixed Checklist. The App class wires a real CompatibilityService, RestApiClient and AgentService
 * to a LocalHttpServer that serves the checklist on GET and accepts the report on other methods.
 * Its Run posts a check to a ThreadDispatcher and polls until a telemetry ICPEvent arrives, and
 * the run tests then compare the grouped reports, that event and the recorded HTTP requests.
 */
using System.Text.Json;
using CommunityToolkit.Mvvm.Messaging;
using Elrinex.Desktop.Common.Exceptions;
using Elrinex.Desktop.Common.Helpers;
using Elrinex.Desktop.Common.Messages;
using Elrinex.Desktop.Common.Models;
using Elrinex.Desktop.Common.Models.Agent;
using Elrinex.Desktop.Common.Models.Compatibility;
using Elrinex.Desktop.Common.Models.Compatibility.Benchmarks;
using Elrinex.Desktop.Common.Models.Compatibility.Checkers;
using Elrinex.Desktop.Common.Models.Telemetry.Events;
using Elrinex.Desktop.Common.Models.UserContext;
using Elrinex.Desktop.Common.Services;
using Elrinex.Desktop.Common.Services.Impl;
using static Elrinex.Desktop.Common.Models.Compatibility.CompatibilityState;

namespace Elrinex.Tests.Common;

public class CompatibilityTests
{
    private const string CoreI5 = "Intel(R) Core(TM) i5-8250U CPU @ 1.60GHz";
    private static readonly Serilog.ILogger Log = Serilog.Core.Logger.None;
    /// <summary>
    /// The OS benchmark names whichever platform runs the tests, so the OS check always compares
    /// against the running system.
    /// </summary>
    private static readonly string ThisPlatform = OperatingSystem.IsWindows() ? "Windows" : "Linux";

    /// <summary>
    /// Shared checklist for the checker tests: Jabra and Poly as compatible headsets and Realtek as
    /// critical, three CPU benchmarks, memory thresholds 8 and 4, Teams and Zoom against Skype, and
    /// two unsupported audio-processing apps.
    /// </summary>
    private static CompatibilityChecklist Checklist() => new()
    {
        HeadsetBenchmark = new HeadsetBenchmark(["Jabra", "Poly"], ["Realtek"]),
        OperatingSystemBenchmark = new OperatingSystemBenchmark { Platform = ThisPlatform, MajorVersion = 1, MinorVersion = 0, BuildVersion = 0 },
        CpuBenchmarks =
        [
            new CpuBenchmark(new CompatibleCpu("Intel", ["Core"], 8, 3000, false, 12)),
            new CpuBenchmark(new CompatibleCpu("Intel", ["Core i5", "Core i7"], 4, 2000, true, 8)),
            new CpuBenchmark(new CompatibleCpu("AMD", ["Ryzen"], 6, 3000, true, 0))
        ],
        SystemMemoryBenchmark = new SystemMemoryBenchmark(8, 4),
        ApplicationBenchmarks = new ApplicationBenchmark(["Teams", "Zoom"], ["Skype"]),
        UnsupportedAudioProcessingApps = ["Krisp", "NVIDIA Broadcast"]
    };

    /// <summary>
    /// By default this is the i5 with 4 cores at clock 2000, which matches the Core i5 benchmark's
    /// figures exactly.
    /// </summary>
    private static CompatibilityCpuInfo Cpu(string name = CoreI5, string manufacturer = "GenuineIntel", uint cores = 4, uint clock = 2000) =>
        new(name, manufacturer, cores, clock);

    /// <summary>What the machine doubles report; a test may change it between runs.</summary>
    private sealed class Pc
    {
        public ulong MemoryGb = 16;
        public string Driver = "Realtek High Definition Audio";
        public string CpuName = CoreI5;
        public string? Headset = "Jabra Evolve2 65";
        /// <summary>
        /// Fails makes the memory, driver and selected-device stubs throw. The default-mic stub has
        /// its own failure flag.
        /// </summary>
        public bool Fails;
    }

    /// <summary>
    /// Memory and driver are read from Pc on every call, so a change between runs is seen. The CPU
    /// name also comes from Pc, while OS version, app version, manufacturer, cores and clock are
    /// fixed. For example, 16 GB is returned as 16 × 1024 × 1024 = 16777216.
    /// </summary>
    private static IMachineInfoService Machine(Pc pc) => Stub<IMachineInfoService>.Of(new()
    {
        ["GetTotalMemory"] = _ => pc.Fails ? throw new InvalidOperationException("WMI") : pc.MemoryGb * 1024 * 1024, // kB, as WMI gives it
        ["QueryAudioDrivers"] = _ => pc.Fails ? throw new InvalidOperationException("WMI") : new[] { new Dictionary<string, string> { ["Name"] = pc.Driver } },
        ["get_OsVersion"] = _ => "10.0.19045",
        ["get_AppVersion"] = _ => "1.2.3",
        ["GetCpuName"] = _ => pc.CpuName,
        ["GetCpuManufacturerName"] = _ => "GenuineIntel",
        ["GetCpuPhysicalCores"] = _ => 4u,
        ["GetCpuClockSpeed"] = _ => 2000u
    });

    /// <summary>
    /// A null Headset gives a null selected device, which is the NoHeadset case.
    /// </summary>
    private static IAudioDeviceService Devices(Pc pc) => Stub<IAudioDeviceService>.Of(new()
    {
        ["get_SelectedInputDevice"] = _ => pc.Fails ? throw new InvalidOperationException("Core Audio")
            : pc.Headset == null ? null : new AudioDeviceInfo { Name = pc.Headset, IsDefault = true }
    });

    /// <summary>
    /// The lambda writes the flag into both argument slots, so the call reports the same answer for
    /// the communication and multimedia roles.
    /// </summary>
    private static IAudioDiscoveryService Discovery(bool elrinexIsDefault, bool fails = false) => Stub<IAudioDiscoveryService>.Of(new()
    {
        ["IsElrinexMicrophoneDefaultInputDevice"] = args => fails ? throw new InvalidOperationException("Core Audio")
            : (args[0], args[1]) = (elrinexIsDefault, elrinexIsDefault), // default for communication, for multimedia
        ["GetDefaultInputDevice"] = _ => new AudioDeviceInfo { Name = "Headset Microphone", IsDefault = true }
    });

    // as App.xaml.cs hands them to CompatibilityCheckerService
    private static ICompatibilityChecker[] Checkers(Pc pc) =>
    [
        new HeadsetChecker(Devices(pc), Log), new DefaultMicChecker(Discovery(true), Log), new OperatingSystemChecker(Machine(pc), Log),
        new CpuManufacturerAndModelChecker(Log), new ClockSpeedChecker(Log), new CpuCoresChecker(Log), new CpuGenerationChecker(Log),
        new SystemMemoryChecker(Machine(pc), Log), new AudioProcessingAppChecker(Machine(pc), Log), new AudioSessionsAppChecker(Log)
    ];

    /// <summary>
    /// Builds the full checker set over a fresh Pc or the given one and takes the single checker of
    /// type T. Single throws if the set ever holds two checkers of one type.
    /// </summary>
    private static ICompatibilityChecker Checker<T>(Pc? pc = null) => Checkers(pc ?? new Pc()).Single(c => c is T);

    [Theory]
    [InlineData("Jabra Evolve2 65", Compatible, CompatibilityCategory.UnknownHeadset)]
    [InlineData("Microphone (Realtek Audio)", CriticalIncompatible, CompatibilityCategory.UnknownHeadset)]
    [InlineData("Jabra Link (Realtek USB)", Compatible, CompatibilityCategory.UnknownHeadset)] // the compatible list wins
    [InlineData("Logitech H390", Incompatible, CompatibilityCategory.UnknownHeadset)]
    [InlineData(null, CriticalIncompatible, CompatibilityCategory.NoHeadset)]
    public void HeadsetChecker_rates_the_selected_input_by_the_headset_lists(string? device, CompatibilityState state, CompatibilityCategory category)
    {
        // The CPU argument is null, so the test expects the headset check not to need one. The
        // reported value is the device name, or empty when there is none.
        var report = Checker<HeadsetChecker>(new Pc { Headset = device }).PerformCheck(Checklist(), null!);

        Assert.Equal((state, category, device ?? ""), (report.CompatibilityState, report.CompatibilityCategory, report.CurrentValue));
    }

    [Theory]
    [InlineData(true, false, Compatible, "Elrinex Virtual Audio")]
    [InlineData(false, false, Incompatible, "Default Headset Microphone")]
    [InlineData(true, true, Unknown, "")]
    public void DefaultMicChecker_wants_the_elrinex_microphone_as_default_and_needs_no_checklist(bool elrinexIsDefault, bool fails, CompatibilityState state, string value)
    {
        // Checklist and CPU are both null. When discovery throws, the expected result is Unknown
        // with an empty value.
        var report = new DefaultMicChecker(Discovery(elrinexIsDefault, fails), Log).PerformCheck(null!, null!);

        Assert.Equal((state, value), (report.CompatibilityState, report.CurrentValue));
    }

    [Theory]
    [InlineData(CoreI5, "GenuineIntel", 4u, Compatible)] // the closer "Core i5" benchmark (4 cores) wins over "Core" (8)
    [InlineData(CoreI5, "GenuineIntel", 3u, Incompatible)]
    [InlineData("Intel(R) Core(TM) i3-8100 CPU", "GenuineIntel", 4u, Incompatible)] // only "Core" matches
    [InlineData("AMD Ryzen 5 3600 6-Core Processor", "AuthenticAMD", 6u, Compatible)]
    [InlineData("Snapdragon X Elite", "Qualcomm", 12u, Incompatible)]
    public void CpuCoresChecker_needs_the_best_matching_benchmarks_cores(string name, string manufacturer, uint cores, CompatibilityState state)
    {
        // The i5 with 3 cores falls short of the Core i5 benchmark's 4. The i3 has only the broad
        // Core benchmark, so 4 cores fall short of that benchmark's 8. Snapdragon matches no
        // benchmark. The value is the core count as text.
        var report = Checker<CpuCoresChecker>().PerformCheck(Checklist(), Cpu(name, manufacturer, cores));

        Assert.Equal((state, cores.ToString()), (report.CompatibilityState, report.CurrentValue));
    }

    [Theory]
    [InlineData(2000u, Compatible)]
    [InlineData(1999u, Incompatible)]
    public void ClockSpeedChecker_needs_the_benchmarks_clock_speed(uint clock, CompatibilityState state)
    {
        // Clock 2000 equals the Core i5 benchmark's figure and passes, while 1999 fails, so the
        // threshold is inclusive.
        var report = Checker<ClockSpeedChecker>().PerformCheck(Checklist(), Cpu(clock: clock));

        Assert.Equal((state, clock.ToString()), (report.CompatibilityState, report.CurrentValue));
    }

    [Theory]
    [InlineData(CoreI5, "GenuineIntel", Compatible)]
    [InlineData("Intel(R) Core(TM) i3-8100 CPU", "GenuineIntel", Incompatible)]
    [InlineData("Snapdragon X Elite", "Qualcomm", Incompatible)]
    public void CpuManufacturerAndModelChecker_needs_a_supporting_benchmark(string name, string manufacturer, CompatibilityState state)
    {
        // The i3 matches only the broad Core benchmark, which the test expects the model check to
        // reject. The value is the CPU name.
        var report = Checker<CpuManufacturerAndModelChecker>().PerformCheck(Checklist(), Cpu(name, manufacturer));

        Assert.Equal((state, name), (report.CompatibilityState, report.CurrentValue));
    }

    [Theory]
    [InlineData(CoreI5, "GenuineIntel", Compatible, CoreI5)]
    [InlineData("Intel(R) Core(TM) i5-7200U CPU @ 2.50GHz", "GenuineIntel", Incompatible, "7 Gen")]
    [InlineData("Intel(R) Core(TM) i7-10510U CPU @ 1.80GHz", "GenuineIntel", Compatible, "Intel(R) Core(TM) i7-10510U CPU @ 1.80GHz")]
    [InlineData("Intel(R) Core(TM) i7-1165G7 @ 2.80GHz", "GenuineIntel", Compatible, "Intel(R) Core(TM) i7-1165G7 @ 2.80GHz")]
    [InlineData("AMD Ryzen 5 3600", "AuthenticAMD", Compatible, "AMD Ryzen 5 3600")]
    public void CpuGenerationChecker_needs_an_intel_generation_not_below_the_benchmark(string name, string manufacturer, CompatibilityState state, string value)
    {
        // The i5-7200U fails and reports the text "7 Gen" instead of its name, because it falls
        // below the i5-8250U that passes. The tenth- and eleventh-generation i7s and the AMD part
        // pass and report their names.
        var report = Checker<CpuGenerationChecker>().PerformCheck(Checklist(), Cpu(name, manufacturer));

        Assert.Equal((state, value), (report.CompatibilityState, report.CurrentValue));
    }

    [Theory]
    [InlineData(8ul, Compatible)]
    [InlineData(7ul, Incompatible)]
    [InlineData(3ul, CriticalIncompatible)]
    public void SystemMemoryChecker_rates_memory_against_both_thresholds(ulong gb, CompatibilityState state)
    {
        // Against thresholds 8 and 4: 8 GB is compatible, 7 GB is below 8 only, and 3 GB is below
        // 4 as well, so it is critical. The value is in GB, so the kilobyte figure from the stub
        // must be converted back.
        var report = Checker<SystemMemoryChecker>(new Pc { MemoryGb = gb }).PerformCheck(Checklist(), null!);

        Assert.Equal((state, gb.ToString()), (report.CompatibilityState, report.CurrentValue));
    }

    [Theory]
    [InlineData("Realtek High Definition Audio", Compatible, "")]
    [InlineData("krisp speaker", Incompatible, "Krisp")]
    public void AudioProcessingAppChecker_finds_unsupported_apps_among_the_audio_drivers(string driver, CompatibilityState state, string value)
    {
        // "krisp speaker" is expected to match the listed app Krisp despite the case difference,
        // and the value names the matched app. No match gives an empty value.
        var report = Checker<AudioProcessingAppChecker>(new Pc { Driver = driver }).PerformCheck(Checklist(), null!);

        Assert.Equal((state, value), (report.CompatibilityState, report.CurrentValue));
    }

    [Theory]
    [InlineData("ms-teams.exe", Compatible)]
    [InlineData("skype", Incompatible)]
    [InlineData("chrome", Unknown)]
    [InlineData(null, None)]
    public void AudioSessionsAppChecker_rates_the_session_app_by_the_dialer_lists(string? app, CompatibilityState state)
    {
        // The third argument is the audio session's app. A Teams executable counts as a listed
        // dialer, Skype as incompatible, an unlisted app as Unknown and a null app as None.
        var report = Checker<AudioSessionsAppChecker>().PerformCheck(Checklist(), null!, app);

        Assert.Equal((state, app ?? ""), (report.CompatibilityState, report.CurrentValue));
    }

    [Theory]
    [InlineData(1, Compatible)]
    [InlineData(999, Incompatible)]
    public void OperatingSystemChecker_needs_the_benchmark_version_of_the_running_platform(int major, CompatibilityState state)
    {
        var checklist = Checklist();
        // The benchmark version 1.0.0 is below the stubbed 10.0.19045. Raising the major version
        // to 999 makes the same machine fail, while the value stays the machine's version.
        checklist.OperatingSystemBenchmark!.MajorVersion = major;

        var report = Checker<OperatingSystemChecker>().PerformCheck(checklist, null!);

        Assert.Equal((state, "10.0.19045"), (report.CompatibilityState, report.CurrentValue));
    }

    [Theory]
    [InlineData(typeof(HeadsetChecker))]
    [InlineData(typeof(OperatingSystemChecker))]
    [InlineData(typeof(CpuManufacturerAndModelChecker))]
    [InlineData(typeof(ClockSpeedChecker))]
    [InlineData(typeof(CpuCoresChecker))]
    [InlineData(typeof(CpuGenerationChecker))]
    [InlineData(typeof(SystemMemoryChecker))]
    [InlineData(typeof(AudioProcessingAppChecker))]
    [InlineData(typeof(AudioSessionsAppChecker))]
    public void Checkers_refuse_a_missing_checklist_and_report_unknown_when_the_check_fails(Type type)
    {
        // The broken checklist holds nulls inside its benchmarks, so checks that read them fail,
        // and Pc.Fails makes the machine and device stubs throw too. Each listed checker must
        // throw CompatibilityTestFailedException for a null checklist and turn a failure during
        // the check into Unknown. DefaultMicChecker is absent from the list because it takes no
        // checklist.
        var broken = new CompatibilityChecklist
        {
            OperatingSystemBenchmark = new OperatingSystemBenchmark { Platform = null! },
            CpuBenchmarks = [new CpuBenchmark(null!)],
            ApplicationBenchmarks = new ApplicationBenchmark(null!, null!)
        };
        var checker = Checkers(new Pc { Fails = true }).Single(c => c.GetType() == type);

        Assert.Throws<CompatibilityTestFailedException>(() => checker.PerformCheck(null!, Cpu(), "Teams"));
        Assert.Equal(Unknown, checker.PerformCheck(broken, Cpu(), "Teams").CompatibilityState);
    }

    /// <summary>CompatibilityService wired as the app wires it, over a local backend: the check list at GET /api/General/icp,
    /// the report at PATCH /api/agents/{id}/icp through AgentService.</summary>
    private sealed class App : IDisposable
    {
        /// <summary>
        /// Every stub built in the constructor reads this one Pc, so a test can change the machine
        /// between runs.
        /// </summary>
        public readonly Pc Pc = new();
        public readonly LocalHttpServer Backend;
        public readonly ThreadDispatcher Dispatcher = new();
        public readonly CompatibilityService Service;
        public readonly List<CompatibilityCheckMessage> Messages = [];
        public readonly List<ICPEvent> Events = [];

        public App(bool checklistFails = false)
        {
            // Non-GET requests get 200 with an empty object. GET gets the serialized checklist, or
            // a 503 when checklistFails is set.
            Backend = new LocalHttpServer((request, _) => request.HttpMethod != "GET" ? (200, "{}")
                : checklistFails ? (503, "") : (200, JsonSerializer.Serialize(Checklist())));
            var settings = Stub<ICommonSettings>.Of(new() { ["get_ApiUrl"] = _ => Backend.BaseUrl });
            var context = Stub<IUserContextService>.Of(new()
            {
                ["get_Context"] = _ => new UserContext { AgentTokenConfig = new AgentTokenConfig { AccessToken = "access" } },
                ["IsAccessTokenValid"] = _ => true
            });
            // Events are added under a lock because the service may log them off the test thread
            // while Run polls the count.
            var telemetry = Stub<ITelemetryService>.Of(new() { ["LogEvent"] = args => { lock (Events) Events.Add((ICPEvent)args[0]!); return null; } });
            var messenger = new StrongReferenceMessenger();
            messenger.Register<CompatibilityCheckMessage>(this, (_, message) => Messages.Add(message));
            var api = new RestApiClient(context, settings, Log);
            Service = new CompatibilityService(Log, new CompatibilityCheckerService(Checkers(Pc)), Machine(Pc), messenger, api, Dispatcher,
                new AgentService(Log, context, api, settings, null!), telemetry, Devices(Pc), Discovery(true), settings)
            {
                // Agent id 7 is the id that appears in the PATCH path the run test expects.
                OfflineActivated = false,
                CurrentAgent = new AgentInfo { AgentId = 7 }
            };
        }

        /// <summary>Runs the check (all checkers, or the given ones) on the dispatcher and waits for its telemetry event, the last thing it does.</summary>
        public async Task<ICPEvent> Run(IEnumerable<Type>? types = null)
        {
            // Counting first lets each later run wait for its own new event. The loop polls every
            // 10 ms and fails after about 10 seconds.
            var before = Events.Count;
            await Dispatcher.Post(() => Service.Run(false, types));
            for (var waited = 0; Events.Count == before; waited += 10)
            {
                Assert.True(waited < 10000, "no ICP event");
                await Task.Delay(10);
            }

            return Events[^1];
        }

        public void Dispose()
        {
            Dispatcher.Dispose();
            Backend.Dispose();
        }
    }

    [Theory]
    [InlineData(16ul, "Realtek High Definition Audio", CoreI5, Compatible, "", "")]
    [InlineData(6ul, "Krisp Speaker", "Intel(R) Pentium(R) Silver N5000 CPU", Incompatible, "", "Cpu SystemMemory AudioProcessingApp")]
    [InlineData(3ul, "Krisp Speaker", CoreI5, CriticalIncompatible, "SystemMemory", "AudioProcessingApp")]
    public async Task Run_derives_the_overall_state_from_the_reports_and_sends_it_to_the_backend(
        ulong memoryGb, string driver, string cpu, CompatibilityState overall, string critical, string incompatible)
    {
        // The initializer sets fields of the readonly Pc object, which is allowed because only the
        // reference is readonly. In the 6 GB case, the CPU, memory and audio-app checks fail
        // without any critical one, so the overall state is Incompatible. At 3 GB, memory becomes
        // critical and decides the overall state.
        using var app = new App { Pc = { MemoryGb = memoryGb, Driver = driver, CpuName = cpu } };
        Assert.NotNull(app.Service.CompatibilityChecklist); // read before any run: fetched then, and once

        var icp = await app.Run();

        // Reports are grouped by state. Each group's categories are joined in report order and
        // compared by name.
        var categories = Assert.Single(app.Messages).Reports;
        Assert.Equal(critical, string.Join(" ", categories[CriticalIncompatible].Select(r => r.CompatibilityCategory)));
        Assert.Equal(incompatible, string.Join(" ", categories[Incompatible].Select(r => r.CompatibilityCategory)));
        Assert.Equal(overall, icp.TotalCompatibilityState);
        // Exactly two requests are expected: the checklist GET carrying the stub's app version
        // 1.2.3, then the report PATCH.
        Assert.Equal(["GET /api/General/icp?api-version=1.0&app-version=1.2.3", "PATCH /api/agents/7/icp?api-version=1.0"],
            app.Backend.Requests.Select(r => $"{r.Method} {r.Path}"));
        var report = JsonDocument.Parse(app.Backend.Requests[1].Body).RootElement;
        Assert.Equal((int)overall, report.GetProperty("overallState").GetInt32());
        // The body holds the overall state as the enum's integer and one report per checker, ten
        // in all.
        Assert.Equal(10, report.GetProperty("reports").EnumerateObject().Count());
    }

    [Fact]
    public async Task A_later_run_rechecks_the_headset_and_default_mic_and_reuses_the_other_reports()
    {
        using var app = new App();
        // The first full run records 16 GB and a headset. The test then drops memory to 3 GB and
        // removes the headset.
        await app.Run();
        app.Pc.MemoryGb = 3;
        app.Pc.Headset = null;

        var chosen = await app.Run([typeof(SystemMemoryChecker)]); // logs what it checked and leaves the reports to reuse
        var icp = await app.Run();

        // The chosen-checker event carries the new memory rating and leaves the headset at None
        // with an empty value. The full run after it rechecks the headset, now critical, but keeps
        // the earlier 16 GB report, so the missing headset alone makes the overall state critical.
        Assert.Equal((CriticalIncompatible, "3", None, ""), (chosen.TotalSystemRAMCompatibilityState, chosen.TotalSystemRAM, chosen.HeadsetInUseCompatibilityState, chosen.HeadsetInUse));
        Assert.Equal((CriticalIncompatible, ""), (icp.HeadsetInUseCompatibilityState, icp.HeadsetInUse));
        Assert.Equal((Compatible, "16"), (icp.TotalSystemRAMCompatibilityState, icp.TotalSystemRAM));
        Assert.Equal(CriticalIncompatible, icp.TotalCompatibilityState);
    }

    [Fact]
    public async Task A_failed_check_list_fetch_leaves_the_service_uninitialized_and_reports_nothing()
    {
        using var app = new App(checklistFails: true);

        // The run is awaited on the dispatcher directly, because no telemetry event is expected.
        // Only the failed GET reaches the backend, and no check message is sent.
        await app.Dispatcher.Post(() => app.Service.Run());

        Assert.False(app.Service.IsInitializeComplete);
        Assert.Empty(app.Messages);
        Assert.Equal("GET", Assert.Single(app.Backend.Requests).Method);
    }
}
