using Render.Abstractions.Common.Models;
using Render.Abstractions.OrderBook.Models;

namespace Render.Abstractions.Cluster.Models;

/// <summary>
/// Цветовая схема кластерной тепловой карты.
/// Определяет все цвета используемые при отображении кластеров объёма.
/// </summary>
public sealed class ClusterColorScheme
{
    /// <summary>Цвет фона хитмапа</summary>
    public RenderColor Background { get; init; }

    /// <summary>Цвет текста (цены, объёмы)</summary>
    public RenderColor Text { get; init; }

    /// <summary>Цвет покупательского объёма (зелёный)</summary>
    public RenderColor BuyVolume { get; init; }

    /// <summary>Цвет продажного объёма (красный)</summary>
    public RenderColor SellVolume { get; init; }

    /// <summary>Цвет разделительных линий между интервалами</summary>
    public RenderColor Separator { get; init; }

    /// <summary>Цвет меток времени</summary>
    public RenderColor TimeLabel { get; init; }

    /// <summary>Цвет границ ячеек</summary>
    public RenderColor CellBorder { get; init; }

    /// <summary>Цвет границы уровня Bid (лучшая цена покупок)</summary>
    public RenderColor BidBest { get; init; }

    /// <summary>Цвет границы уровня Ask (лучшая цена продаж)</summary>
    public RenderColor AskBest { get; init; }

    /// <summary>Цвет границы бычьего интервала</summary>
    public RenderColor IntervalBorderBullMid { get; init; }

    /// <summary>Цвет границы медвежьего интервала</summary>
    public RenderColor IntervalBorderBearMid { get; init; }

    /// <summary>Цвет подложки итогового объёма</summary>
    public RenderColor TotalVolumeBackground { get; init; }

    /// <summary>Цвет подложки положительной дельты</summary>
    public RenderColor DeltaPositiveBackground { get; init; }

    /// <summary>Цвет подложки отрицательной дельты</summary>
    public RenderColor DeltaNegativeBackground { get; init; }

    /// <summary>Цвет границы ячейки с максимальным объёмом</summary>
    public RenderColor MaxVolumeBorder { get; init; }

    /// <summary>Создать тёмную цветовую схему по умолчанию</summary>
    public ClusterColorScheme()
    {
        // The parameterless constructor fills every colour with the same values as Dark(), so
        // new() with no initializer gives the dark scheme; the Dark() and Light() initializers
        // then overwrite all fifteen properties. If a colour is added, set it here and in both
        // factories, or the light scheme silently inherits the dark value.
        Background = RenderColor.FromHex("#1B2327");
        // Alpha 255 throughout, so every default colour is fully opaque.
        Text = new RenderColor(255, 255, 255, 255);
        BuyVolume = new RenderColor(0, 200, 100, 255);
        SellVolume = new RenderColor(255, 80, 80, 255);
        Separator = new RenderColor(100, 100, 100, 255);
        TimeLabel = new RenderColor(150, 150, 150, 255);
        CellBorder = new RenderColor(50, 50, 50, 255);
        BidBest = new RenderColor(34, 151, 147, 255);
        AskBest = new RenderColor(208, 55, 58, 255);
        IntervalBorderBullMid = new RenderColor(37, 73, 73, 255);
        IntervalBorderBearMid = new RenderColor(107, 54, 58, 255);
        TotalVolumeBackground = RenderColor.FromHex("#B8731F");
        DeltaPositiveBackground = RenderColor.FromHex("#2D5A3D");
        DeltaNegativeBackground = RenderColor.FromHex("#5A2D2D");
        MaxVolumeBorder = RenderColor.FromHex("#FFD700");
    }

