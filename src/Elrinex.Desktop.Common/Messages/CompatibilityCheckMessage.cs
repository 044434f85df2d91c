/*
 * Carries compatibility reports grouped by CompatibilityState; record equality compares the
 * dictionary by reference, not by its contents.
 */
using Elrinex.Desktop.Common.Models.Compatibility;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Elrinex.Desktop.Common.Messages;
public sealed record CompatibilityCheckMessage(Dictionary<CompatibilityState, Collection<ICompatibilityReport>> Reports);
