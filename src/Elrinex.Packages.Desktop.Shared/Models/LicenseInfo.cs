using System;

namespace Elrinex.Packages.Desktop.Shared.Models;

/// <summary>
/// Holder for application license information
/// </summary>
public class LicenseInfo : Interfaces.ICloneable<LicenseInfo>
{
    /// <summary>
    /// license Id of the application, which is also RequestId in AppInfo
    /// </summary>
    public string Id { get; init; } = string.Empty;

    /// <summary>
    /// maximum number of activations (devices)
    /// </summary>
    public int MaxActivations { get; init; }

    /// <summary>
    /// remaining activations (devices)
    /// </summary>
    public int RemainingActivations { get; init; }

    /// <summary>
    /// device id is a combination of motherboard SN and other system value
    /// </summary>
    public string DeviceId { get; init; } = string.Empty;

    /// <summary>
    /// the name of the customer who the license is for
    /// </summary>
    public string CustomerName { get; init; } = string.Empty;

    /// <summary>
    /// the id of the customer
    /// </summary>
    public string CustomerId { get; init; } = string.Empty;

    /// <summary>
    /// the name of the computer which device id belongs to
    /// </summary>
    public string MachineName { get; set; } = string.Empty;

    /// <summary>
    /// the name of the product to which the application belongs
    /// </summary>
    public string Product { get; set; } = string.Empty;

    /// <summary>
    /// license's start date
    /// </summary>
    public DateTime LicenseValidFrom { get; init; }

    /// <summary>
    /// license's last date of use
    /// </summary>
    public DateTime LicenseValidTo { get; init; }

    /// <summary>
    /// the date the license was activated
    /// </summary>
    public DateTime LicenseActivatedOn { get; init; }

    /// <summary>
    /// flag trial license
    /// </summary>
    public bool IsTrial { get; set; }

    /// <summary>
    /// Shallow copy, but every field is a string, number, bool or DateTime, so the copy shares no
    /// mutable state. Changing the settable MachineName, Product or IsTrial on it leaves the
    /// original untouched.
    /// </summary>
    public LicenseInfo Clone()
    {
        return (LicenseInfo)MemberwiseClone();
    }
}
