/*
 * Immutable positional telemetry record whose value equality compares the installer path and the
 * Version.
 */
using System;

namespace Elrinex.Desktop.Common.Models.Telemetry.ServiceEvents;

public sealed record ServiceUpdateInstallStartedEvent(string InstallerPath, Version UpdateSystemExePath);
