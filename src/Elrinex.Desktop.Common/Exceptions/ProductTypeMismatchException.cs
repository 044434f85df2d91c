namespace Elrinex.Desktop.Common.Exceptions;

/// <summary>
/// The product type of the activated user does not match the installed product.
/// </summary>
public class ProductTypeMismatchException : Exception
{
    /// <summary>
    /// Only the message text is carried; there is no inner exception.
    /// </summary>
    public ProductTypeMismatchException(string message) : base(message)
    {
    }
}