    /// <summary>Создать тёмную цветовую схему</summary>
    public static ClusterColorScheme Dark() => new()
    {
        Background = RenderColor.FromHex("#1B2327"),
        Text = new RenderColor(255, 255, 255, 255),
        BuyVolume = new RenderColor(0, 200, 100, 255),
        SellVolume = new RenderColor(255, 80, 80, 255),
        Separator = new RenderColor(100, 100, 100, 255),
        TimeLabel = new RenderColor(150, 150, 150, 255),
        CellBorder = new RenderColor(50, 50, 50, 255),
        BidBest = new RenderColor(34, 151, 147, 255),
        AskBest = new RenderColor(208, 55, 58, 255),
        IntervalBorderBullMid = new RenderColor(37, 73, 73, 255),
        IntervalBorderBearMid = new RenderColor(107, 54, 58, 255),
        TotalVolumeBackground = RenderColor.FromHex("#B8731F"),
        DeltaPositiveBackground = RenderColor.FromHex("#2D5A3D"),
        DeltaNegativeBackground = RenderColor.FromHex("#5A2D2D"),
        MaxVolumeBorder = RenderColor.FromHex("#FFD700")
    };

    /// <summary>Создать светлую цветовую схему</summary>
    public static ClusterColorScheme Light() => new()
    {
        Background = RenderColor.FromHex("#F8F9FA"),
        Text = RenderColor.FromHex("#000000"),
        BuyVolume = new RenderColor(0, 180, 90, 255),
        SellVolume = new RenderColor(230, 60, 60, 255),
        Separator = new RenderColor(180, 180, 180, 255),
        TimeLabel = new RenderColor(0, 0, 0, 255),
        CellBorder = new RenderColor(220, 220, 220, 255),
        BidBest = new RenderColor(92, 184, 92, 255),
        AskBest = new RenderColor(217, 83, 79, 255),
        IntervalBorderBullMid = new RenderColor(113, 216, 138, 255),
        IntervalBorderBearMid = new RenderColor(240, 134, 125, 255),
        TotalVolumeBackground = RenderColor.FromHex("#FFB84D"),
        DeltaPositiveBackground = RenderColor.FromHex("#B6E2A1"),
        DeltaNegativeBackground = RenderColor.FromHex("#F2A6A0"),
        MaxVolumeBorder = RenderColor.FromHex("#E6B800")
    };

    /// <summary>
    /// Создать ClusterColorScheme на основе OrderBookColorScheme
    /// </summary>
    public static ClusterColorScheme FromOrderBookScheme(OrderBookColorScheme orderBookScheme)
    {
        // Используем базовую тёмную или светлую схему для полей, которых нет в OrderBookColorScheme
        var baseScheme = orderBookScheme.Background.R < 100 ? Dark() : Light();

        // The mapping shifts names: Separator takes the neutral interval border, while BidBest and
        // AskBest take the bull and bear interval borders rather than any best-price colour. Only
        // TimeLabel comes from baseScheme, picked by the red channel of the order book background:
        // R below 100 selects Dark(), so a background with R 27 gets the dark time label and one
        // with R 248 gets the light one.
        return new ClusterColorScheme
        {
            Background = orderBookScheme.ClusterBackground,
            Text = orderBookScheme.TextPrice,
            BuyVolume = orderBookScheme.ClusterBuyVolume,
            SellVolume = orderBookScheme.ClusterSellVolume,
            Separator = orderBookScheme.ClusterIntervalBorderNeutral,
            TimeLabel = baseScheme.TimeLabel, // Нет в OrderBookColorScheme, используем базовую
            CellBorder = orderBookScheme.ClusterCellBorder,
            BidBest = orderBookScheme.ClusterIntervalBorderBull,
            AskBest = orderBookScheme.ClusterIntervalBorderBear,
            IntervalBorderBullMid = orderBookScheme.ClusterIntervalBorderBullMid,
            IntervalBorderBearMid = orderBookScheme.ClusterIntervalBorderBearMid,
            TotalVolumeBackground = orderBookScheme.ClusterTotalVolumeBackground,
            DeltaPositiveBackground = orderBookScheme.ClusterDeltaPositiveBackground,
            DeltaNegativeBackground = orderBookScheme.ClusterDeltaNegativeBackground,
            MaxVolumeBorder = orderBookScheme.ClusterMaxVolumeBorder
        };
    }
}
