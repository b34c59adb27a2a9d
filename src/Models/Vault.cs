using PasswordManager.Crypto;

namespace PasswordManager.Models;

/// <summary>
/// The plaintext contents. VaultService serializes the whole object to JSON and encrypts it into
/// EncryptedVault.EncryptedData.
/// </summary>
public class Vault
{
    public int Version { get; set; } = 1;
    public List<PasswordEntry> Entries { get; set; } = new();
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime ModifiedAt { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// The on-disk envelope. Salt and the Argon2 values let the key be re-derived on unlock, and Nonce
/// and Tag are required for AES-GCM decryption.
/// </summary>
public class EncryptedVault
{
    public int Version { get; set; } = 2;
    public byte[] Salt { get; set; } = Array.Empty<byte>();
    public byte[] Nonce { get; set; } = Array.Empty<byte>();
    public byte[] EncryptedData { get; set; } = Array.Empty<byte>();
    public byte[] Tag { get; set; } = Array.Empty<byte>();
    
    // Argon2 parameters encoded in vault
    public int Argon2Iterations { get; set; } = CryptoService.Argon2Iterations;
    public int Argon2MemorySize { get; set; } = CryptoService.Argon2MemorySize;
    public int Argon2Parallelism { get; set; } = CryptoService.Argon2Parallelism;
    
    // Recovery key support - the derived master key encrypted with the recovery key
    public byte[] RecoverySalt { get; set; } = Array.Empty<byte>();
    public byte[] RecoveryNonce { get; set; } = Array.Empty<byte>();
    public byte[] EncryptedMasterKey { get; set; } = Array.Empty<byte>();
    public byte[] RecoveryTag { get; set; } = Array.Empty<byte>();
    
    // Check if this vault has a recovery key configured
    public bool HasRecoveryKey => EncryptedMasterKey.Length > 0;
}
