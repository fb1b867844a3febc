using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TradeSystem.Abstractions.Settings;

using c = global::OrderBookHeatMap.L;

namespace TradeSystem.Services.Settings;

/// <summary>
/// Единственный сервис настроек горячих клавиш. UI подписывается на <see cref="SettingsChanged"/>.
/// </summary>
public sealed class HotkeyService : IHotkeyService
{
    private readonly IHotkeyStorage _storage;
    private readonly ILogger<HotkeyService> _logger;
    /// <summary>
    /// Starts as HotkeySettings.Default, so matching works on default bindings before Initialize
    /// has loaded anything.
    /// </summary>
    private HotkeySettings _current = HotkeySettings.Default;

    /// <inheritdoc />
    public event EventHandler<HotkeySettings>? SettingsChanged;

    /// <summary>
    /// Инициализирует сервис горячих клавиш
    /// </summary>
    /// <param name="storage">Хранилище настроек горячих клавиш.</param>
    /// <param name="logger">Логгер.</param>
    public HotkeyService(IHotkeyStorage storage, ILogger<HotkeyService> logger)
    {
        _storage = storage;
        _logger = logger;
        // Changes made through the storage itself also reach this service and its subscribers, not
        // only those made through SaveSettings.
        _storage.SettingsChanged += OnExternalSettingsChanged;
    }

    /// <summary>
    /// Загружает настройки горячих клавиш и подготавливает их к использованию.
    /// </summary>
    /// <returns>Задача, представляющая операцию инициализации горячих клавиш.</returns>
    public async Task Initialize()
    {
        // ConfigureAwait(false) means the assignment and logging may run off the UI thread.
        _current = await _storage.Load().ConfigureAwait(false);
        _logger.LogInformation(c.hy.crj());
    }

    /// <summary>
    /// Получает текущие настройки горячих клавиш.
    /// </summary>
    /// <returns>Настройки горячих клавиш, используемые приложением.</returns>
    public HotkeySettings GetCurrentSettings() => _current;

    /// <summary>
    /// Сохраняет настройки горячих клавиш.
    /// </summary>
    /// <param name="settings">Настройки горячих клавиш для сохранения.</param>
    /// <returns>Задача, представляющая операцию сохранения горячих клавиш.</returns>
    public async Task SaveSettings(HotkeySettings settings)
    {
        // _current is replaced before the save, so matching uses the new bindings even if Save
        // later throws.
        _current = settings;
        await _storage.Save(settings).ConfigureAwait(false);
        _logger.LogInformation(c.hy.crk());
    }

