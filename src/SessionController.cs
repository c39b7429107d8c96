using Soltadex.UsbShare;

namespace App.Tunnel;

/// <summary>Times one sharing session (from Start server to stop) and ends it at the limit set in
/// Settings.SessionLimitMinutes.</summary>
internal sealed class SessionController
{
    private readonly Settings _settings;
    private DateTime _startedUtc;

    private event Action<string>? Message;
    private event Action? StateChanged;
    private event Action? Expired;

    public SessionController(Settings settings)
    {
        _settings = settings;
    }

    public bool Active { get; private set; }

    public TimeSpan Elapsed => Active ? DateTime.UtcNow - _startedUtc : TimeSpan.Zero;

    /// <summary>Time left before the limit; null when there is no limit.</summary>
    public TimeSpan? Remaining => _settings.SessionLimitMinutes > 0
        ? TimeSpan.FromMinutes(_settings.SessionLimitMinutes) - Elapsed
        : null;

    /// <summary>A message for the user (shown as a balloon).</summary>
    public void AddMessageHandler(Action<string> handler) => Message += handler;

    public void AddStateChangedHandler(Action handler) => StateChanged += handler;

    /// <summary>Raised once the limit is reached; the handler ends the session.</summary>
    public void AddExpiredHandler(Action handler) => Expired += handler;

    /// <summary>Starts a session; a session already running (a reconnect) keeps its time.</summary>
    public void Start()
    {
        if (Active) return;
        _startedUtc = DateTime.UtcNow;
        Active = true;
        StateChanged?.Invoke();
    }

    public void CheckLimit()
    {
        if (Active && Remaining is { } left && left <= TimeSpan.Zero)
            Expired?.Invoke();
    }

    public void EndSession(string reason)
    {
        if (!Active) return;
        var length = Elapsed;
        Active = false;
        StateChanged?.Invoke();
        Message?.Invoke("Session ended (" + reason + ") after " + FormatDuration(length) + ".");
    }

    /// <summary>Hours, minutes and seconds, e.g. 01:05:09; hours go past 24.</summary>
    public static string FormatDuration(TimeSpan t) =>
        $"{(int)t.TotalHours:00}:{t.Minutes:00}:{t.Seconds:00}";
}
