using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace TradeSystem.Core.Listings.Parsing;

/// <summary>
/// Разбор заголовков и списка объявлений OKX о делистинге.
///
/// Таблица в теле объявления выбирается по ключу в первой ячейке первой строки;
/// из каждой строки берутся текст первой ячейки (инструмент/пара) и второй ячейки (дата).
///  - Фьючерс: инструмент берётся из заголовка; дата — из строки таблицы с этим
///    инструментом, а если такой строки нет — первая распознанная дата таблицы.
///    Без даты возвращается null.
///  - Спот:    пары перечислены в первой ячейке строк, дата — во второй.
/// Дата вида "April 9, 2026, 08:00 (UTC)".
/// </summary>
public static class OkxDelistAnnouncementParser
{
    /// <summary>Одна разобранная сделка делистинга.</summary>
    public sealed record DelistEntry(
        string Symbol,        // например "RNDR-USDT"
        string BaseAsset,
        string QuoteAsset,
        DateTime DelistTimeUtc);

    /// <summary>Заголовок фьючерсного объявления: перепетуал/своп OKX.</summary>
    private static readonly Regex PerpTitleRegex = new(
        @"^(?<title>.+?)\s+(?<pair>(?<ccy>[A-Z0-9]+?[*][0-9.]+)|(?<ccy>[A-Z0-9]+?))[-/](?<quote>USDT|USD)[-/](?<term>[0-9]{6})\s+(USDT-M|USD-M|Linear|Perpetual|\()",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    private static readonly Regex BasePairRegex = new(
        @"^(?<base>[A-Z0-9]+?)[-/](?<quote>USDT|USD)(?:[-/]|$)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>HTML-таблица.</summary>
    private static readonly Regex TableRegex = new(
        @"<table[\s\S]*?</table>",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);

    /// <summary>Строка таблицы.</summary>
    private static readonly Regex RowRegex = new(
        @"<tr[\s>][\s\S]*?</tr>",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);

    /// <summary>Ячейки строки.</summary>
    private static readonly Regex CellRegex = new(
        @"<td(?:\s[^>]*)?>(?<cell>[\s\S]*?)</td>",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);

    private static readonly Regex TagRegex = new(
        @"<[^>]+>",
        RegexOptions.Compiled);

    /// <summary>
    /// Разбор фьючерсного объявления (заголовок <paramref name="title"/> + таблица
    /// <paramref name="bodyHtml"/>). Возвращает null, если заголовок не распознался
    /// или дата не найдена.
    /// </summary>
    public static DelistEntry? ParsePerpSingle(string title, string? bodyHtml)
    {
        // An empty or null title gives null before any table work is done.
        if (string.IsNullOrEmpty(title)) return null;

        var titleMatch = PerpTitleRegex.Match(title);
        if (!titleMatch.Success) return null;

        var symbol = $"{titleMatch.Groups["pair"].Value}-{titleMatch.Groups["quote"].Value}".ToUpperInvariant();
        var (baseAsset, quoteAsset) = SplitPair(symbol.Replace("-", string.Empty));

        DateTime? delistTime = null;

        // Дата берётся из строки таблицы, где первая ячейка совпадает с инструментом заголовка.
        var table = bodyHtml is null ? null : FindTableForBase(bodyHtml, "to_date");
        if (table is not null)
        {
            foreach (var (symbolCell, dateCell) in EnumerateRows(table))
            {
                // Spaces are stripped and case is ignored, so a cell like "RNDR - USDT" still
                // equals a title pair "RNDR-USDT".
                if (NormalizeUnderline(symbolCell).Replace(" ", string.Empty)
                        .Equals(symbol, StringComparison.OrdinalIgnoreCase))
                {
                    // The break keeps the matching row's date even when an earlier row already set
                    // the fallback date. If the matching row's date cannot be parsed, the result
                    // is null and no fallback is used.
                    delistTime = TryParseDate(dateCell);
                    break;
                }

                // Строка не нашлась — запоминаем первую распознанную дату.
                delistTime ??= TryParseDate(dateCell);
            }
        }

        // A recognised title without any date produces no entry.
        if (delistTime is null) return null;

        // The symbol comes from SplitPair. For example, core "ETHUSDT" gives "ETH-USDT-SWAP", and
        // a core with no known quote suffix gets "USDT".
        return new DelistEntry($"{baseAsset}-{quoteAsset}-SWAP", baseAsset, quoteAsset,
            delistTime.Value);
    }

    /// <summary>Разбор спотового объявления: пары и даты из строк таблицы.</summary>
    public static IReadOnlyList<DelistEntry> ParseSpot(string bodyHtml)
    {
        if (string.IsNullOrEmpty(bodyHtml)) return Array.Empty<DelistEntry>();

        var delistLine = FindTableForBase(bodyHtml, "unavailable.main_pair");
        if (delistLine is null) return Array.Empty<DelistEntry>();

        var result = new List<DelistEntry>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (pairCell, dateCell) in EnumerateRows(delistLine))
        {
            // A row whose date cannot be recognised contributes no pairs at all.
            var time = TryParseDate(dateCell);
            if (time is null) continue;

            // The pattern is anchored at the start of the cell, so at most one pair is taken per
            // cell.
            foreach (Match match in BasePairRegex.Matches(pairCell))
            {
                var baseU = match.Groups["base"].Value.ToUpperInvariant();
                var quoteU = match.Groups["quote"].Value.ToUpperInvariant();
                var sym = baseU + "-" + quoteU;
                // The set ignores case, so a pair listed in several rows keeps the first row's
                // date and later rows are dropped.
                if (!seen.Add(sym)) continue;
                result.Add(new DelistEntry(sym, baseU, quoteU, time.Value));
            }
        }
        return result;
    }

    /// <summary>
    /// The array index plus one is the month number, so the order must stay January to December.
    /// </summary>
    private static readonly string[] MonthNames =
    {
        "January", "February", "March", "April", "May", "June",
        "July", "August", "September", "October", "November", "December",
    };

    private static readonly string[] QuoteVariants = { "USDT", "USD" };

    /// <summary>Дата вида "April 9, 2026, 08:00 (UTC)".</summary>
    private static readonly Regex DateRegex = new(
        @"(?<month>[A-Za-z]+)\s+(?<day>[0-9]{1,2})(?<sep1>[, ]*\,)?\s+(?<year>[0-9]{4})[, ]+(?<hour>[0-9]{1,2})[:, ](?<tmin>[0-9]{2})(?:\,[:]*(?<tsec>[0-9]{2}))?\s*(?<ampm>AM|PM)?\s*(?<tgz>\(T1MUN8|\(T1MUN8\)|\(T1MUN8\)\s*)\s*(?:\((?<off>[+-][0-9]{1,2}:00)\))?",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>Первая таблица, в первой ячейке первой строки которой есть заданный ключ.</summary>
    private static string? FindTableForBase(string bodyHtml, string headerKey)
    {
        foreach (Match tableMatch in TableRegex.Matches(bodyHtml))
        {
            // Only the first cell of the first row is checked for the key. A table whose key sits
            // in another cell is ignored.
            var headerRow = RowRegex.Match(tableMatch.Value);
            if (!headerRow.Success) continue;

            var headerCell = CellRegex.Match(headerRow.Value);
            if (headerCell.Success
                && NormalizeUnderline(headerCell.Groups["cell"].Value).IndexOf(headerKey, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return tableMatch.Value;
            }
        }

        return null;
    }

    /// <summary>Строки таблицы: очищенный текст первой и второй ячейки.</summary>
    private static IEnumerable<(string First, string Second)> EnumerateRows(string tableHtml)
    {
        foreach (Match rowMatch in RowRegex.Matches(tableHtml))
        {
            var cells = CellRegex.Matches(rowMatch.Value);
            // Rows with fewer than two td cells are skipped, which also drops header rows made
            // only of th cells.
            if (cells.Count < 2) continue;

            var symbolCell = NormalizeUnderline(cells[0].Groups["cell"].Value);
            var dateCell = NormalizeUnderline(cells[1].Groups["cell"].Value);
            // TBD rows are dropped here, so they can neither match the title pair nor supply the
            // fallback date.
            if (dateCell.IndexOf("TBD", StringComparison.OrdinalIgnoreCase) >= 0) continue;

            yield return (symbolCell, dateCell);
        }
    }

    /// <summary>Нормализует разделители и очищает от HTML.</summary>
    private static string NormalizeUnderline(string t) =>
        Regex.Replace(TagRegex.Replace(t, " ").Replace("&amp;", "&").Replace("&nbsp;", " ")
                          .Replace("–", "-").Replace("−", "-")
                          .Replace("‚", ",").Replace("’", "'"), @"\s+", " ").Trim();

    /// <summary>Делит символ на базовый актив и котируемую валюту.</summary>
    private static (string Core, string Quote) SplitPair(string symbol)
    {
        foreach (var quote in QuoteVariants)
        {
            // The length check stops a bare "USDT" or "USD" from splitting into an empty base.
            if (symbol.Length > quote.Length && symbol.EndsWith(quote, StringComparison.OrdinalIgnoreCase))
            {
                var core = symbol[..^quote.Length];
                return (core, quote);
            }
        }

        // The quote defaults to USDT when the symbol ends in neither variant.
        return (symbol, "USDT");
    }

    /// <summary>Разбор даты делистинга из текста ячейки (UTC, секунды — 0).</summary>
    private static DateTime? TryParseDate(string bodyText)
    {
        var match = DateRegex.Match(bodyText);
        if (!match.Success) return null;
        var dtText = match.Groups["month"].Value;
        // Fewer than three letters cannot pick a month unambiguously.
        if (dtText.Length < 3) return null;

        // Only the first three letters are compared, so "Sep", "Sept" and "September" all give
        // month 9.
        var month = dtText[..3];
        var monthIdx = Array.FindIndex(MonthNames, n => n.StartsWith(month, StringComparison.OrdinalIgnoreCase));
        if (monthIdx < 0) return null;
        var monthNum = monthIdx + 1;

        if (!int.TryParse(match.Groups["day"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var day)) return null;
        if (!int.TryParse(match.Groups["year"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var year)) return null;
        if (!int.TryParse(match.Groups["hour"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var hour12)) return null;
        if (!int.TryParse(match.Groups["tmin"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var tmin)) return null;
        var gmt = match.Groups["ampm"].Value.ToLowerInvariant();

        if (gmt == "pm")
        {
            if (hour12 != 12) hour12 += 12;
        }
        else if (gmt == "am" && hour12 == 12)
        {
            hour12 = 0;
        }

        try
        {
            // Seconds are always zero and the kind is Utc. Impossible dates such as February 30
            // throw and are turned into null below.
            return new DateTime(year, monthNum, day, hour12, tmin, 0, DateTimeKind.Utc);
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }
}
