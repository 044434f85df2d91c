/*
 * Marks classes for DiscoverSettings; derived classes do not inherit the mark.
 */
using System;

// ReSharper disable once CheckNamespace

namespace Elrinex.Packages.Desktop.Shared.Services.IoC;

[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class SettingsAttribute : Attribute
{
    public string? Section { get; set; }
}
