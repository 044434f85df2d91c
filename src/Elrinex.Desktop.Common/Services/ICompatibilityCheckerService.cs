/*
 * Declares running compatibility checkers against a checklist, either for a set of checker types
 * or for one checker with a given value.
 */
using Elrinex.Desktop.Common.Models.Compatibility;
using System;
using System.Collections.Generic;

namespace Elrinex.Desktop.Common.Services
{
    public interface ICompatibilityCheckerService
    {
        /// <summary>
        /// selectedCheckers defaults to null, so callers may omit it.
        /// </summary>
        ICollection<ICompatibilityReport> PerformCompatibilityCheck(CompatibilityChecklist checklist, CompatibilityCpuInfo currentCpu, IEnumerable<Type> selectedCheckers = null);

        ICompatibilityReport PerformSingularCompatibilityCheck(CompatibilityChecklist checklist, Type checkerType, string value);
    }
}
