/*
 * Serializable settings that tie laser alarm status bits to an output port: which status flags
 * trigger (all four are on by default), an integer action mode, and the port role that receives
 * the signal.
 */
using TELVIBEX.Common.Serialization;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window;

/// <summary>与激光报警状态位对应的端口配置。</summary>
[SerializeType]
public sealed class LaserAlarmEntry
{
    [SerializeMember] public bool Enabled { get; set; }
    [SerializeMember] public string Name { get; set; } = Tr.T("Port_Alarm_DefaultName");
    [SerializeMember] public bool Status11 { get; set; } = true;
    [SerializeMember] public bool Status12 { get; set; } = true;
    [SerializeMember] public bool Status16 { get; set; } = true;
    [SerializeMember] public bool Status21 { get; set; } = true;
    [SerializeMember] public int ActionMode { get; set; } = 0;
    [SerializeMember] public PortRole Output { get; set; } = new PortRole();
}

[SerializeType]
public class PortRole
{
    /// <summary>
    /// Null means no port is assigned, which is the state of a freshly created PortRole.
    /// </summary>
    [SerializeMember] public int? PortIndex { get; set; }

    [SerializeMember] public bool ActiveHigh { get; set; } = true;
}

[SerializeType]
public sealed class PulsedPortRole : PortRole
{
    [SerializeMember] public int PulseWidthMs { get; set; } = 1;
}
