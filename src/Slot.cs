namespace App.Tunnel;

/// <summary>What the lock picture on the activation screen shows.</summary>
internal enum Slot
{
    /// <summary>Idle: waiting for a key.</summary>
    First,
    /// <summary>Checking the key with the license server.</summary>
    Second,
    /// <summary>Key accepted.</summary>
    Third,
    /// <summary>Key refused.</summary>
    Fourth
}
