/*
 * Gathers the model path, app and engine versions, selected voice model details and environment
 * into an indented JSON string.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Elrinex.Desktop.Common.Helpers;
using Elrinex.Desktop.Common.Services.Impl;
using Serilog;

namespace Elrinex.Desktop.App.Helpers;

public static class VersionInfoProvider
{
    public static string GetVersionInfoAsJson(ILogger logger)
    {
        // Builds its own settings and service chain on each call instead of taking them as
        // parameters, so only the logger comes from the caller.
        var commonSettings = new CommonSettings();
        var converterEngine = new ConverterEngine();
        var modelLocationService = new ModelLocationService(logger, commonSettings, converterEngine);
        var modelService = new ModelService(commonSettings, modelLocationService);
        var voice = modelService.SelectedVoice;

        var obj = new JsonObject {
            ["modelPath"] = commonSettings.ModelsPath,
            ["productVersion"] = ProductVersionHelper.GetAppVersion().ToString(),
            ["engineFileVersion"] = MachineInfoService.GetEngineVersion(),
            ["modelVersion"] = voice.Version,
            ["modelSpecialization"] = voice.Specialization.ToString(),
            ["environment"] = commonSettings.ProductEnvironment.ToString()
        };
        // WriteIndented puts each property on its own line for reading by people.
        return obj.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }
}
