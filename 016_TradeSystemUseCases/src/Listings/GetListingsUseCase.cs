/*
 * Fetches exchange listings matching a filter from the repository, logs how many came back at
 * debug level, and returns that same list unchanged.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Listings;
using TradeSystem.Core.Listings;

namespace TradeSystem.UseCases.Listings;

/// <summary>
/// 거래소 종목 목록 조회 UseCase
/// </summary>
public sealed class GetListingsUseCase
{
    private readonly IListingRepository _repository;
    private readonly ILogger<GetListingsUseCase> _logger;

    public GetListingsUseCase(IListingRepository repository, ILogger<GetListingsUseCase> logger)
    {
        _repository = repository;
        _logger = logger;
    }

    public async Task<IReadOnlyList<Listing>> Execute(ListingFilter filter, CancellationToken cancellationToken)
    {
        // The filter and cancellation token go straight to the repository, and
        // ConfigureAwait(false) lets the rest of the method run without returning to the caller's
        // synchronization context.
        var listings = await _repository.GetAllAsync(filter, cancellationToken).ConfigureAwait(false);
        _logger.LogDebug("거래소 종목 목록 조회 완료 - count: {Count}", listings.Count);
        return listings;
    }
}
