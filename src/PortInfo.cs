namespace App.Tunnel;

/// <summary>One phone found by DeviceScanner, as the Detect device window shows it.</summary>
internal sealed record PortInfo(
    string Brand,
    string Mode,
    string Vid,
    string Pid,
    string Com,
    bool DriverOk,
    string DriverMsg,
    string PortName);
