/*
 * Tests that UpdateRunner.Execute refuses bad installers before running them. A missing path
 * raises FileNotFoundException. An existing file without the expected signature raises
 * InvalidDataException whose message mentions the signature.
 */
using Elrinex.Desktop.Common.Services.Impl;
using Elrinex.Desktop.Update.Common;
using Serilog;

namespace Elrinex.Tests.Update;

public class UpdateRunnerTests
{
    private readonly UpdateRunner _runner = new(new LoggerConfiguration().CreateLogger(), new UpdateSettings(), new ProcessFactory(), new NullTelemetryService());

    [Fact]
    public async Task Refuses_a_missing_installer()
    {
        var missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".msi");

        await Assert.ThrowsAsync<FileNotFoundException>(() => _runner.Execute(missing, runByScheduler: false));
    }

    [Fact]
    public async Task Refuses_an_installer_without_the_expected_signature()
    {
        var unsigned = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".msi");
        // Plain text in a .msi-named file exists on disk but carries no signature.
        await File.WriteAllTextAsync(unsigned, "not a signed installer");

        var error = await Assert.ThrowsAsync<InvalidDataException>(() => _runner.Execute(unsigned, runByScheduler: false));

        Assert.Contains("signature", error.Message);
        File.Delete(unsigned);
    }
}
