namespace Elrinex.Desktop.Common.Helpers;

/// <summary>
/// The <c>api-version</c> query value of a backend call, asked by the name of the method that makes it; every call is on the default version.
/// </summary>
public static class ApiVersionHelper
{
    private const string DefaultApiVersion = "1.0";

    public static string GetApiVersion(this string methodName)
    {
        // methodName is ignored, so every caller gets "1.0".
        return DefaultApiVersion;
    }
}
