using System;
using Microsoft.Extensions.Logging;
using Render.Abstractions.Pnl;
using Render.Abstractions.Pnl.Models;
using TradeSystem.Abstractions.Settings;
using TradeSystem.Core.Account;
using TradeSystem.UseCases.Account;

namespace TradeSystem.UseCases.Rendering;

/// <summary>
/// PnL overlay rendering UseCase.
///
/// <para><b>Layer</b>: Core.UseCases (rendering service layer)</para>
/// <para><b>Dependencies</b>: Render.Abstractions (interfaces)</para>
///
/// <para><b>Contract</b>:</para>
/// <list type="bullet">
/// <item>Constructor Injection (official DI pattern)</item>
/// <item>IPnlRenderFactory tuple call (standard method usage)</item>
/// </list>
///
/// <para><b>Managed Object</b>: Does not own IPnlRenderer instance directly
/// (Microsoft pattern standard).</para>
/// </summary>
/// <remarks>
/// Initializes a new instance of <see cref="RenderPnlUseCase"/>.
/// </remarks>
/// <param name="renderFactory">The factory for creating renderer and context pairs.</param>
/// <param name="logger">The logger.</param>
public sealed class RenderPnlUseCase(
    IPnlRenderFactory renderFactory,
    ILogger<RenderPnlUseCase> logger) {
    /// <summary>
    /// Creates a new render session with a renderer and context pair.
    /// </summary>
    /// <returns>A new render session containing the renderer and context.</returns>
    public PnlRenderSession CreateRenderSession() {
        logger.LogDebug("CreateRenderSession called");

        var (renderer, context) = renderFactory.CreateRenderer();
        return new PnlRenderSession(renderer, context, logger);
    }

    /// <summary>
    /// Converts a position to render data using the current price.
    /// </summary>
    /// <param name="position">The position.</param>
    /// <param name="currentPrice">The current price to compute PnL against.</param>
    /// <param name="tickSize">The tick size used to compute price-level percentage and amount.</param>
    /// <param name="quantityPrecision">The quantity precision (default 4).</param>
    /// <param name="pricePrecision">The price precision (default 2).</param>
    /// <returns>The render data.</returns>
    public PnlRenderData ToRenderData(
        IPosition position,
        decimal currentPrice,
        decimal tickSize,
        int quantityPrecision = 4,
        int pricePrecision = 2) {
        // A missing position gives an empty overlay rather than zero-valued data.
        if (!position.HasPosition) {
            return PnlRenderData.Empty();
        }

        // Percent and amount come from the shared PnlValuesCalculator.
        var priceDiff = currentPrice - position.EntryPrice;
        var (overlayPricePct, overlayPriceAmt) = PnlValuesCalculator.FromPriceDiff(
            priceDiff, position.EntryPrice, position.PositionAmt, tickSize);
        var overlayPricePnl = priceDiff * position.PositionAmt;

        return PnlRenderData.Create(
            positionAmount: position.PositionAmt,
            unrealizedProfitPercent: overlayPricePct,
            unrealizedProfitPoints: overlayPriceAmt,
            unrealizedProfit: overlayPricePnl,
            quantityPrecision: quantityPrecision,
            pricePrecision: pricePrecision,
            entryPrice: position.EntryPrice,
            currentPrice: currentPrice,
            enabledModes: PnlDisplayMode.Currency | PnlDisplayMode.Percent,
            primaryMode: PnlDisplayMode.Currency | PnlDisplayMode.Percent);
    }

    /// <summary>
    /// Converts a position to render data using the server-provided uPnL.
    /// No current price is required since the exchange computes uPnL independently.
    /// </summary>
    public PnlRenderData ToRenderData(
        IPosition position,
        int quantityPrecision = 4,
        int pricePrecision = 2) {
        if (!position.HasPosition) {
            return PnlRenderData.Empty();
        }

        // uPnL as percentage of entry-qty notional (value used in overlay percent display).
        var entryNotional = position.EntryPrice * Math.Abs(position.PositionAmt);
        var uPnlPct = entryNotional > 0
            ? position.UnrealizedProfit / entryNotional * 100m
            : 0m;

        // unrealizedProfitPoints and currentPrice are set to 0 here because this overload has no live price to
        // derive them from.
        return PnlRenderData.Create(
            positionAmount: position.PositionAmt,
            unrealizedProfitPercent: uPnlPct,
            unrealizedProfitPoints: 0m,
            unrealizedProfit: position.UnrealizedProfit,
            quantityPrecision: quantityPrecision,
            pricePrecision: pricePrecision,
            entryPrice: position.EntryPrice,
            currentPrice: 0m,
            enabledModes: PnlDisplayMode.Currency | PnlDisplayMode.Percent,
            primaryMode: PnlDisplayMode.Currency | PnlDisplayMode.Percent);
    }
}
