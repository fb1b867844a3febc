/*
 * A standalone set of off-screen density options. Its defaults match the OffScreenDensity*
 * properties of GlobalPanelSettings: enabled, ScaleFraction mode at 25 percent, a multiplier of 5,
 * three labels per side, and price and distance shown.
 */
namespace TradeSystem.Abstractions.Settings
{
    /// <summary>
    /// Настройки плотностей вне экрана.
    /// </summary>
    public sealed class OffScreenDensitySettingsDto
    {
        public bool Enabled { get; set; } = true;

        public string ThresholdMode { get; set; } = "ScaleFraction";

        public decimal AbsoluteThreshold { get; set; }

        public decimal AverageMultiplier { get; set; } = 5m;

        public decimal ScaleFractionPercent { get; set; } = 25m;

        public int MaxPerSide { get; set; } = 3;

        public string DistanceUnit { get; set; } = "Percent";

        public bool ShowPrice { get; set; } = true;

        public bool ShowDistance { get; set; } = true;

        /// <summary>
        /// ScanRangePercent and AbsoluteThreshold have no initializer and start at 0.
        /// </summary>
        public decimal ScanRangePercent { get; set; }
    }
}
