/*
 * Registers classes from matching assemblies in the application directory with a Prism container.
 * A type with a ContainerRegistrationAttribute is registered as that attribute says, after the
 * Ignore and Configuration filters. Any other non-generic class is registered by convention when
 * it implements an interface named "I" plus its own name. RegisterType maps the lifetime to
 * Register, RegisterSingleton or RegisterScoped and records each registered type. DiscoverSettings
 * separately lists classes marked with SettingsAttribute.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Prism.Ioc;
using Elrinex.Packages.Desktop.Shared.IoC;

// ReSharper disable once CheckNamespace

namespace Elrinex.Packages.Desktop.Shared.Services.IoC;

public static class ContainerRegistry
{
    /// <summary>
    /// The list grows with each registration and is never cleared, so a second discovery pass adds
    /// the same types again.
    /// </summary>
    public static IList<Type> RegisteredTypes { get; } = new List<Type>();
    /// <summary>
    /// An attribute with a non-empty Configuration other than this value is skipped; for example,
    /// "Test" is skipped while this holds "Default".
    /// </summary>
    public static string Configuration { get; set; } = "Default";

    public static void DiscoverAndRegisterTypes(IContainerRegistry containerRegistry,
                                                string searchPattern = "Elrinex*.dll")
    {
        var types = TypeHelper.DiscoverTypes(searchPattern);

        foreach (var type in types)
        {
            try
            {
                // check for attribute first
                if (type.GetCustomAttribute(typeof(ContainerRegistrationAttribute)) is
                    ContainerRegistrationAttribute
                    attr)
                {
                    // Without an explicit interface, OrderService falls back to IOrderService, or
                    // to null if it has no such interface.
                    attr.InterfaceType ??= type.GetInterface($"I{type.Name}");

                    if (attr.Ignore) continue;
                    if (!string.IsNullOrEmpty(attr.Configuration) && attr.Configuration != Configuration) continue;
                    RegisterType(containerRegistry, type, attr);
                    continue;
                }

                // convention based
                if (type.IsGenericType) continue;

                var interfaceType = type.GetInterface($"I{type.Name}");
                if (interfaceType == null) continue;

                var newAttr = new ContainerRegistrationAttribute
                {
                    InterfaceType = interfaceType
                };

                RegisterType(containerRegistry, type, newAttr);
            }
            catch (System.Reflection.AmbiguousMatchException ambex)
            {
                Console.WriteLine(ambex.Message);
            }
        }
    }

    public static IList<Type> DiscoverSettings(string searchPattern = "Elrinex*.dll")
        => TypeHelper.DiscoverTypesWithAttribute(typeof(SettingsAttribute),
                                                 searchPattern).ToList();

    private static void RegisterType(IContainerRegistry containerRegistry,
                                     Type type,
                                     ContainerRegistrationAttribute attribute)
    {
        try
        {
            switch (attribute.Lifetime)
            {
                // Default and Transient both create a new instance per resolve.
                case ObjectLifetime.Default or ObjectLifetime.Transient:
                    containerRegistry.Register(attribute.InterfaceType, type);
                    break;

                case ObjectLifetime.Singleton:
                    containerRegistry.RegisterSingleton(attribute.InterfaceType, type);
                    break;

                case ObjectLifetime.Scoped:
                    containerRegistry.RegisterScoped(attribute.InterfaceType, type);
                    break;

                default:
                    throw new ArgumentOutOfRangeException(nameof(attribute));
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex);
            throw;
        }

        // Only types whose registration succeeded reach the list.
        RegisteredTypes.Add(type);
    }

}
