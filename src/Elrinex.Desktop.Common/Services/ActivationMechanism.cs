namespace Elrinex.Desktop.Common.Services
{
    /// <summary>
    /// How the agent is activated. Stored by name (registry, provisioning file, user context)
    /// and parsed back case-insensitively.
    /// </summary>
    public enum ActivationMechanism
    {
        /// <summary>Not known / nothing stored.</summary>
        Unknown,

        /// <summary>Workspace key and user id typed by the agent.</summary>
        UserKey,

        /// <summary>Automatic activation with the Windows user.</summary>
        AutoUser,

        /// <summary>Single sign-on through the identity provider.</summary>
        OktaSSO
    }
}
