/*
 * Wraps a ScreenRecorderLib recorder. Start turns RecordingSettings into RecorderOptions covering
 * sources, audio, cursor, encoder and logging, creates a recorder, subscribes to it and records to
 * the given path. The library's status, completion and failure events are re-raised as
 * StateChanged, Completed (with the file size) and Failed. Exceptions during setup and stopping
 * are reported through Failed instead of being thrown. Stop, Pause and Resume act on the most
 * recently created recorder and do nothing before Start has stored one.
 */
using ScreenRecorderLib;
using TradeSystem.Abstractions.Recording;

namespace TradeSystem.Recorder;

/// <summary>
/// Обертка над ScreenRecorderLib: принимает настройки записи и запускает запись,
/// отчитывается о состоянии и ошибках.
/// </summary>
internal sealed class RecordingHost
{
    /// <summary>
    /// Stays null until Start gets past building options and creating the recorder.
    /// </summary>
    private ScreenRecorderLib.Recorder? _recorder;

    public event Action<RecordingState>? StateChanged;
    public event Action<string, long>? Completed;
    public event Action<string>? Failed;

    public void Start(RecordingSettings settings, string filePath, IntPtr windowHandle)
    {
        try
        {
            var options = BuildOptions(settings, windowHandle, filePath);
            var recorder = ScreenRecorderLib.Recorder.CreateRecorder(options);
            // Handlers are attached before Record, so status changes and failures from the start
            // of recording reach the host.
            recorder.OnRecordingComplete += OnComplete;
            recorder.OnRecordingFailed += OnFailed;
            recorder.OnStatusChanged += OnStatusChanged;
            _recorder = recorder;
            recorder.Record(filePath);
        }
        catch (Exception exception)
        {
            // Setup errors surface here: no monitors, a zero window handle, or a region without a
            // positive size.
            Failed?.Invoke(exception.Message);
        }
    }

    public void Stop()
    {
        try { _recorder?.Stop(); }
        catch (Exception exception) { Failed?.Invoke("Не удалось остановить запись: " + exception.Message); }
    }

    public void Pause()
    {
        // Pause and Resume failures are swallowed. Stop failures are reported through Failed.
        try { _recorder?.Pause(); }
        catch { }
    }

    public void Resume()
    {
        try { _recorder?.Resume(); }
        catch { }
    }

    private void OnStatusChanged(object? sender, RecordingStatusEventArgs e)
    {
        // Any library status not listed here is reported as Idle.
        StateChanged?.Invoke(e.Status switch
        {
            RecorderStatus.Recording => RecordingState.Recording,
            RecorderStatus.Paused => RecordingState.Paused,
            RecorderStatus.Finishing => RecordingState.Finishing,
            _ => RecordingState.Idle
        });
    }

    private void OnComplete(object? sender, RecordingCompleteEventArgs e)
    {
        // The size stays 0 when the file is missing or cannot be inspected.
        var size = 0L;
        try
        {
            var info = new FileInfo(e.FilePath);
            size = info.Exists ? info.Length : 0L;
        }
        catch { }

        Completed?.Invoke(e.FilePath, size);
    }

    private void OnFailed(object? sender, RecordingFailedEventArgs e) => Failed?.Invoke(e.Error);

    /// <summary>
    /// Output is video mode. The mouse pointer flag and each source's cursor flag both follow
    /// CaptureCursor.
    /// </summary>
    private static RecorderOptions BuildOptions(RecordingSettings settings, IntPtr windowHandle, string filePath)
    {
        var sources = BuildSources(settings, windowHandle);
        var options = new RecorderOptions
        {
            SourceOptions = new SourceOptions { RecordingSources = sources },
            AudioOptions = BuildAudioOptions(settings),
            MouseOptions = new MouseOptions { IsMousePointerEnabled = settings.CaptureCursor },
            VideoEncoderOptions = BuildVideoOptions(settings),
            OutputOptions = new OutputOptions { RecorderMode = RecorderMode.Video },
            LogOptions = BuildLogOptions(filePath)
        };
        return options;
    }

