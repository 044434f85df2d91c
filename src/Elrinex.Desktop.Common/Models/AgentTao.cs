/*
 * Pairs each TaoType level with a fixed Value (0.75, 0.9, 1.0). The static properties build a new
 * instance on every access, and the enum serializes as its name.
 */
using System.Text.Json.Serialization;

namespace Elrinex.Desktop.Common.Models;

public class AgentTao
{
    public static AgentTao Tao0 => new AgentTao { Tao = TaoType.Tao0, Value = 0.75 };
    public static AgentTao Tao1 => new AgentTao { Tao = TaoType.Tao1, Value = 0.9 };
    public static AgentTao Tao2 => new AgentTao { Tao = TaoType.Tao2, Value = 1.0 };

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum TaoType
    {
        Tao0,
        Tao1,
        Tao2
    }

    public TaoType Tao { get; set; }

    public double Value { get; set; }
}
