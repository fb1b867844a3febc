// Stand-in for ScreenRecorderLib (Windows-only, not served here): the recorder options, encoders and
// enums that the recorder helper (005) sets. Written from those callers; the stand-in only records them.
namespace ScreenRecorderLib;

public class RecorderOptions
{
    public SourceOptions? SourceOptions { get; set; }
    public AudioOptions? AudioOptions { get; set; }
    public MouseOptions? MouseOptions { get; set; }
    public VideoEncoderOptions? VideoEncoderOptions { get; set; }
    public OutputOptions? OutputOptions { get; set; }
    public LogOptions? LogOptions { get; set; }
}

public class SourceOptions
{
    public List<RecordingSourceBase> RecordingSources { get; set; } = new();
}

public class AudioOptions
{
    public bool IsAudioEnabled { get; set; }
    public bool IsInputDeviceEnabled { get; set; }
    public bool IsOutputDeviceEnabled { get; set; }
    public string? AudioInputDevice { get; set; }
    public string? AudioOutputDevice { get; set; }
    public float InputVolume { get; set; } = 1f;
    public float OutputVolume { get; set; } = 1f;
    public AudioBitrate Bitrate { get; set; } = AudioBitrate.bitrate_128kbps;
    public AudioChannels Channels { get; set; } = AudioChannels.Stereo;
}

/// <summary>
/// Each enum in this stub has only the one member its callers set. The library's own enums offer
/// more bitrates, channel layouts, profiles, recorder modes and log levels.
/// </summary>
public enum AudioBitrate
{
    bitrate_128kbps
}

public enum AudioChannels
{
    Stereo
}

public class MouseOptions
{
    public bool IsMousePointerEnabled { get; set; }
}

public class VideoEncoderOptions
{
    public IVideoEncoder? Encoder { get; set; }
    /// <summary>Bits per second.</summary>
    public int Bitrate { get; set; }
    public int Framerate { get; set; }
    public bool IsHardwareEncodingEnabled { get; set; }
    public bool IsFragmentedMp4Enabled { get; set; }
    public bool IsMp4FastStartEnabled { get; set; }
}

/// <summary>A video encoder choice.</summary>
public interface IVideoEncoder
{
}

public class H264VideoEncoder : IVideoEncoder
{
    public H264BitrateControlMode BitrateMode { get; set; }
    public H264Profile EncoderProfile { get; set; }
}

public class H265VideoEncoder : IVideoEncoder
{
    public H265BitrateControlMode BitrateMode { get; set; }
}

public enum H264BitrateControlMode
{
    UnconstrainedVBR
}

public enum H264Profile
{
    High
}

public enum H265BitrateControlMode
{
    UnconstrainedVBR
}

public class OutputOptions
{
    public RecorderMode RecorderMode { get; set; }
}

public enum RecorderMode
{
    Video
}

public class LogOptions
{
    public bool IsLogEnabled { get; set; }
    public string? LogFilePath { get; set; }
    public LogLevel LogSeverityLevel { get; set; }
}

public enum LogLevel
{
    Debug
}
