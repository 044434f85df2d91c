/*
 * Supplies the About page with read-only text: app, engine and model versions, the product
 * environment and a model description, all read once from injected services in the constructor.
 * Two commands answer user input: one opens a web page through the thread dispatcher and logs any
 * launch failure, the other sends a message through the messenger asking for the deactivation
 * page.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Elrinex.Desktop.App.Messages;
using Elrinex.Desktop.Common.Helpers;
using Elrinex.Desktop.Common.Services;
using Serilog;

namespace Elrinex.Desktop.App.ViewModels;

[ObservableRecipient]
public partial class AboutPageViewModel : ObservableObject
{
    private readonly ILogger _logger;
    private readonly IThreadDispatcher _threadDispatcher;
    private readonly string _algorithmDisplay;

    public AboutPageViewModel(
        ILogger logger,
        IModelService modelService,
        IMessenger messenger,
        IMachineInfoService machineInfoService,
        ICommonSettings commonSettings,
        IThreadDispatcher threadDispatcher)
    {
        Messenger = messenger;
        _logger = logger;
        _threadDispatcher = threadDispatcher;
        ModelVersions = new Dictionary<string, string>
        {
            { "1.24.0628.1", "1.2" }
        };

        // Maps an unlisted model version to itself, so the dictionary lookup below cannot throw
        // for a version the table lacks.
        if (!ModelVersions.ContainsKey(modelService.ModelVersion))
        {
            ModelVersions.Add(modelService.ModelVersion, modelService.ModelVersion);
        }

        // A null app version shows as empty text.
        _versionTxt = machineInfoService.AppVersion ?? "";
        _environment = commonSettings.ProductEnvironment.ToString();
        _engineVersion = machineInfoService.EngineVersion;
        _algorithmDisplay = modelService.AlgorithmDisplay;
        _modelInfo = "Elrinex " + _algorithmDisplay + " " + modelService.SpecializationDisplay;
        // Only for noise cancellation is the version remapped: "1.24.0628.1" shows as "1.2", and
        // any other version shows unchanged.
        _modelVersion = _algorithmDisplay == "Noise Cancellation"
            ? ModelVersions[modelService.ModelVersion]
            : modelService.ModelVersion;
    }

    public Dictionary<string, string> ModelVersions { get; }

    [ObservableProperty]
    private string _engineVersion;

    [ObservableProperty]
    private string _modelInfo;

    [ObservableProperty]
    private string _modelVersion;

    [ObservableProperty]
    private string _versionTxt;

    [ObservableProperty]
    private string _environment;

    [RelayCommand]
    private void Hyperlink()
    {
        _threadDispatcher.Post(() =>
        {
            try
            {
                // UseShellExecute lets the system open the address with its default handler
                // instead of treating it as an executable.
                Process.Start(new ProcessStartInfo("https://www.vendor.example/") { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, ex.Message);
            }
        });
    }

    [RelayCommand]
    private void DeactivateKey()
    {
        Messenger.Send(new ShowDeactivatePageMessage());
    }
}
