using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TradeSystem.Services.Updates;

/// <summary>
/// Describes the current release: its changelog links and release notes.
/// </summary>
public class VersionInfo
{
    [JsonPropertyName("changelog")]
    public string? Changelog { get; set; }

    [JsonPropertyName("changelogEn")]
    public string? ChangelogEn { get; set; }

    [JsonPropertyName("notes")]
    public ReleaseNotesInfo? Notes { get; set; }
}

/// <summary>
/// Holds one localized release-notes block.
/// </summary>
public class ReleaseNotesInfo
{
    /// <summary>
    /// JSON keys are lowercase "ru" and "en"; either list may be absent and stay null.
    /// </summary>
    [JsonPropertyName("ru")]
    public List<string>? Ru { get; set; }

    [JsonPropertyName("en")]
    public List<string>? En { get; set; }
}

/// <summary>
/// Describes a previous release.
/// </summary>
public class PreviousReleaseInfo
{
    /// <summary>
    /// Missing JSON fields leave empty strings rather than null.
    /// </summary>
    [JsonPropertyName("version")]
    public string Version { get; set; } = string.Empty;

    [JsonPropertyName("url")]
    public string Url { get; set; } = string.Empty;
}