    private static List<RecordingSourceBase> BuildSources(RecordingSettings settings, IntPtr windowHandle)
    {
        // Displays are checked for every source kind, so a machine with no displays fails even
        // window capture.
        var displays = ScreenRecorderLib.Recorder.GetDisplays();
        if (displays.Count == 0)
            throw new InvalidOperationException("Не найдено ни одного монитора для записи");

        switch (settings.SourceKind)
        {
            case RecordingSourceKind.ApplicationWindow:
            {
                if (windowHandle == IntPtr.Zero)
                    throw new InvalidOperationException("Окно приложения недоступно для записи");
                return new List<RecordingSourceBase>
                {
                    new WindowRecordingSource(windowHandle)
                    {
                        IsCursorCaptureEnabled = settings.CaptureCursor,
                        IsBorderRequired = false
                    }
                };
            }
            case RecordingSourceKind.Region:
            {
                // An unknown or blank monitor name falls back to the first display. Left and top
                // are passed through unchecked; only width and height must be positive.
                var deviceName = ResolveMonitor(settings.RegionMonitorDeviceName, displays);
                if (settings.RegionWidth <= 0 || settings.RegionHeight <= 0)
                    throw new InvalidOperationException("Область записи не задана");
                return new List<RecordingSourceBase>
                {
                    new DisplayRecordingSource(deviceName)
                    {
                        IsCursorCaptureEnabled = settings.CaptureCursor,
                        SourceRect = new ScreenRect(
                            settings.RegionLeft,
                            settings.RegionTop,
                            settings.RegionWidth,
                            settings.RegionHeight)
                    }
                };
            }
            case RecordingSourceKind.Monitors:
            {
                // Requested names are kept only if a display matches them, ignoring case. For
                // example, requesting A and Z with displays A and B records only A. If nothing
                // matches, the first display is used.
                var deviceNames = settings.MonitorDeviceNames
                    .Where(name => displays.Any(display => string.Equals(display.DeviceName, name, StringComparison.OrdinalIgnoreCase)))
                    .ToList();
                if (deviceNames.Count == 0)
                    deviceNames.Add(displays[0].DeviceName);
                return deviceNames
                    .Select(name => (RecordingSourceBase)new DisplayRecordingSource(name)
                    {
                        IsCursorCaptureEnabled = settings.CaptureCursor
                    })
                    .ToList();
            }
            default:
                // Any other source kind records every display.
                return displays
                    .Select(display => (RecordingSourceBase)new DisplayRecordingSource(display.DeviceName)
                    {
                        IsCursorCaptureEnabled = settings.CaptureCursor
                    })
                    .ToList();
        }
    }

    /// <summary>
    /// Relies on displays being non-empty, which BuildSources checks first.
    /// </summary>
    private static string ResolveMonitor(string? preferred, List<RecordableDisplay> displays)
    {
        if (!string.IsNullOrWhiteSpace(preferred))
        {
            var match = displays.FirstOrDefault(display =>
                string.Equals(display.DeviceName, preferred, StringComparison.OrdinalIgnoreCase));
            if (match is not null) return match.DeviceName;
        }
        return displays[0].DeviceName;
    }

    private static AudioOptions BuildAudioOptions(RecordingSettings settings)
    {
        // Audio is on if either side is on. Each device id is passed only for its enabled side,
        // while both volumes are always passed.
        var enabled = settings.RecordMicrophone || settings.RecordSystemAudio;
        return new AudioOptions
        {
            IsAudioEnabled = enabled,
            IsInputDeviceEnabled = settings.RecordMicrophone,
            IsOutputDeviceEnabled = settings.RecordSystemAudio,
            AudioInputDevice = settings.RecordMicrophone ? settings.MicrophoneDeviceId : null,
            AudioOutputDevice = settings.RecordSystemAudio ? settings.SystemAudioDeviceId : null,
            InputVolume = settings.MicrophoneVolume,
            OutputVolume = settings.SystemAudioVolume,
            Bitrate = AudioBitrate.bitrate_128kbps,
            Channels = AudioChannels.Stereo
        };
    }

    private static VideoEncoderOptions BuildVideoOptions(RecordingSettings settings)
    {
        IVideoEncoder encoder;
        // Only H265 selects HEVC. Every other codec value uses H264 with the High profile.
        if (settings.Codec == RecordingVideoCodec.H265)
        {
            encoder = new H265VideoEncoder
            {
                BitrateMode = H265BitrateControlMode.UnconstrainedVBR
            };
        }
        else
        {
            encoder = new H264VideoEncoder
            {
                BitrateMode = H264BitrateControlMode.UnconstrainedVBR,
                EncoderProfile = H264Profile.High
            };
        }

        // The bitrate is converted from kbps to bits per second, so 8000 becomes 8,000,000.
        // Fragmented MP4 is on and fast start is off.
        return new VideoEncoderOptions
        {
            Encoder = encoder,
            Bitrate = settings.ResolveBitrateKbps() * 1000,
            Framerate = settings.Framerate,
            IsHardwareEncodingEnabled = settings.HardwareEncoding,
            IsFragmentedMp4Enabled = true,
            IsMp4FastStartEnabled = false
        };
    }

    /// <summary>
    /// Logs go to LocalApplicationData\TradeSystem\Logs, one file per local day named with
    /// dd-MM-yyyy. If the folder cannot be created, logging is turned off instead of failing the
    /// recording.
    /// </summary>
    private static LogOptions BuildLogOptions(string filePath)
    {
        var logRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TradeSystem",
            "Logs");
        try
        {
            Directory.CreateDirectory(logRoot);
        }
        catch
        {
            return new LogOptions { IsLogEnabled = false };
        }
        return new LogOptions
        {
            IsLogEnabled = true,
            LogFilePath = Path.Combine(logRoot, $"recording-{DateTime.Now:dd-MM-yyyy}.log"),
            LogSeverityLevel = LogLevel.Debug
        };
    }
}

/// <summary>
/// A plain mutable struct. Its default value has a null FriendlyName, zero Width and Height, and
/// IsPrimary false.
/// </summary>
internal struct MonitorDetails
{
    public string FriendlyName;
    public int Width;
    public int Height;
    public bool IsPrimary;
}
