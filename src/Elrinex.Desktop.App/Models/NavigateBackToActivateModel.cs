/*
 * Record with two init-only flags that default to false; both constructors give the same defaults.
 */
namespace Elrinex.Desktop.App.Models
{
    public sealed record NavigateBackToActivateModel
    {
        public bool ClearAllFields { get; init; }

        public bool WasCancelledOnMachineFound { get; init; }

        public NavigateBackToActivateModel(bool clearAllFields = false, bool wasCancelledOnMachineFound = false)
        {
            ClearAllFields = clearAllFields;
            WasCancelledOnMachineFound = wasCancelledOnMachineFound;
        }

        /// <summary>
        /// Gives reflection-based creators such as Activator.CreateInstance a real parameterless
        /// constructor, which optional parameters alone do not supply; it sets both flags to false.
        /// </summary>
        public NavigateBackToActivateModel() : this(false, false)
        {
        }
    }
}
