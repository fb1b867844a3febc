/*
 * A login outcome that can only be built through Ok or Failed. The private constructor keeps a
 * success, which carries a token, apart from a failure, which carries an error code and message.
 */
namespace TradeSystem.Abstractions.Lk;

public sealed class LkLoginResult
{
    public bool Success { get; }
    public string? Token { get; }
    public string? ErrorCode { get; }
    public string? ErrorMessage { get; }

    private LkLoginResult(bool success, string? token, string? errorCode, string? errorMessage)
    {
        Success = success;
        Token = token;
        ErrorCode = errorCode;
        ErrorMessage = errorMessage;
    }

    public static LkLoginResult Ok(string token) => new(true, token, null, null);

    public static LkLoginResult Failed(string code, string message) => new(false, null, code, message);
}
