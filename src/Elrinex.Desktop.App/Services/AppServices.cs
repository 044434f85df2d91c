/*
 * Declares the app's startup contracts. They cover creating a window together with an optional
 * view-model initializer, the named states of activation, bootstrapping, launching and checking
 * for installed products, and finishing installation provisioning.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using Elrinex.Desktop.App.ViewModels;
using Elrinex.Desktop.Common.Services;
using Serilog;

namespace Elrinex.Desktop.App.Services;

public interface IWindowFactory
{
    /// <summary>
    /// Callers may pass an action that receives the TViewModel instance; when omitted it is null.
    /// </summary>
    Window CreateWindow<TWindow, TViewModel>(Action<TViewModel> viewModelInitializer = null)
        where TWindow : Window where TViewModel : class;
}

/// <summary>
/// Named steps of the activation flow. IAgentActivationService.ChangeState takes one of these
/// values.
/// </summary>
public enum ActivationState
{
    Deactivated,
    DetermineActivationMechanism,
    CheckAndAllowOfflineActivationState,
    OfflineActivated,
    OnlineActivated,
    ErrorOnOnlineActivation,
    ErrorOnSingleSignOnActivation,
    ProductTypeMismatchException,
    DeactivatedNoRetry,
    WaitingOnUserInput,
    InitiateOfflineActivation,
    InitiateCachedContextActivation,
    ContinueActivateWithCachedContext,
    InitiateNewUserActivation,
    PerformSingleSignOnActivation,
    InitiateActivatedMachineFound,
    CheckIfActivatedOnOtherMachineForOnlineContext,
    CheckIfActivatedOnOtherMachineForCachedContext,
    ContinueOnActivatedMachineFound,
    CancelOnActivatedMachineFound
}

public interface IAppBootstrapperService
{
    void Initialize();
}

public interface IAppLaunchManagerService
{
    string CurrentApplication { get; }
    void TryHandleApplicationLaunchAndExit();
    bool Initialize(bool autoLaunch, bool isInstallerLaunch);
    bool IsApplicationInstalled(ProductType productType);
    bool IsAutoLaunched();
}

public interface IInstallationProvisioningManager
{
    Task CheckAndCompleteInstallationProvisioning();
}
