/*
 * Keeps remembered logins with their protected passwords in the database, separated by the
 * training flag, and once per process imports the single account from the old credentials.json
 * file. Each public call opens its own short-lived context from the factory, and any exception is
 * logged and turned into an empty list, null or false. List and Upsert run the legacy import
 * first, so the file is handled before the table is first read or written. Logins are trimmed and
 * matched without regard to case.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using QualaTec.Infrastructure.Db;
using QualaTec.Infrastructure.Db.Entities;
using QualaTec.Infrastructure.Ek5.Security;
using Microsoft.EntityFrameworkCore;

namespace QualaTec.App.Services;

/// <summary>
/// Локальная история зарегистрированных аккаунтов (БД + импорт credentials.json).
/// </summary>
public sealed class SavedAccountsStore
{
    /// <summary>
    /// Options for parsing the legacy file; System.Text.Json matches property names
    /// case-sensitively by default.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private static readonly string LegacyStorePath = Path.Combine(
        UserConfigStore.ConfigDirectory,
        "credentials.json");

    /// <summary>
    /// Static, so every instance in the process shares the one-time legacy import; the flag is read
    /// and written only under this lock.
    /// </summary>
    private static readonly object MigrationGate = new();
    private static bool _legacyMigrated;

    private readonly IDbContextFactory<QualaTecDbContext> _dbContextFactory;

    public SavedAccountsStore(IDbContextFactory<QualaTecDbContext> dbContextFactory)
    {
        _dbContextFactory = dbContextFactory;
    }

    /// <summary>
    /// Returns one mode's accounts, most recently used first, with passwords decrypted. Filtering
    /// and ordering run in the database, and ToInfo runs in memory afterwards. Any failure yields
    /// an empty list rather than an exception.
    /// </summary>
    public IReadOnlyList<SavedAccountInfo> List(bool isTraining)
    {
        MigrateLegacyFileIfNeeded(isTraining);
        try
        {
            using var db = _dbContextFactory.CreateDbContext();
            return db.SavedAccounts
                .AsNoTracking()
                .Where(x => x.IsTraining == isTraining)
                .OrderByDescending(x => x.LastUsedAt)
                .AsEnumerable()
                .Select(ToInfo)
                .Where(x => x is not null)
                .Cast<SavedAccountInfo>()
                .ToList();
        }
        catch (Exception ex)
        {
            AppLog.Exception(ex, "SavedAccountsStore.List");
            return Array.Empty<SavedAccountInfo>();
        }
    }

    /// <summary>
    /// Relies on List's descending LastUsedAt order, so the first item is the latest account; an
    /// empty or failed list gives null.
    /// </summary>
    public SavedAccountInfo? GetLastUsed(bool isTraining)
    {
        var list = List(isTraining);
        return list.Count > 0 ? list[0] : null;
    }

    /// <summary>
    /// Blank logins return null without touching the store. Example: "  Ivan " is trimmed to "Ivan"
    /// and matches a stored "IVAN". The whole list for the mode is loaded and decrypted for each
    /// lookup.
    /// </summary>
    public SavedAccountInfo? Find(string? login, bool isTraining)
    {
        if (string.IsNullOrWhiteSpace(login))
            return null;

        var normalized = NormalizeLogin(login);
        return List(isTraining).FirstOrDefault(x =>
            string.Equals(x.Login, normalized, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Saving with rememberPassword false removes the row instead, so an unticked option forgets a
    /// previously stored account.
    /// </summary>
    public void Upsert(string login, string? password, bool rememberPassword, bool isTraining)
    {
        try
        {
            MigrateLegacyFileIfNeeded(isTraining);
            var normalized = NormalizeLogin(login);
            if (string.IsNullOrWhiteSpace(normalized))
                return;

            if (!rememberPassword)
            {
                Delete(normalized, isTraining);
                return;
            }

            using var db = _dbContextFactory.CreateDbContext();
            // The exact match runs in the database. Only when it misses is the whole table pulled
            // into memory for a case-insensitive comparison, so "ivan" still finds "Ivan".
            var existing = db.SavedAccounts.FirstOrDefault(x =>
                x.IsTraining == isTraining && x.Login == normalized);
            if (existing is null)
            {
                existing = db.SavedAccounts.AsEnumerable().FirstOrDefault(x =>
                    x.IsTraining == isTraining &&
                    string.Equals(x.Login, normalized, StringComparison.OrdinalIgnoreCase));
            }

            var now = DateTime.UtcNow;
            // The protected bytes are stored as Base64 text, and ToInfo and the legacy import read
            // them back with Convert.FromBase64String.
            var protectedBase64 = Convert.ToBase64String(SecureStorage.Protect(password));

            if (existing is null)
            {
                db.SavedAccounts.Add(new SavedAccountEntity
                {
                    Login = normalized,
                    ProtectedPassword = protectedBase64,
                    LastUsedAt = now,
                    UpdatedAt = now,
                    IsTraining = isTraining
                });
            }
            else
            {
                // Overwriting Login stores the newly typed casing, so saving "ivan" after "Ivan"
                // updates the one row rather than adding a second.
                existing.Login = normalized;
                existing.ProtectedPassword = protectedBase64;
                existing.LastUsedAt = now;
                existing.UpdatedAt = now;
            }

            db.SaveChanges();
            AppLog.Info($"Saved account '{normalized}' (training={isTraining})");
        }
        catch (Exception ex)
        {
            AppLog.Exception(ex, "SavedAccountsStore.Upsert");
        }
    }

    /// <summary>
    /// Only moves an existing account up in List order; unknown or blank logins are ignored and no
    /// row is created.
    /// </summary>
    public void TouchLastUsed(string? login, bool isTraining)
    {
        try
        {
            var normalized = NormalizeLogin(login!);
            if (string.IsNullOrWhiteSpace(normalized))
                return;

            using var db = _dbContextFactory.CreateDbContext();
            var existing = db.SavedAccounts.AsEnumerable().FirstOrDefault(x =>
                x.IsTraining == isTraining &&
                string.Equals(x.Login, normalized, StringComparison.OrdinalIgnoreCase));
            if (existing is null)
                return;

            existing.LastUsedAt = DateTime.UtcNow;
            db.SaveChanges();
        }
        catch (Exception ex)
        {
            AppLog.Exception(ex, "SavedAccountsStore.TouchLastUsed");
        }
    }

    /// <summary>
    /// Returns true only when a row was removed. Blank, unknown or failing input gives false. A
    /// null login throws inside Trim, and the catch block logs it and returns false.
    /// </summary>
    public bool Delete(string? login, bool isTraining)
    {
        try
        {
            var normalized = NormalizeLogin(login!);
            if (string.IsNullOrWhiteSpace(normalized))
                return false;

            using var db = _dbContextFactory.CreateDbContext();
            var existing = db.SavedAccounts.AsEnumerable().FirstOrDefault(x =>
                x.IsTraining == isTraining &&
                string.Equals(x.Login, normalized, StringComparison.OrdinalIgnoreCase));
            if (existing is null)
                return false;

            db.SavedAccounts.Remove(existing);
            db.SaveChanges();
            AppLog.Info($"Deleted saved account '{normalized}' (training={isTraining})");
            return true;
        }
        catch (Exception ex)
        {
            AppLog.Exception(ex, "SavedAccountsStore.Delete");
            return false;
        }
    }

    /// <summary>
    /// The flag is set before any work, so each process makes at most one attempt, even if that
    /// attempt throws. The isTraining of whichever call comes first decides the mode of the
    /// imported row.
    /// </summary>
    private void MigrateLegacyFileIfNeeded(bool isTraining)
    {
        lock (MigrationGate)
        {
            if (_legacyMigrated)
                return;

            _legacyMigrated = true;
            try
            {
                if (!File.Exists(LegacyStorePath))
                    return;

                using var db = _dbContextFactory.CreateDbContext();
                // Import only fills an empty table; otherwise the file is deleted without being
                // read.
                if (db.SavedAccounts.Any())
                {
                    TryDeleteLegacyFile();
                    return;
                }

                var json = File.ReadAllText(LegacyStorePath, Encoding.UTF8);
                var legacy = JsonSerializer.Deserialize<LegacyCredentialsFile>(json, JsonOptions);
                if (legacy is null || string.IsNullOrWhiteSpace(legacy.Login))
                {
                    TryDeleteLegacyFile();
                    return;
                }

                string? protectedPwd = null;
                // The password is decrypted only to prove it is readable. The original Base64
                // string is stored unchanged, the same Base64 form Upsert writes.
                if (legacy.RememberPassword && !string.IsNullOrWhiteSpace(legacy.ProtectedPassword))
                {
                    try
                    {
                        SecureStorage.Unprotect(Convert.FromBase64String(legacy.ProtectedPassword));
                        protectedPwd = legacy.ProtectedPassword;
                    }
                    catch (Exception ex)
                    {
                        AppLog.Warning("Legacy credentials password unreadable: " + ex.Message);
                    }
                }

                // An account without a usable password is not imported, in line with Upsert, which
                // keeps rows only for remembered passwords.
                if (string.IsNullOrEmpty(protectedPwd))
                {
                    TryDeleteLegacyFile();
                    return;
                }

                var now = DateTime.UtcNow;
                db.SavedAccounts.Add(new SavedAccountEntity
                {
                    Login = NormalizeLogin(legacy.Login),
                    ProtectedPassword = protectedPwd,
                    LastUsedAt = now,
                    UpdatedAt = now,
                    IsTraining = isTraining
                });
                db.SaveChanges();
                AppLog.Info($"Migrated legacy credentials.json → saved_accounts ('{legacy.Login}')");
                // The file is deleted on each path that ends without an exception; after an
                // exception it stays on disk, but the static flag stops further attempts in this
                // process.
                TryDeleteLegacyFile();
            }
            catch (Exception ex)
            {
                AppLog.Exception(ex, "SavedAccountsStore.MigrateLegacy");
            }
        }
    }

    /// <summary>
    /// A failed deletion is only logged, so the caller always continues.
    /// </summary>
    private static void TryDeleteLegacyFile()
    {
        try
        {
            if (File.Exists(LegacyStorePath))
                File.Delete(LegacyStorePath);
        }
        catch (Exception ex)
        {
            AppLog.Warning("Could not delete legacy credentials.json: " + ex.Message);
        }
    }

    /// <summary>
    /// A password that cannot be decoded or decrypted becomes null, but the login is still
    /// returned, so the account stays listed.
    /// </summary>
    private static SavedAccountInfo? ToInfo(SavedAccountEntity entity)
    {
        string? password = null;
        if (!string.IsNullOrWhiteSpace(entity.ProtectedPassword))
        {
            try
            {
                password = SecureStorage.Unprotect(Convert.FromBase64String(entity.ProtectedPassword));
            }
            catch (Exception ex)
            {
                AppLog.Warning($"Не удалось расшифровать пароль '{entity.Login}': {ex.Message}");
            }
        }

        return new SavedAccountInfo
        {
            Login = entity.Login,
            Password = password,
            LastUsedAt = entity.LastUsedAt
        };
    }

    /// <summary>
    /// Only trims whitespace; casing is kept, and lookups compare without regard to case.
    /// </summary>
    private static string NormalizeLogin(string login) => login.Trim();

    private sealed class LegacyCredentialsFile
    {
        public bool RememberPassword { get; set; }
        public string Login { get; set; } = string.Empty;
        public string? ProtectedPassword { get; set; }
    }
}
