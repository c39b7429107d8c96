using System.Text.Json.Serialization;

namespace App.Tunnel;

/// <summary>The license server's answer to a session request: where the tunnel goes.</summary>
internal sealed class SessionResponse
{
    [JsonPropertyName("ok")] public bool Ok { get; set; }
    [JsonPropertyName("status")] public string Status { get; set; } = "";
    /// <summary>Tunnel server host.</summary>
    [JsonPropertyName("server")] public string Server { get; set; } = "";
    /// <summary>Public (remote) port of this session's tunnel.</summary>
    [JsonPropertyName("port")] public int Port { get; set; }
    /// <summary>Tunnel server's own port; 0 means the default 7000.</summary>
    [JsonPropertyName("bind_port")] public int BindPort { get; set; }
    /// <summary>The address the customer shares with the technician.</summary>
    [JsonPropertyName("endpoint")] public string Endpoint { get; set; } = "";
}