    /// <summary>
    /// Проверяет, соответствуют ли нажатая клавиша и модификаторы биндингу.
    /// </summary>
    /// <param name="binding">Сочетание клавиш из настроек.</param>
    /// <param name="pressedKey">Канонический символ нажатой клавиши.</param>
    /// <param name="pressedModifiers">Нажатые модификаторы в каноническом виде.</param>
    /// <returns><see langword="true"/>, если биндинг совпадает с нажатием; иначе <see langword="false"/>.</returns>
    public bool IsMatch(HotkeyBinding binding, string pressedKey, IReadOnlyList<string> pressedModifiers)
    {
        // An unassigned binding never matches, not even an empty key press.
        if (!binding.IsAssigned)
        {
            _logger.LogDebug(c.hy.cel());
            return false;
        }

        var keyMatch = KeysEqual(binding.Key, pressedKey);

        // Logged at Information level on every check, so each key press writes one line per
        // binding compared.
        _logger.LogInformation(c.hy.cem(),
            binding.Key, pressedKey,
            NormalizeKeyName(binding.Key), NormalizeKeyName(pressedKey), keyMatch,
            binding.Modifiers.Count, pressedModifiers.Count);

        if (!keyMatch)
            return false;

        // Modifier counts must be equal, so a binding with no modifiers does not fire while any
        // modifier is held.
        if (binding.Modifiers.Count != pressedModifiers.Count)
            return false;

        // Each binding modifier must appear among the pressed ones in any order; with equal
        // counts, a duplicate in the binding can match a single pressed modifier twice.
        for (int i = 0; i < binding.Modifiers.Count; i++)
        {
            bool found = false;
            for (int j = 0; j < pressedModifiers.Count; j++)
            {
                if (KeysEqual(binding.Modifiers[i], pressedModifiers[j]))
                {
                    found = true;
                    break;
                }
            }

            if (!found)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Проверяет, является ли нажатая клавиша горячей клавишей, связанной со стаканом (OrderBook) или торговых действий.
    /// </summary>
    /// <param name="pressedKey">Каноническое название нажатой клавиши.</param>
    /// <param name="pressedModifiers">Нажатые модификаторы в каноническом виде.</param>
    /// <returns><see langword="true"/>, если сочетание совпадает с OrderBook или торговым биндингом; иначе <see langword="false"/>.</returns>
    public bool IsOrderBookOrTradingHotkey(string pressedKey, IReadOnlyList<string> pressedModifiers)
    {
        var ob = _current.OrderBook;
        // Order-book bindings are checked first; the first match short-circuits and the trading
        // bindings are then not checked.
        if (IsMatch(ob.CenterOnSpread, pressedKey, pressedModifiers) ||
            IsMatch(ob.EditCompressionStep, pressedKey, pressedModifiers) ||
            IsMatch(ob.CompressOrderBook, pressedKey, pressedModifiers) ||
            IsMatch(ob.DecompressOrderBook, pressedKey, pressedModifiers) ||
            IsMatch(ob.RulerMeasurementMode, pressedKey, pressedModifiers))
        {
            return true;
        }

        var tr = _current.Trading;
        return IsMatch(tr.CancelAllLimitOrders, pressedKey, pressedModifiers) ||
               IsMatch(tr.BuyMarket, pressedKey, pressedModifiers) ||
               IsMatch(tr.SellMarket, pressedKey, pressedModifiers) ||
               IsMatch(tr.BuyAtBestBid, pressedKey, pressedModifiers) ||
               IsMatch(tr.BuyBeforeBestBid, pressedKey, pressedModifiers) ||
               IsMatch(tr.SellAtBestAsk, pressedKey, pressedModifiers) ||
               IsMatch(tr.SellBeforeBestAsk, pressedKey, pressedModifiers) ||
               IsMatch(tr.CloseAllPositions, pressedKey, pressedModifiers) ||
               IsMatch(tr.StopTakePlacementMode, pressedKey, pressedModifiers) ||
               IsMatch(tr.PendingOrderPlacementMode, pressedKey, pressedModifiers) ||
               IsMatch(tr.AddLevel, pressedKey, pressedModifiers) ||
               IsMatch(tr.ClearAllLevels, pressedKey, pressedModifiers) ||
               IsMatch(tr.AddSignalLevel, pressedKey, pressedModifiers) ||
               IsMatch(tr.ClearAllSignalLevels, pressedKey, pressedModifiers) ||
               IsMatch(tr.ClosePositionLimitMode, pressedKey, pressedModifiers);
    }

    // Сравнение без учёта регистра: сначала напрямую, затем по нормализованному имени.
    private static bool KeysEqual(string a, string b)
    {
        // The direct comparison comes first so that equal names skip normalisation.
        if (string.Equals(a, b, StringComparison.OrdinalIgnoreCase))
            return true;
        return string.Equals(NormalizeKeyName(a), NormalizeKeyName(b), StringComparison.OrdinalIgnoreCase);
    }

    private static string NormalizeKeyName(string a)
    {
        // Each group of names maps to one name, so two names in the same group compare as equal in
        // KeysEqual.
        if (a == c.hy.ces() || a == c.hy.cet() || a == c.hy.ceu() || a == c.hy.ceq())
            return c.hy.cfc();
        if (a == c.hy.cen() || a == c.hy.ceo() || a == c.hy.cep() || a == c.hy.cer())
            return c.hy.cfb();
        if (a == c.hy.cew() || a == c.hy.cex() || a == c.hy.cey() || a == c.hy.cev())
            return c.hy.cfd();
        if (a == c.hy.cez() || a == c.hy.cfa())
            return c.hy.cfe();
        // Names outside these groups are returned unchanged and compared as they are, ignoring
        // case.
        return a;
    }

    /// <summary>
    /// Определяет, является ли клавиша модификатором.
    /// </summary>
    /// <param name="keyName">Каноническое имя клавиши.</param>
    /// <returns>
    /// <see langword="true"/>, если клавиша относится к модификаторам; иначе <see langword="false"/>.
    /// </returns>
    public static bool IsModifierKey(string keyName) => ModifierKeyNames.Contains(keyName);

    /// <summary>
    /// The incoming settings replace _current as they are and are passed on to SettingsChanged
    /// subscribers with this service as sender.
    /// </summary>
    private void OnExternalSettingsChanged(object? sender, HotkeySettings settings)
    {
        _current = settings;
        SettingsChanged?.Invoke(this, settings);
    }

    /// <summary>
    /// Holds the same names that NormalizeKeyName groups. A name added to one of them and not the
    /// other makes key matching and modifier detection disagree.
    /// </summary>
    private static readonly HashSet<string> ModifierKeyNames = new(StringComparer.OrdinalIgnoreCase)
    {
        c.hy.ces(), c.hy.cet(), c.hy.ceu(), c.hy.ceq(),
        c.hy.cen(), c.hy.ceo(), c.hy.cep(), c.hy.cer(),
        c.hy.cew(), c.hy.cex(), c.hy.cey(), c.hy.cev(),
        c.hy.cez(), c.hy.cfa()
    };
}
