namespace EvdeNia.Setup;

/// <summary>The host's own settings: its version and the port its agent listens on.</summary>
internal sealed class HostJson(string Version, int AgentPort = 5180)
{
    /// <summary>
    /// Initialised from the constructor parameter so System.Text.Json can bind it on
    /// deserialization.
    /// </summary>
    public string Version { get; init; } = Version;

    /// <summary>
    /// Keeps 5180 when the JSON omits agentPort.
    /// </summary>
    public int AgentPort { get; init; } = AgentPort;
}
