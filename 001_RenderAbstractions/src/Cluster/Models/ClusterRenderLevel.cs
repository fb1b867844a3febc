namespace Render.Abstractions.Cluster.Models;

/// <summary>
/// Уровень цены в кластерном интервале (одна строка столбца).
/// </summary>
public readonly struct ClusterRenderLevel
{
    /// <summary>
    /// Цена уровня
    /// </summary>
    public decimal Price { get; }

    /// <summary>
    /// Покупательский объём на этой цене
    /// </summary>
    public decimal BuyVolume { get; }

    /// <summary>
    /// Продажный объём на этой цене
    /// </summary>
    public decimal SellVolume { get; }

    /// <summary>
    /// Дельта (BuyVolume - SellVolume)
    /// </summary>
    public decimal Delta => BuyVolume - SellVolume;

    /// <summary>
    /// Общий объём уровня (BuyVolume + SellVolume)
    /// </summary>
    public decimal TotalVolume => BuyVolume + SellVolume;

    /// <summary>
    /// Создать уровень
    /// </summary>
    public ClusterRenderLevel(decimal price, decimal buyVolume, decimal sellVolume)
    {
        // Delta and TotalVolume are computed on each read, not stored. With buy 5 and sell 8 they
        // give −3 and 13; volumes are not checked for sign.
        Price = price;
        BuyVolume = buyVolume;
        SellVolume = sellVolume;
    }
}
