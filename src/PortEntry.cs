namespace Soltadex.UsbShare;

/// <summary>A local port the customer's USB sharing program listens on.</summary>
internal sealed class PortEntry
{
    public string Name { get; set; } = "";
    public int Port { get; set; }

    // What the port list shows.
    public override string ToString() => Name.Length > 0 ? Name + " (" + Port + ")" : Port.ToString();
}
