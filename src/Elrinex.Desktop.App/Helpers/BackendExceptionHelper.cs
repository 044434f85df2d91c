/*
 * Sorts backend response codes into two groups: the backend being unavailable, and a request
 * rejected by the backend for one of four reasons.
 */
using Elrinex.Desktop.Common.Models.Agent;

namespace Elrinex.Desktop.App.Helpers;

public static class BackendExceptionHelper
{
    public static bool IsBackendDown(ResponseCode r) =>
        r == ResponseCode.BackendDown;

    public static bool IsBackendError(ResponseCode r) =>
        r is ResponseCode.BadRequest or ResponseCode.InvalidArguments
            or ResponseCode.Forbidden or ResponseCode.NotAllowed;
}
