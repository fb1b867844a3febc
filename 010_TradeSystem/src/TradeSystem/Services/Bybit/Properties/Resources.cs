/*
 * Holds, as compile-time constants, the fixed texts of the Bybit private WebSocket client. These
 * are request fragments joined around runtime values, JSON field names and op values that replies
 * are compared with, display texts for missing or shortened values, and structured log templates.
 * Because they are const, their values are built into whatever uses them at compile time. The wire
 * format and the log wording can therefore be changed here in one place.
 */
namespace TradeSystem.Services.Bybit.Properties;

/// <summary>
/// Texts of BybitPrivateWebSocketClient: its log templates, the JSON field names it reads and the
/// pieces of the V5 private-stream requests it sends ({"op":"auth","args":[key,expires,sign]},
/// {"op":"subscribe","args":[topic]}, {"op":"ping"}).
/// </summary>
internal static class Resources
{
    // Requests.
    internal const string BybitPrivateWebSocketClient_AuthRequest_FormatPattern1 = "{\"op\":\"auth\",\"args\":[\"";
    /// <summary>
    /// Pattern1, the key, this piece, the expires value, Pattern3, the signature and the closing
    /// "]} fit together as {"op":"auth","args":["key",expires,"sign"]}. So expires sits in the
    /// array as a bare JSON number, while the key and the signature are quoted.
    /// </summary>
    internal const string BybitPrivateWebSocketClient_AuthRequest_FormatPattern2 = "\",";
    internal const string BybitPrivateWebSocketClient_AuthRequest_FormatPattern3 = ",\"";
    /// <summary>
    /// Subscribe and unsubscribe share SubscribeRequest_FormatPatternEnd as their closing piece,
    /// with the topic placed between the opening and closing pieces.
    /// </summary>
    internal const string BybitPrivateWebSocketClient_SubscribeRequest_FormatPattern = "{\"op\":\"subscribe\",\"args\":[\"";
    internal const string BybitPrivateWebSocketClient_UnsubscribeRequest_FormatPattern = "{\"op\":\"unsubscribe\",\"args\":[\"";
    internal const string BybitPrivateWebSocketClient_SubscribeRequest_FormatPatternEnd = "\"]}";
    /// <summary>
    /// The ping is a whole message with no runtime part, so it can be sent exactly as it stands.
    /// </summary>
    internal const string BybitPrivateWebSocketClient_PingRequest_FormatPattern = "{\"op\":\"ping\"}";

    /// <summary>Signed text of the auth request, followed by the expires value.</summary>
    internal const string BybitPrivateWebSocketClient_RealtimeAuthenticationMessage = "GET/realtime";

    // Replies.
    internal const string BybitPrivateWebSocketClient_JsonField_Op = "op";
    /// <summary>
    /// These must match the reply's JSON spelling exactly, because System.Text.Json property lookup
    /// is case-sensitive. The private stream uses snake_case ret_msg, unlike the retMsg of the REST
    /// replies.
    /// </summary>
    internal const string BybitPrivateWebSocketClient_JsonField_Success = "success";
    internal const string BybitPrivateWebSocketClient_JsonField_RetMsg = "ret_msg";
    internal const string BybitPrivateWebSocketClient_JsonField_Topic = "topic";
    internal const string BybitPrivateWebSocketClient_Auth = "auth";
    internal const string BybitPrivateWebSocketClient_Subscribe = "subscribe";
    /// <summary>
    /// Unknown, the ellipsis and (empty) are display texts for a value that is missing, shortened
    /// or blank, for example an API key shown in the auth log line.
    /// </summary>
    internal const string BybitPrivateWebSocketClient_Unknown = "unknown";
    internal const string BybitPrivateWebSocketClient_Ellipsis = "...";
    internal const string BybitPrivateWebSocketClient_ApiKeyEmpty = "(empty)";
    /// <summary>
    /// Exception or status text for a receive that timed out, separate from the log template that
    /// reports the reconnect.
    /// </summary>
    internal const string BybitPrivateWebSocketClient_ReceiveTimeout = "Bybit private WebSocket receive timeout";

