namespace Soltadex.UsbShare;

/// <summary>How the gate treats a computer that connects through the tunnel.</summary>
internal enum GuardMode
{
    /// <summary>Ask on screen for every address that is not on the allow list.</summary>
    Ask,
    /// <summary>Only addresses on the allow list get in.</summary>
    AllowedOnly,
    /// <summary>Every address gets in ("Lock: OFF").</summary>
    Open
}
