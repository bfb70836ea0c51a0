/*
 * Holds the signed-in user's tokens, identity and permissions as an immutable object.
 * FromLoginResponse builds it without permissions, WithPermissions and WithTokens return updated
 * copies, and HasAnyPermission answers access checks. Persist writes the whole object as JSON
 * encrypted with Windows DPAPI for the current user, TryLoad reads it back, and Clear deletes the
 * file. Each of these three logs instead of throwing on failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;

namespace MitaRix.CanteenPos;

/// <summary>Login'den sonra tutulan aktif oturum bilgisi — ekranlar buradan yetkisini okur.</summary>
public sealed class CanteenSession
{
    public string AccessToken { get; init; } = "";
    public string RefreshToken { get; init; } = "";
    public string Username { get; init; } = "";
    public string Role { get; init; } = "";
    public string TenantKey { get; init; } = "";
    public Guid? SchoolId { get; init; }
    public string DisplayName { get; init; } = "";
    /// <summary>Kullanıcının izinleri; "*" tüm izinleri kapsar.</summary>
    public List<string> Permissions { get; init; } = new();
    public bool IsSuperAdmin { get; init; }

    /// <summary>
    /// Returns true for a super admin, for a "*" entry, or when at least one requested name is in
    /// Permissions. For example, Permissions ["a"] passes HasAnyPermission("b", "a"), while a call
    /// with no names passes only in the first two cases.
    /// </summary>
    public bool HasAnyPermission(params string[] permissions) =>
        IsSuperAdmin || Permissions.Contains("*") || permissions.Any(p => Permissions.Contains(p));

    /// <summary>
    /// Permissions stay empty and IsSuperAdmin false here, so every HasAnyPermission check fails
    /// until WithPermissions supplies them.
    /// </summary>
    public static CanteenSession FromLoginResponse(LoginResponseDto response, string tenantKey) => new()
    {
        AccessToken = response.AccessToken,
        RefreshToken = response.RefreshToken,
        Username = response.Username,
        Role = response.Role,
        SchoolId = response.SchoolId,
        DisplayName = response.DisplayName,
        TenantKey = tenantKey,
    };

    public CanteenSession WithPermissions(List<string> permissions, bool isSuperAdmin) => new()
    {
        AccessToken = AccessToken,
        RefreshToken = RefreshToken,
        Username = Username,
        Role = Role,
        SchoolId = SchoolId,
        DisplayName = DisplayName,
        TenantKey = TenantKey,
        Permissions = permissions,
        IsSuperAdmin = isSuperAdmin,
    };

    /// <summary>
    /// A blank new refresh token keeps the current one, so a refresh result without one does not
    /// wipe the stored token.
    /// </summary>
    public CanteenSession WithTokens(string accessToken, string refreshToken) => new()
    {
        AccessToken = accessToken,
        RefreshToken = string.IsNullOrWhiteSpace(refreshToken) ? RefreshToken : refreshToken,
        Username = Username,
        Role = Role,
        SchoolId = SchoolId,
        DisplayName = DisplayName,
        TenantKey = TenantKey,
        Permissions = Permissions,
        IsSuperAdmin = IsSuperAdmin,
    };
    // ── Oturum kalıcılığı (DPAPI ile, geçerli Windows kullanıcısına bağlı şifreli) ──

    private static readonly string SessionPath = Path.Combine(ConfigService.GetAppDataFolder(), "canteen-pos-session.dat");
    /// <summary>
    /// Passed as extra entropy to both Protect and Unprotect; changing it makes existing session
    /// files undecryptable, and TryLoad then returns null.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("MitaRix.CanteenPos.v1");

    public void Persist()
    {
        try
        {
            // Serializes every public property, access and refresh tokens included; the DPAPI step
            // is what keeps them off disk in plain text.
            var json = JsonSerializer.Serialize(this);
            var encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), Entropy, DataProtectionScope.CurrentUser);
            Directory.CreateDirectory(ConfigService.GetAppDataFolder());
            File.WriteAllBytes(SessionPath, encrypted);
        }
        catch (Exception ex)
        {
            KioskLogger.Warning("canteen_pos_session_persist_failed", "Kantin POS oturumu diske yazılamadı.", exception: ex);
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

            var encrypted = File.ReadAllBytes(SessionPath);
            // Decryption throws for a file written under another Windows user or with other
            // entropy, which lands in the catch and returns null just like a missing file.
            var plain = ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<CanteenSession>(Encoding.UTF8.GetString(plain));
        }
        catch (Exception ex)
        {
            KioskLogger.Warning("canteen_pos_session_load_failed", "Kantin POS oturumu okunamadı; yeniden giriş istenecek.", exception: ex);
            return null;
        }
    }

    public static void Clear()
    {
        try
        {
            if (File.Exists(SessionPath))
            {
                File.Delete(SessionPath);
            }
        }
        catch (Exception ex)
        {
            KioskLogger.Warning("canteen_pos_session_clear_failed", "Kantin POS oturumu silinemedi.", exception: ex);
        }
    }
}
