/*
 * Runs the built recorder helper as a child process and drives it through stdin and stdout one
 * JSON line at a time. RecorderProcess collects stdout lines into a blocking queue that closes
 * when the stream ends, so each read waits up to 30 seconds and reports end of output as null.
 * Tests send commands and check event lines in order: a ready event, then state changes, then
 * completed or failed. They also check the exit code, the written file, and the day's log under
 * the test data folder.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;

namespace TradeSystem.Tests;

/// <summary>
/// The recorder helper run as the parent runs it, a child process speaking JSON lines, with the
/// ScreenRecorderLib stand-in in place of the capture library. HOME and XDG_DATA_HOME of the test run are
/// handed on to it.
/// </summary>
public class RecorderTests
{
    /// <summary>
    /// Serialises a start command for a 10,20 region of the given width and height 360; width 0 is
    /// used to make the start fail.
    /// </summary>
    private static string StartRegion(string filePath, int width = 640) => JsonSerializer.Serialize(new
    {
        command = "start",
        settings = new { sourceKind = 3, regionLeft = 10, regionTop = 20, regionWidth = width, regionHeight = 360 },
        filePath
    });

    [Fact]
    public void Devices_prints_one_json_line_with_the_monitors_microphones_and_outputs()
    {
        using var recorder = RecorderProcess.Start("--devices");
        var line = recorder.Next();
        Assert.True(recorder.WaitForExit(out var exitCode));
        Assert.Equal(0, exitCode);
        // Null means the stream closed after the single line, so --devices writes exactly one
        // line.
        Assert.Null(recorder.NextOrNull());

        var devices = JsonDocument.Parse(line).RootElement;
        var monitor = Assert.Single(devices.GetProperty("monitors").EnumerateArray());
        Assert.Equal(@"\\.\DISPLAY1", monitor.GetProperty("deviceName").GetString());
        Assert.Equal("Stand-in display", monitor.GetProperty("displayName").GetString());
        Assert.Equal("stand-in-microphone", Assert.Single(devices.GetProperty("microphones").EnumerateArray()).GetProperty("deviceId").GetString());
        Assert.Equal("stand-in-speakers", Assert.Single(devices.GetProperty("audioOutputs").EnumerateArray()).GetProperty("deviceId").GetString());
    }

    [Fact]
    public void A_session_reports_ready_each_state_and_completion_and_writes_the_file()
    {
        var file = NewFilePath();
        using var recorder = RecorderProcess.Start();
        // The helper announces ready before it reads any command; sending earlier is not needed
        // for the check but the event must be consumed first.
        Assert.Equal("ready", recorder.NextEvent().Event);

        recorder.Send(StartRegion(file));
        Assert.Equal(("state", 1), recorder.NextEvent());
        recorder.Send("""{"command":"pause"}""");
        Assert.Equal(("state", 2), recorder.NextEvent());
        recorder.Send("""{"command":"resume"}""");
        Assert.Equal(("state", 1), recorder.NextEvent());
        recorder.Send("""{"command":"stop"}""");
        Assert.Equal(("state", 3), recorder.NextEvent());
        // Stopping reports two further state changes, 3 and then 0, before the completed line.
        Assert.Equal(("state", 0), recorder.NextEvent());

        // Read with Next rather than NextEvent, so the assertion does not depend on the completed
        // line's state field.
        var completed = JsonDocument.Parse(recorder.Next()).RootElement;
        Assert.Equal("completed", completed.GetProperty("event").GetString());
        Assert.Equal(file, completed.GetProperty("filePath").GetString());
        Assert.True(recorder.WaitForExit(out var exitCode));
        Assert.Equal(0, exitCode);

        // The size reported in the completed event must equal the file's real length on disk.
        Assert.Equal(new FileInfo(file).Length, completed.GetProperty("fileSizeBytes").GetInt64());
        // The text records the monitor and the region the start command asked for, 10,20 and
        // 640x360.
        Assert.Contains(@"\\.\DISPLAY1 region 10,20 640x360", File.ReadAllText(file));
        // The log path follows from the data folder handed to the child, under
        // share/TradeSystem/Logs, with one file per local day.
        var log = Path.Combine(TestHost.DataFolder, "share", "TradeSystem", "Logs", $"recording-{DateTime.Now:dd-MM-yyyy}.log");
        Assert.Contains("complete " + file, File.ReadAllText(log));
    }

    [Fact]
    public void End_of_input_stops_the_recording_and_completes_it()
    {
        var file = NewFilePath();
        using var recorder = RecorderProcess.Start();
        recorder.NextEvent();
        recorder.Send(StartRegion(file));
        Assert.Equal(("state", 1), recorder.NextEvent());

        // Closing stdin ends the helper's reading, and it then stops and completes the recording
        // as an explicit stop would.
        recorder.CloseInput();
        Assert.Equal(("state", 3), recorder.NextEvent());
        Assert.Equal(("state", 0), recorder.NextEvent());
        Assert.Equal("completed", recorder.NextEvent().Event);
        Assert.True(recorder.WaitForExit(out _));
    }

    [Fact]
    public void Bad_commands_give_failed_lines()
    {
        // A line that is no JSON is reported and reading goes on; a start without settings ends the helper.
        using (var recorder = RecorderProcess.Start())
        {
            recorder.NextEvent();
            // Unparseable input is answered with a failed event and the helper keeps reading, as
            // the next exchange shows.
            recorder.Send("not json");
            Assert.Equal("failed", recorder.NextEvent().Event);
            // A start with no settings fails too, but this failure ends the process.
            recorder.Send("""{"command":"start","filePath":"x.mp4"}""");
            Assert.Equal("failed", recorder.NextEvent().Event);
            Assert.True(recorder.WaitForExit(out _));
        }

        // A region without a size fails in the recorder host, and no file is written.
        var file = NewFilePath();
        using (var recorder = RecorderProcess.Start())
        {
            recorder.NextEvent();
            // Width 0 passes the command reader and fails only when recording begins, with a
            // non-empty message.
            recorder.Send(StartRegion(file, width: 0));
            var failed = JsonDocument.Parse(recorder.Next()).RootElement;
            Assert.Equal("failed", failed.GetProperty("event").GetString());
            Assert.False(string.IsNullOrWhiteSpace(failed.GetProperty("message").GetString()));
            Assert.True(recorder.WaitForExit(out _));
            Assert.False(File.Exists(file));
        }
    }

    /// <summary>
    /// A fresh folder per call keeps tests from seeing each other's files; the folder is created
    /// but the file is left for the helper to write.
    /// </summary>
    private static string NewFilePath()
    {
        var folder = Path.Combine(TestHost.DataFolder, "recordings-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return Path.Combine(folder, "session.mp4");
    }

    /// <summary>The built recorder (copied beside the tests) started with `dotnet`, its output read line by line.</summary>
    private sealed class RecorderProcess : IDisposable
    {
        /// <summary>
        /// Bounds each line read and the exit wait, so a silent helper fails the test rather than
        /// hanging it.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);
        private readonly Process _process;
        /// <summary>
        /// Filled by the output handler on a thread-pool thread and drained by the test thread; the
        /// blocking queue carries lines between them.
        /// </summary>
        private readonly BlockingCollection<string> _lines = new();

        private RecorderProcess(Process process)
        {
            _process = process;
            _process.OutputDataReceived += (_, e) =>
            {
                // Null data marks the end of stdout; completing the queue makes later takes return
                // at once once it is empty, instead of waiting out the timeout.
                if (e.Data is null) _lines.CompleteAdding();
                else _lines.Add(e.Data);
            };
            // Reading starts in the constructor, before any command is sent, so no line is missed.
            _process.BeginOutputReadLine();
        }

        public static RecorderProcess Start(params string[] args)
        {
            // DOTNET_HOST_PATH names the dotnet host running the tests when it is set; otherwise
            // the "dotnet" on PATH is used. Stderr is redirected but never read.
            var info = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                WorkingDirectory = TestHost.DataFolder
            };
            // The recorder's dll is expected in the test output folder; extra arguments such as
            // --devices follow it.
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "TradeSystem.Recorder.dll"));
            foreach (var arg in args) info.ArgumentList.Add(arg);
            return new RecorderProcess(Process.Start(info)!);
        }

        public void Send(string line)
        {
            _process.StandardInput.WriteLine(line);
            _process.StandardInput.Flush();
        }

        /// <summary>
        /// Closing stdin is how the end-of-input test makes the helper stop.
        /// </summary>
        public void CloseInput() => _process.StandardInput.Close();

        public string Next() => NextOrNull() ?? throw new Xunit.Sdk.XunitException("The recorder wrote no further line.");

        /// <summary>
        /// TryTake returns false both on timeout and when the queue is completed and empty, so null
        /// covers a silent helper and a closed stream alike.
        /// </summary>
        public string? NextOrNull() => _lines.TryTake(out var line, Timeout) ? line : null;

        /// <summary>
        /// Throws when the line has no "state" field, so it is only used on events that carry one,
        /// such as ready, state and completed.
        /// </summary>
        public (string Event, int State) NextEvent()
        {
            var message = JsonDocument.Parse(Next()).RootElement;
            return (message.GetProperty("event").GetString()!, message.GetProperty("state").GetInt32());
        }

        /// <summary>
        /// On timeout the exit code is reported as -1 and the process is left for Dispose to kill.
        /// </summary>
        public bool WaitForExit(out int exitCode)
        {
            var exited = _process.WaitForExit(Timeout);
            exitCode = exited ? _process.ExitCode : -1;
            return exited;
        }

        /// <summary>
        /// Kills the helper if it is still running, so a failed test does not leave it behind.
        /// </summary>
        public void Dispose()
        {
            if (!_process.HasExited) _process.Kill();
            _process.Dispose();
        }
    }
}
