/*
 * Chooses how average cost is computed: dynamic, FIFO, LIFO or fixed.
 */
using System.Text.Json.Serialization;

namespace TradeSystem.Core.Trading;

public enum AverageCostMethod { Dynamic, Fifo, Lifo, Fixed }