    // Log templates.
    internal const string BybitPrivateWebSocketClient_Structured_Param1_WebSocket_Param2 = "Bybit private WebSocket client created for {WsUrl}";
    internal const string BybitPrivateWebSocketClient_Structured_Param1_Param2_Param3 = "Bybit private subscribe: topic={Topic}, new topic={IsNewTopic}, handlers={HandlerCount}";
    internal const string BybitPrivateWebSocketClient_Structured_Param1_Param2 = "Bybit private unsubscribe: topic={Topic}, handlers left={HandlerCount}";
    internal const string BybitPrivateWebSocketClient_Credential_Invalid = "Bybit credentials are missing or invalid; the private WebSocket is not connected";
    internal const string BybitPrivateWebSocketClient_CredentialLoadFailed = "Bybit credentials could not be loaded";
    internal const string BybitPrivateWebSocketClient_ConnectToWebSocket = "Connecting to the Bybit private WebSocket {WsUrl}";
    internal const string BybitPrivateWebSocketClient_ConnectFailed_Param1 = "Connecting to the Bybit private WebSocket {WsUrl} failed";
    internal const string BybitPrivateWebSocketClient_ConnectionSuccess = "Bybit private WebSocket connected";
    internal const string BybitPrivateWebSocketClient_AuthenticationFailed = "Bybit private WebSocket authentication failed; closing the connection";
    /// <summary>
    /// Reports a finished authentication together with how many topics are subscribed.
    /// </summary>
    internal const string BybitPrivateWebSocketClient_RequestedResubscribeBeforeAuth_Structured = "Bybit private WebSocket authenticated; {TopicCount} topics subscribed";
    internal const string BybitPrivateWebSocketClient_ReconnectError = "Bybit private WebSocket reconnect failed";
    internal const string BybitPrivateWebSocketClient_StartReceiveLoop = "Bybit private WebSocket receive loop started";
    /// <summary>
    /// The 35 seconds is literal text with no placeholder. It is not filled from any setting, so it
    /// has to be kept in step with the real timeout by hand.
    /// </summary>
    internal const string BybitPrivateWebSocketClient_ReceiveTimeoutReconnect = "Bybit private WebSocket received nothing for 35 seconds; reconnecting";
    internal const string BybitPrivateWebSocketClient_ConnectionClosed = "Bybit private WebSocket closed by the server";
    internal const string BybitPrivateWebSocketClient_ReceiveLoopError = "Bybit private WebSocket receive error";
    internal const string BybitPrivateWebSocketClient_AuthenticationResponse_Success_Structured = "Bybit private WebSocket auth reply: success={Success}";
    /// <summary>
    /// Unlike the success template, the failure template also carries retMsg and the raw reply
    /// JSON, so a rejected auth can be read in full from the log.
    /// </summary>
    internal const string BybitPrivateWebSocketClient_AuthenticationResponse_Failed_Structured = "Bybit private WebSocket auth reply: success={Success}, retMsg={RetMsg}, raw={RawJson}";
    internal const string BybitPrivateWebSocketClient_SubscribeResponseReceived = "Bybit private WebSocket subscribe reply received";
    internal const string BybitPrivateWebSocketClient_UnknownMessageInB_Param1 = "Bybit private WebSocket message without topic: {Message}";
    internal const string BybitPrivateWebSocketClient_HandlerExceptionOccurredWhile_Param1 = "Bybit private WebSocket handler failed for topic {Topic}";
    internal const string BybitPrivateWebSocketClient_MessageParsingFailedInB_Param1 = "Bybit private WebSocket message could not be parsed";
    internal const string BybitPrivateWebSocketClient_SendingAuthenticationRequest_Structured_Param1_Param2_Param3 = "Sending Bybit auth request: expires={Expires}, now={Now}, apiKey={ApiKey}";
    /// <summary>
    /// Seconds is supplied by the caller, so no wait length is fixed in this text.
    /// </summary>
    internal const string BybitPrivateWebSocketClient_AuthResponseTimeout_Structured_Param1 = "Bybit auth reply did not arrive within {Seconds} seconds";
    internal const string BybitPrivateWebSocketClient_WebSocketTransmissionFailed = "Sending on the Bybit private WebSocket failed";
    internal const string BybitPrivateWebSocketClient_AlreadyReconnecting = "Bybit private WebSocket is already reconnecting";
    internal const string BybitPrivateWebSocketClient_ForceReconnectSetting = "Bybit private WebSocket reconnect forced";
    internal const string BybitPrivateWebSocketClient_Disposed = "Bybit private WebSocket client disposed";
}
