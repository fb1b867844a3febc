/*
 * Pulls spot trading pairs and a planned launch time, converted to UTC, out of an announcement
 * body. Both public parsers start from FlattenBody, which reads the body as JSON and joins the
 * strings of nodes typed "text", uses the raw string when the body is not JSON, and replaces tags
 * with spaces. ParseSpotPairs scans a window of at most 600 characters after the first listing
 * marker, or the whole text when no marker is found, and keeps each pair once.
 * ParseSpotListingTimeUtc tries the CN time pattern before the EN one and shifts the local time to
 * UTC by its offset.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TradeSystem.Core.Listings.Parsing;

/// <summary>
/// Extracts spot symbol pairs and listing timestamps from Binance CMS announcement `bodyCn` HTML.
/// </summary>
public static class BinanceAnnouncementDetailParser
{
    /// <summary>
    /// The first of these markers found, checked in array order, sets where pair scanning begins.
    /// </summary>
    private static readonly string[] ListingSegmentMarkers = ["將上線", "将上线"];
    /// <summary>
    /// The lookbehind skips a pair directly preceded by "USDⓈ-M ". Each side is 2 to 10 uppercase
    /// letters or digits, split by an ASCII or fullwidth slash.
    /// </summary>
    private static readonly Regex PairPatternCn = new(@"(?<!USDⓈ-M )(?<b>[A-Z0-9]{2,10})(?:/|／)(?<q>[A-Z0-9]{2,10})", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// An optional signed offset such as +8 is read before the zone label; without one, Beijing and
    /// Singapore labels are taken as UTC+8 and UTC or GMT as UTC.
    /// </summary>
    private static readonly Regex TimePatternCn = new(
        @"(?<year>\d{4})\s*年\s*(?<month>\d{1,2})\s*月\s*(?<day>\d{1,2})\s*(?:日\s*)?(?<hour>\d{1,2})\s*:\s*(?<minute>\d{2})(?:\s*（?(?<tzOffset>[+-]\d{1,2})）?)? *[（(]?(?<label>UTC|GMT|北京時間|北京时间|新加坡時間|新加坡时间)[)）]?",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// The ordinal suffix on the day is required, and up to 40 non-digit characters may sit between
    /// the year and the hour. A "Singapore" label with no offset is later read as +8.
    /// </summary>
    private static readonly Regex TimePatternEn = new(
        @"(?<month>[A-Za-z]{3,})[.\s]+(?<day>\d{1,2})(?:st|nd|rd|th)[.\s,]+(?<year>\d{4})[^0-9]{0,40}(?<hour>\d{1,2}):(?<minute>\d{2})\s*(?:\(?(?<tzOffset>[+-]\d{1,2})\)?\s*)?\(?(?<label>UTC|Singapore)\)?",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// The array order supplies the 1-based month number that MonthIndexEn returns.
    /// </summary>
    private static readonly string[] MonthNamesEn =
    [
        "Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec",
    ];

    /// <summary>Parses `BASE/QUOTE` spot pairs from CN or EN announcement body HTML.</summary>
    public static IReadOnlyList<(string Base, string Quote)> ParseSpotPairs(string? body)
    {
        var text = FlattenBody(body);
        if (text.Length == 0)
            return Array.Empty<(string, string)>();

        var startIdx = -1;
        foreach (var marker in ListingSegmentMarkers)
        {
            var idx = text.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (idx >= 0)
            {
                // Scanning starts just past the marker, so pairs named before it are ignored.
                startIdx = idx + marker.Length;
                break;
            }
        }

        // For example, a marker ending at index 100 in 1,000 characters of text gives a scan of
        // indexes 100 to 699.
        var segment = startIdx >= 0
            ? text.Substring(startIdx, Math.Min(600, text.Length - startIdx))
            : text;

        // Repeats are dropped while first-seen order is kept, so "ABC/USDT" appearing twice yields
        // one pair.
        var seen = new HashSet<string>();
        var pairs = new List<(string, string)>();
        foreach (Match m in PairPatternCn.Matches(segment))
        {
            var baseSym = m.Groups["b"].Value.ToUpperInvariant();
            var quoteSym = m.Groups["q"].Value.ToUpperInvariant();
            var key = $"{baseSym}/{quoteSym}";
            if (seen.Add(key))
                pairs.Add((baseSym, quoteSym));
        }

        return pairs;
    }

    /// <summary>Concatenates text nodes from JSON body HTML and strips tags.</summary>
    public static string FlattenBody(string? body)
    {
        if (string.IsNullOrEmpty(body))
            return string.Empty;

        string raw;
        try
        {
            using var doc = JsonDocument.Parse(body);
            var sb = new System.Text.StringBuilder();
            WalkJsonForText(doc.RootElement, sb);
            raw = sb.ToString();
        }
        catch (JsonException)
        {
            // A body that is not valid JSON is taken as HTML or plain text as it stands.
            raw = body;
        }

        // Each tag becomes a space rather than nothing, so words on either side of a tag stay
        // apart.
        return Regex.Replace(raw, @"<[^>]+>", " ").Trim();
    }

    private static void WalkJsonForText(JsonElement element, System.Text.StringBuilder sb)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                // A node adds text only when both "type" and "text" are strings and "type" is
                // exactly "text". Recursion still walks into every property, so nested text nodes
                // are collected in document order.
                if (element.TryGetProperty("type", out var typeEl)
                    && typeEl.ValueKind == JsonValueKind.String
                    && string.Equals(typeEl.GetString(), "text", StringComparison.Ordinal)
                    && element.TryGetProperty("text", out var textEl)
                    && textEl.ValueKind == JsonValueKind.String)
                {
                    sb.Append(textEl.GetString()).Append(' ');
                }

                foreach (var prop in element.EnumerateObject())
                    WalkJsonForText(prop.Value, sb);
                break;
            case JsonValueKind.Array:
                foreach (var item in element.EnumerateArray())
                    WalkJsonForText(item, sb);
                break;
        }
    }

    /// <summary>
    /// Parses planned spot launch time (UTC) from CN or EN body. Returns null when no recognizable
    /// launch-time phrase is found.
    /// </summary>
    public static DateTime? ParseSpotListingTimeUtc(string? body)
    {
        var text = FlattenBody(body);
        if (text.Length == 0)
            return null;

        // When the CN pattern matches, the EN pattern is never tried, even if the CN parts later
        // prove out of range and the result is null.
        var cn = TimePatternCn.Match(text);
        if (cn.Success)
        {
            return BuildUtcFromParts(
                int.Parse(cn.Groups["year"].Value, CultureInfo.InvariantCulture),
                int.Parse(cn.Groups["month"].Value, CultureInfo.InvariantCulture),
                int.Parse(cn.Groups["day"].Value, CultureInfo.InvariantCulture),
                int.Parse(cn.Groups["hour"].Value, CultureInfo.InvariantCulture),
                int.Parse(cn.Groups["minute"].Value, CultureInfo.InvariantCulture),
                OffsetOrLabelDefault(cn));
        }

        var en = TimePatternEn.Match(text);
        if (en.Success)
        {
            var month = MonthIndexEn(en.Groups["month"].Value);
            // A month word whose first three letters match no entry makes FindIndex return -1,
            // which becomes 0 and then null.
            if (month < 1)
                return null;
            return BuildUtcFromParts(
                int.Parse(en.Groups["year"].Value, CultureInfo.InvariantCulture),
                month,
                int.Parse(en.Groups["day"].Value, CultureInfo.InvariantCulture),
                int.Parse(en.Groups["hour"].Value, CultureInfo.InvariantCulture),
                int.Parse(en.Groups["minute"].Value, CultureInfo.InvariantCulture),
                OffsetOrLabelDefault(en));
        }

        return null;
    }

    private static int MonthIndexEn(string token)
    {
        if (token.Length < 3)
            return 0;

        // Only the first three letters are compared, so "September" and "Sept" both give 9.
        var prefix = token.Substring(0, 3);
        return Array.FindIndex(MonthNamesEn, m => m.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) + 1;
    }

    private static string OffsetOrLabelDefault(Match match)
    {
        var offset = match.Groups["tzOffset"].Value;
        if (offset.Length > 0)
            return offset;

        // An empty string returned here means the time is already UTC and is not shifted.
        var label = match.Groups["label"].Value;
        // Beijing and Singapore time are both UTC+8.
        return string.Equals(label, "UTC", StringComparison.OrdinalIgnoreCase)
            || string.Equals(label, "GMT", StringComparison.OrdinalIgnoreCase)
            ? string.Empty
            : "+8";
    }

    private static DateTime? BuildUtcFromParts(int year, int month, int day, int hour, int minute, string tzOffset)
    {
        try
        {
            var utc = new DateTime(year, month, day, hour, minute, 0, DateTimeKind.Utc);
            if (!string.IsNullOrEmpty(tzOffset)
                && int.TryParse(tzOffset, NumberStyles.Integer, CultureInfo.InvariantCulture, out var hours))
            {
                // The offset is subtracted, so 20:00 at +8 becomes 12:00 UTC, and 22:00 at -5
                // becomes 03:00 on the next day.
                utc = utc.AddHours(-hours);
            }

            return utc;
        }
        catch (ArgumentOutOfRangeException)
        {
            // Impossible parts, such as month 13, hour 25 or day 31 in a 30-day month, make the
            // DateTime constructor throw, and null is returned instead.
            return null;
        }
    }
}
