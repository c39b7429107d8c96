/*
 * Each test writes the WMI rows it needs to a JSON file and points WMI_STANDIN_FILE at it, so the
 * device scanner, the detect window and the fingerprint code all read those rows through the
 * System.Management query layer. Three behaviours are checked: which USB entries become phones and
 * in what order, how the detect window shows them and refreshes, and which hardware values the
 * fingerprint hashes.
 */
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using App.Tunnel;
using Xunit;

namespace SoltadexUsbShare.Tests;

public class DeviceTests
{
    /// <summary>
    /// The file path and the environment variable belong to the whole process, so each call
    /// replaces the rows that every later query sees, including queries made by code already
    /// running.
    /// </summary>
    private static void Wmi(string json)
    {
        var file = Path.Combine(Path.GetTempPath(), "wmi-standin.json");
        File.WriteAllText(file, json);
        Environment.SetEnvironmentVariable("WMI_STANDIN_FILE", file);
    }

    /// <summary>
    /// The escapes are doubled twice, once for C# and once for JSON, so each DeviceID reaches the
    /// scanner as USB\VID_xxxx&amp;PID_xxxx\n. Of these six rows the test expects exactly three
    /// phones.
    /// </summary>
    private const string Phones = "{\"Win32_PnPEntity\":[" +
        "{\"Name\":\"Galaxy USB\",\"DeviceID\":\"USB\\\\VID_04E8&PID_685D\\\\1\",\"ConfigManagerErrorCode\":0}," +
        "{\"Name\":\"MediaTek PreLoader USB VCOM (COM5)\",\"DeviceID\":\"USB\\\\VID_0E8D&PID_20ff\\\\2\",\"ConfigManagerErrorCode\":0}," +
        "{\"Name\":\"QUSB_BULK\",\"DeviceID\":\"USB\\\\VID_05C6&PID_9008\\\\3\",\"ConfigManagerErrorCode\":28}," +
        "{\"Name\":\"Mi ADB Interface\",\"DeviceID\":\"USB\\\\VID_2717&PID_FF48\\\\4\",\"ConfigManagerErrorCode\":0}," +
        "{\"Name\":\"Mi Bluetooth\",\"DeviceID\":\"USB\\\\VID_2717&PID_FF48\\\\5\",\"PNPClass\":\"Bluetooth\"}," +
        "{\"Name\":\"Fastboot\",\"DeviceID\":\"PCI\\\\VID_18D1&PID_4EE0\\\\6\"}]}";

    [Fact]
    public void ScanListsPhonesDriverMissingFirstAndHidesBluetoothSiblings()
    {
        Wmi(Phones);
        var found = DeviceScanner.ScanDevices();
        // The row with ConfigManagerErrorCode 28 is third in the input but must come first. The
        // ADB, Bluetooth and PCI rows must produce no phone at all.
        Assert.Equal(new[] { "EDL 9008 (Emergency Download)", "MTK Preloader", "Download mode (Odin)" }, found.Select(p => p.Mode));
        Assert.Equal(("Qualcomm", false, "Driver missing"), (found[0].Brand, found[0].DriverOk, found[0].DriverMsg));
        // The PID is given as "20ff" and must come back upper-cased, and the COM port is taken
        // from the "(COM5)" at the end of the device name.
        Assert.Equal(("0E8D", "20FF", "COM5"), (found[1].Vid, found[1].Pid, found[1].Com));
    }

    [Fact]
    public void DetectWindowShowsCardsAndTheDriverButtonAndRefreshes() => Ui.Run(() =>
    {
        Wmi(Phones);
        using var window = new MainForm();
        window.Show();
        // Ui.Pump keeps pumping messages until the condition holds, because the scan finishes
        // after Show returns. Here the summary counts three devices, one of them with its driver
        // missing.
        Assert.True(Ui.Pump(() => Ui.All(window).Any(c => c.Text == "3 devices mila — ek ka driver missing hai.")));
        Assert.True(Ui.Find<Button>(window, "Install mobile drivers").Visible);
        Assert.Contains(Ui.All(window), c => c.Text == "✕ Driver missing");
        // An empty JSON object makes every query return no rows, so the Refresh click has to run a
        // new scan instead of reusing the earlier list, and the driver button must hide again.
        Wmi("{}");
        Ui.Find<Button>(window, "Refresh").PerformClick();
        Assert.True(Ui.Pump(() => Ui.All(window).Any(c => c.Text.StartsWith("Koi phone nahi laga."))));
        Assert.False(Ui.Find<Button>(window, "Install mobile drivers").Visible);
    });

    /// <summary>
    /// The expected fingerprint is worked out here: SHA-256 of the UTF-8 text, written as hex, cut
    /// to 32 characters (16 bytes) and lower-cased.
    /// </summary>
    private static string Word(string input) =>
        BitConverter.ToString(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(input))).Replace("-", "").Substring(0, 32).ToLowerInvariant();

    [Fact]
    public void FingerprintUsesTheUuidElseBoardCpuAndDiskElseTheMachine()
    {
        Wmi("{\"Win32_ComputerSystemProduct\":[{\"UUID\":\"4C4C4544-0042-3510-8052-B4C04F4B4D32\"}]}");
        // The UUID is lower-cased before it goes into the hashed text after the "uuid:" tag.
        Assert.Equal(Word("soltadex-usb-hw|uuid:4c4c4544-0042-3510-8052-b4c04f4b4d32"), DeviceFingerprint.GetDeviceFingerprint());

        // Here the UUID and the board serial are not used. The removable disk is skipped, and the
        // fixed disk's serial " S3Z1 " is trimmed and lower-cased, which gives
        // "c:bfebfbff000906ea|d:s3z1".
        Wmi("{\"Win32_ComputerSystemProduct\":[{\"UUID\":\"00000000-0000-0000-0000-000000000000\"}]," +
            "\"Win32_BaseBoard\":[{\"SerialNumber\":\"To be filled by O.E.M.\"}],\"Win32_Processor\":[{\"ProcessorId\":\"BFEBFBFF000906EA\"}]," +
            "\"Win32_DiskDrive\":[{\"SerialNumber\":\"USB1\",\"MediaType\":\"Removable Media\"},{\"SerialNumber\":\" S3Z1 \",\"MediaType\":\"Fixed hard disk media\"}]}");
        Assert.Equal(Word("soltadex-usb-hw|c:bfebfbff000906ea|d:s3z1"), DeviceFingerprint.GetDeviceFingerprint());

        // When the UUID is unusable and no other tables exist, the device fingerprint falls back
        // to the machine fingerprint.
        Wmi("{\"Win32_ComputerSystemProduct\":[{\"UUID\":\"FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF\"}]}");
        Assert.Equal(DeviceFingerprint.GetMachineFingerprint(), DeviceFingerprint.GetDeviceFingerprint());
    }
}
