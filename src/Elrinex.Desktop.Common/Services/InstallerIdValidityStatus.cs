/*
 * Three-state result of an installer id check: valid, invalid or unknown.
 */
namespace Elrinex.Desktop.Common.Services
{
    public enum InstallerIdValidityStatus
    {
        Valid,
        Invalid,
        Unknown
    }
}
