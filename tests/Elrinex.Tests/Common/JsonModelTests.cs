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
    [InlineData(typeof(InstallerIdValidationResponse), "activationMechanism", "\"Saml\"", "Unknown")]
    [InlineData(typeof(AgentAutoAuthenticateResponse), "modelType", "\"nc\"", "NC")]
    [InlineData(typeof(AgentAutoAuthenticateResponse), "modelType", "null", "Unknown")]
    [InlineData(typeof(Auth0UserMetadata), "elrinexUserType", "\"customerAdmin\"", "CustomerAdmin")]
    [InlineData(typeof(Auth0UserMetadata), "elrinexUserType", "\"\"", "None")]
    public void Backend_models_read_their_enum_by_name_and_write_it_back(Type model, string property, string value, string expected)
    {
        var read = JsonSerializer.Deserialize($"{{\"{property}\":{value}}}", model, Crypto.SerializerOptions);
        var written = JsonSerializer.Serialize(read, model, Crypto.SerializerOptions);
        var again = JsonSerializer.Deserialize(written, model, Crypto.SerializerOptions);

        Assert.Contains($"\"{property}\":\"{expected}\"", written);
        Assert.Equal(written, JsonSerializer.Serialize(again, model, Crypto.SerializerOptions));
    }

    [Fact]
    public void SerializeInOrder_orders_properties_by_ordinal_name_at_every_level_and_keeps_array_order()
    {
        var value = new
        {
            Zeta = new[] { 3, 1, 2 },
            Alpha = new { Yb = "y", Xa = new[] { new { B = 2, A = 1 } } },
            Keys = new Dictionary<string, int> { ["a"] = 1, ["Z"] = 2 } // dictionary keys keep their case
        };

        Assert.Equal("{\"alpha\":{\"xa\":[{\"a\":1,\"b\":2}],\"yb\":\"y\"},\"keys\":{\"Z\":2,\"a\":1},\"zeta\":[3,1,2]}",
            Crypto.SerializeInOrder(value));
    }
}
