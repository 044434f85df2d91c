using Elrinex.Desktop.Common.Helpers;
using Elrinex.Desktop.Common.Services;

namespace Elrinex.Desktop.Common.Models.Activation
{
    public class ActivationMechanismConverter() : EnumNameConverter<ActivationMechanism>(ActivationMechanism.Unknown);
}
