/*
 * Restores the remembered account session. It decrypts the file with data protection bound to the
 * current Windows user, then accepts the result only if its JSON passes the version, id and token
 * checks.
 */
using System.Security.Cryptography;
using System.Text.Json;
using DarenAssist.Core.Cloud;

namespace DarenAssist.App;

public sealed partial class MainForm
{
    /// <summary>Reads what RememberSession wrote; null when missing, unreadable, of another version or unusable.</summary>
    private static SoftwareAccountSession? LoadRememberedSession()
    {
        try
        {
            // Decryption needs the same SessionEntropy and the same user that sealed the file.
            // Another user's copy throws CryptographicException, which gives null.
            var envelope = ProtectedData.Unprotect(File.ReadAllBytes(RememberedSessionPath), SessionEntropy, DataProtectionScope.CurrentUser);
            try
            {
                // The token rules are those SoftwareAccountClient.SignInAsync accepts.
                return JsonSerializer.Deserialize<StoredSession>(envelope) is { Version: 1, UserId: > 0, Token: { Length: >= 16 and <= 4096 } token } stored
                    && token.All(c => c > 32 && c < 127) ? new SoftwareAccountSession(stored.UserId, token) : null;
            }
            finally { Array.Clear(envelope); }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or JsonException)
        {
            return null;
        }
    }
}
