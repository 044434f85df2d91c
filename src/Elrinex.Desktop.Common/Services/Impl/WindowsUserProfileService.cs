/*
 * Works out how the current Windows user is signed in (AAD, AD, or local/workgroup) and the
 * matching tenant or domain name. The constructor calls InitializeUserProfile, which tries the
 * three checks in that order and stores the first success in static fields shared by all
 * instances; the properties read from those fields. The AAD check reads the Netapi32 join
 * information. The AD check asks the directory for the current domain and falls back to the
 * principal name from secur32. The local check reads the environment's domain name. Each check
 * first applies a guard based on the values already stored.
 */
using Serilog;
using System;
using System.DirectoryServices.ActiveDirectory;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

namespace Elrinex.Desktop.Common.Services.Impl
{
    /// <summary>
    /// Exposes the detected profile through three read-only properties. Only WinUsername is read
    /// live; the other two come from the static fields filled during construction.
    /// </summary>
    public class WindowsUserProfileService : IWindowsUserProfileService
    {
        private readonly ILogger _logger;

        /// <summary>
        /// Static, so every instance sees the name written by the most recent successful detection.
        /// The field stays empty until a check succeeds with a name.
        /// </summary>
        private static string _winDomainname = string.Empty;

        /// <summary>
        /// Stays Unknown when initialization throws before any check succeeds, or when every check
        /// returns false on first construction.
        /// </summary>
        private static UserProfileType _userProfileType = UserProfileType.Unknown;

        public string WinDomainname
        {
            get
            {
                // Turns a null field into an empty string, so callers never receive null.
                if (!string.IsNullOrEmpty(_winDomainname))
                    return _winDomainname;
                else
                    return string.Empty;
            }
        }

        public string WinUsername
        {
            get
            {
                // Read from the environment on each access rather than cached, unlike the other
                // two properties.
                return Environment.UserName;
            }
        }

        public UserProfileType WinUserProfileType
        {
            get
            {
                return _userProfileType;
            }
        }

        public WindowsUserProfileService(ILogger logger)
        {
            _logger = logger;
            // Detection runs synchronously inside the constructor. InitializeUserProfile catches
            // every exception, so construction completes even when detection fails, and the static
            // fields then keep their earlier values.
            InitializeUserProfile();
        }

