namespace TradeSystem.Abstractions.Recording;

/// <summary>Command sent from the main app to the recorder helper.</summary>
public sealed class RecorderCommand
{
    /// <summary>
    /// Defaults to empty rather than null, so a command that was never set serialises as "".
    /// </summary>
    public string Command { get; set; } = string.Empty;
    public RecordingSettings? Settings { get; set; }
    public string? FilePath { get; set; }
    /// <summary>
    /// The window handle is carried as long so a 64-bit native handle fits. It is 0 when no window
    /// is targeted.
    /// </summary>
    public long WindowHandle { get; set; }
}

/// <summary>Message emitted by the recorder helper.</summary>
public sealed class RecorderMessage
{
    public string Event { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to Idle, the first RecordingState value, when a message carries no state.
    /// </summary>
    public RecordingState State { get; set; }
    public string? FilePath { get; set; }
    public long FileSizeBytes { get; set; }
    public string? Message { get; set; }
}

/// <summary>Lists available capture devices.</summary>
public sealed class RecorderDeviceList
{
    /// <summary>
    /// The lists start empty rather than null, so consumers can enumerate them without a null
    /// check.
    /// </summary>
    public List<RecordingMonitorInfo> Monitors { get; set; } = new();
    public List<RecordingAudioDeviceInfo> Microphones { get; set; } = new();
    public List<RecordingAudioDeviceInfo> AudioOutputs { get; set; } = new();
}
