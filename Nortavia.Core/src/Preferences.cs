/*
 * Holds the user's saved client settings as a mutable record for System.Text.Json, with defaults
 * set by the property initializers. Reconnect goes through a custom converter, and its setter
 * reduces any value to one of three modes.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Nortavia.Core;

public sealed record ClientPreferences
{
    public RoutingMode Mode { get; set; } = RoutingMode.Rule;
    [JsonConverter(typeof(ReconnectPreferenceConverter))]
    public ReconnectMode Reconnect
    {
        get => reconnect;
        // SameRegion is folded into SameGroup, and any other value, including an undefined enum
        // number, becomes Off, so the stored value is always SameGroup, LowestLatency or Off.
        set => reconnect = value switch
        {
            ReconnectMode.SameGroup or ReconnectMode.SameRegion => ReconnectMode.SameGroup,
            ReconnectMode.LowestLatency => ReconnectMode.LowestLatency,
            _ => ReconnectMode.Off,
        };
    }
    private ReconnectMode reconnect = ReconnectMode.SameGroup;
    public int RefreshMinutes { get; set; } = 60;
    public string? SelectedId { get; set; }
    public HashSet<string> Favorites { get; set; } = [];
    public DateTimeOffset SnoozedUntil { get; set; }
    public bool Dark { get; set; }
    public bool StartWithWindows { get; set; }
    public GuardCapture Capture { get; set; } = GuardCapture.Default;
    public string TemporaryRegion { get; set; } = "ANY";
    public bool AutoConnect { get; set; }
}

/// <summary>
/// Enabled is true when either capture path is on. Default turns on only the system proxy, for
/// example (true, false), which gives Enabled true.
/// </summary>
public readonly record struct GuardCapture(bool SystemProxy, bool Tun)
{
    public static GuardCapture Default => new(true, false);
    public bool Enabled => SystemProxy || Tun;
}
