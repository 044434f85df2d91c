/*
 * Runs hardware and audio compatibility checks against a checklist fetched from the API, sorts the
 * resulting reports by severity, publishes them over the messenger, and submits them to the agent
 * backend and to telemetry. Initialize builds the CPU description and fetches the checklist once.
 * Run and RunSingle initialize on demand and do nothing while offline mode is on, which is the
 * starting state. Run hands its reports to GetReportCategories, which also sets the shared overall
 * state that SendCompatibilityReport and CreateIcpEvent read later, so categorizing must come
 * first. The last full result is cached by report type name, so later unfiltered runs re-check
 * only the headset and default microphone and reuse the other reports.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Windows.Devices.Enumeration;
using CommunityToolkit.Mvvm.Messaging;
using CoreAudioLib.Enums;
using Elrinex.Desktop.Common.Exceptions;
using Elrinex.Desktop.Common.Helpers;
using Elrinex.Desktop.Common.Messages;
using Elrinex.Desktop.Common.Models;
using Elrinex.Desktop.Common.Models.Agent;
using Elrinex.Desktop.Common.Models.Audio;
using Elrinex.Desktop.Common.Models.Compatibility;
using Elrinex.Desktop.Common.Models.Compatibility.Checkers;
using Elrinex.Desktop.Common.Models.Compatibility.Reports;
using Elrinex.Desktop.Common.Models.Telemetry;
using Elrinex.Desktop.Common.Models.Telemetry.Events;
using Serilog;

namespace Elrinex.Desktop.Common.Services.Impl
{
    /// <summary>
    /// Two static lists drive partial runs. The report names must equal the runtime type names of
    /// reports, because the cached result is keyed by GetType().Name. The checker types are the
    /// only checkers executed when an unfiltered run finds a cached result.
    /// </summary>
    public class CompatibilityService : ICompatibilityService
    {
        /// <summary>
        /// Report Names to be accessed and stored for future use
        /// </summary>
        private static readonly List<string> _reusableReports = [
            nameof(OperatingSystemReport),
            nameof(SystemMemoryReport),
            nameof(CpuManufacturerAndModelReport),
            nameof(CpuClockSpeedReport),
            nameof(CpuCoresReport),
            nameof(CpuGenerationReport),
            nameof(AudioProcessingAppReport),
            nameof(AudioSessionAppReport)];

        /// <summary>
        /// Report Checkers to always check
        /// </summary>
        private static readonly List<Type> _alwaysRunCheckers = [
            typeof(HeadsetChecker),
            typeof(DefaultMicChecker)];

        // Dependencies & Services
        private readonly ILogger _logger;
        private readonly IMachineInfoService _machineInfoService;
        private readonly ICompatibilityCheckerService _checkerService;
        private readonly IMessenger _messenger;
        private readonly IRestApiClient _apiClient;
        private readonly IThreadDispatcher _threadDispatcher;
        private readonly IAgentService _agentService;
        private readonly ITelemetryService _telemetryService;
        /// <summary>
        /// Both audio services are read only when deciding whether the input devices changed since
        /// the cached result.
        /// </summary>
        private readonly IAudioDeviceService _audioDeviceService;
        private readonly IAudioDiscoveryService _audioDiscoveryService;
        private readonly ICommonSettings _commonSettings;

        // Service initialization state
        private bool _isServiceInitializationComplete;

        // Compatibility checker declarations
        private CompatibilityChecklist _checklist;
        /// <summary>
        /// Built lazily by InitializeCurrentCpu from machine info; CurrentCpu rebuilds it after
        /// Shutdown has set it to null.
        /// </summary>
        private CompatibilityCpuInfo _currentCpu;
        /// <summary>
        /// Written only as a side effect of GetReportCategories, and read afterwards by
        /// SendCompatibilityReport and CreateIcpEvent.
        /// </summary>
        private CompatibilityState _overallCompatibilityState;
        /// <summary>
        /// Set from outside the class; while it is null, Run stops early and report submission
        /// fails with a logged error.
        /// </summary>
        private AgentInfo _currentAgent;
        /// <summary>
        /// Keyed by report runtime type name. It stays null until the background part of the first
        /// run without explicit checker types completes, and Shutdown does not clear it.
        /// </summary>
        private IDictionary<string, ICompatibilityReport> _lastOverallCompatibilityReportDictionary;

        // offline activation
        private bool _offlineActivated = true;

        /// <summary>
        /// Constructor, DI via Dependencies
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="checkerService"></param>
        /// <param name="machineInfoService"></param>
        /// <param name="audioDeviceService"></param>
        /// <param name="messenger"></param>
        /// <param name="apiClient"></param>
        /// <param name="threadDispatcher"></param>
        /// <param name="agentService"></param>
        /// <param name="telemetryService"></param>
        public CompatibilityService(
            ILogger logger,
            ICompatibilityCheckerService checkerService,
            IMachineInfoService machineInfoService,
            IMessenger messenger,
            IRestApiClient apiClient,
            IThreadDispatcher threadDispatcher,
            IAgentService agentService,
            ITelemetryService telemetryService,
            IAudioDeviceService audioDeviceService,
            IAudioDiscoveryService audioDiscoveryService,
            ICommonSettings commonSettings)
        {
            // Only stores the dependencies; no checklist fetch or CPU query happens until
            // Initialize or a lazy getter runs.
            _logger = logger;
            _machineInfoService = machineInfoService;
            _checkerService = checkerService;
            _messenger = messenger;
            _apiClient = apiClient;
            _threadDispatcher = threadDispatcher;
            _agentService = agentService;
            _telemetryService = telemetryService;
            _audioDeviceService = audioDeviceService;
            _audioDiscoveryService = audioDiscoveryService;
            _commonSettings = commonSettings;
        }

        /// <inheritdoc />
        public bool IsInitializeComplete => _isServiceInitializationComplete;

        /// <inheritdoc />
        public bool OfflineActivated
        {
            // The backing field starts as true, so Initialize, Run and RunSingle return without
            // working until this is set to false.
            get => _offlineActivated;
            set => _offlineActivated = value;
        }

        /// <inheritdoc />
        public AgentInfo CurrentAgent
        {
            get => _currentAgent;
            set => _currentAgent = value;
        }

        /// <inheritdoc />
        public CompatibilityCpuInfo CurrentCpu
        {
            get
            {
                // Builds the CPU description on first access, and again after Shutdown has cleared
                // it.
                EnsureCurrentCpuInitialized();
                return _currentCpu;
            }
        }

        /// <inheritdoc />
        public CompatibilityChecklist CompatibilityChecklist
        {
            get
            {
                // May block the caller while the checklist is fetched; if the fetch fails, this
                // getter returns null.
                EnsureChecklistInitialized();
                return _checklist;
            }
        }

        /// <inheritdoc />
        public async Task Initialize()
        {
            _threadDispatcher.VerifyThread();
            _logger.Information("CompatibilityService.Initialize()");

            // Offline mode is checked before the completion flag, so even an already initialized
            // service reports that it cannot initialize while offline.
            if (_offlineActivated)
            {
                _logger.Warning(
                    "CompatibilityService.Initialize() Cannot initialize in offline activated mode");
                return;
            }

            if (_isServiceInitializationComplete)
            {
                _logger.Information(
                    "CompatibilityService.Initialize() Service is already initialized, not an error");
                return;
            }

            try
            {
                // The CPU is built first because it needs no network call. Fetch failures are
                // logged inside InitializeChecklist and leave _checklist null instead of throwing
                // here.
                InitializeCurrentCpu();
                await InitializeChecklist();

                // Completion needs both values; a failed fetch leaves the flag false, so the next
                // Run or RunSingle tries to initialize again.
                if (_checklist != null && _currentCpu != null)
                {
                    _isServiceInitializationComplete = true;
                    // The whole checklist is serialized into the log once per successful
                    // initialization.
                    _logger.Information($"ICP Checklist Json: {JsonSerializer.Serialize(_checklist)}");
                    _logger.Information("CompatibilityService.Initialize() Complete");
                    return;
                }

                _logger.Error("CompatibilityService.Initialize() error, checklist is null");
                _isServiceInitializationComplete = false;
            }
            catch (Exception e)
            {
                _logger.Error(
                    $"CompatibilityService.Initialize() {e.Message}");
                _isServiceInitializationComplete = false;
            }
        }

        /// <inheritdoc />
        public void Shutdown()
        {
            // Clears what Initialize set, plus the agent, so a later call re-initializes; the
            // overall state and the cached last result stay as they are.
            _currentCpu = null;
            _checklist = null;
            _currentAgent = null;
            _isServiceInitializationComplete = false;
        }

        /// <inheritdoc />
        public async Task<ICompatibilityReport> RunSingle(Type type, string value)
        {
            try
            {
                // Null is returned both in offline mode and when any later step throws.
                if (_offlineActivated)
                {
                    _logger.Warning(
                        "CompatibilityService.Run() Cannot run in offline activated mode");
                    return null;
                }

                _threadDispatcher.VerifyThread();
                if (!_isServiceInitializationComplete)
                {
                    // Initialization is retried on every call until it succeeds.
                    await Initialize();
                }

                _logger.Information($"CompatibilityService.RunOnce() Running {type}");
                // The value is passed through to the checker service unchanged; this single report
                // is not categorized, sent or cached.
                return _checkerService.PerformSingularCompatibilityCheck(_checklist, type, value);
            }
            catch (Exception e)
            {
                _logger.Error(
                    $"CompatibilityService.Run() {e.Message}");
                return null;
            }
        }

        /// <inheritdoc />  
        public async Task Run(bool? isAutomatedCheck = false, IEnumerable<Type> types = null)
        {
            try
            {
                if (_offlineActivated)
                {
                    _logger.Warning(
                        "CompatibilityService.Run() Cannot run in offline activated mode");
                    return;
                }

                // After the thread check, an automated run returns early when both the selected
                // headset and the default microphone match the cached result. The device
                // comparison is the left operand, so it is evaluated for manual runs too, but only
                // isAutomatedCheck true can cause the skip; null or false never does.
                _threadDispatcher.VerifyThread();
                
                // Skip full-run if the input devices are unchanged on an automated check
                if (AreInputDevicesSameAsLastCheck() && isAutomatedCheck.HasValue && isAutomatedCheck.Value) return;
                
                // Checked before initialization, so no checklist is fetched for a user whose login
                // has expired.
                if (_currentAgent == null)
                {
                    _logger.Information(
                        "CompatibilityService.Run() User login expired in the middle of a compatibility check, cannot proceed.");
                    return;
                }
                
                // If initialization fails here, the run still continues with whatever checklist
                // and CPU values are held.
                if (!_isServiceInitializationComplete)
                {
                    await Initialize();
                }

                _logger.Information("CompatibilityService.Run() Running compatibility checks...");

                // If we should run the additional reportType
                var isPartialReportRun = false;

                // Explicit types always run only those checkers. Only an unfiltered run made after
                // a cached result exists becomes partial; for example, the first unfiltered run
                // has no cache, so every checker runs.
                if (types == null && _lastOverallCompatibilityReportDictionary != null)
                {
                    types = _alwaysRunCheckers;
                    isPartialReportRun = true;
                }

                // Run
                var reports = _checkerService.PerformCompatibilityCheck(_checklist, _currentCpu, types);

                // Cached reports are appended after the fresh ones, so headset and
                // default-microphone reports come from this run while the reports named in the
                // static list come from the last full result.
                if (isPartialReportRun)
                {
                    foreach (var partialReport in _reusableReports)
                    {
                        if (_lastOverallCompatibilityReportDictionary.TryGetValue(partialReport,
                                out var lastPartialReport))
                        {
                            reports.Add(lastPartialReport);
                        }
                    }
                }

                // Send report to other services
                var reportCategoryDictionary = GetReportCategories(reports);
                // GetReportCategories has just set _overallCompatibilityState, before the
                // background task below reads it.
                _messenger.Send(new CompatibilityCheckMessage(reportCategoryDictionary));

                // Run the below in a task so that the subscribers above can perform their responsibilities.
                Task.Run(async () =>
                {
                    // Send Report to API backend
                    var overallCompatibilityReportDictionary = GetOverallCompatibility(reports);

                    // Run returns without awaiting this work, so the surrounding catch covers only
                    // the synchronous steps; report submission logs its own failures.
                    await SendCompatibilityReport(reports, isAutomatedCheck);
                    var icpEvent = CreateIcpEvent(reportCategoryDictionary, overallCompatibilityReportDictionary, isAutomatedCheck);
                    // A run of chosen checkers leaves in place the full set of reports that later runs reuse
                    if (types == null || isPartialReportRun)
                    {
                        // The cache is replaced from the background task, so a Run started before
                        // this point still sees the previous cache or none.
                        _lastOverallCompatibilityReportDictionary = overallCompatibilityReportDictionary;
                    }

                    // Log event to Azure, must be in the following order
                    if (icpEvent != null)
                    {
                        _telemetryService.LogEvent(icpEvent);
                    }
                });

                // Logged once the background work has been queued, not when the report has been
                // sent.
                _logger.Information("CompatibilityService.Run() Ran Compatibility checks");
            }
            catch (Exception e)
            {
                _logger.Error(
                    $"CompatibilityService.Run() {e.Message}");
            }
        }

        /// <summary>
        /// Critical wins over incompatible; anything else, including collections holding no
        /// reports, counts as compatible. Expects both keys to be present, as GetReportCategories
        /// creates them.
        /// </summary>
        private CompatibilityState DetermineOverallCompatibilityState(
            Dictionary<CompatibilityState, Collection<ICompatibilityReport>> res)
        {
            if (res[CompatibilityState.CriticalIncompatible].Count > 0)
            {
                _overallCompatibilityState = CompatibilityState.CriticalIncompatible;
                return CompatibilityState.CriticalIncompatible;
            }

            if (res[CompatibilityState.Incompatible].Count > 0)
            {
                _overallCompatibilityState = CompatibilityState.Incompatible;
                return CompatibilityState.Incompatible;
            }

            _overallCompatibilityState = CompatibilityState.Compatible;
            return CompatibilityState.Compatible;
        }

        private void EnsureChecklistInitialized()
        {
            if (_checklist == null)
            {
                _logger.Information("CompatibilityService.EnsureChecklistInitialized() Fetching checklist...");
                // Running InitializeChecklist on the thread pool and blocking on it lets a
                // synchronous getter wait for the async fetch without its continuations needing
                // the caller's context.
                Task.Run(InitializeChecklist).GetAwaiter().GetResult();
            }
        }

        private void EnsureCurrentCpuInitialized()
        {
            if (_currentCpu == null)
            {
                // Unlike the checklist, this needs no network call and runs inline.
                InitializeCurrentCpu();
            }
        }

        /// <summary>
        /// This method sends a report including basic information about all compatibilities the current system checks.
        /// It also posts the result
        /// </summary>
        /// <param name="reports"></param>
        /// <param name="isAutomatedCheck"></param>
        private async Task SendCompatibilityReport(ICollection<ICompatibilityReport> reports, bool? isAutomatedCheck)
        {
            _logger.Information("CompatibilityService.SendCompatibilityReport()");
            // Both failure cases throw into the local catch, so any failure is logged here and
            // never reaches the background task that awaits this method.
            try
            {
                if (_currentAgent == null)
                {
                    throw new CompatibilityReportSubmissionFailedException("current agent is null");
                }

                // The overall state comes from the field, so it matches these reports only if
                // GetReportCategories has run on the same collection.
                var request = new OverallCompatibilityReport(
                    reports,
                    _overallCompatibilityState,
                    _machineInfoService.MachineName,
                    isAutomatedCheck);

                var result = await _agentService.UpdateCompatibilityReportAsync(_currentAgent.AgentId, request);

                _logger.Information($"CompatibilityService.SendCompatibilityReport() complete, success: {result?.ActionResult}");

                // A missing response and a false ActionResult are treated the same way.
                if (result == null || result.ActionResult == false)
                {
                    throw new CompatibilityReportSubmissionFailedException("request failed");
                }
            }
            catch (Exception e)
            {
                _logger.Error($"CompatibilityService.SendCompatibilityReport() error: {e.Message}");
            }
        }

        private ICPEvent CreateIcpEvent(
            Dictionary<CompatibilityState, Collection<ICompatibilityReport>> reportCategoryDictionary,
            Dictionary<string, ICompatibilityReport> reportsDictionary,
            bool? isAutomatedCheck)
        {
            // Returns null when either input is missing; in Run both dictionaries are built first,
            // so an event is produced there.
            if (reportsDictionary == null || reportCategoryDictionary == null)
            {
                return null;
            }

            // Each lookup uses the type-name key that GetOverallCompatibility assigns; a missing
            // report becomes an empty value with state None. AudioSessionAppReport is not looked
            // up, and one value and state pair in the event is always sent empty with None.
            var inputDeviceReport = reportsDictionary.GetValueOrDefault(nameof(HeadsetReport));
            var inputDeviceDefaultReport = reportsDictionary.GetValueOrDefault(nameof(DefaultMicReport));
            var operatingSystemReport = reportsDictionary.GetValueOrDefault(nameof(OperatingSystemReport));
            var cpuManufacturerReport = reportsDictionary.GetValueOrDefault(nameof(CpuManufacturerAndModelReport));
            var cpuCoresReport = reportsDictionary.GetValueOrDefault(nameof(CpuCoresReport));
            var cpuClockSpeedReport = reportsDictionary.GetValueOrDefault(nameof(CpuClockSpeedReport));
            var cpuGenerationReport = reportsDictionary.GetValueOrDefault(nameof(CpuGenerationReport));
            var systemMemoryReport = reportsDictionary.GetValueOrDefault(nameof(SystemMemoryReport));
            var audioProcessingAppReport = reportsDictionary.GetValueOrDefault(nameof(AudioProcessingAppReport));
            // A null checklist or version gives an empty version string.
            var versionParsed = _checklist?.Version?.ToString() ?? string.Empty;
            
            return new ICPEvent(
                _overallCompatibilityState,
                isAutomatedCheck,
                versionParsed,
                inputDeviceReport?.CurrentValue ?? string.Empty,
                inputDeviceReport?.CompatibilityState ?? CompatibilityState.None,
                inputDeviceDefaultReport?.CurrentValue ?? string.Empty,
                inputDeviceDefaultReport?.CompatibilityState ?? CompatibilityState.None,
                operatingSystemReport?.CurrentValue ?? string.Empty,
                operatingSystemReport?.CompatibilityState ?? CompatibilityState.None,
                cpuManufacturerReport?.CurrentValue ?? string.Empty,
                cpuManufacturerReport?.CompatibilityState ?? CompatibilityState.None,
                cpuCoresReport?.CurrentValue ?? string.Empty,
                cpuCoresReport?.CompatibilityState ?? CompatibilityState.None,
                cpuClockSpeedReport?.CurrentValue ?? string.Empty,
                cpuClockSpeedReport?.CompatibilityState ?? CompatibilityState.None,
                cpuGenerationReport?.CurrentValue ?? string.Empty,
                cpuGenerationReport?.CompatibilityState ?? CompatibilityState.None,
                systemMemoryReport?.CurrentValue ?? string.Empty,
                systemMemoryReport?.CompatibilityState ?? CompatibilityState.None,
                string.Empty,
                CompatibilityState.None,
                audioProcessingAppReport?.CurrentValue ?? string.Empty,
                audioProcessingAppReport?.CompatibilityState ?? CompatibilityState.None);
        }

        /// <summary>
        /// Get the ICP Checklist from the API and store it
        /// </summary>
        private async Task InitializeChecklist()
        {
            _logger.Information("CompatibilityService.InitializeChecklist()");
            try
            {
                // Fetches only when no checklist is held, so a successful result is kept until
                // Shutdown.
                if (_checklist == null)
                {
                    // FetchChecklist returns null instead of throwing, so a null is turned into
                    // this exception, which the catch below logs; _checklist then stays null.
                    _checklist = await FetchChecklist() ?? throw new CompatibilityCheckListFetchFailedException("Compatibility checklist not found.");
                }
            }
            catch (CompatibilityCheckListFetchFailedException e)
            {
                _logger.Error("CompatibilityService.InitializeChecklist() " + e.Message);
            }
        }

        /// <summary>
        /// Perform the call to the API and return the result
        /// </summary>
        /// <returns></returns>
        private async Task<CompatibilityChecklist> FetchChecklist()
        {
            try
            {
                // The query carries the API version chosen for this call and the app version from
                // machine info.
                var result = await _apiClient
                    .GetAsync<CompatibilityChecklist>($"/api/General/icp?api-version={ApiVersionHelper.GetApiVersion("FetchChecklist")}&app-version={_machineInfoService.AppVersion}");
                // Any exception, including a null result object at this point, is logged and turns
                // into a null return.
                return result.ResponseData;
            }
            catch (HttpRequestException e)
            {
                _logger.Error("Failed to fetch ICP checklist: " + e.Message);
            }
            catch (Exception e)
            {
                _logger.Error("Failed to fetch ICP checklist: " + e.Message);
            }

            return null;
        }

        /// <summary>
        /// Initialize the Current CPU information class
        /// </summary>
        private void InitializeCurrentCpu()
        {
            // Each call queries machine info again and replaces the previous description.
            _currentCpu = new CompatibilityCpuInfo(
                _machineInfoService.GetCpuName(),
                _machineInfoService.GetCpuManufacturerName(),
                _machineInfoService.GetCpuPhysicalCores(),
                _machineInfoService.GetCpuClockSpeed());
        }

        #region Report

        // Tries to cache an AudioSessionReport to build a constructed report
        private void TryCacheLatestAudioSessionReport(ICompatibilityReport sessionReport)
        {
            // Overwrites the cached AudioSessionAppReport entry, so the next partial Run appends
            // this report instead of the one from the last full run; before any cached result
            // exists, it does nothing.
            if (_lastOverallCompatibilityReportDictionary != null)
            {
                const string reportKey = nameof(AudioSessionAppReport);
                _lastOverallCompatibilityReportDictionary[reportKey] = sessionReport;
                _logger.Information($"CompatibilityService.CacheLatestAudioSessionReport() AudioSession with {sessionReport.CurrentValue} added to latest report.");
            }
        }

        /// <summary>
        /// Gets the reports from a given collection of reports. Reports are categorized
        /// by their compatibility state.
        /// </summary>
        /// <param name="reports"></param>
        /// <returns></returns>
        private Dictionary<CompatibilityState, Collection<ICompatibilityReport>> GetReportCategories(
            ICollection<ICompatibilityReport> reports)
        {
            _logger.Information("CompatibilityService.GetReportCategories() Building reports...");

            // Setup
            var res =
                new Dictionary<CompatibilityState, Collection<ICompatibilityReport>>
                {
                    { CompatibilityState.Incompatible, [] },
                    { CompatibilityState.CriticalIncompatible, [] }
                };

            // Critical and plain incompatible findings are numbered separately, each starting at
            // 1.
            var compatNo = 1;
            var minCompatNo = 1;

            // One report is kept per category and state: the first report of a category takes the
            // next number, and later reports with the same category and state are neither numbered
            // nor collected. Example: critical CPU, critical CPU, incompatible CPU gives "1." for
            // the first and "1." for the third, and the second is dropped.
            var criticalCategory = new HashSet<CompatibilityCategory>();
            var incompatibleCategory = new HashSet<CompatibilityCategory>();

            foreach (var report in reports)
            {
                // Compatible and None reports are skipped entirely and keep whatever DisplayIndex
                // they already had.
                if (report.CompatibilityState is not (CompatibilityState.Compatible or CompatibilityState.None))
                {
                    _logger.Warning($"{report.GetType().Name} - {report.CurrentValue}: {report.CompatibilityState}");
                    var incompatibilityFound = false;

                    if (report.CompatibilityState == CompatibilityState.CriticalIncompatible)
                    {
                        if (criticalCategory.Add(report.CompatibilityCategory))
                        {
                            report.DisplayIndex = $"{compatNo}.";
                            compatNo++;
                            incompatibilityFound = true;
                        }
                    }
                    else if (report.CompatibilityState == CompatibilityState.Incompatible)
                    {
                        if (incompatibleCategory.Add(report.CompatibilityCategory))
                        {
                            report.DisplayIndex = $"{minCompatNo}.";
                            minCompatNo++;
                            incompatibilityFound = true;
                        }
                    }

                    if (incompatibilityFound)
                    {
                        // Only critical or incompatible reports reach here, so the two keys
                        // created above cover every add.
                        res[report.CompatibilityState].Add(report);
                    }
                }
            }

            _logger.Information("CompatibilityService.GetReportCategories() Complete.");
            // The returned state is not used here; the call is made for its update of
            // _overallCompatibilityState.
            DetermineOverallCompatibilityState(res);
            return res;
        }

        private Dictionary<string, ICompatibilityReport> GetOverallCompatibility(
            ICollection<ICompatibilityReport> reports)
        {
            _logger.Information("CompatibilityService.GetOverallCompatibility() Building overall compatibility report...");

            // Create dictionary
            var res = new Dictionary<string, ICompatibilityReport>();
            // A later report of the same runtime type replaces an earlier one in the dictionary.
            foreach (var report in reports)
            {
                res[report.GetType().Name] = report;
            }

            _logger.Information("CompatibilityService.GetOverallCompatibility() Complete.");
            return res;
        }
        #endregion

        #region Input Devices
        private bool AreInputDevicesSameAsLastCheck()
        {
            // Short-circuits, so the default microphone is checked only when the headset matches.
            return IsHeadsetSame() && IsDefaultMicSame();
        }

        private bool IsHeadsetSame()
        {
            // A missing device and a missing cached value both become empty strings, so they
            // compare equal.
            var currentSelectInputDeviceName = _audioDeviceService.SelectedInputDevice?.Name ?? string.Empty;
            return currentSelectInputDeviceName == (_lastOverallCompatibilityReportDictionary?[nameof(HeadsetReport)]?.CurrentValue ?? string.Empty);
        }
        
        private bool IsDefaultMicSame()
        {
            // MS may have internal implementation that causes false negatives.
            // We can safely assume less compatibility in this edge case.
            _audioDiscoveryService.IsElrinexMicrophoneDefaultInputDevice(out _, out var isElrinexDefaultForMultimedia);
            // Only the multimedia-role flag is used; the first out value is discarded.
            if (!isElrinexDefaultForMultimedia)
            {
                // Compare Display Names in case default Port mismatches UI.
                return _lastOverallCompatibilityReportDictionary?[nameof(DefaultMicReport)].CurrentValue
                       == _audioDiscoveryService.GetDefaultInputDevice(Role.Multimedia)?.DisplayName;
            }

            // When the app's microphone is the multimedia default, the cached value must equal the
            // fixed virtual device name for the devices to count as unchanged.
            return _lastOverallCompatibilityReportDictionary?[nameof(DefaultMicReport)].CurrentValue == "Elrinex Virtual Audio";
        }
        #endregion
    }
}
