/*
 * Collects an agent's state for callers: disabled flag, action outcome, a status code that starts
 * as BackendDown until set, agent details, app configuration, product type, last machine and
 * login/session flags.
 */
using Elrinex.Desktop.Common.Services;

namespace Elrinex.Desktop.Common.Models.Agent
{
    public class AgentStatus
    {
        public bool IsDisabled { get; set; }

        public bool ActionResult { get; set; }

        public ResponseCode StatusCode { get; set; } = ResponseCode.BackendDown; 

        public AgentInfo Agent { get; set; }

        public AppConfig AppConfig { get; set; } = new AppConfig();

        public ProductType ProductType {get;set;} = ProductType.Unknown;

        public string LastMachineUsed {get;set;}

        public bool IsLoggedIn { get; set; }

        public bool IsSessionCheck { get; set; }
    }
}
