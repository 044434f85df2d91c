using Elrinex.Packages.Desktop.Shared;
using Elrinex.Packages.Desktop.Shared.Services;
using Elrinex.Packages.Desktop.Shared.Services.IoC;
using Prism.Ioc;

// IoC discovery: the library scans the Elrinex*.dll files beside the program and
// hands each registration to the caller's container registry.
var registry = new PrintingRegistry();
ContainerRegistry.DiscoverAndRegisterTypes(registry);
Console.WriteLine($"{ContainerRegistry.RegisteredTypes.Count} type(s) registered");

// Resources: copy an embedded resource of this program to a file and read it back.
var file = ResourceExtractor.ExtractToFile("welcome.txt");
Console.WriteLine($"extracted {file}: {File.ReadAllText(file).Trim()}");

// Logging: console and a rolling file under LOGS_DIR_PATH.
new Logger().LogInformation("example finished");

internal class PrintingRegistry : IContainerRegistry
{
    public IContainerRegistry Register(Type from, Type to) => Print("transient", from, to);

    public IContainerRegistry RegisterSingleton(Type from, Type to) => Print("singleton", from, to);

    public IContainerRegistry RegisterScoped(Type from, Type to) => Print("scoped", from, to);

    private IContainerRegistry Print(string lifetime, Type from, Type to)
    {
        Console.WriteLine($"{lifetime}: {from.FullName} -> {to.FullName}");
        return this;
    }
}
