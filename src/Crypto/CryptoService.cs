/*
 * Derives a 32-byte key from a master password and salt with Argon2id, then seals and opens byte
 * arrays with AES-GCM under that key. Callers take a fresh salt and nonce from the random
 * generators and keep salt, nonce and tag beside the ciphertext. On reopening they must pass the
 * same Argon2 values to DeriveKey, or the key differs and decryption fails. Keys and plaintexts
 * come back as plain arrays that SecureClear zeroes in place.
 */
using System.Security.Cryptography;
using System.Text;
using Konscious.Security.Cryptography;

namespace PasswordManager.Crypto;

public class CryptoService
{
    private const int SaltSize = 32;
    private const int KeySize = 32;
    private const int NonceSize = 12;
    private const int TagSize = 16;
    
    // Argon2id parameters
    internal const int Argon2Iterations = 4;
    internal const int Argon2MemorySize = 65536; // 64 MB
    internal const int Argon2Parallelism = 2;

    public byte[] GenerateSalt()
    {
        return RandomNumberGenerator.GetBytes(SaltSize);
    }

    public byte[] GenerateNonce()
    {
        return RandomNumberGenerator.GetBytes(NonceSize);
    }

    public byte[] DeriveKey(string masterPassword, byte[] salt, 
        int iterations = Argon2Iterations, 
        int memorySize = Argon2MemorySize,
        int parallelism = Argon2Parallelism)
    {
        using var argon2 = new Argon2id(Encoding.UTF8.GetBytes(masterPassword));
        argon2.Salt = salt;
        argon2.Iterations = iterations;
        argon2.MemorySize = memorySize;
        argon2.DegreeOfParallelism = parallelism;
        return argon2.GetBytes(KeySize);
    }

    public (byte[] ciphertext, byte[] tag) Encrypt(byte[] plaintext, byte[] key, byte[] nonce)
    {
        // GCM output has the same length as the input, and the 16-byte tag is written to its own
        // array.
        var ciphertext = new byte[plaintext.Length];
        var tag = new byte[TagSize];

        using var aesGcm = new AesGcm(key, TagSize);
        aesGcm.Encrypt(nonce, plaintext, ciphertext, tag);
        
        return (ciphertext, tag);
    }

    public byte[] Decrypt(byte[] ciphertext, byte[] key, byte[] nonce, byte[] tag)
    {
        var plaintext = new byte[ciphertext.Length];
        
        using var aesGcm = new AesGcm(key, TagSize);
        // AesGcm.Decrypt throws CryptographicException when the tag does not verify, as with a
        // wrong key, nonce or altered data, and no plaintext is returned then.
        aesGcm.Decrypt(nonce, ciphertext, tag, plaintext);
        
        return plaintext;
    }

    public void SecureClear(byte[] data)
    {
        if (data != null)
        {
            CryptographicOperations.ZeroMemory(data);
        }
    }
}
