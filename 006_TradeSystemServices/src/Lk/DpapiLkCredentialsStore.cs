/*
 * Keeps one email and token pair per Windows user as JSON, encrypted with DPAPI under the
 * current-user scope, in a fixed file under the local application data folder. Save serializes,
 * encrypts, writes a temporary file and moves it over the target. Load reverses those steps, and
 * Clear deletes the file. Each method catches and logs its exceptions instead of throwing, so a
 * failed save shows only in the log and a failed load returns null.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Lk;

namespace TradeSystem.Services.Lk;

/// <summary>
/// Хранит email+token в %LOCALAPPDATA%\VBot.Lite\lk-session.dat, защищённом DPAPI
/// (CurrentUser scope) — расшифровать файл может только тот же пользователь
/// Windows на том же ПК. Атомарная запись через temp+rename.
///
/// При ошибке чтения/дешифра (например, перенесли профиль между машинами) —
/// возвращаем null, чтобы пользователь мог перезалогиниться.
/// </summary>
public sealed class DpapiLkCredentialsStore : ILkCredentialsStore
{
    private const string FileName = "lk-session.dat";

    private readonly ILogger<DpapiLkCredentialsStore> _logger;
    private readonly string _filePath;

    public DpapiLkCredentialsStore(ILogger<DpapiLkCredentialsStore> logger)
    {
        _logger = logger;
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var dir = Path.Combine(localAppData, "VBot.Lite");
        // The path is built once here, but the folder is created only when Save runs.
        _filePath = Path.Combine(dir, FileName);
    }

    public void Save(string email, string token)
    {
        try
        {
            var dir = Path.GetDirectoryName(_filePath);
            Directory.CreateDirectory(dir!);

            var data = new PersistedSession { Email = email, Token = token };
            var json = JsonSerializer.Serialize(data);
            var plain = Encoding.UTF8.GetBytes(json);

            var entropy = (byte[]?)null;
            // With null entropy, any process running as the same Windows user can unprotect these
            // bytes.
            var encrypted = ProtectedData.Protect(plain, entropy, DataProtectionScope.CurrentUser);

            var tmpPath = _filePath + ".tmp";
            File.WriteAllBytes(tmpPath, encrypted);
            // The bytes are written in full to the .tmp file first, so an interrupted write leaves
            // the previous file intact. The overwriting move then replaces it in one step.
            File.Move(tmpPath, _filePath, overwrite: true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "DpapiLkCredentialsStore: failed to save");
        }
    }

    public LkStoredCredentials? Load()
    {
        try
        {
            if (!File.Exists(_filePath))
                return null;

            var encrypted = File.ReadAllBytes(_filePath);
            var entropy = (byte[]?)null;
            var plain = ProtectedData.Unprotect(encrypted, entropy, DataProtectionScope.CurrentUser);
            var json = Encoding.UTF8.GetString(plain);
            var data = JsonSerializer.Deserialize<PersistedSession>(json);
            // A file that decrypts but has an empty field, such as {"Email":"a@b","Token":""}, is
            // treated as having no credentials.
            if (data is null || string.IsNullOrEmpty(data.Email) || string.IsNullOrEmpty(data.Token))
                return null;

            return new LkStoredCredentials(data.Email, data.Token);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "DpapiLkCredentialsStore: failed to load, deleting corrupt file");
            return null;
        }
    }

    public void Clear()
    {
        try
        {
            if (File.Exists(_filePath))
                File.Delete(_filePath);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "DpapiLkCredentialsStore: failed to delete");
        }
    }

    /// <summary>
    /// The property names become the JSON keys in the encrypted payload, so renaming them makes
    /// existing files load as null.
    /// </summary>
    private sealed class PersistedSession
    {
        public string Email { get; set; } = string.Empty;
        public string Token { get; set; } = string.Empty;
    }
}
