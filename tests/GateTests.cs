/*
 * Runs a UsbTunnelGate in front of a shared echo server and sends connections that open with a
 * PROXY v2 header naming a chosen client address. The gate gets the echo port and three callbacks:
 * the current mode, an allowed-list check and a prompt that records the address and returns
 * _answer. The tests then read what was asked and what was decided. xUnit builds a new instance
 * for each test, so every test gets its own gate, lists and mode, while the echo server is shared.
 */
using System.Net;
using System.Text;
using App.Tunnel;
using Soltadex.UsbShare;
using Xunit;
using static SoltadexUsbShare.Tests.TunnelTests;

namespace SoltadexUsbShare.Tests;

public class GateTests : IDisposable
{
    /// <summary>
    /// Static, so one echo server is started for the whole class and every gate relays to it.
    /// </summary>
    private static readonly int Echo = StartEcho();
    private readonly UsbTunnelGate _gate;
    private readonly List<string> _decisions = new();
    private readonly List<string> _asked = new();
    private GuardMode _mode = GuardMode.Ask;
    private bool _answer;
    private readonly List<string> _allowed = new();

    public GateTests()
    {
        // The gate calls these callbacks on its own connection work while the test thread reads
        // the lists, which is why _asked and _decisions are locked.
        _gate = new UsbTunnelGate(Echo, () => _mode, ip => _allowed.Contains(ip),
            ip => { lock (_asked) _asked.Add(ip); return Task.FromResult(_answer); });
        _gate.AccessDecision += (ip, what) => { lock (_decisions) _decisions.Add(ip + " " + what); };
        _gate.Start();
    }

    public void Dispose() => _gate.Dispose();

    /// <summary>A PROXY v2 header as the tunnel writes it, then the payload.</summary>
    private static byte[] FromAddress(string ip, string payload)
    {
        var src = IPAddress.Parse(ip).GetAddressBytes();
        // The twelve-byte signature is followed by 0x21, which is protocol version 2 with the
        // PROXY command.
        var head = new List<byte> { 0x0D, 0x0A, 0x0D, 0x0A, 0x00, 0x0D, 0x0A, 0x51, 0x55, 0x49, 0x54, 0x0A, 0x21 };
        // 0x11 means TCP over IPv4 and 0x21 means TCP over IPv6. An IPv4-mapped IPv6 string parses
        // to 16 bytes, so it takes 0x21.
        head.Add(src.Length == 4 ? (byte)0x11 : (byte)0x21);
        // This is a big-endian length of two addresses plus two 2-byte ports: 4-byte addresses
        // give 12 and 16-byte addresses give 36.
        head.AddRange(new byte[] { 0, (byte)(src.Length * 2 + 4) });
        head.AddRange(src);
        // The destination address is all zeros, the same length as the source.
        head.AddRange(new byte[src.Length]);
        // The source port is 0x9C40 (40000) and the destination port is 0x1F40 (8000), both
        // big-endian.
        head.AddRange(new byte[] { 0x9C, 0x40, 0x1F, 0x40 });
        head.AddRange(Encoding.ASCII.GetBytes(payload));
        return head.ToArray();
    }

    /// <summary>
    /// "usb" comes back only if the gate let the connection through to the echo server and stripped
    /// the header from the data.
    /// </summary>
    private bool Passes(string ip) => RoundTrip(_gate.Port, FromAddress(ip, "usb"), 3) == "usb";

    [Fact]
    public void OpenLetsEveryoneInAndCountsTraffic()
    {
        // Open mode lets the connection through without ever calling the prompt.
        _mode = GuardMode.Open;
        Assert.True(Passes("203.0.113.1"));
        Assert.Empty(_asked);
        // The relay counts a chunk just after writing it on.
        Assert.True(SpinWait.SpinUntil(() => _gate.BytesFromTech >= 3 && _gate.BytesToTech >= 3, 2000));
    }

    [Fact]
    public void AskPromptsOnceAndRemembersTheAnswer()
    {
        // The default mode is Ask. A yes is remembered, so the second connection is not asked
        // again. A no is logged as "Blocked", and an address on the allowed list passes without a
        // prompt, so the count stays at 2.
        _answer = true;
        Assert.True(Passes("203.0.113.2"));
        Assert.True(Passes("203.0.113.2"));
        Assert.Equal(new[] { "203.0.113.2" }, _asked);
        _answer = false;
        Assert.False(Passes("203.0.113.3"));
        Assert.Contains("203.0.113.3 Blocked", _decisions);
        _allowed.Add("203.0.113.4");
        Assert.True(Passes("203.0.113.4"));
        Assert.Equal(2, _asked.Count);
    }

    [Fact]
    public void AllowedOnlyRefusesOthersAndBlocksRepeatedTries()
    {
        // Six refusals trigger the 15-minute auto-block. That block still holds after switching to
        // Ask with a yes answer, and the prompt is never called.
        _mode = GuardMode.AllowedOnly;
        _allowed.Add("203.0.113.5");
        Assert.True(Passes("203.0.113.5"));
        for (int i = 0; i < 6; i++) Assert.False(Passes("203.0.113.6"));
        Assert.Contains("203.0.113.6 Blocked (not in allowed list)", _decisions);
        Assert.Contains("203.0.113.6 Auto-blocked 15 min (too many attempts)", _decisions);
        _mode = GuardMode.Ask;
        _answer = true;
        Assert.False(Passes("203.0.113.6"));
        Assert.Empty(_asked);
    }

    [Fact]
    public void MappedIPv6IsTheIPv4AddressAndNoHeaderIsUnknown()
    {
        _answer = true;
        Assert.True(Passes("::ffff:203.0.113.8"));
        Assert.Equal(new[] { "203.0.113.8" }, _asked);
        // Data without a header is passed on unchanged, and the prompt then receives "unknown" as
        // the address.
        Assert.Equal("no header, just data", RoundTrip(_gate.Port, Encoding.ASCII.GetBytes("no header, just data"), 20));
        Assert.Equal("unknown", _asked.Last());
    }

    [Fact]
    public void SecurityDialogTakesOnlyIpAddresses()
    {
        Ui.FreshSettings();
        var settings = Settings.Load();
        using var dialog = new SecurityForm(settings);
        // Partial IPv4 addresses and host names are refused, surrounding spaces are trimmed and a
        // duplicate is refused. The added address is saved at once, because a fresh Settings.Load
        // already sees it.
        Assert.False(dialog.AddAddress("1.2.3", ""));
        Assert.False(dialog.AddAddress("pc.example", ""));
        Assert.True(dialog.AddAddress(" 203.0.113.9 ", "desk"));
        Assert.False(dialog.AddAddress("203.0.113.9", ""));
        Assert.True(Settings.Load().IsAllowed("203.0.113.9"));
    }
}
