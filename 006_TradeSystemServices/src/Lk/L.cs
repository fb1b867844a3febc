namespace TradeSystem.Terminal;

/// <summary>
/// Тексты личного кабинета (ошибки входа и шаблоны логов).
/// </summary>
public static class L
{
    public static class S
    {
        public const string LkTokenEmpty = "Токен не может быть пустым.";

        /// <summary>Код отказа: сервер ответил успехом без токена.</summary>
        public const string LkErrBadAuth = "AuthError";
        public const string LkNoToken = "Сервер не вернул токен.";

        /// <summary>{Identifier}</summary>
        public const string LkLogLoginOk = "ЛК: вход выполнен ({Identifier})";

        /// <summary>Код отказа, когда тело ошибки не содержит имени.</summary>
        public const string LkErrHttp = "HttpError";

        /// <summary>{Name}, {Message}</summary>
        public const string LkLogLoginFail = "ЛК: вход отклонён: {Name}: {Message}";
        public const string LkLogLoginErr = "ЛК: ошибка входа";

        /// <summary>Код отказа при сетевой ошибке, таймауте или ошибке разбора ответа.</summary>
        public const string LkErrNetwork = "NetworkError";
        public const string LkNetMessage = "Нет связи с сервером личного кабинета.";

        public static string LkHttpFormat(int statusCode) => $"Ошибка сервера: HTTP {statusCode}";
    }
}
