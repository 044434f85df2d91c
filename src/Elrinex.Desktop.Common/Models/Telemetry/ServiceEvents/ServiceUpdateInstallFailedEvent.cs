/*
 * Immutable telemetry record pairing an installer path and error text with a System.Version value.
 */
using System;

namespace Elrinex.Desktop.Common.Models.Telemetry.ServiceEvents;

public sealed record ServiceUpdateInstallFailedEvent(
    string InstallerPath,
    Version UpdateSystemExePath,
    string ErrorMessage
);
