// Stand-in for ScreenRecorderLib (Windows-only, not served here): the recorder that the recorder
// helper (005) drives, written from that helper's calls. It captures nothing. It reports its status
// as a recorder would (recording, paused, finishing, idle), creates the output file it is given when
// recording starts, completes it on Stop with a plain placeholder text (no video) and then raises
// completion. It offers one display, one microphone and one audio output.
using System.Diagnostics;

namespace ScreenRecorderLib;

public enum RecorderStatus
{
    Idle,
    Recording,
    Paused,
    Finishing
}

public class RecordingStatusEventArgs : EventArgs
{
    public RecordingStatusEventArgs(RecorderStatus status) => Status = status;
    public RecorderStatus Status { get; }
}

public class RecordingCompleteEventArgs : EventArgs
{
    public RecordingCompleteEventArgs(string filePath) => FilePath = filePath;
    public string FilePath { get; }
}

public class RecordingFailedEventArgs : EventArgs
{
    public RecordingFailedEventArgs(string error) => Error = error;
    public string Error { get; }
}

public class Recorder
{
    private readonly RecorderOptions _options;
    private readonly object _gate = new();
    private readonly Stopwatch _recorded = new();
    private RecorderStatus _status = RecorderStatus.Idle;
    private string _filePath = string.Empty;

    private Recorder(RecorderOptions options)
    {
        _options = options;
    }

    public event EventHandler<RecordingCompleteEventArgs>? OnRecordingComplete;
    public event EventHandler<RecordingFailedEventArgs>? OnRecordingFailed;
    public event EventHandler<RecordingStatusEventArgs>? OnStatusChanged;

    public static Recorder CreateRecorder(RecorderOptions options) => new(options);

    /// <summary>
    /// The library's GetDisplays lists the machine's real displays, but this stub always gives this
    /// one fixed display. GetSystemAudioDevices below likewise gives one fixed device for each
    /// source rather than the system's devices.
    /// </summary>
    public static List<RecordableDisplay> GetDisplays() =>
        new() { new RecordableDisplay(@"\\.\DISPLAY1", "Stand-in display") };

    public static List<AudioDevice> GetSystemAudioDevices(AudioDeviceSource source) =>
        source == AudioDeviceSource.InputDevices
            ? new() { new AudioDevice("stand-in-microphone", "Stand-in microphone") }
            : new() { new AudioDevice("stand-in-speakers", "Stand-in speakers") };

    /// <summary>Creates the output file with what was asked, then reports Recording.</summary>
    public void Record(string filePath)
    {
        lock (_gate)
        {
            if (_status != RecorderStatus.Idle) return;
            try
            {
                File.WriteAllText(filePath, DescribeRequest());
            }
            catch (Exception exception)
            {
                Fail(exception.Message);
                return;
            }
            _filePath = filePath;
            _recorded.Restart();
            SetStatus(RecorderStatus.Recording);
        }
    }

    public void Pause()
    {
        lock (_gate)
        {
            if (_status != RecorderStatus.Recording) return;
            _recorded.Stop();
            SetStatus(RecorderStatus.Paused);
        }
    }

    public void Resume()
    {
        lock (_gate)
        {
            if (_status != RecorderStatus.Paused) return;
            _recorded.Start();
            SetStatus(RecorderStatus.Recording);
        }
    }

    /// <summary>Reports Finishing, completes the file, reports Idle and raises completion.</summary>
    public void Stop()
    {
        lock (_gate)
        {
            if (_status is not (RecorderStatus.Recording or RecorderStatus.Paused)) return;
            _recorded.Stop();
            SetStatus(RecorderStatus.Finishing);
            try
            {
                File.AppendAllText(_filePath, FormattableString.Invariant($"recorded: {_recorded.Elapsed:c}\n"));
            }
            catch (Exception exception)
            {
                SetStatus(RecorderStatus.Idle);
                Fail(exception.Message);
                return;
            }
            SetStatus(RecorderStatus.Idle);
            Log("complete " + _filePath);
            OnRecordingComplete?.Invoke(this, new RecordingCompleteEventArgs(_filePath));
        }
    }

    /// <summary>
    /// Every status, failure and completion event in this stub is raised on the caller's thread
    /// while _gate is held, so a handler sees it before Record, Pause, Resume or Stop returns. The
    /// library instead raises its events asynchronously from its own threads, and completion
    /// arrives some time after Stop.
    /// </summary>
    private void SetStatus(RecorderStatus status)
    {
        _status = status;
        Log("status " + status);
        OnStatusChanged?.Invoke(this, new RecordingStatusEventArgs(status));
    }

    private void Fail(string error)
    {
        Log("failed " + error);
        OnRecordingFailed?.Invoke(this, new RecordingFailedEventArgs(error));
    }

    private string DescribeRequest()
    {
        var sources = (_options.SourceOptions?.RecordingSources ?? new()).Select(source => source switch
        {
            WindowRecordingSource window => FormattableString.Invariant($"window 0x{window.Handle:X}"),
            DisplayRecordingSource { SourceRect: { } rect } display =>
                FormattableString.Invariant($"{display.DeviceName} region {rect.Left},{rect.Top} {rect.Width}x{rect.Height}"),
            DisplayRecordingSource display => display.DeviceName,
            _ => source.GetType().Name
        });
        var video = _options.VideoEncoderOptions;
        var audio = _options.AudioOptions;
        return "Placeholder written by the ScreenRecorderLib stand-in: no screen or sound was captured.\n"
            + "sources: " + string.Join("; ", sources) + "\n"
            + FormattableString.Invariant($"video: {video?.Encoder?.GetType().Name}, {video?.Bitrate} bit/s, {video?.Framerate} fps\n")
            + FormattableString.Invariant($"audio: {(audio is { IsAudioEnabled: true } ? $"microphone {(audio.IsInputDeviceEnabled ? audio.AudioInputDevice ?? "default" : "off")}, output {(audio.IsOutputDeviceEnabled ? audio.AudioOutputDevice ?? "default" : "off")}" : "off")}\n");
    }

    /// <summary>Appends one line to the library log when the options ask for one.</summary>
    private void Log(string text)
    {
        if (_options.LogOptions is not { IsLogEnabled: true, LogFilePath: { } path }) return;
        try { File.AppendAllText(path, FormattableString.Invariant($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [stand-in] {text}\n")); }
        catch { }
    }
}
