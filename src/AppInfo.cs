namespace App.Tunnel;

internal static class AppInfo
{
    /// <summary>The running version; the header label and applyCheck carry the same text.</summary>
    public const string Version = "1.8.1";

    /// <summary>Support's WhatsApp number, as written in the wa.me links.</summary>
    private const string SupportNumber = "15550100000";

    /// <summary>The Support button and the buy link show only when a support number is set.</summary>
    public static bool HasSupportNumber => SupportNumber.Length > 0;
}
