/*
 * Stores a login and, if asked, a protected password in a JSON file in the user config directory,
 * and reads them back to prefill the login form. Save either deletes the file or writes the
 * trimmed login with the password run through SecureStorage.Protect and then Base64-encoded. Load
 * reverses that chain. Both methods catch and log every exception, so callers see only null from
 * Load or a silent no-op from Save.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using QualaTec.Infrastructure.Ek5.Security;

namespace QualaTec.App.Services;

/// <summary>
/// Логин и учётный пароль для заполнения формы при запуске.
/// </summary>
public sealed class SavedCredentials
{
    public string Login { get; init; } = string.Empty;

    public string? Password { get; init; }

    public bool RememberPassword { get; init; }
}

/// <summary>
/// Сохраняет логин пользователя и учётный пароль для удобства входа (файл в папке настроек).
/// </summary>
public static class SavedCredentialsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
    };

    private static readonly string StorePath = Path.Combine(
        UserConfigStore.ConfigDirectory,
        "credentials.json");

    /// <summary>
    /// Returns null when the file is missing, unreadable or has a blank login. If the password
    /// cannot be decoded or unprotected, it still returns the login, with Password set to null.
    /// </summary>
    public static SavedCredentials? Load()
    {
        try
        {
            if (!File.Exists(StorePath))
            {
                return null;
            }

            var json = File.ReadAllText(StorePath, Encoding.UTF8);
            var file = JsonSerializer.Deserialize<CredentialsFile>(json);
            if (file is null || string.IsNullOrWhiteSpace(file.Login))
            {
                return null;
            }

            string? password = null;
            // The password is decoded only when the file marks it as remembered; otherwise
            // Password stays null.
            if (file.RememberPassword && !string.IsNullOrWhiteSpace(file.ProtectedPassword))
            {
                try
                {
                    var bytes = Convert.FromBase64String(file.ProtectedPassword);
                    password = SecureStorage.Unprotect(bytes);
                }
                catch (Exception ex)
                {
                    AppLog.Warning("Не удалось расшифровать сохранённый пароль: " + ex.Message);
                }
            }

            return new SavedCredentials
            {
                Login = file.Login,
                Password = password,
                RememberPassword = file.RememberPassword,
            };
        }
        catch (Exception ex)
        {
            AppLog.Exception(ex, "SavedCredentialsStore.Load");
            return null;
        }
    }

    public static void Save(string login, string password, bool rememberPassword)
    {
        try
        {
            // Creating an existing directory does nothing, so this is harmless on repeat saves.
            Directory.CreateDirectory(UserConfigStore.ConfigDirectory);

            // Unchecking "remember" deletes the whole file, so the login is forgotten too, not
            // just the password.
            if (string.IsNullOrWhiteSpace(login) || !rememberPassword)
            {
                if (File.Exists(StorePath))
                {
                    File.Delete(StorePath);
                }

                // This point is reached with rememberPassword true only when the login was blank,
                // so the message tells the two clearing reasons apart.
                AppLog.Info(rememberPassword
                    ? "Saved credentials cleared (empty login)"
                    : "Saved credentials cleared");
                return;
            }

            // RememberPassword is always true here because the false case returned above.
            var file = new CredentialsFile
            {
                Login = login.Trim(),
                RememberPassword = true,
                ProtectedPassword = Convert.ToBase64String(SecureStorage.Protect(password)),
            };

            File.WriteAllText(
                StorePath,
                JsonSerializer.Serialize(file, JsonOptions),
                Encoding.UTF8);

            AppLog.Info($"Saved credentials for login '{file.Login}'");
        }
        catch (Exception ex)
        {
            AppLog.Exception(ex, "SavedCredentialsStore.Save");
        }
    }

    /// <summary>
    /// The file's JSON layout holds the password only as Base64 text of the protected bytes.
    /// </summary>
    private sealed class CredentialsFile
    {
        public string Login { get; set; } = string.Empty;

        public bool RememberPassword { get; set; }

        public string? ProtectedPassword { get; set; }
    }
}
