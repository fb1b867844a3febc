/*
 * Picks the changelog link and release notes to show for the chosen language from an optional
 * VersionInfo. A link is used only if it parses as an absolute http or https URI; otherwise a
 * fixed fallback for that language applies. Any language other than English uses the Russian
 * fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TradeSystem.Abstractions.Localization;

namespace TradeSystem.Services.Updates;

public static class ChangelogLink
{
    public const string RussianFallbackUrl = "https://changelog.example/ru";
    public const string EnglishFallbackUrl = "https://changelog.example/en";

    public static string ResolveUrl(VersionInfo? info, AppLanguage language)
    {
        if (language == AppLanguage.English)
        {
            return IsUrl(info?.ChangelogEn) ? info.ChangelogEn! : EnglishFallbackUrl;
        }

        return IsUrl(info?.Changelog) ? info.Changelog! : RussianFallbackUrl;
    }

    public static IReadOnlyList<string> ResolveNotes(VersionInfo? info, AppLanguage language)
    {
        var russian = NormalizeNotes(info?.Notes?.Ru);
        var english = NormalizeNotes(info?.Notes?.En);

        // Falls back to the other language's notes when the preferred list is empty after
        // trimming; for example, English with no usable En lines but two Ru lines returns those
        // two.
        return language == AppLanguage.English
            ? english.Count > 0 ? english : russian
            : russian.Count > 0 ? russian : english;
    }

    private static List<string> NormalizeNotes(List<string>? lines)
    {
        return lines?
            .Where(static line => !string.IsNullOrWhiteSpace(line))
            .Select(static line => line.Trim())
            .ToList()
            ?? [];
    }

    private static bool IsUrl(string? value)
    {
        return Uri.TryCreate(value?.Trim(), UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
    }
}
