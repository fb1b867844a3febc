using System;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace AlgoOrderModels;

/// <summary>
/// The stream side of the local book: applies the books channel's snapshot and update pushes,
/// keeps the sequence chain and the checksum, and asks for a fresh snapshot when either breaks.
/// </summary>
internal sealed partial class OrderBookState : IDisposable
{
	private const string ActionSnapshot = "snapshot";

	private readonly object _sync = new();
	private bool _disposed;

	/// <summary>
	/// Handles one push {"arg", "action", "data": [{asks, bids, ts, checksum, prevSeqId, seqId}]}.
	/// Updates before the first snapshot are ignored. An update whose prevSeqId is not the last
	/// seqId, or a book whose checksum does not match, drops the book and calls the re-subscribe
	/// callback, which brings a new snapshot.
	/// </summary>
	public void OnStreamEvent(string json)
	{
		OrderBookMessage? message;
		try
		{
			message = JsonSerializer.Deserialize<OrderBookMessage>(json);
		}
		catch (JsonException ex)
		{
			_logger.LogWarning(ex, "[{MarketType}] Failed to parse order book data for {Symbol}", _tag, _symbol.Value);
			return;
		}

		if (message?.Data is not { Count: > 0 })
			return;

		var resync = false;
		lock (_sync)
		{
			if (_disposed)
				return;

			var isSnapshot = string.Equals(message.Action, ActionSnapshot, StringComparison.OrdinalIgnoreCase);
			foreach (var data in message.Data)
			{
				if (isSnapshot)
				{
					ClearBook();
					ApplyLevelsAndPopulateCaches(data.Bids, _bids, _bidStrings, _bidsOrder);
					ApplyLevelsAndPopulateCaches(data.Asks, _asks, _askStrings, _asksOrder);
				}
				else
				{
					if (!_snapshotPublished)
						return;

					if (data.PrevSeqId != _seqId)
					{
						_logger.LogWarning("[{MarketType}] Order book sequence gap for {Symbol}: prevSeqId {PrevSeqId}, last seqId {SeqId}",
							_tag, _symbol.Value, data.PrevSeqId, _seqId);
						resync = true;
						break;
					}

					ApplyDeltasAndPopulateCaches(data.Bids, _bids, _bidStrings, _bidsOrder);
					ApplyDeltasAndPopulateCaches(data.Asks, _asks, _askStrings, _asksOrder);
				}

				_prevSeqId = data.PrevSeqId;
				_seqId = data.SeqId;

				if (!ChecksumMatches(data.Checksum))
				{
					_consecutiveChecksumMismatchCount++;
					_logger.LogWarning("[{MarketType}] Order book checksum mismatch for {Symbol} (seqId {SeqId}, {Count} in a row)",
						_tag, _symbol.Value, _seqId, _consecutiveChecksumMismatchCount);
					resync = true;
					break;
				}

				_consecutiveChecksumMismatchCount = 0;
				_snapshotPublished = true;
				TrimCacheIfOversized();
				PublishOrderBookUpdate();
			}

			if (resync)
			{
				_snapshotPublished = false;
				ClearBook();
			}
		}

		// Outside the lock: the callback re-subscribes through the coordinator.
		if (resync)
			_onChecksumMismatch();
	}

	/// <summary>
	/// Sets how many levels per side are published (and kept, see TrimCacheIfOversized) and
	/// republishes the current book at that depth.
	/// </summary>
	public void SetMaxBookLevels(int levels)
	{
		lock (_sync)
		{
			if (_disposed)
				return;

			_channelDepth = levels;
			if (_snapshotPublished)
			{
				TrimCacheIfOversized();
				PublishOrderBookUpdate();
			}
		}
	}

	public void Dispose()
	{
		lock (_sync)
		{
			_disposed = true;
			ClearBook();
		}
	}

	private void ClearBook()
	{
		_bids.Clear();
		_asks.Clear();
		_bidsOrder.Clear();
		_asksOrder.Clear();
		_bidStrings.Clear();
		_askStrings.Clear();
	}
}
