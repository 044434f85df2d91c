/*
 * Turns compatibility check results into page state. Each CompatibilityCheckMessage is applied on
 * the UI dispatcher: its reports fill the incompatible and critical lists, each grid's visibility
 * follows whether its list has items, and the overall state is broadcast as
 * CompatibilityStateChangedMessage. The constructor subscribes through RegisterAll, which covers
 * every IRecipient interface the class implements. Failures while applying a message are logged,
 * and the busy indicator is cleared either way.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using Elrinex.Desktop.Common.Helpers;
using Elrinex.Desktop.Common.Messages;
using Elrinex.Desktop.Common.Models.Compatibility;
using Elrinex.Desktop.Common.Services;

namespace Elrinex.Desktop.App.ViewModels;

[ObservableRecipient]
public partial class CompatibilityPageViewModel : ObservableObject, IRecipient<CompatibilityCheckMessage>
{
    private readonly Serilog.ILogger _logger;
    private readonly IThreadDispatcher _threadDispatcher;
    private readonly IDispatcher _uiDispatcher;
    private readonly ICompatibilityService _compatibilityService;

    [ObservableProperty]
    private bool _isBusyIndicatorVisible = false;

    /// <summary>
    /// Both grids start visible and only reflect the lists once the first message has been applied.
    /// </summary>
    [ObservableProperty]
    private bool _isCriticalIncompatibleGridVisible = true;

    [ObservableProperty]
    private bool _isIncompatibleGridVisible = true;

    [ObservableProperty]
    private ObservableCollection<ICompatibilityReport> _incompatibleItems = [];

    [ObservableProperty]
    private ObservableCollection<ICompatibilityReport> _criticalIncompatibleItems = [];

    public CompatibilityPageViewModel(Serilog.ILogger logger,
        IThreadDispatcher threadDispatcher,
        IDispatcher dispatcher,
        ICompatibilityService compatibilityService,
        IMessenger messenger)
    {
        // Messenger must be assigned before RegisterAll, since registration goes through it.
        Messenger = messenger;
        _logger = logger;
        _threadDispatcher = threadDispatcher;
        _uiDispatcher = dispatcher;
        _compatibilityService = compatibilityService;
        Messenger.RegisterAll(this);
    }

    public void Receive(CompatibilityCheckMessage message)
    {
        // The work is posted to the UI dispatcher because it replaces bound collections and
        // properties. Receive returns before that work runs.
        _uiDispatcher.BeginInvoke(() =>
        {
            try
            {
                IsBusyIndicatorVisible = true;
                CompatibilityState compatibilityState;
                var reports = message.Reports;
                if (reports.Count > 0)
                {
                    // Only keys present in the message replace a list. A state missing from the
                    // message keeps the items from an earlier message, and other keys such as
                    // Compatible are ignored.
                    foreach (KeyValuePair<CompatibilityState, Collection<ICompatibilityReport>> kvp in reports)
                    {
                        if (kvp.Key == CompatibilityState.Incompatible)
                        {
                            IncompatibleItems = new ObservableCollection<ICompatibilityReport>(kvp.Value);
                        }
                        else if (kvp.Key == CompatibilityState.CriticalIncompatible)
                        {
                            CriticalIncompatibleItems = new ObservableCollection<ICompatibilityReport>(kvp.Value);
                        }
                    }
                }

                // Critical outranks plain incompatibility. With 1 critical and 3 incompatible
                // items the state is CriticalIncompatible, while both grids still show.
                compatibilityState = CompatibilityState.Compatible;
                if (CriticalIncompatibleItems.Count > 0)
                {
                    compatibilityState = CompatibilityState.CriticalIncompatible;
                }
                else if (IncompatibleItems.Count > 0)
                {
                    compatibilityState = CompatibilityState.Incompatible;
                }

                IsCriticalIncompatibleGridVisible = CriticalIncompatibleItems.Count > 0;
                IsIncompatibleGridVisible = IncompatibleItems.Count > 0;
                Messenger.Send(new CompatibilityStateChangedMessage(compatibilityState));
            }
            catch (Exception ex)
            {
                // The log entry names the message type rather than the method.
                _logger.Error(ex, $"{nameof(CompatibilityPageViewModel)}.{nameof(CompatibilityCheckMessage)}()");
            }
            finally
            {
                IsBusyIndicatorVisible = false;
            }
        });
    }
}
