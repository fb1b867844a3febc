namespace Balances;

/// <summary>
/// One record of a record-shaped Bitget WebSocket push (<see cref="RecordPushMessage"/>). Nothing reads
/// its fields yet.
/// </summary>
internal sealed class PushRecord
{
}
