/*
 * Backend result codes, each with a user-facing message in a Description attribute.
 */
using System.ComponentModel;

namespace Elrinex.Desktop.Common.Models.Agent
{
    /// <summary>
    /// Backend result of a request, derived from the HTTP status code.
    /// </summary>
    public enum ResponseCode
    {
        /// <summary>
        /// Success is the first member, so it is also the value of any ResponseCode left unset.
        /// </summary>
        [Description("Success")]
        Success,

        [Description("The server is unavailable, please try again later")]
        BackendDown,

        [Description("The request was invalid")]
        BadRequest,

        [Description("Authorization is required")]
        Unauthorized,

        [Description("Access is forbidden")]
        Forbidden,

        [Description("Not found")]
        NotFound,

        [Description("The operation is not allowed")]
        NotAllowed,

        [Description("Invalid arguments")]
        InvalidArguments
    }
}
