/*
 * Checks installer hash validation against temporary files, and the single sign-on callback
 * hand-off between instances. The hash cases write abc to a fresh temp path. They expect a match
 * regardless of case and surrounding spaces, a failure when the first character differs, and a
 * failure for a missing file. The sign-on tests start servers on one helper and send a callback
 * from a second helper acting as a client.
 */
using Elrinex.Desktop.Common.Helpers;
using Elrinex.Desktop.Common.Services;

namespace Elrinex.Tests.Common;

public class InstallerAndSignOnTests
{
    private const string AbcSha256 = "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad";

    [Theory]
    [InlineData(true, AbcSha256, true)]
    [InlineData(true, " BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD ", true)]
    [InlineData(true, "ca7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", false)]
    [InlineData(false, AbcSha256, false)]
    public void IsHashValid_accepts_only_an_existing_file_of_the_expected_sha256(bool exists, string expected, bool valid)
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".exe");
        if (exists)
        {
            File.WriteAllText(path, "abc");
        }

        Assert.Equal(valid, InstallerValidator.IsHashValid(path, expected, Serilog.Core.Logger.None));
        File.Delete(path);
    }

    [Fact]
    public async Task SingleSignOn_callback_reaches_the_latest_waiting_instance()
    {
        var helper = new SingleSignOnCallbackHelper(Serilog.Core.Logger.None, ProductType.AT);
        const string callback = "elrinex://callback?code=abc&state=xyz";

        // Starting a second server completes the first with an empty string. The client's callback
        // then reaches only the second server.
        var replaced = helper.RunServer();
        var waiting = helper.RunServer();

        Assert.Equal(string.Empty, await replaced);
        Assert.True(await new SingleSignOnCallbackHelper(Serilog.Core.Logger.None, ProductType.AT).RunClient(callback));
        Assert.Equal(callback, await waiting);
    }

    [Fact]
    public async Task SingleSignOn_client_without_a_waiting_instance_fails()
    {
        var helper = new SingleSignOnCallbackHelper(Serilog.Core.Logger.None, ProductType.NC);

        Assert.False(await helper.RunClient("elrinex://callback?code=abc"));
    }
}
