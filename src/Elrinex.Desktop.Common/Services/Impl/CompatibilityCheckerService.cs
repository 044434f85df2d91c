/*
 * Runs hardware and software compatibility checkers against a checklist and the current CPU
 * information, collecting one report per checker. Each checker type is registered with a factory.
 * One constructor takes explicit factories for the ten known checker types, and the other wraps
 * ready-made instances. A full run can cover every registered checker or a chosen subset of types.
 * A single-check call runs one checker against a supplied value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elrinex.Desktop.Common.Models.Compatibility;
using Elrinex.Desktop.Common.Models.Compatibility.Checkers;

namespace Elrinex.Desktop.Common.Services.Impl;

public class CompatibilityCheckerService: ICompatibilityCheckerService
{
    /// <summary>
    /// Keyed by the checker's concrete type; callers select checkers with these same Type keys.
    /// </summary>
    private readonly Dictionary<Type, Func<ICompatibilityChecker>> _testFactories;
    
    public CompatibilityCheckerService(
        Func<HeadsetChecker> headsetTestFactory,
        Func<DefaultMicChecker> defaultMicTestFactory,
        Func<OperatingSystemChecker> operatingSystemTestFactory,
        Func<CpuManufacturerAndModelChecker> cpuManufacturerAndModelTestFactory,
        Func<ClockSpeedChecker> clockSpeedTestFactory,
        Func<CpuCoresChecker> cpuCoresTestFactory,
        Func<CpuGenerationChecker> cpuGenerationTestFactory,
        Func<SystemMemoryChecker> systemMemoryTestFactory,
        Func<AudioProcessingAppChecker> audioProcessingAppTestFactory,
        Func<AudioSessionsAppChecker> audioSessionAppTestFactory)
    {
        _testFactories = new Dictionary<Type, Func<ICompatibilityChecker>>
        {
            { typeof(HeadsetChecker), headsetTestFactory },
            { typeof(DefaultMicChecker), defaultMicTestFactory },
            { typeof(OperatingSystemChecker), operatingSystemTestFactory },
            { typeof(CpuManufacturerAndModelChecker), cpuManufacturerAndModelTestFactory },
            { typeof(ClockSpeedChecker), clockSpeedTestFactory },
            { typeof(CpuCoresChecker), cpuCoresTestFactory },
            { typeof(CpuGenerationChecker), cpuGenerationTestFactory },
            { typeof(SystemMemoryChecker), systemMemoryTestFactory },
            { typeof(AudioProcessingAppChecker), audioProcessingAppTestFactory },
            { typeof(AudioSessionsAppChecker), audioSessionAppTestFactory }
        };
    }

    // The app hands over one instance of each checker (App.xaml.cs); each instance then stands as its own factory.
    public CompatibilityCheckerService(IEnumerable<ICompatibilityChecker> checkers)
    {
        // A checker's GetType is its concrete type, so two instances of the same type make
        // ToDictionary throw. Each factory returns the same shared instance on every call.
        _testFactories = checkers.ToDictionary(c => c.GetType(), c => (Func<ICompatibilityChecker>)(() => c));
    }

    public ICollection<ICompatibilityReport> PerformCompatibilityCheck(
        CompatibilityChecklist checklist,
        CompatibilityCpuInfo currentCpu,
        IEnumerable<Type> selectedCheckers = null)
    {
        var compatibilityReports = new List<ICompatibilityReport>();

        // Each selected type must be registered, or the indexer throws KeyNotFoundException.
        // Without a selection, every registered factory is used in dictionary order.
        var checkerCollection = selectedCheckers != null
            ? selectedCheckers.Select(f => _testFactories[f])
            : _testFactories.Values;
            
        // This is deferred, so each factory is invoked only as the loop reaches it. An exception
        // stops the run and discards the reports collected so far.
        var checkers = checkerCollection
                           .Select(f => f());
            
        foreach (var checker in checkers)
        {
                
            var report = checker.PerformCheck(checklist, currentCpu);
            compatibilityReports.Add(report);
        }
            
        return compatibilityReports;
    }
    
    public ICompatibilityReport PerformSingularCompatibilityCheck(
        CompatibilityChecklist checklist,
        Type checkerType,
        string value)
    {
        // An unknown type or a null factory yields null rather than throwing.
        if (_testFactories.TryGetValue(checkerType, out var checkerFactory) && checkerFactory != null)
        {
            var checker = checkerFactory();
            // No CPU information is passed; the check works from the supplied value instead.
            return checker.PerformCheck(checklist, null, value);
        }
        return null;
    }
}
