/*
 * One saved exchange connection. Its identity fields are init-only, while IsActive and the set of
 * valid market types can change after creation. ValidMarketTypes starts as an empty set.
 */
using System;
using System.Collections.Generic;

namespace TradeSystem.Abstractions.Settings;

public sealed class NamedConnection
{
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string ExchangeId { get; init; } = string.Empty;
    public string ApiKeyPreview { get; init; } = string.Empty;
    public bool IsActive { get; set; }
    public DateTime CreatedAt { get; init; }
    public bool IsDemo { get; init; }
    public IReadOnlySet<Core.Common.MarketType> ValidMarketTypes { get; set; }
        = new HashSet<Core.Common.MarketType>();
}