        private void InitializeUserProfile()
        {
            try
            {
                // Order matters. An AAD success stops the chain before AD is tried. The local
                // check returns true unless its guard trips, so it acts as the fallback for
                // whatever the first two reject.
                if (IsUserAADJoinedCheck(out string aadTenantname))
                {
                    _userProfileType = UserProfileType.AAD;
                    _winDomainname = aadTenantname;
                }
                else if (IsUserADJoinedCheck(out string adDomainname))
                {
                    _userProfileType = UserProfileType.AD;
                    _winDomainname = adDomainname;
                }
                else if (IsUserLocalOrWorkgroupJoinedCheck(out string localWorkgroupDomainname))
                {
                    _userProfileType = UserProfileType.LocalOrWorkgroup;
                    _winDomainname = localWorkgroupDomainname;
                }

                // Logged whether or not a check succeeded, so on a first run where nothing matched
                // this line shows Unknown with an empty domain.
                _logger.Information($"WindowsUserProfileService.InitializeUserProfile(). User Type: {WinUserProfileType}. Domain Name: {WinDomainname}. Username: {WinUsername}");
            }
            catch (Exception ex)
            {
                _logger.Error("WindowsUserProfileService.InitializeUserProfile(). Failed Initializing user profiles types. Message: " + ex.Message + ". Callstack: " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Returns true with the tenant display name when the user is signed in through AAD. A
        /// native error, an exception, or a missing tenant each return false with an empty name.
        /// </summary>
        private bool IsUserAADJoinedCheck(out string tenantName)
        {
            tenantName = string.Empty;
            IntPtr ptrJoinInfo = IntPtr.Zero;

            // Prevents re-detection. On a second construction after the first one found
            // LocalOrWorkgroup with a name, this returns false without calling native code. After
            // an AAD or AD result, the check runs again.
            if (_userProfileType == UserProfileType.Unknown || _userProfileType == UserProfileType.LocalOrWorkgroup)
            {
                if (!string.IsNullOrEmpty(_winDomainname))
                {
                    _logger.Information("WindowsUserProfileService.IsUserAADJoinedCheck(). User is already initialized with domain " + _winDomainname + ", user profile type " + _userProfileType.ToString());
                    return false;
                }
            }

            try
            {
                // A null tenant id asks for the device's own join information. Zero means success,
                // and the native side then allocates the structure that the finally block
                // releases.
                int hResult = NativeMethods.NetGetAadJoinInformation(null, out ptrJoinInfo);

                if (hResult == 0)
                {
                    // Copies the native structure into managed memory, reading each field in
                    // declaration order.
                    NativeMethods.DSREG_JOIN_INFO joinInfo = Marshal.PtrToStructure<NativeMethods.DSREG_JOIN_INFO>(ptrJoinInfo);

                    //  For AD Users (i.e. User is signed-in to a AD managed device)
                    //  Native Call NetGetAadJoinInformation return JoinType being LOCAL_JOINED(1) and will not get TenantName from the joinInfo native call returned value.
                    //  However, the user profile type for AD users match the AD Domain Name
                    //  For AAD users (i.e. User is signed-in to a AAD managed device)
                    //  The user profile type for AAD users is different from the AAD Tenant Name
                    if (joinInfo.UserInfo != IntPtr.Zero)
                    {
                        NativeMethods.DSREG_USER_INFO userInfo = Marshal.PtrToStructure<NativeMethods.DSREG_USER_INFO>(joinInfo.UserInfo);
                        // Taken from the device join information. An empty display name makes the
                        // test further down return false.
                        tenantName = joinInfo.TenantDisplayName;
                    }
                    else if (!string.IsNullOrEmpty(joinInfo.TenantId))
                    {
                        using WindowsIdentity wi = WindowsIdentity.GetCurrent();
                        string username = wi.Name;
                        string[] parts = username.Split('\\');
                        string usernameDomain = parts[0];

                        // This branch returns true directly, so it reports AAD even when
                        // TenantDisplayName is empty, skipping the empty-name test further down.
                        if (string.Equals(usernameDomain, "AzureAD", StringComparison.OrdinalIgnoreCase))
                        {
                            tenantName = joinInfo.TenantDisplayName;
                            return true;
                        }
                    }
                    else
                    {
                        _logger.Information("WindowsUserProfileService.IsUserAADJoinedCheck(). User is not AAD joined.");
                        return false;
                    }

                    // Reached from the user-info branch, or from the tenant-id branch when the
                    // account prefix was not AzureAD. In the second case tenantName is still
                    // empty, so the result is false.
                    if (!string.IsNullOrEmpty(tenantName))
                    {
                        _logger.Information("WindowsUserProfileService.IsUserAADJoinedCheck(). User is AAD joined. Tenant name is " + tenantName);
                        return true;
                    }
                    else
                    {
                        _logger.Information("WindowsUserProfileService.IsUserAADJoinedCheck(). User is not AAD joined.");
                        return false;
                    }
                }
                else
                {
                    // A nonzero result is logged as the raw code and treated as not AAD joined.
                    _logger.Error($"WindowsUserProfileService.IsUserAADJoinedCheck NetGetAadJoinInformation() failed with {hResult}");
                    return false;
                }
            }
            catch (Exception ex)
            {
                _logger.Error("WindowsUserProfileService.IsUserAADJoinedCheck() Failed. Message: " + ex.Message + ". Callstack: " + ex.StackTrace);
                return false;
            }
            finally
            {
                // Runs on every exit path, including the early returns and the catch block, so the
                // native join information is released whenever it was allocated.
                if (ptrJoinInfo != IntPtr.Zero)
                {
                    NativeMethods.NetFreeAadJoinInformation(ptrJoinInfo);
                }
            }
        }

        /// <summary>
        /// Returns true with the AD domain name. The name comes first from the directory's current
        /// domain and, if that yields nothing, from the part of the user principal name after the
        /// @.
        /// </summary>
        private bool IsUserADJoinedCheck(out string domainName)
        {
            domainName = string.Empty;

            // Skips the lookup once a name is stored under AAD or LocalOrWorkgroup; a stored AD or
            // Unknown result lets the lookup run again.
            if (_userProfileType == UserProfileType.AAD || _userProfileType == UserProfileType.LocalOrWorkgroup)
            {
                if (!string.IsNullOrEmpty(_winDomainname))
                {
                    _logger.Information("WindowsUserProfileService.IsUserADJoinedCheck(). User is already initialized with domain " + _winDomainname + ", user profile type " + _userProfileType.ToString());
                    return false;
                }
            }

            try
            {
                // GetCurrentDomain throws ActiveDirectoryObjectNotFoundException when the user is
                // not in a domain context. Both catch blocks log at Information level and fall
                // through to the fallback below instead of returning.
                using var domain = Domain.GetCurrentDomain();
                domainName = domain.Name;

                if (!string.IsNullOrEmpty(domainName))
                {
                    _logger.Information("WindowsUserProfileService.IsUserADJoinedCheck(). User is AD joined. Domain name is " + domainName);
                    return true;
                }
                else
                {
                    _logger.Information("WindowsUserProfileService.IsUserADJoinedCheck(). User is not AD joined.");
                    return false;
                }
            }
            catch (ActiveDirectoryObjectNotFoundException ex)
            {
                _logger.Information("WindowsUserProfileService.IsUserADJoinedCheck() Failed. Message: " + ex.Message + ". Callstack: " + ex.StackTrace);
            }
            catch (Exception ex)
            {
                _logger.Information("WindowsUserProfileService.IsUserADJoinedCheck() Failed. Message: " + ex.Message + ". Callstack: " + ex.StackTrace);
            }

            // Runs whenever the directory lookup produced no name, whether it returned an empty
            // name or threw.
            if (string.IsNullOrEmpty(domainName))
            {
                string aduser = GetAdUserFromNativeGetUserNameEx();
                if (!string.IsNullOrEmpty(aduser))
                {
                    // Split it to domain name and username
                    string[] adUserList = aduser.Split('@');
                    if (adUserList.Length == 2)
                    {
                        domainName = adUserList[1];
                        return true;
                    }
                    else
                    {
                        _logger.Warning("WindowsUserProfileService.IsUserADJoinedCheck() invalid return value from GetUserNameEx");
                    }
                }
                else
                {
                    _logger.Warning("WindowsUserProfileService.IsUserADJoinedCheck() empty value returned from GetUserNameEx");
                }
            }

            // Every failed fallback ends here, reported as not AD joined.
            return false;
        }

        /// <summary>
        /// Succeeds whenever its guard does not trip, copying Environment.UserDomainName as the
        /// domain; this is the last link in the chain.
        /// </summary>
        private bool IsUserLocalOrWorkgroupJoinedCheck(out string envDomainName)
        {
            envDomainName = string.Empty;

            // Skips once a name is stored under AAD or Unknown. For example, take a second
            // construction after an AAD result whose own AAD check then fails. The AD guard and
            // this guard both trip, so no check succeeds and the earlier AAD values remain.
            if (_userProfileType == UserProfileType.AAD || _userProfileType == UserProfileType.Unknown)
            {
                if (!string.IsNullOrEmpty(_winDomainname))
                {
                    _logger.Information("WindowsUserProfileService.IsUserLocalOrWorkgroupJoinedCheck(). User is already initialized with domain " + _winDomainname + ", user profile type " + _userProfileType.ToString());
                    return false;
                }
            }

            // For a local or workgroup account this is the machine name, which the log line below
            // labels PC Name.
            envDomainName = Environment.UserDomainName;
            _logger.Information("WindowsUserProfileService.IsUserLocalOrWorkgroupJoinedCheck(). User is either Local or Workgroup. PC Name: " + envDomainName);
            return true;
        }

        /// <summary>
        /// Returns the user principal name from GetUserNameEx, or an empty string when the call
        /// fails or reports an empty name.
        /// </summary>
        private string GetAdUserFromNativeGetUserNameEx()
        {
            // Reserves room for 256 characters. The size argument passes this capacity in and
            // receives the written length back.
            StringBuilder sb = new StringBuilder(256);

            try
            {
                int size = sb.Capacity;
                // this is a native call to retrieve username with upn from LSASS which uses internal AD calls to get the upn
                if (NativeMethods.GetUserNameEx(NativeMethods.EXTENDED_NAME_FORMAT.NameUserPrincipal, sb, ref size))
                {
                    _logger.Information($"GetUserNameEx returned upn: {sb.ToString()}");
                    // A successful call with an empty buffer still means there is no principal
                    // name, so it is treated like a failure.
                    if (sb.Length == 0)
                    {
                        _logger.Warning("WindowsUserProfileService.GetAdUserFromNativeGetUserNameEx() Upn not retried, Not a ad user, returning false");
                        return string.Empty;
                    }
                }
                else
                {
                    // The last Win32 error is available here because the import declares
                    // SetLastError = true.
                    _logger.Information($"WindowsUserProfileService.GetAdUserFromNativeGetUserNameEx() Failed to get Upn, Not a ad user, returning false. Error code: {Marshal.GetLastWin32Error()}");
                    return string.Empty;
                }
            }
            catch (Exception ex)
            {
                _logger.Information($"WindowsUserProfileService.GetAdUserFromNativeGetUserNameEx() Failed to get Upn. Message: {ex.Message}. Callstack: {ex.StackTrace}");
            }

            // Reached on success, and also after a caught exception, in which case whatever the
            // builder holds is returned.
            return sb.ToString();
        }

        /// <summary>
        /// P/Invoke declarations. Field order and enum values must match the native definitions,
        /// because the structures are marshaled by position.
        /// </summary>
        private static class NativeMethods
        {
            [DllImport("Netapi32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "NetGetAadJoinInformation")]
            public static extern int NetGetAadJoinInformation([In, Optional] string pcszTenantId, out IntPtr ptrJoinInfo);

            [DllImport("Netapi32.dll", SetLastError = true, EntryPoint = "NetFreeAadJoinInformation")]
            public static extern int NetFreeAadJoinInformation(IntPtr ptrJoinInfo);

            [DllImport("secur32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "GetUserNameEx")]
            public static extern bool GetUserNameEx(EXTENDED_NAME_FORMAT nameFormat, StringBuilder userName, ref int userNameSize);

            /// <summary>
            /// The values mirror the native enumeration; only NameUserPrincipal is passed by this
            /// code.
            /// </summary>
            public enum EXTENDED_NAME_FORMAT
            {
                NameUnknown = 0,
                NameFullyQualifiedDN = 1,
                NameSamCompatible = 2,
                NameDisplay = 3,
                NameUserPrincipal = 8
            }

            /// <summary>
            /// Sequential layout with Unicode strings, so PtrToStructure reads each pointer field
            /// in declaration order. Reordering or removing a field shifts every later field,
            /// including UserInfo.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            public struct DSREG_JOIN_INFO
            {
                public DSRegJoinType JoinType;
                public IntPtr JoinCertificate;
                public string DeviceId;
                public string IdpDomain;
                public string TenantId;
                public string JoinUserEmail;
                public string TenantDisplayName;
                public string MdmEnrollmentUrl;
                public string MdmTermsOfUseUrl;
                public string MdmComplianceUrl;
                public string UserSettingSyncUrl;
                public IntPtr UserInfo;
            }

            /// <summary>
            /// Follows the same layout rules as the join information structure above.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            public struct DSREG_USER_INFO
            {
                public string UserEmail;
                public string TenantId;
                public string UserKeyId;
            }
        }
    }
}
