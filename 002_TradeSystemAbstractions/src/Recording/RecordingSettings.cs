/*
 * Holds one recording session's capture, video, audio and output parameters as mutable properties
 * with defaults. ResolveBitrateKbps turns the quality preset into a bitrate in kbps. Clone copies
 * every property into a new instance and gives it its own monitor list, so later edits to either
 * copy stay apart.
 */
namespace TradeSystem.Abstractions.Recording;

/// <summary>
/// All video/audio recording parameters. One instance describes one recording session.
/// </summary>
public sealed class RecordingSettings
{
    public const int MinimumFreeDiskSpaceMegabytes = 1024; // 1 GB hard threshold, auto-stop trigger
    public const int RequiredFreeDiskSpaceToStartMegabytes = 2048; // 2 GB soft threshold, blocks start

    /// <summary>
    /// Defaults to ApplicationWindow. WindowTarget has no initializer, so it starts as MainWindow,
    /// the enum's first member.
    /// </summary>
    public RecordingSourceKind SourceKind { get; set; } = RecordingSourceKind.ApplicationWindow;
    public List<string> MonitorDeviceNames { get; set; } = new();
    public RecordingWindowTarget WindowTarget { get; set; }
    public string? WindowTitle { get; set; }
    public string? RegionMonitorDeviceName { get; set; }
    public int RegionLeft { get; set; }
    public int RegionTop { get; set; }
    /// <summary>
    /// The region defaults to 1280 by 720, placed at offset 0,0.
    /// </summary>
    public int RegionWidth { get; set; } = 1280;
    public int RegionHeight { get; set; } = 720;
    public bool CaptureCursor { get; set; } = true;

    public RecordingQualityPreset Quality { get; set; } = RecordingQualityPreset.Medium;
    public int CustomBitrateKbps { get; set; } = 8000;
    public int Framerate { get; set; } = 30;
    /// <summary>
    /// Codec has no initializer, so it starts as H264, the enum's first member.
    /// </summary>
    public RecordingVideoCodec Codec { get; set; }
    public bool HardwareEncoding { get; set; } = true;

    public bool RecordMicrophone { get; set; } = true;
    public string? MicrophoneDeviceId { get; set; }
    public float MicrophoneVolume { get; set; } = 1f;
    public bool RecordSystemAudio { get; set; } = true;
    public string? SystemAudioDeviceId { get; set; }
    public float SystemAudioVolume { get; set; } = 1f;

    public string? OutputFolder { get; set; }
    /// <summary>
    /// Both limits start at 0 when they are not set.
    /// </summary>
    public int MaxDurationMinutes { get; set; }
    public int MaxFileSizeMegabytes { get; set; }

    /// <summary>
    /// Maps the preset to kbps. Low, Medium and High read fixed constants from
    /// RecordingQualityBitrates, Custom returns CustomBitrateKbps exactly as entered, and any value
    /// outside the enum falls back to Medium. Example: Quality = Custom with the default
    /// CustomBitrateKbps gives 8000.
    /// </summary>
    public int ResolveBitrateKbps()
    {
        return Quality switch
        {
            RecordingQualityPreset.Low => RecordingQualityBitrates.Low,
            RecordingQualityPreset.Medium => RecordingQualityBitrates.Medium,
            RecordingQualityPreset.High => RecordingQualityBitrates.High,
            RecordingQualityPreset.Custom => CustomBitrateKbps,
            _ => RecordingQualityBitrates.Medium
        };
    }

    /// <summary>
    /// Copies each property one by one. MonitorDeviceNames gets a new list, so adding a monitor to
    /// the clone leaves the original unchanged. Any property added to this class must also be added
    /// here, or a clone will silently carry its default instead.
    /// </summary>
    public RecordingSettings Clone()
    {
        return new RecordingSettings
        {
            SourceKind = SourceKind,
            MonitorDeviceNames = new List<string>(MonitorDeviceNames),
            WindowTarget = WindowTarget,
            WindowTitle = WindowTitle,
            RegionMonitorDeviceName = RegionMonitorDeviceName,
            RegionLeft = RegionLeft,
            RegionTop = RegionTop,
            RegionWidth = RegionWidth,
            RegionHeight = RegionHeight,
            CaptureCursor = CaptureCursor,
            Quality = Quality,
            CustomBitrateKbps = CustomBitrateKbps,
            Framerate = Framerate,
            Codec = Codec,
            HardwareEncoding = HardwareEncoding,
            RecordMicrophone = RecordMicrophone,
            MicrophoneDeviceId = MicrophoneDeviceId,
            MicrophoneVolume = MicrophoneVolume,
            RecordSystemAudio = RecordSystemAudio,
            SystemAudioDeviceId = SystemAudioDeviceId,
            SystemAudioVolume = SystemAudioVolume,
            OutputFolder = OutputFolder,
            MaxDurationMinutes = MaxDurationMinutes,
            MaxFileSizeMegabytes = MaxFileSizeMegabytes
        };
    }
}
