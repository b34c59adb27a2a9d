/*
 * Holds one stored credential with its metadata. Each new instance gets a fresh Id and UTC
 * creation and modification times, which a deserializer that sets these properties overwrites.
 */
using System.Text.Json.Serialization;

namespace PasswordManager.Models;

public class PasswordEntry
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Title { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
    public string Category { get; set; } = "General";
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime ModifiedAt { get; set; } = DateTime.UtcNow;
    public bool IsFavorite { get; set; } = false;
    
    /// <summary>
    /// TOTP secret key for 2FA codes (Base32 encoded).
    /// </summary>
    public string? TotpSecret { get; set; }
    
    /// <summary>
    /// Whether this entry has TOTP configured.
    /// </summary>
    public bool HasTotp => !string.IsNullOrEmpty(TotpSecret);
    
    /// <summary>
    /// Formats as "[Category] Title - Username", for example "[General] Mail - user1".
    /// </summary>
    public override string ToString() => $"[{Category}] {Title} - {Username}";
}
