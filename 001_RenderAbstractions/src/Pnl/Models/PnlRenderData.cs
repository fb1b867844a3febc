using TradeSystem.Abstractions.Settings;

namespace Render.Abstractions.Pnl.Models;

/// <summary>
/// Данные для отрисовки панели P&amp;L.
/// </summary>
public sealed class PnlRenderData
{
    /// <summary>
    /// Размер позиции (положительный для лонга, отрицательный для шорта).
    /// </summary>
    public decimal PositionAmount { get; }

    /// <summary>
    /// Прибыль/убыток в процентах.
    /// </summary>
    public decimal UnrealizedProfitPercent { get; }

    /// <summary>
    /// Прибыль/убыток в пунктах инструмента.
    /// </summary>
    public decimal UnrealizedProfitPoints { get; }

    /// <summary>
    /// Прибыль/убыток в валюте.
    /// </summary>
    public decimal UnrealizedProfit { get; }

    /// <summary>
    /// Является ли позиция лонгом.
    /// </summary>
    public bool IsLong { get; }

    /// <summary>
    /// Видима ли панель.
    /// </summary>
    public bool IsVisible { get; }

    /// <summary>
    /// Точность отображения количества в позиции.
    /// </summary>
    public int QuantityPrecision { get; }

    /// <summary>
    /// Точность отображения цены (пунктов и абсолютной суммы P&amp;L).
    /// </summary>
    public int PricePrecision { get; }

    /// <summary>
    /// Цена входа в позицию.
    /// </summary>
    public decimal EntryPrice { get; }

    /// <summary>
    /// Текущая цена инструмента.
    /// </summary>
    public decimal CurrentPrice { get; }

    /// <summary>
    /// Доступные режимы дополнительных строк.
    /// </summary>
    public PnlDisplayMode EnabledModes { get; }

    /// <summary>
    /// Режим основной строки.
    /// </summary>
    public PnlDisplayMode PrimaryMode { get; }

    /// <summary>
    /// The position amount is stored as given, so its sign is kept. Callers that need a positive
    /// size and a derived direction should use Create instead.
    /// </summary>
    public PnlRenderData(decimal positionAmount, decimal unrealizedProfitPercent,
        decimal unrealizedProfitPoints, decimal unrealizedProfit, bool isLong, bool isVisible,
        int quantityPrecision = 4, int pricePrecision = 2, decimal entryPrice = 0m,
        decimal currentPrice = 0m, PnlDisplayMode enabledModes = PnlDisplayMode.Percent,
        PnlDisplayMode primaryMode = PnlDisplayMode.Percent)
    {
        PositionAmount = positionAmount;
        UnrealizedProfitPercent = unrealizedProfitPercent;
        UnrealizedProfitPoints = unrealizedProfitPoints;
        UnrealizedProfit = unrealizedProfit;
        IsLong = isLong;
        IsVisible = isVisible;
        QuantityPrecision = quantityPrecision;
        PricePrecision = pricePrecision;
        EntryPrice = entryPrice;
        CurrentPrice = currentPrice;
        EnabledModes = enabledModes;
        PrimaryMode = primaryMode;
    } // PnlRenderData

    /// <summary>
    /// Создает пустое состояние панели (нет позиции).
    /// </summary>
    public static PnlRenderData Empty()
    {
        // No position: the panel is hidden, and the direction is set to long only because a flag
        // needs some value.
        return new PnlRenderData(0m, 0m, 0m, 0m, true, false);
    } // Empty

    /// <summary>
    /// Создает данные с определением направления позиции из знака amount.
    /// </summary>
    public static PnlRenderData Create(decimal positionAmount, decimal unrealizedProfitPercent,
        decimal unrealizedProfitPoints, decimal unrealizedProfit, int quantityPrecision = 4,
        int pricePrecision = 2, decimal entryPrice = 0m, decimal currentPrice = 0m,
        PnlDisplayMode enabledModes = PnlDisplayMode.Percent,
        PnlDisplayMode primaryMode = PnlDisplayMode.Percent)
    {
        // A zero amount counts as long but is never shown, so the direction flag means nothing
        // unless IsVisible is true.
        var isLong = positionAmount >= 0m;
        var isVisible = positionAmount != 0m;

        // Only the size is stored, with the direction kept in IsLong. For example, an amount of -5
        // gives PositionAmount 5, IsLong false and IsVisible true.
        return new PnlRenderData(Math.Abs(positionAmount), unrealizedProfitPercent,
            unrealizedProfitPoints, unrealizedProfit, isLong, isVisible, quantityPrecision,
            pricePrecision, entryPrice, currentPrice, enabledModes, primaryMode);
    } // Create

    /// <summary>
    /// Создает копию данных с обновленной конфигурацией режимов отображения.
    /// </summary>
    public PnlRenderData WithDisplayModes(PnlDisplayMode enabledModes, PnlDisplayMode primaryMode)
    {
        // Copies every value and changes only the two display modes, so a settings change does not
        // need a new position snapshot.
        return new PnlRenderData(PositionAmount, UnrealizedProfitPercent, UnrealizedProfitPoints,
            UnrealizedProfit, IsLong, IsVisible, QuantityPrecision, PricePrecision, EntryPrice,
            CurrentPrice, enabledModes, primaryMode);
    } // WithDisplayModes
} // PnlRenderData
