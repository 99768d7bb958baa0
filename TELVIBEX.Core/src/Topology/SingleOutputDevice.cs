/*
 * Per-layer input modes and output timing relative to marking; zero means disabled for both.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using TELVIBEX.Core.Shapes;

namespace TELVIBEX.Core.Topology;

public enum LayerInputMode
{
    Disabled = 0,
    Wait = 1,
    Match = 2
}

public enum LayerOutputTrigger
{
    Disabled = 0,
    BeforeMarking = 1,
    AfterMarking = 2
}
