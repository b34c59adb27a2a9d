using System.Security.Cryptography;
using PasswordManager.Crypto;

namespace PasswordManager.Services;

/// <summary>
/// Wraps the vault key under a key derived from a recovery key, so the vault can be opened when the
/// master password is lost. The envelope stores no Argon2 values for this, so DeriveKey's defaults
/// are used both ways.
/// </summary>
public class RecoveryService
{
    /// <summary>
    /// 16 random bytes give 128 bits.
    /// </summary>
    private const int RecoveryKeyBytes = 16;

    private readonly CryptoService _crypto = new();

    /// <summary>
    /// Hex in groups of four joined by '-', e.g. "3F9A-...", so a person can write it down.
    /// </summary>
    public string GenerateRecoveryKey()
    {
        var hex = Convert.ToHexString(RandomNumberGenerator.GetBytes(RecoveryKeyBytes));
        return string.Join("-", hex.Chunk(4).Select(group => new string(group)));
    }

    public (byte[] salt, byte[] nonce, byte[] encryptedMasterKey, byte[] tag) EncryptMasterKey(byte[] masterKey, string recoveryKey)
    {
        var salt = _crypto.GenerateSalt();
        var key = _crypto.DeriveKey(recoveryKey, salt);
        try
        {
            var nonce = _crypto.GenerateNonce();
            var (encryptedMasterKey, tag) = _crypto.Encrypt(masterKey, key, nonce);
            return (salt, nonce, encryptedMasterKey, tag);
        }
        finally
        {
            _crypto.SecureClear(key);
        }
    }

    /// <summary>
    /// Returns null when the recovery key is wrong: AES-GCM then rejects the tag.
    /// </summary>
    public byte[]? DecryptMasterKey(string recoveryKey, byte[] salt, byte[] nonce, byte[] encryptedMasterKey, byte[] tag)
    {
        var key = _crypto.DeriveKey(recoveryKey, salt);
        try
        {
            return _crypto.Decrypt(encryptedMasterKey, key, nonce, tag);
        }
        catch (CryptographicException)
        {
            return null;
        }
        finally
        {
            _crypto.SecureClear(key);
        }
    }
}
