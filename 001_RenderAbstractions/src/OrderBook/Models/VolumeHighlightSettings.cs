/*
 * Holds the settings for highlighting order book levels by volume: an on flag, two thresholds, two
 * colours and whether the full row is highlighted. The properties are init-only, so an instance is
 * fixed once built, either as the shared Default or through FromDto, which parses hex colour
 * strings.
 */
using Render.Abstractions.Common.Models;

namespace Render.Abstractions.OrderBook.Models
{
    /// <summary>
    /// Volume highlighting settings for order book levels.
    /// </summary>
    public sealed class VolumeHighlightSettings
    {
        public bool Enabled { get; init; }
        public decimal Threshold1 { get; init; }
        public decimal Threshold2 { get; init; }
        public RenderColor Color1 { get; init; }
        public RenderColor Color2 { get; init; }
        public bool HighlightFullRow { get; init; }

        /// <summary>
        /// Default is created once and shared, and both of its thresholds are zero.
        /// </summary>
        public static VolumeHighlightSettings Default { get; } = new()
        {
            Enabled = true,
            Threshold1 = 0m,
            Threshold2 = 0m,
            Color1 = new RenderColor(255, 215, 0, 80),
            Color2 = new RenderColor(138, 43, 226, 80),
            HighlightFullRow = false
        };

        /// <summary>
        /// Constructs a <see cref="VolumeHighlightSettings"/> from raw DTO field values.
        /// Falls back to <see cref="Default"/> colour values when hex strings are invalid.
        /// </summary>
        public static VolumeHighlightSettings FromDto(
            bool enabled, decimal threshold1, decimal threshold2,
            string color1Hex, string color2Hex, bool highlightFullRow)
        {
            return new VolumeHighlightSettings
            {
                Enabled = enabled,
                Threshold1 = threshold1,
                Threshold2 = threshold2,
                Color1 = SafeParseColor(color1Hex, new RenderColor(255, 215, 0, 80)),
                Color2 = SafeParseColor(color2Hex, new RenderColor(138, 43, 226, 80)),
                HighlightFullRow = highlightFullRow
            };
        }

        private static RenderColor SafeParseColor(string hex, RenderColor fallback)
        {
            // The bare catch turns any exception from FromHex into the fallback colour.
            try { return RenderColor.FromHex(hex); }
            catch { return fallback; }
        }
    }
}
