namespace TradeSystem.Abstractions.Settings;

/// <summary>
/// Часовой пояс центральных часов приложения.
/// </summary>
public enum ClockTimeZone
{
    /// <summary>
    /// Time zone for the central clock; Local follows the operating system setting.
    /// </summary>
    Utc,
    Moscow,
    London,
    NewYork,
    Tokyo,
    Local
}
