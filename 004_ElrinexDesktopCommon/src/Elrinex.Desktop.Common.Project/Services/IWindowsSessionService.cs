using Elrinex.Desktop.Common.Models.RegistryService;

namespace Elrinex.Desktop.Common.Services
{
    public interface IWindowsSessionService
    {
        void Start();
    }
}
