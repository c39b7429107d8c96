namespace Soltadex.UsbShare;

/// <summary>An address the gate lets in without asking.</summary>
internal sealed class AllowedIp
{
    public string Ip { get; set; } = "";
    public string Name { get; set; } = "";
}
