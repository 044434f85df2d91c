/*
 * Checks that ModelService picks the loaded voice that matches the settings' specialization and
 * gender, and reports an empty version when none matches. It also checks that the PHL
 * specialization and the algorithm are shown as the fixed display texts the test expects.
 */
using Elrinex.Desktop.Common.Models;
using Elrinex.Desktop.Common.Services;
using Elrinex.Desktop.Common.Services.Impl;

namespace Elrinex.Tests.Common;

public class CommonServicesTests
{
    [Theory]
    [InlineData(AgentGender.Male, "2.1")]
    [InlineData(AgentGender.Female, "")] // no loaded voice matches the settings
    public void ModelService_selects_the_voice_of_the_settings_or_an_empty_one_of_the_build(AgentGender gender, string version)
    {
        var settings = Stub<ICommonSettings>.Of(new()
        {
            ["get_Specialization"] = _ => VoiceProcessingSpecialization.PHL, ["get_AgentGender"] = _ => gender, ["get_AgentTao"] = _ => AgentTao.Tao0
        });
        var voice = new VoiceInfo { Specialization = VoiceProcessingSpecialization.PHL, Gender = AgentGender.Male, Version = "2.1" };
        // The only voice offered is male with version 2.1, so a female setting finds no match.
        var models = new ModelService(settings, Stub<IModelLocationService>.Of(new() { ["GetModelsForSpecialization"] = _ => new[] { voice } }));

        Assert.Equal((version, "(SEA)", "Accent Translation"), (models.ModelVersion, models.SpecializationDisplay, models.AlgorithmDisplay));
    }
}
