/*
 * Exception for an agent authorization failure that records whether the login had expired; that
 * flag defaults to false.
 */
using System;

namespace Elrinex.Desktop.Common.Models.Agent
{
    public class AgentAuthorizationException : Exception
    {
        public AgentAuthorizationException(string message, bool hasLoginExpired = false) : base(message)
        {
            HasLoginExpired = hasLoginExpired;
        }

        public bool HasLoginExpired { get; set; }
    }
}
