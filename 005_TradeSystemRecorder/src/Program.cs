/*
 * Runs as a child process that records the screen under a parent's control. With --devices it
 * prints one JSON catalog of monitors, microphones and audio outputs and exits. Otherwise it
 * prints a "ready" line, then a background thread reads one JSON command per line from standard
 * input and forwards start, stop, pause and resume to a RecordingHost. Host events go back out as
 * camelCase JSON lines on standard output. The main thread blocks on a ManualResetEventSlim until
 * completion, a host failure, an incomplete start command or closed input sets it, or until twelve
 * hours pass.
 */
using System.Text.Json;
using ScreenRecorderLib;
using TradeSystem.Abstractions.Recording;

namespace TradeSystem.Recorder;

internal static class Program
{
    private static int Main(string[] args)
    {
        // Both encodings are UTF-8 with no byte-order mark, so no BOM bytes come before the first
        // JSON line the parent parses.
        Console.OutputEncoding = new System.Text.UTF8Encoding(false);
        Console.InputEncoding = new System.Text.UTF8Encoding(false);

        // Case-insensitive binding lets the parent send property names in any casing, while
        // replies always use camelCase.
        var jsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true
        };

        // Парная оболочка запрашивает список устройств отдельно: так каталог
        // мониторов и аудиоустройств получается независимо от запуска записи.
        if (args.Contains("--devices"))
        {
            WriteDeviceList(jsonOptions);
            return 0;
        }

        // Every Emit call takes this one lock, so messages written from different threads come out
        // as whole lines.
        var writeLock = new object();
        var host = new RecordingHost();
        // Set by Completed, by Failed, by a start command missing settings or a path, and when
        // input ends, and Main returns once it is set.
        var finished = new ManualResetEventSlim(false);

        host.StateChanged += state => Emit(writeLock, jsonOptions, new RecorderMessage
        {
            Event = "state",
            State = state
        });
        host.Completed += (path, size) =>
        {
            Emit(writeLock, jsonOptions, new RecorderMessage
            {
                Event = "completed",
                FilePath = path,
                FileSizeBytes = size
            });
            finished.Set();
        };
        // Any host failure ends the process, including a failure raised while stopping. A
        // malformed command line only emits "failed" and keeps reading.
        host.Failed += message =>
        {
            Emit(writeLock, jsonOptions, new RecorderMessage
            {
                Event = "failed",
                Message = message
            });
            finished.Set();
        };

        // Команды приходят построчными JSON-объектами со стандартного ввода.
        Emit(writeLock, jsonOptions, new RecorderMessage { Event = "ready" });

        // The thread is marked background, so it does not keep the process alive after Main
        // returns.
        var input = new Thread(() =>
        {
            while (true)
            {
                string? line;
                // An exception while reading is treated the same as end of input.
                try
                {
                    line = Console.In.ReadLine();
                }
                catch
                {
                    line = null;
                }

                if (line is null)
                {
                    // Родительский процесс закрыл стандартный ввод: останавливаем
                    // запись и ждём её завершения.
                    host.Stop();
                    // This waits up to 20 seconds for Completed or Failed. Setting finished
                    // afterwards wakes Main even if neither event arrived.
                    finished.Wait(TimeSpan.FromSeconds(20));
                    finished.Set();
                    return;
                }

                if (line.Length == 0) continue;

                RecorderCommand? command;
                try
                {
                    command = JsonSerializer.Deserialize<RecorderCommand>(line, jsonOptions);
                }
                catch (Exception exception)
                {
                    Emit(writeLock, jsonOptions, new RecorderMessage
                    {
                        Event = "failed",
                        Message = "Неразборчивая команда: " + exception.Message
                    });
                    continue;
                }

                // A line holding the JSON literal null deserializes to null and is ignored.
                if (command is null) continue;

                // Unknown command names fall through the switch with no reply.
                switch (command.Command)
                {
                    case "start":
                        // An incomplete start command reports failure, sets finished and ends this
                        // thread, so the process exits.
                        if (command.Settings is null || string.IsNullOrWhiteSpace(command.FilePath))
                        {
                            Emit(writeLock, jsonOptions, new RecorderMessage
                            {
                                Event = "failed",
                                Message = "Команда начала записи без настроек"
                            });
                            finished.Set();
                            return;
                        }
                        // The handle only matters for ApplicationWindow sources, where zero is
                        // rejected.
                        host.Start(command.Settings, command.FilePath, (IntPtr)command.WindowHandle);
                        break;
                    case "stop":
                        host.Stop();
                        break;
                    case "pause":
                        host.Pause();
                        break;
                    case "resume":
                        host.Resume();
                        break;
                }
            }
        })
        { IsBackground = true };
        input.Start();

        finished.Wait(TimeSpan.FromHours(12));
        return 0;
    }

    /// <summary>
    /// Exactly one JSON line is always printed. An exception anywhere in enumeration is swallowed,
    /// so the lists may be partial or empty.
    /// </summary>
    internal static void WriteDeviceList(JsonSerializerOptions options)
    {
        var list = new RecorderDeviceList();
        try
        {
            var adapterInfo = MonitorNames.Query();
            var displays = ScreenRecorderLib.Recorder.GetDisplays();
            foreach (var display in displays)
            {
                // The display name falls back from the native lookup to the library's friendly
                // name, and then to the raw device name.
                adapterInfo.TryGetValue(display.DeviceName, out var native);
                var friendly = !string.IsNullOrWhiteSpace(native.FriendlyName)
                    ? native.FriendlyName
                    : (!string.IsNullOrWhiteSpace(display.FriendlyName)
                        ? display.FriendlyName
                        : display.DeviceName);
                list.Monitors.Add(new RecordingMonitorInfo(
                    display.DeviceName,
                    friendly,
                    native.Width,
                    native.Height,
                    native.IsPrimary));
            }

            foreach (var device in ScreenRecorderLib.Recorder.GetSystemAudioDevices(AudioDeviceSource.InputDevices))
            {
                list.Microphones.Add(new RecordingAudioDeviceInfo(
                    device.DeviceName,
                    string.IsNullOrWhiteSpace(device.FriendlyName) ? device.DeviceName : device.FriendlyName));
            }

            foreach (var device in ScreenRecorderLib.Recorder.GetSystemAudioDevices(AudioDeviceSource.OutputDevices))
            {
                list.AudioOutputs.Add(new RecordingAudioDeviceInfo(
                    device.DeviceName,
                    string.IsNullOrWhiteSpace(device.FriendlyName) ? device.DeviceName : device.FriendlyName));
            }
        }
        catch
        {
        }

        Console.Out.WriteLine(JsonSerializer.Serialize(list, options));
        Console.Out.Flush();
    }

    /// <summary>
    /// Serialization happens outside the lock. The write and the flush happen inside it, so the
    /// parent sees each message at once.
    /// </summary>
    private static void Emit(object writeLock, JsonSerializerOptions options, RecorderMessage message)
    {
        var line = JsonSerializer.Serialize(message, options);
        lock (writeLock)
        {
            Console.Out.WriteLine(line);
            Console.Out.Flush();
        }
    }
}
