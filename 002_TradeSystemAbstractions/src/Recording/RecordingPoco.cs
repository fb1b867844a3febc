namespace TradeSystem.Abstractions.Recording;

/// <summary>Info about a physical monitor for the settings dropdown.</summary>
public sealed class RecordingMonitorInfo
{
    /// <summary>
    /// Immutable once built. The values are stored exactly as passed, with no null or range checks.
    /// </summary>
    public RecordingMonitorInfo(string deviceName, string displayName, int width, int height, bool isPrimary)
    {
        DeviceName = deviceName;
        DisplayName = displayName;
        Width = width;
        Height = height;
        IsPrimary = isPrimary;
    }

    public string DeviceName { get; }
    public string DisplayName { get; }
    public int Width { get; }
    public int Height { get; }
    public bool IsPrimary { get; }
}

/// <summary>Info about an audio device (microphone or output) for the settings dropdown.</summary>
public sealed class RecordingAudioDeviceInfo
{
    /// <summary>
    /// DeviceId and DisplayName are stored as passed.
    /// </summary>
    public RecordingAudioDeviceInfo(string deviceId, string displayName)
    {
        DeviceId = deviceId;
        DisplayName = displayName;
    }

    public string DeviceId { get; }
    public string DisplayName { get; }
}

/// <summary>Info about a visible top-level window for the window-selection dropdown.</summary>
public sealed class RecordingWindowInfo
{
    /// <summary>
    /// IsMainWindow marks the application's own window among the listed windows.
    /// </summary>
    public RecordingWindowInfo(string title, bool isMainWindow)
    {
        Title = title;
        IsMainWindow = isMainWindow;
    }

    public string Title { get; }
    public bool IsMainWindow { get; }
}

/// <summary>Raised when a recording finishes.</summary>
public sealed class RecordingCompletedEventArgs : EventArgs
{
    /// <summary>
    /// Duration and FileSizeBytes describe the finished file. Reason tells a user stop apart from
    /// an automatic stop by limit, disk space or exit.
    /// </summary>
    public RecordingCompletedEventArgs(string filePath, TimeSpan duration, long fileSizeBytes, RecordingStopReason reason)
    {
        FilePath = filePath;
        Duration = duration;
        FileSizeBytes = fileSizeBytes;
        Reason = reason;
    }

    public string FilePath { get; }
    public TimeSpan Duration { get; }
    public long FileSizeBytes { get; }
    public RecordingStopReason Reason { get; }
}

/// <summary>Raised when recording fails.</summary>
public sealed class RecordingFailureEventArgs : EventArgs
{
    /// <summary>
    /// FilePath may be null when the failure happened before any output file existed.
    /// </summary>
    public RecordingFailureEventArgs(string message, string? filePath)
    {
        Message = message;
        FilePath = filePath;
    }

    public string Message { get; }
    public string? FilePath { get; }
}
