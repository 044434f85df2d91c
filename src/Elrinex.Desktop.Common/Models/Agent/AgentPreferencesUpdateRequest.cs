/*
 * Request body that changes one named agent preference for a login id, carrying a value of any
 * type, a reason and string metadata; only NewValue may be null.
 */
using System.Collections.Generic;

namespace Elrinex.Desktop.Common.Models.Agent
{
    public class AgentPreferencesUpdateRequest
    {
        public string LoginId { get; set; } = string.Empty;

        public string PreferenceName { get; set; } = string.Empty;

        public object? NewValue { get; set; }

        public string Reason { get; set; } = string.Empty;

        public Dictionary<string, string> Metadata { get; set; } = new Dictionary<string, string>();
    }
}
