using System.Reflection;
using Elrinex.Desktop.Common.Services;

namespace Elrinex.Desktop.Common.Helpers;

/// <summary>
/// Version and environment of the running product, read from the entry assembly: its version, and its
/// product attribute, which names the environment in parentheses, e.g. "Elrinex Noise Cancellation (dev) (nc)".
/// </summary>
public static class ProductVersionHelper
{
    /// <summary>
    /// Read once per process on first use; later calls return the cached value.
    /// </summary>
    private static readonly Lazy<ProductEnvironment> CurrentEnvironment = new(ReadProductEnvironment);

    public static Version GetAppVersion()
    {
        return Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0, 0, 0);
    }

    /// <summary>
    /// The environment named in the entry assembly's product attribute ("(uat)", "(staging)", "(dev)", "(pr)");
    /// Prod when none is named.
    /// </summary>
    public static ProductEnvironment GetProductEnvironment() => CurrentEnvironment.Value;

    private static ProductEnvironment ReadProductEnvironment()
    {
        // No entry assembly or no product attribute means Prod.
        var product = Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyProductAttribute>()?.Product;
        var environment = ProductEnvironment.Prod;
        if (string.IsNullOrEmpty(product))
        {
            return environment;
        }

        // A member matches only by its full lower-case name in parentheses, so "(nc)" matches only
        // a member named Nc; when several match, the one declared last wins.
        foreach (var value in Enum.GetValues<ProductEnvironment>())
        {
            if (product.Contains($"({value.ToString().ToLowerInvariant()})", StringComparison.OrdinalIgnoreCase))
            {
                environment = value;
            }
        }

        return environment;
    }
}
