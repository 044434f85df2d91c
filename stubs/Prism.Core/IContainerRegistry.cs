// Stand-in for the Prism.Core package (not served by NuGet here): only the IContainerRegistry
// members that Elrinex.Packages.Desktop.Shared's ContainerRegistry calls. The caller hands in its registry.
namespace Prism.Ioc;

public interface IContainerRegistry
{
    IContainerRegistry Register(Type from, Type to);

    IContainerRegistry RegisterSingleton(Type from, Type to);

    IContainerRegistry RegisterScoped(Type from, Type to);
}
