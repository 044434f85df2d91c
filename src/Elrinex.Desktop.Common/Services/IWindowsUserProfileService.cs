/*
 * Exposes the Windows user name, domain name and profile type, which is one of AD, AAD, local or
 * workgroup, or unknown.
 */
namespace Elrinex.Desktop.Common.Services
{
    public enum UserProfileType
    {
        AD,
        AAD,
        LocalOrWorkgroup,
        Unknown,
    }

    public interface IWindowsUserProfileService
    {
        public string WinUsername { get; }
        public string WinDomainname { get; }
        public UserProfileType WinUserProfileType { get; }
    }
}
