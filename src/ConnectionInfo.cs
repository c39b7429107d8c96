/*
 * Holds one connection's IP address and start time, both fixed at initialization, plus a mutable
 * public scan counter.
 */
namespace App.Tunnel;

internal sealed class ConnectionInfo
{
    private readonly string _ipAddress = "";
    private readonly DateTime _since;

    public int scanCount;

    public string IpAddress
    {
        get => _ipAddress;
        init => _ipAddress = value;
    }

    public DateTime Since
    {
        get => _since;
        init => _since = value;
    }
}
