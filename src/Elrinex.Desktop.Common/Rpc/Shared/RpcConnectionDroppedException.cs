/*
 * Wraps an ObjectDisposedException as the inner exception under a fixed message.
 */
using System;

namespace Elrinex.Desktop.Common.Rpc.Shared
{
    public class RpcConnectionDroppedException : Exception
    {
        public RpcConnectionDroppedException(ObjectDisposedException ex) : base("RPC Connection Dropped", ex)
        {

        }
    }
}
