/*
 * Exception for a failed agent deactivation that carries only a message.
 */
using System;

namespace Elrinex.Desktop.Common.Models.Agent
{
    public class AgentDeactivateFailedException : Exception
    {
        public AgentDeactivateFailedException(string message) : base(message)
        {
            
        }
    }
}
