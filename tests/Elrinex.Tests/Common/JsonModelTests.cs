using System.Text.Json;
using Elrinex.Desktop.Common.Helpers;
using Elrinex.Desktop.Common.Models.Agent;
using Elrinex.Desktop.Common.Models.Authorization;
using Elrinex.Desktop.Common.Models.Installer;

namespace Elrinex.Tests.Common;

public class JsonModelTests
{
    // Backend responses are read with Crypto.SerializerOptions (RestApiClientBase.RequestAsync); each converter reads a
    // name case-insensitively, anything else (empty, unknown, null) as the enum's unknown member, and writes the name.
    [Theory]
    [InlineData(typeof(InstallerIdValidationResponse), "activationMechanism", "\"oktasso\"", "OktaSSO")]
    [InlineData(typeof(AgentAutoAuthenticateResponse), "modelType", "null", "Unknown")]
    [InlineData(typeof(Auth0UserMetadata), "elrinexUserType", "\"\"", "None")]
    public void Backend_models_read_their_enum_by_name_and_write_it_back(Type model, string property, string value, string expected)
    {
        // Builds a one-property object, e.g. {"activationMechanism":"oktasso"}.
        var read = JsonSerializer.Deserialize($"{{\"{property}\":{value}}}", model, Crypto.SerializerOptions);
        var written = JsonSerializer.Serialize(read, model, Crypto.SerializerOptions);
        // Reading the written JSON and writing it again must give the same text, so every name the
        // converter writes is one it also reads.
        var again = JsonSerializer.Deserialize(written, model, Crypto.SerializerOptions);

        Assert.Contains($"\"{property}\":\"{expected}\"", written);
        Assert.Equal(written, JsonSerializer.Serialize(again, model, Crypto.SerializerOptions));
    }
}
