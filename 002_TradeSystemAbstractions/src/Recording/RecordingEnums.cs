namespace TradeSystem.Abstractions.Recording;

/// <summary>Where the recorder captures from.</summary>
public enum RecordingSourceKind
{
    /// <summary>One or more physical monitors.</summary>
    Monitor,
    /// <summary>A specific application window.</summary>
    ApplicationWindow,
    /// <summary>A rectangle on a monitor.</summary>
    ScreenRegion
}

/// <summary>Window capture strategy when <see cref="RecordingSourceKind.ApplicationWindow"/> is chosen.</summary>
public enum RecordingWindowTarget
{
    /// <summary>The main trading-system window.</summary>
    MainWindow,
    /// <summary>User picks a window by title.</summary>
    SpecificWindow
}

/// <summary>Quality preset that maps to a fixed bitrate; "Custom" lets the user type a number.</summary>
public enum RecordingQualityPreset
{
    /// <summary>
    /// Low, Medium and High map to RecordingQualityBitrates, while Custom uses
    /// RecordingSettings.CustomBitrateKbps.
    /// </summary>
    Low,
    Medium,
    High,
    Custom
}

/// <summary>Video codec for the output file.</summary>
public enum RecordingVideoCodec
{
    /// <summary>H.264.</summary>
    H264,
    /// <summary>HEVC.</summary>
    Hevc,
    /// <summary>AV1.</summary>
    Av1
}

/// <summary>Why a recording ended.</summary>
public enum RecordingStopReason
{
    /// <summary>
    /// User is the default value, so an unset reason reads as a manual stop.
    /// </summary>
    User,
    MaximumDuration,
    MaximumFileSize,
    LowDiskSpace,
    ApplicationExited
}

/// <summary>Coarse lifecycle state of the recording session.</summary>
public enum RecordingState
{
    /// <summary>
    /// Idle is the default value, so a freshly created state reads as not recording.
    /// </summary>
    Idle,
    Starting,
    Recording,
    Stopping
}
