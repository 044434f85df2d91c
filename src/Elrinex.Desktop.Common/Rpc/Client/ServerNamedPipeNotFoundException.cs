using System;

namespace Elrinex.Desktop.Common.Rpc.Client
{
    /// <summary>
    /// An exception thrown by <see cref="RpcClient.ConnectAsync"/> when the server's named pipe is not found before the connection timeout. 
    /// </summary>
    public class ServerNamedPipeNotFoundException : Exception
    {
        /// <summary>
        /// Instantiate this <see cref="Exception"/> when the server's named pipe is not found. 
        /// </summary>
        public ServerNamedPipeNotFoundException()
        {
            // do nothing
        }
    }
}
