using Render.Abstractions.Common.Models;

namespace Render.Abstractions.Trades.Models;

/// <summary>
/// Одна активная ценовая линия (горизонталь через весь холст).
/// </summary>
public readonly record struct PriceRenderLevel(
    decimal Price,
    RenderColor Color,
    bool IsActive = false);
