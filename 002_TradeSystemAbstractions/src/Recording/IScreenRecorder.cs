using System;

namespace TradeSystem.Abstractions.Recording;

public enum RecordingState
{
    Idle,
    Recording,
    Paused,
    /// <summary>
    /// Finishing is the state after a stop request while the file is being completed. Completed is
    /// raised once that is done.
    /// </summary>
    Finishing
}

public enum RecordingStopReason
{
    UserRequested,
    DurationLimit,
    SizeLimit,
    LowDiskSpace,
    ApplicationClosing,
    /// <summary>
    /// Failure is a stop reason alongside the limit-based stops and the user's request.
    /// </summary>
    Failure
}

public enum RecordingQualityPreset
{
    /// <summary>
    /// Preset numbers are explicit so stored settings keep their meaning.
    /// </summary>
    Low = 0,
    Medium = 1,
    High = 2,
    Custom = 3,
}

public enum RecordingSourceKind
{
    FullDesktop = 0,
    Monitors = 1,
    ApplicationWindow = 2,
    Region = 3,
}

public enum RecordingVideoCodec
{
    H264 = 0,
    H265 = 1,
}

public enum RecordingWindowTarget
{
    MainWindow = 0,
    Specific = 1,
}

/// <summary>
/// The recording service; the UI layer only sees state and events.
/// </summary>
public interface IScreenRecorder
{
    RecordingState State { get; }
    TimeSpan Elapsed { get; }
    string CurrentFilePath { get; }

    /// <summary>Raised on every state transition.</summary>
    event EventHandler<RecordingState> StateChanged;

    /// <summary>Raised once the file has been completed.</summary>
    event EventHandler<RecordingCompletedEventArgs> Completed;

    /// <summary>Raised when a start/stop attempt fails.</summary>
    event EventHandler<RecordingFailureEventArgs> Failed;

    /// <summary>
    /// A start that fails is reported through the Failed event.
    /// </summary>
    void Start(RecordingSettings settings);

    void Stop(RecordingStopReason reason);

    void Pause();

    void Resume();
}
