/*
 * Derives a stable 32-character lowercase hex machine identifier by hashing hardware identity read
 * through WMI. If no hardware value is usable, it falls back to the registry MachineGuid, or
 * failing that to the machine and user names. RawIdentity prefers the SMBIOS product UUID and
 * otherwise joins the base-board serial, processor ID and first fixed-disk serial. Every WMI and
 * registry read swallows exceptions and yields an empty string, so the chain simply drops to the
 * next source. The two paths hash with different prefixes, so hardware-based and registry-based
 * values differ for the same machine.
 */
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace App.Tunnel;

internal static class DeviceFingerprint
{
    // Public API: ek fingerprint word (lowercase hex, persistent).
    public static string GetDeviceFingerprint()
    {
        var raw = RawIdentity();
        return string.IsNullOrWhiteSpace(raw)
            ? GetMachineFingerprint()
            : HashWord("soltadex-usb-hw|" + raw);
    }

    // Registry MachineGuid se word; na mile to MachineName + UserName.
    public static string GetMachineFingerprint()
    {
        var guid = "";
        try
        {
            // The 64-bit view is opened explicitly so that a 32-bit process reads the real
            // Cryptography key instead of a WOW64-redirected one.
            using var localMachine = Microsoft.Win32.RegistryKey.OpenBaseKey(
                Microsoft.Win32.RegistryHive.LocalMachine,
                Microsoft.Win32.RegistryView.Registry64);
            using var crypto = localMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // A missing key or a non-string value leaves guid empty instead of throwing.
            guid = crypto?.GetValue("MachineGuid") as string ?? "";
        }
        catch { /* fall through */ }

        if (string.IsNullOrWhiteSpace(guid))
            guid = System.Environment.MachineName + "|" + System.Environment.UserName;

        return HashWord("soltadex-usb|" + guid);
    }

    // SHA-256 ke pehle 32 hex characters, lowercase.
    private static string HashWord(string input)
    {
        // ToHexString yields 64 uppercase hex digits; keeping the first 32 retains 128 bits, and
        // lowercasing fixes the case.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(input)))
            .Substring(0, 32).ToLowerInvariant();
    }

    // BIOS UUID pehle, phir board serial + CPU + disk. Kuch usable na mile to "".
    private static string RawIdentity()
    {
        // 1) SMBIOS Product UUID.
        var uuid = Trim(Wmi("Win32_ComputerSystemProduct", "UUID"));
        // A UUID that passes the filter is used alone, so board, CPU and disk are never queried
        // when a real SMBIOS UUID exists.
        if (UsableHardwareId(uuid))
            return "uuid:" + uuid.ToLowerInvariant();

        // 2) Board + CPU + disk.
        var board = Trim(Wmi("Win32_BaseBoard", "SerialNumber"));
        var cpu   = Trim(Wmi("Win32_Processor", "ProcessorId"));
        var disk  = Trim(PhysicalDiskSerial());
        var parts = new List<string>();
        if (board.Length > 0) parts.Add("b:" + board);
        if (cpu.Length > 0)   parts.Add("c:" + cpu);
        if (disk.Length > 0)  parts.Add("d:" + disk);
        // Each part is tagged, so a board-only "b:x" and a CPU-only "c:x" hash differently;
        // lowercasing makes the result independent of the case WMI reports.
        return parts.Count > 0 ? string.Join("|", parts).ToLowerInvariant() : "";
    }

    // Junk-UUID filter: 32 hex se chhota, all-zero ya all-F reject.
    private static bool UsableHardwareId(string? id)
    {
        if (string.IsNullOrWhiteSpace(id)) return false;
        var normalized = id.Replace("-", "");
        // Fewer than 32 characters after removing dashes is shorter than a full UUID.
        if (normalized.Length < 32) return false;
        // Trimming every '0' leaves nothing only when the ID consists entirely of zeros; the next
        // line does the same for F/f.
        if (normalized.Trim('0').Length == 0) return false;
        if (normalized.Trim(new[] { 'F', 'f' }).Length == 0) return false;
        return true;
    }

    // First fixed physical disk ka serial.
    private static string PhysicalDiskSerial()
    {
        try
        {
            using var search = new ManagementObjectSearcher(
                "SELECT SerialNumber, MediaType FROM Win32_DiskDrive");
            foreach (ManagementObject d in search.Get())
            {
                var medium = d["MediaType"] as string ?? "";
                // Only drives whose MediaType contains "Fixed" count, which skips removable media;
                // the first with a non-blank serial wins, so enumeration order decides.
                if (medium.IndexOf("Fixed", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    var s = (d["SerialNumber"] as string)?.Trim();
                    if (!string.IsNullOrWhiteSpace(s)) return s;
                }
            }
        }
        catch { /* non-Windows / no WMI rights */ }
        return "";
    }

    /// <summary>
    /// Returns the first non-blank string value of the column across the class's rows; non-string
    /// values count as absent.
    /// </summary>
    private static string Wmi(string into, string column)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT " + column + " FROM " + into);
            foreach (ManagementBaseObject row in searcher.Get())
            {
                var v = ((ManagementObject)row)[column] as string;
                if (!string.IsNullOrWhiteSpace(v)) return v.Trim();
            }
        }
        catch { /* non-Windows / no WMI rights — caller skips empty values */ }
        return "";
    }

    // Known SMBIOS "not filled in" / OEM default sentinels ko blank banao.
    private static string Trim(string? v)
    {
        if (string.IsNullOrWhiteSpace(v)) return "";
        v = v.Trim();
        // The comparison is case-insensitive on the trimmed value, so " Default String " also
        // becomes empty; other values come back trimmed with their original case.
        switch (v.ToLowerInvariant())
        {
            case "default string":
            case "not applicable":
            case "to be filled by o.e.m.":
            case "to be filled by oem":
            case "system serial number":
            case "none":
            case "not specified":
            case "invalid":
            case "o.e.m.":
            case "oem":
            case "0":
            case "00000000":
                return "";
        }
        return v;
    }
}
