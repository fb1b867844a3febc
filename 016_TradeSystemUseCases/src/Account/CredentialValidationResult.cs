namespace TradeSystem.UseCases.Account;

/// <summary>
/// 凭证验证结果
/// </summary>
public enum CredentialValidationResult
{
    /// <summary>
    /// 验证成功
    /// </summary>
    Success,

    /// <summary>
    /// 无效的API凭证
    /// </summary>
    InvalidCredentials,

    /// <summary>
    /// 无效的API Passphrase
    /// </summary>
    InvalidPassphrase,

    /// <summary>
    /// 时间戳不匹配
    /// </summary>
    TimestampMismatch,

    /// <summary>
    /// IP未加入白名单
    /// </summary>
    IpNotWhitelisted,

    /// <summary>
    /// 权限不足
    /// </summary>
    InsufficientPermissions,

    /// <summary>
    /// 凭证档案不存在
    /// </summary>
    ServiceNotFound,

    /// <summary>
    /// 保存失败
    /// </summary>
    SaveError,

    /// <summary>
    /// 网络错误
    /// </summary>
    NetworkError
}
