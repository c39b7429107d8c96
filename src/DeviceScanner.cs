/*
 * Lists USB devices that look like phones in bootloader, download, debugging or file-transfer
 * modes, using a WMI query over Win32_PnPEntity. Each USB entry has its VID and PID read from the
 * DeviceID and is screened by IsPhoneDevice. Classify then gives it a brand and mode label, and
 * the COM port and driver state are read from the name and ConfigManagerErrorCode. The matches are
 * filtered, reduced to one entry per VID:PID, and sorted so that devices with driver problems and
 * higher-priority modes come first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;

namespace App.Tunnel;

/// <summary>
/// Scans Windows for USB devices in phone bootloader / diagnostic modes.
/// Uses WMI Win32_PnPEntity for VID/PID + ports + ConfigManagerErrorCode.
/// ConfigManagerErrorCode=28 → driver not installed.
/// </summary>
internal static class DeviceScanner
{
    public static List<PortInfo> ScanDevices()
    {
        var result = new List<PortInfo>();
        // Holds the VID:PID of every entry that IsPhoneDevice rejects; at the end it removes all
        // phone entries that share such a pair.
        var seen = new HashSet<string>();

        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT Name, DeviceID, ConfigManagerErrorCode, PNPClass " +
                "FROM Win32_PnPEntity");

            foreach (ManagementObject d in searcher.Get())
            {
                var deviceId = (d["DeviceID"] as string) ?? "";
                // Only DeviceIDs beginning with "USB" are kept, case-insensitively; a missing
                // DeviceID becomes "" and is skipped here.
                if (!deviceId.StartsWith("USB", StringComparison.OrdinalIgnoreCase)) continue;

                // For example, "USB\VID_05c6&PID_9008\5&1" gives groups "05c6" and "9008", which
                // become "05C6" and "9008" below.
                var match = VidPidRe.Match(deviceId);
                if (!match.Success) continue;

                var vid = match.Groups[1].Value.ToUpperInvariant();
                var pid = match.Groups[2].Value.ToUpperInvariant();
                var name = (d["Name"] as string) ?? "";
                var pnpClass = d["PNPClass"] as string;

                if (!IsPhoneDevice(vid, pid, name, pnpClass))
                {
                    seen.Add(vid + ":" + pid);
                    continue;
                }

                int errCode = 0;
                // If the conversion throws, errCode stays 0, so the entry is reported as "Driver
                // OK".
                try { errCode = Convert.ToInt32(d["ConfigManagerErrorCode"] ?? 0); } catch { }

                var md = Classify(vid, pid, name);
                // Entries that Classify cannot label are dropped without being added to seen, so
                // they never suppress other entries.
                if (!md.Matched)
                {
                    continue;
                }

                var comMatch = ComRe.Match(name);
                // For the name "Qualcomm HS-USB QDLoader 9008 (COM7)" this gives "COM7"; without a
                // bracketed port it is "".
                var cm = comMatch.Success ? comMatch.Groups[1].Value : "";
                bool driverOk = errCode == 0;
                // Code 0 gives "Driver OK", 28 gives "Driver missing", and any other code, such as
                // 10, gives "Driver issue (code 10)".
                string driverMsg = driverOk ? "Driver OK"
                                  : errCode == 28 ? "Driver missing"
                                  : $"Driver issue (code {errCode})";

                result.Add(new PortInfo(
                    Brand: md.Brand,
                    Mode: md.Mode,
                    Vid: vid,
                    Pid: pid,
                    Com: cm,
                    DriverOk: driverOk,
                    DriverMsg: driverMsg,
                    PortName: name
                ));
            }
        }
        catch { }

        // If the query throws, whatever was gathered before the failure still passes through this
        // pipeline. Within each VID:PID the best entry is the one with the highest mode priority,
        // and ties go to the longer Com, so "COM7" beats "". The results are then ordered with
        // DriverOk == false first, and by mode priority after that.
        return result
            .Where(p => !seen.Contains(p.Vid + ":" + p.Pid))
            .GroupBy(p => p.Vid + ":" + p.Pid)
            .Select(g => g
                .OrderByDescending(p => ModePriority(p.Mode))
                .ThenByDescending(p => p.Com.Length)
                .First())
            .OrderByDescending(p => !p.DriverOk)
            .ThenByDescending(p => ModePriority(p.Mode))
            .ToList();
    }

    /// <summary>
    /// Rejects the pair 0E8D:0608 and anything whose PNP class is Bluetooth or whose name mentions
    /// bluetooth or wireless_device; every other device counts as a phone.
    /// </summary>
    private static bool IsPhoneDevice(string vid, string pid, string name, string? pnpClass)
    {
        if (vid == "0E8D" && pid == "0608") return false;
        if (string.Equals(pnpClass, "Bluetooth", StringComparison.OrdinalIgnoreCase)) return false;
        if (name.Contains("bluetooth", StringComparison.OrdinalIgnoreCase)) return false;
        if (name.Contains("wireless_device", StringComparison.OrdinalIgnoreCase)) return false;
        return true;
    }

    /// <summary>
    /// The substring tests run in order and the first hit wins, so "Qualcomm Diag/Download" scores
    /// 85 from "Download", never 70. Labels such as "SPD / Unisoc" or "MediaTek USB" fall through
    /// to 10.
    /// </summary>
    private static int ModePriority(string mode)
    {
        if (mode.Contains("EDL"))                          return 100;
        if (mode.Contains("BROM"))                         return 95;
        if (mode.Contains("Preloader"))                    return 90;
        if (mode.Contains("Download"))                     return 85;
        if (mode.Contains("Fastboot") || mode.Contains("Bootloader")) return 80;
        if (mode.Contains("Diag"))                         return 70;
        if (mode.Contains("DFU"))                          return 65;
        if (mode.Contains("ADB"))                          return 60;
        if (mode.Contains("MTP"))                          return 40;
        return 10;
    }

    private static (string Brand, string Mode, bool Matched) Classify(string vid, string pid, string name)
    {
        // Brand is the vendor name looked up by VID, or "" when the VID is unknown.
        var brand = Vendors.TryGetValue(vid, out var vendor) ? vendor : "";
        var n = name.ToLowerInvariant();

        // Exact VID/PID pairs are checked first, so they win over any keywords in the device name.
        if (vid == "05C6" && pid == "9008") return ("Qualcomm", "EDL 9008 (Emergency Download)", true);
        if (vid == "05C6" && (pid == "9006" || pid == "900E" || pid == "9025")) return ("Qualcomm", "Qualcomm Diag/Download", true);
        if (vid == "0E8D" && pid == "0003") return ("MediaTek", "MTK BROM", true);
        if (vid == "0E8D" && (pid == "2000" || pid == "2001")) return ("MediaTek", "MTK Preloader", true);
        if (vid == "04E8" && pid == "685D") return ("Samsung", "Download mode (Odin)", true);
        if (vid == "1782") return ("Spreadtrum", "SPD / Unisoc", true);

        // The name checks run in this order, so a name holding both "download" and "adb" is
        // labelled "Download mode". With VID 18D1 and a name containing "bootloader", the result
        // is ("Google", "Fastboot / Bootloader").
        if (n.Contains("fastboot") || n.Contains("bootloader")) return (brand == "" ? "Android" : brand, "Fastboot / Bootloader", true);
        if (n.Contains("preloader")) return ("MediaTek", "MTK Preloader", true);
        if (n.Contains("download")) return (brand == "" ? "Android" : brand, "Download mode", true);
        if (n.Contains("adb")) return (brand == "" ? "Android" : brand, "ADB (Debugging)", true);
        if (n.Contains("dfu")) return (brand == "" ? "Device" : brand, "DFU", true);
        if (n.Contains("diag") && vid == "05C6") return ("Qualcomm", "Qualcomm Diag", true);
        if (n.Contains("mtp") || n.Contains("portable")) return (brand == "" ? "Phone" : brand, "MTP (File transfer)", true);

        // These are the last-resort labels for Qualcomm and MediaTek VIDs whose names matched
        // nothing above.
        if (vid == "0E8D") return ("MediaTek", "MediaTek USB", true);
        if (vid == "05C6") return ("Qualcomm", "Qualcomm USB", true);

        return ("", "", false);
    }

    private static readonly Regex VidPidRe = new Regex(@"VID_([0-9A-Fa-f]{4})&PID_([0-9A-Fa-f]{4})", RegexOptions.Compiled);
    private static readonly Regex ComRe = new Regex(@"\((COM\d+)\)", RegexOptions.Compiled);

    /// <summary>
    /// Maps an uppercase hex VID to a brand label, and the lookup ignores case.
    /// </summary>
    private static readonly Dictionary<string, string> Vendors = new(StringComparer.OrdinalIgnoreCase)
    {
        ["05C6"] = "Qualcomm",   ["0E8D"] = "MediaTek",    ["04E8"] = "Samsung",
        ["18D1"] = "Google",      ["2717"] = "Xiaomi",      ["2A70"] = "OnePlus",
        ["22D9"] = "Oppo/Vivo",   ["2A45"] = "Meizu",       ["12D1"] = "Huawei",
        ["1004"] = "LG",          ["0FCE"] = "Sony",        ["0BB4"] = "HTC",
        ["1782"] = "Spreadtrum",  ["0489"] = "Foxconn/HTC", ["0B05"] = "Asus",
        ["1EBF"] = "Coolpad",     ["109B"] = "Hisense",     ["17EF"] = "Lenovo",
        ["22B8"] = "Motorola",    ["2A96"] = "Infinix/Tecno",["2916"] = "Yota",
        ["1F3A"] = "Allwinner",   ["2AE5"] = "Fairphone",   ["2A47"] = "Vivo",
    };
}
