/*
 * Tests four parts of the shared library. GenericApiClient is tested against a LocalHttpServer
 * that routes by path: the licence lookup gets 404, GET items gets a list, and POST items gets
 * 400. ResourceExtractor is tested against a text file embedded in this test assembly.
 * ContainerRegistry discovery is tested by passing it a RecordingRegistry that notes each
 * registration with its lifetime. Reflection path lookup is tested on the nested Holder. The
 * nested service types exist as inputs for discovery.
 */
using System.Data;
using System.Reflection;
using Elrinex.Packages.Desktop.Shared;
using Elrinex.Packages.Desktop.Shared.Interfaces;
using Elrinex.Packages.Desktop.Shared.IoC;
using Elrinex.Packages.Desktop.Shared.Services;
using Elrinex.Packages.Desktop.Shared.Services.AppSettings;
using Elrinex.Packages.Desktop.Shared.Services.IoC;
using Prism.Ioc;

namespace Elrinex.Tests.Shared;

public class SharedLibraryTests
{
    [Fact]
    public async Task GenericApiClient_asks_for_the_licence_then_gets_and_posts_json()
    {
        // The licence lookup stays in force: this server has no licence to give, so it refuses it.
        using var server = new LocalHttpServer((request, body) => request.Url!.AbsolutePath switch
        {
            var p when p.StartsWith("/Api/Licensing/Details/") => (404, "{}"),
            "/api/items" when request.HttpMethod == "GET" => (200, "[\"a\",\"b\"]"),
            "/api/items" => (400, "{\"Message\":\"name is required\"}"),
            _ => (404, "{}")
        });
        var client = new GenericApiClient(server.BaseUrl);

        var items = await client.GetAsync<string[]>("api/items");
        // The 400 reply's Message field comes back as the DataException message, checked below.
        var error = await Assert.ThrowsAsync<DataException>(() => client.PostAsync<object, string>("api/items", new { }));

        Assert.Equal(new[] { "a", "b" }, items);
        Assert.Equal("name is required", error.Message);
        // The licence lookup is the first request the client sends, before the item calls.
        Assert.StartsWith("/Api/Licensing/Details/", server.Requests[0].Path);
        // With the licence refused, none of the recorded requests carries an Authorization header.
        Assert.All(server.Requests, r => Assert.Null(r.Headers["Authorization"]));
    }

    [Fact]
    public void ResourceExtractor_reads_and_writes_an_embedded_resource()
    {
        var asm = typeof(SharedLibraryTests).Assembly;
        var target = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");

        var text = ResourceExtractor.ExtractAsString(asm, "resource.txt");
        var path = ResourceExtractor.ExtractToFile(asm, "resource.txt", target);

        // The embedded text ends with a newline, and the written file holds exactly the same text.
        Assert.Equal("embedded test resource\n", text);
        Assert.Equal(target, path);
        Assert.Equal(text, File.ReadAllText(target));
        // Assert.Throws needs the exact type, so a missing name must raise a plain Exception, not
        // a subclass.
        Assert.Throws<Exception>(() => ResourceExtractor.ExtractAsString(asm, "missing.txt"));
        File.Delete(target);
    }

    [Fact]
    public void ContainerRegistry_registers_attributed_and_conventional_types_with_the_callers_registry()
    {
        var registry = new RecordingRegistry();

        ContainerRegistry.DiscoverAndRegisterTypes(registry);

        Assert.Contains(("singleton", typeof(IAppSettings), typeof(AppSettings)), registry.Calls);
        Assert.Contains(("transient", typeof(ILogger), typeof(Logger)), registry.Calls);
        // An attribute that sets only Lifetime is still picked up, under the singleton lifetime.
        Assert.Contains(("singleton", typeof(IUnconfiguredService), typeof(UnconfiguredService)), registry.Calls);
        // Ignore = true keeps IgnoredService out even though it names the Default configuration.
        Assert.DoesNotContain(registry.Calls, c => c.To == typeof(IgnoredService));
    }

    public interface IUnconfiguredService;

    [ContainerRegistration(Lifetime = ObjectLifetime.Singleton)]
    public class UnconfiguredService : IUnconfiguredService;

    public interface IIgnoredService;

    [ContainerRegistration(Configuration = "Default", Ignore = true)]
    public class IgnoredService : IIgnoredService;

    [Fact]
    public void Reflection_follows_property_paths_and_indexers()
    {
        var holder = new Holder { Items = new List<Holder> { new() { Name = "first" }, new() { Name = "second" } } };

        // "Items[1]" indexes the list from zero, so it reaches the second Holder, whose Name is
        // "second".
        Assert.Equal("second", Reflection.GetPropertyValue(holder, "Items[1].Name"));
        // An unknown property anywhere in the path yields null instead of throwing.
        Assert.Null(Reflection.GetPropertyValue(holder, "Missing.Name"));
    }

    public class Holder
    {
        public string Name { get; set; } = string.Empty;

        public List<Holder> Items { get; set; } = new();
    }

    /// <summary>
    /// Each registration method appends its lifetime tag with the type pair and returns the
    /// registry, so calls can chain.
    /// </summary>
    private sealed class RecordingRegistry : IContainerRegistry
    {
        public List<(string Lifetime, Type From, Type To)> Calls { get; } = new();

        public IContainerRegistry Register(Type from, Type to) => Add("transient", from, to);

        public IContainerRegistry RegisterSingleton(Type from, Type to) => Add("singleton", from, to);

        public IContainerRegistry RegisterScoped(Type from, Type to) => Add("scoped", from, to);

        private IContainerRegistry Add(string lifetime, Type from, Type to)
        {
            Calls.Add((lifetime, from, to));
            return this;
        }
    }
}
