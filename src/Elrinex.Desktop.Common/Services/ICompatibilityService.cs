/*
 * Contract for compatibility checks, with their checklist, CPU and agent data. Initialize is a
 * separate async step whose completion IsInitializeComplete reports. Run takes a nullable flag
 * that defaults to false and optional check types, and RunSingle checks one type against one
 * value.
 */
using System.Threading.Tasks;
using Elrinex.Desktop.Common.Models.Agent;
using Elrinex.Desktop.Common.Models.Compatibility;
using System;
using System.Collections.Generic;

namespace Elrinex.Desktop.Common.Services
{
    public interface ICompatibilityService
    {
        bool OfflineActivated { get; set; }
        bool IsInitializeComplete { get; }

        public CompatibilityChecklist CompatibilityChecklist { get; }
        public CompatibilityCpuInfo CurrentCpu { get; }
        public AgentInfo CurrentAgent { get; set; }
        System.Threading.Tasks.Task Initialize();
        System.Threading.Tasks.Task Run(bool? isAutomatedCheck = false, IEnumerable<Type> types = null);
        System.Threading.Tasks.Task<ICompatibilityReport> RunSingle(Type type, string value);
        void Shutdown();
    }
}
