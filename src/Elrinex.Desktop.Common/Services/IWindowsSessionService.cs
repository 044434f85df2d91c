
/*
 * Contract for a Windows session service with a single Start call.
 */
namespace Elrinex.Desktop.Common.Services
{
    public interface IWindowsSessionService
    {
        void Start();
    }
}
