namespace App.Tunnel;

/// <summary>The server status badge's state; setStatus gives each its colours.</summary>
internal enum Stage
{
    /// <summary>Stopped: grey.</summary>
    First,
    /// <summary>Working (checking, connecting, retrying): orange.</summary>
    Second,
    /// <summary>Connected: teal.</summary>
    Third,
    /// <summary>Warning: gold.</summary>
    Fourth,
    /// <summary>Error: red.</summary>
    Fifth
}
