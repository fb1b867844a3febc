// Stand-in for ScreenRecorderLib (Windows-only, not served here): the recording sources and devices
// that the recorder helper (005) reads and sets. Written from those callers; no capture happens.
namespace ScreenRecorderLib;

/// <summary>Something the recorder captures: a display or a window.</summary>
public abstract class RecordingSourceBase
{
    public bool IsCursorCaptureEnabled { get; set; }
}

/// <summary>A display, named by its device name, optionally cut to a rectangle.</summary>
public class DisplayRecordingSource : RecordingSourceBase
{
    public DisplayRecordingSource(string deviceName)
    {
        DeviceName = deviceName;
    }

    public string DeviceName { get; }
    public ScreenRect? SourceRect { get; set; }
}

/// <summary>A display as the recorder reports it.</summary>
public class RecordableDisplay : DisplayRecordingSource
{
    public RecordableDisplay(string deviceName, string friendlyName) : base(deviceName)
    {
        FriendlyName = friendlyName;
    }

    public string FriendlyName { get; }
}

/// <summary>A window, named by its native handle.</summary>
public class WindowRecordingSource : RecordingSourceBase
{
    public WindowRecordingSource(IntPtr handle)
    {
        Handle = handle;
    }

    public IntPtr Handle { get; }
    public bool IsBorderRequired { get; set; }
}

/// <summary>A rectangle on a display, in pixels.</summary>
public class ScreenRect
{
    public ScreenRect(double left, double top, double width, double height)
    {
        Left = left;
        Top = top;
        Width = width;
        Height = height;
    }

    public double Left { get; }
    public double Top { get; }
    public double Width { get; }
    public double Height { get; }
}

public enum AudioDeviceSource
{
    InputDevices,
    OutputDevices
}

/// <summary>An audio device as the recorder reports it.</summary>
public class AudioDevice
{
    public AudioDevice(string deviceName, string friendlyName)
    {
        DeviceName = deviceName;
        FriendlyName = friendlyName;
    }

    public string DeviceName { get; }
    public string FriendlyName { get; }
}
