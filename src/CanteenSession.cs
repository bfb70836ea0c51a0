/*
 * Holds the signed-in cashier's tokens, identity and permissions as an immutable object.
 * FromLoginResponse builds it without permissions, and WithPermissions and WithTokens return
 * updated copies. Persist, TryLoad and Clear keep one encrypted copy per Windows user in the app
 * data folder. Every file or crypto error is logged and swallowed, so a missing, corrupt or
 * undecryptable file all come back from TryLoad as null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MitaRix.CanteenPos;

public sealed class CanteenSession
{
    public string AccessToken { get; init; } = "";
    public string RefreshToken { get; init; } = "";
    public string Username { get; init; } = "";
    public string Role { get; init; } = "";
    public Guid? SchoolId { get; init; }
    public string DisplayName { get; init; }
    public string TenantKey { get; init; } = "";
    public List<string> Permissions { get; init; } = new();

    private static readonly string SessionPath =
        Path.Combine(ConfigService.GetAppDataFolder(), "canteen-pos-session.dat");

    /// <summary>
    /// The same entropy is passed to both Protect and Unprotect, and data protected with different
    /// entropy cannot be unprotected.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("MitaRix.CanteenPos.v1");

    public bool HasAnyPermission(params string[] permissions)
    {
        // Super admins and a "*" entry in Permissions pass every check. Otherwise at least one of
        // the given names must be present, so a call with no arguments returns false.
        if (IsSuperAdmin || Permissions.Contains("*"))
        {
            return true;
        }

        return permissions.Any(permission => Permissions.Contains(permission));
    }

    public bool IsSuperAdmin { get; init; }

    /// <summary>
    /// Permissions stay empty and IsSuperAdmin stays false until WithPermissions returns a copy
    /// with them set.
    /// </summary>
    public static CanteenSession FromLoginResponse(LoginResponseDto response, string tenantKey)
    {
        return new CanteenSession
        {
            AccessToken = response.AccessToken,
            RefreshToken = response.RefreshToken,
            Username = response.Username,
            Role = response.Role,
            SchoolId = response.SchoolId,
            DisplayName = response.DisplayName,
            TenantKey = tenantKey
        };
    }

    public CanteenSession WithPermissions(List<string> permissions, bool isSuperAdmin)
    {
        return new CanteenSession
        {
            AccessToken = AccessToken,
            RefreshToken = RefreshToken,
            Username = Username,
            Role = Role,
            SchoolId = SchoolId,
            DisplayName = DisplayName,
            TenantKey = TenantKey,
            Permissions = permissions,
            IsSuperAdmin = isSuperAdmin
        };
    }

    public CanteenSession WithTokens(string accessToken, string refreshToken)
    {
        return new CanteenSession
        {
            AccessToken = accessToken,
            RefreshToken = string.IsNullOrWhiteSpace(refreshToken) ? RefreshToken : refreshToken,
            Username = Username,
            Role = Role,
            SchoolId = SchoolId,
            DisplayName = DisplayName,
            TenantKey = TenantKey,
            Permissions = Permissions,
            IsSuperAdmin = IsSuperAdmin
        };
    }

    public void Persist()
    {
        try
        {
            // All public properties, including the tokens and permissions, are serialized, and
            // their init setters let TryLoad's deserializer fill them back in.
            var json = JsonSerializer.Serialize(this);
            // CurrentUser scope ties the encrypted bytes to this Windows account, so another
            // account cannot decrypt the file.
            var protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), Entropy, DataProtectionScope.CurrentUser);
            Directory.CreateDirectory(ConfigService.GetAppDataFolder());
            // Yarım yazılıp bozulmayı önlemek için geçici dosyaya yaz, sonra
            // tek atomik adımda kalıcı hedefin üzerine taşı.
            var tempPath = SessionPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllBytes(tempPath, protectedBytes);
            File.Move(tempPath, SessionPath, overwrite: true);
        }
        catch (Exception exception)
        {
            KioskLogger.Warning("canteen_pos_session_persist_failed", "Kantin POS oturumu diske yazılamadı.", exception: exception);
        }
    }

    public static CanteenSession? TryLoad()
    {
        try
        {
            if (!File.Exists(SessionPath))
            {
                return null;
            }

            var protectedBytes = File.ReadAllBytes(SessionPath);
            // A different user, different entropy or a corrupt file makes Unprotect throw, which
            // lands in the catch and returns null.
            var json = Encoding.UTF8.GetString(ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser));
            return JsonSerializer.Deserialize<CanteenSession>(json);
        }
        catch (Exception exception)
        {
            KioskLogger.Warning("canteen_pos_session_load_failed", "Kantin POS oturumu okunamadı; yeniden giriş istenecek.", exception: exception);
            return null;
        }
    }

    public static void Clear()
    {
        try
        {
            // When there is no file, Clear does nothing, and a failed delete is only logged.
            if (File.Exists(SessionPath))
            {
                File.Delete(SessionPath);
            }
        }
        catch (Exception exception)
        {
            KioskLogger.Warning("canteen_pos_session_clear_failed", "Kantin POS oturumu silinemedi.", exception: exception);
        }
    }
}
