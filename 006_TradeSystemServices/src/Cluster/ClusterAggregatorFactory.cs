/*
 * Validates cluster settings and builds live aggregators. Minute windows go to ClusterAggregator,
 * and windows of 1 to 59 seconds go to ClusterSecondsAggregator. Each invalid argument throws
 * ArgumentException before anything is constructed, and each aggregator gets a typed logger from
 * the optional factory, or none.
 */
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Cluster;
using TradeSystem.Core.Common;
using TradeSystem.Core.Market;

namespace TradeSystem.Services.Cluster;

/// <summary>
/// Implementation of <see cref="IClusterAggregatorFactory"/>.
/// </summary>
public sealed class ClusterAggregatorFactory : IClusterAggregatorFactory
{
	/// <summary>
	/// When null, every aggregator created here runs without logging.
	/// </summary>
	private readonly ILoggerFactory? _loggerFactory;

	/// <summary>
	/// Initializes a new instance of <see cref="ClusterAggregatorFactory"/>.
	/// </summary>
	/// <param name="loggerFactory">Optional logger factory for creating loggers.</param>
	public ClusterAggregatorFactory(ILoggerFactory? loggerFactory = null)
	{
		_loggerFactory = loggerFactory;
	}

	/// <inheritdoc />
	public IClusterAggregator CreateAggregator(
		Symbol symbol,
		IObservable<Trade> tradeStream,
		int intervalMinutes,
		decimal tickSize,
		int priceStepMultiplier)
	{
		// These checks keep the aggregator's bucket size positive and its interval divisor
		// non-zero.
		if (intervalMinutes <= 0)
		{
			throw new ArgumentException("Interval minutes must be positive", nameof(intervalMinutes));
		}

		if (tickSize <= 0)
		{
			throw new ArgumentException("Tick size must be positive", nameof(tickSize));
		}

		if (priceStepMultiplier <= 0)
		{
			throw new ArgumentException("Price step multiplier must be positive", nameof(priceStepMultiplier));
		}

		var logger = _loggerFactory?.CreateLogger<ClusterAggregator>();
		return new ClusterAggregator(symbol, tradeStream, intervalMinutes, tickSize, priceStepMultiplier, logger);
	}

	/// <inheritdoc />
	public IClusterAggregator CreateSecondsAggregator(
		Symbol symbol,
		IObservable<Trade> tradeStream,
		int intervalSeconds,
		decimal tickSize,
		int priceStepMultiplier)
	{
		// Sixty or more seconds is refused here; whole-minute intervals go through
		// CreateAggregator instead.
		if (intervalSeconds <= 0 || intervalSeconds >= 60)
		{
			throw new ArgumentException("Interval seconds must be between 1 and 59 for seconds aggregator", nameof(intervalSeconds));
		}

		if (tickSize <= 0)
		{
			throw new ArgumentException("Tick size must be positive", nameof(tickSize));
		}

		if (priceStepMultiplier <= 0)
		{
			throw new ArgumentException("Price step multiplier must be positive", nameof(priceStepMultiplier));
		}

		var logger = _loggerFactory?.CreateLogger<ClusterSecondsAggregator>();
		return new ClusterSecondsAggregator(symbol, tradeStream, intervalSeconds, tickSize, priceStepMultiplier, logger);
	}
}
