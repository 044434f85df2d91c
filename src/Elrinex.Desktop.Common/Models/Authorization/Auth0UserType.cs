namespace Elrinex.Desktop.Common.Models.Authorization
{
    /// <summary>
    /// User type in the identity provider's Elrinex metadata.
    /// </summary>
    public enum Auth0UserType
    {
        /// <summary>
        /// None is 0, the value of an unset field of this type.
        /// </summary>
        None,
        Agent,
        Avatar,
        CustomerAdmin,
        CustomerSupervisor
    }
}
