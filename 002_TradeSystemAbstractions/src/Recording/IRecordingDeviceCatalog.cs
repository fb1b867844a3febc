/*
 * Declares read-only lists of monitors, microphones, audio outputs and application windows, plus a
 * Refresh method.
 */
using System.Collections.Generic;

namespace TradeSystem.Abstractions.Recording;

/// <summary>
/// Supplies the recordable-device catalogs.
/// </summary>
public interface IRecordingDeviceCatalog
{
    IReadOnlyList<RecordingMonitorInfo> GetMonitors();
    /// <summary>
    /// Microphones and audio outputs both use RecordingAudioDeviceInfo.
    /// </summary>
    IReadOnlyList<RecordingAudioDeviceInfo> GetMicrophones();
    IReadOnlyList<RecordingAudioDeviceInfo> GetAudioOutputs();
    IReadOnlyList<RecordingWindowInfo> GetApplicationWindows();

    /// <summary>Rebuilds the catalogs.</summary>
    void Refresh();
}
