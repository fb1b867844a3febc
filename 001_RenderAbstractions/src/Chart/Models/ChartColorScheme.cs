/*
 * Supplies every color a chart renderer reads for its surface, series, trade overlays, buttons and
 * tradesheet panel, held as one immutable value. Each color is an init-only RenderColor, so a
 * scheme is filled once through an object initializer and cannot change afterwards. Two presets,
 * Light and Dark, are built that way; they share the series, trade, ruler and button colors and
 * differ in the surface, grid, border, panel and watermark colors. A variant can be made from a
 * preset with a with-expression that replaces only the colors that should differ.
 */
using Render.Abstractions.Common.Models;

namespace Render.Abstractions.Chart.Models;

/// <summary>
/// Chart color scheme for Light and Dark modes.
/// </summary>
public readonly struct ChartColorScheme
{
    /// <summary>
    /// A property left out of an initializer keeps default(RenderColor), because a struct cannot
    /// force each color to be set; both presets assign every property, so a new preset should do
    /// the same.
    /// </summary>
    public RenderColor Background { get; init; }
    public RenderColor TextColor { get; init; }
    /// <summary>
    /// Vertical and horizontal grid lines are separate properties so they can differ, though both
    /// presets give them the same value.
    /// </summary>
    public RenderColor GridVertical { get; init; }
    public RenderColor GridHorizontal { get; init; }
    /// <summary>
    /// Price-scale and time-scale borders are split the same way, and the presets set them equal.
    /// </summary>
    public RenderColor PriceScaleBorder { get; init; }
    public RenderColor TimeScaleBorder { get; init; }
    /// <summary>
    /// The crosshair color is identical in Light and Dark.
    /// </summary>
    public RenderColor Crosshair { get; init; }

    // Candlestick colors
    public RenderColor CandleUp { get; init; }
    /// <summary>
    /// The presets reuse this up/down pair of hues for bars, trade markers and trade box lines, so
    /// changing a hue in a preset means changing it in each of those properties.
    /// </summary>
    public RenderColor CandleDown { get; init; }
    /// <summary>
    /// Wick colors are separate from the body colors so wicks can be styled apart; both presets
    /// make them match the bodies.
    /// </summary>
    public RenderColor CandleWickUp { get; init; }
    public RenderColor CandleWickDown { get; init; }

    // Bar colors
    public RenderColor BarUp { get; init; }
    public RenderColor BarDown { get; init; }

    // Line/Area colors
    public RenderColor LineSeries { get; init; }
    /// <summary>
    /// In the presets the line series and the area outline share one blue.
    /// </summary>
    public RenderColor AreaLine { get; init; }
    /// <summary>
    /// In the presets AreaTop and AreaBottom reuse the AreaLine RGB and differ only in the fourth
    /// constructor argument: 102 for the top and 0 for the bottom.
    /// </summary>
    public RenderColor AreaTop { get; init; }
    public RenderColor AreaBottom { get; init; }

    // Volume colors
    public RenderColor VolumeUp { get; init; }
    /// <summary>
    /// Both volume colors reuse the candle RGB with 128 as the fourth constructor argument instead
    /// of a plain hex value.
    /// </summary>
    public RenderColor VolumeDown { get; init; }

    // Trade marker colors
    public RenderColor TradeMarkerBuy { get; init; }
    public RenderColor TradeMarkerSell { get; init; }
    public RenderColor TradeBoxProfitLine { get; init; }
    public RenderColor TradeBoxLossLine { get; init; }
    /// <summary>
    /// The fills reuse the RGB of the matching box line with 46 as the fourth argument, a smaller
    /// value than the 128 used for volume.
    /// </summary>
    public RenderColor TradeBoxProfitFill { get; init; }
    public RenderColor TradeBoxLossFill { get; init; }
    /// <summary>
    /// The trade label text is white in both presets, whatever the background.
    /// </summary>
    public RenderColor TradeInfoLabelText { get; init; }

    // Ruler label colors
    public RenderColor RulerLabelBackground { get; init; }
    /// <summary>
    /// Ruler labels use white text over the same dark background, with 230 as its fourth argument,
    /// in both presets.
    /// </summary>
    public RenderColor RulerLabelText { get; init; }

    // Button colors
    public RenderColor ButtonBackground { get; init; }
    /// <summary>
    /// Button colors stay dark in Light mode too, because the two presets assign identical values
    /// here.
    /// </summary>
    public RenderColor ButtonHover { get; init; }
    public RenderColor ButtonText { get; init; }
    /// <summary>
    /// The delete button red (0xEF, 0x44, 0x44) is a separate value from CandleDown (0xEF, 0x53,
    /// 0x50), so editing one leaves the other unchanged.
    /// </summary>
    public RenderColor DeleteButtonBackground { get; init; }

    // Tradesheet panel colors
    public RenderColor PanelBackground { get; init; }
    /// <summary>
    /// Panel colors are the main difference between the presets: light grays in Light and dark
    /// grays in Dark.
    /// </summary>
    public RenderColor PanelBorder { get; init; }
    public RenderColor PanelText { get; init; }
    /// <summary>
    /// In each preset PanelTextDim is further from the text color and closer to the panel tone:
    /// #606060 against #303030 in Light, #888888 against #CCCCCC in Dark.
    /// </summary>
    public RenderColor PanelTextDim { get; init; }
    public RenderColor PanelHover { get; init; }
    public RenderColor PanelDivider { get; init; }
    /// <summary>
    /// The Dark preset gives the scrollbar #000000, darker than its #252525 panel; the Light preset
    /// uses mid-gray #B0B0B0.
    /// </summary>
    public RenderColor PanelScrollbar { get; init; }
    public RenderColor PanelPopupBackground { get; init; }
    /// <summary>
    /// PanelAccent is the one panel color both presets share.
    /// </summary>
    public RenderColor PanelAccent { get; init; }

    /// <summary>
    /// Timeframe watermark text color (large indicator in bottom-left corner).
    /// </summary>
    public RenderColor TimeframeWatermark { get; init; }

    /// <summary>
    /// Large timeframe watermark text color (with alpha for transparency).
    /// </summary>
    public RenderColor TimeframeWatermarkLarge { get; init; }

    /// <summary>
    /// Light mode color scheme.
    /// </summary>
    public static ChartColorScheme Light { get; } = new()
    {
        Background = RenderColor.FromHex("#FFFFFF"),
        TextColor = RenderColor.FromHex("#191919"),
        GridVertical = RenderColor.FromHex("#E1ECF2"),
        GridHorizontal = RenderColor.FromHex("#E1ECF2"),
        PriceScaleBorder = RenderColor.FromHex("#D6DCDE"),
        TimeScaleBorder = RenderColor.FromHex("#D6DCDE"),
        Crosshair = RenderColor.FromHex("#9598A1"),

        CandleUp = RenderColor.FromHex("#26A69A"),
        CandleDown = RenderColor.FromHex("#EF5350"),
        CandleWickUp = RenderColor.FromHex("#26A69A"),
        CandleWickDown = RenderColor.FromHex("#EF5350"),

        BarUp = RenderColor.FromHex("#26A69A"),
        BarDown = RenderColor.FromHex("#EF5350"),

        LineSeries = RenderColor.FromHex("#2962FF"),
        AreaLine = RenderColor.FromHex("#2962FF"),
        AreaTop = new RenderColor(0x29, 0x62, 0xFF, 102),
        AreaBottom = new RenderColor(0x29, 0x62, 0xFF, 0),

        VolumeUp = new RenderColor(0x26, 0xA6, 0x9A, 128),
        VolumeDown = new RenderColor(0xEF, 0x53, 0x50, 128),

        TradeMarkerBuy = RenderColor.FromHex("#26A69A"),
        TradeMarkerSell = RenderColor.FromHex("#EF5350"),
        TradeBoxProfitLine = RenderColor.FromHex("#26A69A"),
        TradeBoxLossLine = RenderColor.FromHex("#EF5350"),
        TradeBoxProfitFill = new RenderColor(0x26, 0xA6, 0x9A, 46),
        TradeBoxLossFill = new RenderColor(0xEF, 0x53, 0x50, 46),
        TradeInfoLabelText = RenderColor.FromHex("#FFFFFF"),

        RulerLabelBackground = new RenderColor(0x37, 0x37, 0x37, 230),
        RulerLabelText = RenderColor.FromHex("#FFFFFF"),

        ButtonBackground = RenderColor.FromHex("#2A2E39"),
        ButtonHover = RenderColor.FromHex("#363A45"),
        ButtonText = RenderColor.FromHex("#FFFFFF"),
        DeleteButtonBackground = new RenderColor(0xEF, 0x44, 0x44, 230),

        // Tradesheet panel - light inputs panel
        PanelBackground = new RenderColor(0xF8, 0xF8, 0xF8, 240),
        PanelBorder = RenderColor.FromHex("#D0D0D0"),
        PanelText = RenderColor.FromHex("#303030"),
        PanelTextDim = RenderColor.FromHex("#606060"),
        PanelHover = RenderColor.FromHex("#E5E5E5"),
        PanelDivider = RenderColor.FromHex("#DDDDDD"),
        PanelScrollbar = RenderColor.FromHex("#B0B0B0"),
        PanelPopupBackground = RenderColor.FromHex("#F8F8F8"),
        PanelAccent = RenderColor.FromHex("#3B82F6"),

        TimeframeWatermark = RenderColor.FromHex("#606060"),
        TimeframeWatermarkLarge = RenderColor.FromHex("#60606026")
    };

    /// <summary>
    /// Dark mode color scheme.
    /// </summary>
    public static ChartColorScheme Dark { get; } = new()
    {
        Background = RenderColor.FromHex("#131722"),
        TextColor = RenderColor.FromHex("#D1D4DC"),
        GridVertical = RenderColor.FromHex("#1E222D"),
        GridHorizontal = RenderColor.FromHex("#1E222D"),
        PriceScaleBorder = RenderColor.FromHex("#2A2E39"),
        TimeScaleBorder = RenderColor.FromHex("#2A2E39"),
        Crosshair = RenderColor.FromHex("#9598A1"),

        CandleUp = RenderColor.FromHex("#26A69A"),
        CandleDown = RenderColor.FromHex("#EF5350"),
        CandleWickUp = RenderColor.FromHex("#26A69A"),
        CandleWickDown = RenderColor.FromHex("#EF5350"),

        BarUp = RenderColor.FromHex("#26A69A"),
        BarDown = RenderColor.FromHex("#EF5350"),

        LineSeries = RenderColor.FromHex("#2962FF"),
        AreaLine = RenderColor.FromHex("#2962FF"),
        AreaTop = new RenderColor(0x29, 0x62, 0xFF, 102),
        AreaBottom = new RenderColor(0x29, 0x62, 0xFF, 0),

        VolumeUp = new RenderColor(0x26, 0xA6, 0x9A, 128),
        VolumeDown = new RenderColor(0xEF, 0x53, 0x50, 128),

        TradeMarkerBuy = RenderColor.FromHex("#26A69A"),
        TradeMarkerSell = RenderColor.FromHex("#EF5350"),
        TradeBoxProfitLine = RenderColor.FromHex("#26A69A"),
        TradeBoxLossLine = RenderColor.FromHex("#EF5350"),
        TradeBoxProfitFill = new RenderColor(0x26, 0xA6, 0x9A, 46),
        TradeBoxLossFill = new RenderColor(0xEF, 0x53, 0x50, 46),
        TradeInfoLabelText = RenderColor.FromHex("#FFFFFF"),

        RulerLabelBackground = new RenderColor(0x37, 0x37, 0x37, 230),
        RulerLabelText = RenderColor.FromHex("#FFFFFF"),

        ButtonBackground = RenderColor.FromHex("#2A2E39"),
        ButtonHover = RenderColor.FromHex("#363A45"),
        ButtonText = RenderColor.FromHex("#FFFFFF"),
        DeleteButtonBackground = new RenderColor(0xEF, 0x44, 0x44, 230),

        // Tradesheet panel - dark inputs panel
        PanelBackground = new RenderColor(0x25, 0x25, 0x25, 240),
        PanelBorder = RenderColor.FromHex("#333333"),
        PanelText = RenderColor.FromHex("#CCCCCC"),
        PanelTextDim = RenderColor.FromHex("#888888"),
        PanelHover = RenderColor.FromHex("#3A3A3A"),
        PanelDivider = RenderColor.FromHex("#333333"),
        PanelScrollbar = RenderColor.FromHex("#000000"),
        PanelPopupBackground = RenderColor.FromHex("#252525"),
        PanelAccent = RenderColor.FromHex("#3B82F6"),

        TimeframeWatermark = RenderColor.FromHex("#888888"),
        TimeframeWatermarkLarge = RenderColor.FromHex("#88888826")
    };
}
