namespace TradeSystem.Abstractions.Recording;

/// <summary>Bitrate (Kbps) per quality preset.</summary>
public static class RecordingQualityBitrates
{
    /// <summary>
    /// Kbps values. Medium's 8000 equals the default CustomBitrateKbps, so switching Medium to
    /// Custom keeps the same bitrate.
    /// </summary>
    public const int Low = 3000;
    public const int Medium = 8000;
    public const int High = 16000;
}

/// <summary>Output container format.</summary>
public enum RecordingContainerFormat
{
    /// <summary>
    /// Mp4 is the only container format.
    /// </summary>
    Mp4
}

/// <summary>What to do when a target file already exists.</summary>
public enum RecordingFileExistsPolicy
{
    /// <summary>
    /// AskUser is the default when the policy is left unset.
    /// </summary>
    AskUser,
    AutoSuffix,
    Overwrite
}
