/*
 * Describes a Gate.io private channel subscription by name, user-id flag and argument list, with
 * factory presets for spot and futures channels.
 */
namespace TradeSystem.Services.GateIo.Common.UserData;

public sealed record GateIoPrivateChannel(
    string Channel,
    bool IncludeUserId,
    IReadOnlyList<string> Args)
{
    public static GateIoPrivateChannel SpotAll(string channel) => new(channel, false, ["!all"]);

    public static GateIoPrivateChannel SpotNoPayload(string channel) => new(channel, false, Array.Empty<string>());

    /// <summary>
    /// Futures presets set IncludeUserId to true, while spot presets set it to false; the "All"
    /// variants pass "!all" as the only argument.
    /// </summary>
    public static GateIoPrivateChannel FuturesAll(string channel) => new(channel, true, ["!all"]);

    public static GateIoPrivateChannel FuturesUserOnly(string channel) => new(channel, true, Array.Empty<string>());
}
