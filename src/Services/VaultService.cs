using System.Text.Json;
using PasswordManager.Crypto;
using PasswordManager.Models;

namespace PasswordManager.Services;

/// <summary>
/// Manages the password vault including encryption, persistence, and CRUD operations.
/// </summary>
public class VaultService : IDisposable
{
    private readonly CryptoService _crypto;
    private readonly RecoveryService _recovery;
    private readonly string _vaultPath;
    /// <summary>
    /// Expiry only makes IsUnlocked report false. The key and entries stay in memory until Lock
    /// runs.
    /// </summary>
    private readonly TimeSpan _autoLockTimeout = TimeSpan.FromMinutes(5);
    
    private Vault? _vault;
    /// <summary>
    /// The 32-byte vault key, zeroed by Lock. The recovery data wraps this exact key, so it must
    /// always be the key the file is encrypted with.
    /// </summary>
    private byte[]? _derivedKey;
    private bool _isUnlocked;
    private DateTime _lastActivity;
    
    // Recovery key data
    private byte[]? _currentRecoverySalt;
    /// <summary>
    /// SaveVault builds a fresh envelope on every write. These fields are what carries the recovery
    /// data into each new file.
    /// </summary>
    private byte[]? _currentRecoveryNonce;
    private byte[]? _currentEncryptedMasterKey;
    private byte[]? _currentRecoveryTag;

    /// <summary>
    /// An unlocked vault that has been idle past the timeout counts as locked, and EnsureUnlocked
    /// then throws.
    /// </summary>
    public bool IsUnlocked => _isUnlocked && !IsTimedOut();
    public bool VaultExists => File.Exists(_vaultPath);
    public int EntryCount => _vault?.Entries.Count ?? 0;
    
    /// <summary>
    /// Check if the current vault has a recovery key configured.
    /// </summary>
    public bool HasRecoveryKey => _currentEncryptedMasterKey != null && _currentEncryptedMasterKey.Length > 0;

    public VaultService(string vaultPath)
    {
        _crypto = new CryptoService();
        _recovery = new RecoveryService();
        _vaultPath = vaultPath;
        _lastActivity = DateTime.UtcNow;
    }

    /// <summary>
    /// Creates a new vault with the specified master password.
    /// Returns the recovery key - USER MUST SAVE THIS!
    /// </summary>
    public string CreateVault(string masterPassword)
    {
        if (VaultExists)
            throw new InvalidOperationException("Vault already exists at this location");

        ValidateMasterPassword(masterPassword);

        _vault = new Vault();
        // A fresh random salt per vault. SaveCurrentVault reads it back from the file for every
        // later save.
        _derivedKey = DeriveKeyFromPassword(masterPassword, out var salt);

        // Generate recovery key and encrypt master key with it
        var recoveryKey = _recovery.GenerateRecoveryKey();
        // The recovery key wraps the derived vault key, not the password, so it can open the vault
        // without the password.
        var (recoverySalt, recoveryNonce, encryptedMasterKey, recoveryTag) = 
            _recovery.EncryptMasterKey(_derivedKey, recoveryKey);
        
        _currentRecoverySalt = recoverySalt;
        _currentRecoveryNonce = recoveryNonce;
        _currentEncryptedMasterKey = encryptedMasterKey;
        _currentRecoveryTag = recoveryTag;

        // The recovery fields must be set before this call, because SaveVault copies them into the
        // file.
        SaveVault(salt);
        _isUnlocked = true;
        UpdateActivity();

        return recoveryKey; // Return to user for them to save!
    }

    /// <summary>
    /// Unlocks an existing vault using the master password.
    /// </summary>
    public bool Unlock(string masterPassword)
    {
        if (!VaultExists)
            throw new FileNotFoundException("Vault file not found", _vaultPath);

        try
        {
            var encryptedVault = LoadEncryptedVault();
            
            // Uses the parameters stored in the file rather than the current defaults, so vaults
            // created with other settings still open. The key replaces _derivedKey only once it
            // has decrypted the file, so a wrong password leaves an unlocked vault as it was.
            var derivedKey = _crypto.DeriveKey(
                masterPassword, 
                encryptedVault.Salt,
                encryptedVault.Argon2Iterations,
                encryptedVault.Argon2MemorySize,
                encryptedVault.Argon2Parallelism);

            var decryptedData = _crypto.Decrypt(
                encryptedVault.EncryptedData,
                derivedKey,
                encryptedVault.Nonce,
                encryptedVault.Tag);

            var json = System.Text.Encoding.UTF8.GetString(decryptedData);
            _vault = JsonSerializer.Deserialize<Vault>(json);
            _derivedKey = derivedKey;
            
            // Store recovery data
            _currentRecoverySalt = encryptedVault.RecoverySalt;
            _currentRecoveryNonce = encryptedVault.RecoveryNonce;
            _currentEncryptedMasterKey = encryptedVault.EncryptedMasterKey;
            _currentRecoveryTag = encryptedVault.RecoveryTag;
            
            _isUnlocked = true;
            UpdateActivity();
            return true;
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            return false;
        }
    }

    /// <summary>
    /// Check if a vault has a recovery key configured.
    /// </summary>
    public bool CheckHasRecoveryKey()
    {
        if (!VaultExists) return false;
        
        try
        {
            var encrypted = LoadEncryptedVault();
            return encrypted.HasRecoveryKey;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Recover vault access using the recovery key.
    /// </summary>
    public bool RecoverWithKey(string recoveryKey)
    {
        if (!VaultExists)
            throw new FileNotFoundException("Vault file not found", _vaultPath);

        try
        {
            var encryptedVault = LoadEncryptedVault();
            
            if (!encryptedVault.HasRecoveryKey)
                throw new InvalidOperationException("This vault does not have a recovery key");

            var masterKey = _recovery.DecryptMasterKey(
                recoveryKey,
                encryptedVault.RecoverySalt,
                encryptedVault.RecoveryNonce,
                encryptedVault.EncryptedMasterKey,
                encryptedVault.RecoveryTag);

            // A null result is treated as a wrong recovery key, and leaves _derivedKey as it was.
            if (masterKey == null)
                return false;

            // Now decrypt the vault with the recovered master key
            var decryptedData = _crypto.Decrypt(
                encryptedVault.EncryptedData,
                masterKey,
                encryptedVault.Nonce,
                encryptedVault.Tag);

            var json = System.Text.Encoding.UTF8.GetString(decryptedData);
            _vault = JsonSerializer.Deserialize<Vault>(json);
            _derivedKey = masterKey;
            
            _currentRecoverySalt = encryptedVault.RecoverySalt;
            _currentRecoveryNonce = encryptedVault.RecoveryNonce;
            _currentEncryptedMasterKey = encryptedVault.EncryptedMasterKey;
            _currentRecoveryTag = encryptedVault.RecoveryTag;
            
            _isUnlocked = true;
            UpdateActivity();
            return true;
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            return false;
        }
    }

    /// <summary>
    /// Change the master password (while unlocked).
    /// Generates a new recovery key and returns it.
    /// </summary>
    public string ChangeMasterPassword(string newPassword)
    {
        EnsureUnlocked();
        ValidateMasterPassword(newPassword);

        // The vault is re-encrypted under a new salt and key. The old recovery key wraps the old
        // key, so a new one is issued and returned.
        _derivedKey = DeriveKeyFromPassword(newPassword, out var salt);
        
        // Generate new recovery key
        var recoveryKey = _recovery.GenerateRecoveryKey();
        var (recoverySalt, recoveryNonce, encryptedMasterKey, recoveryTag) = 
            _recovery.EncryptMasterKey(_derivedKey, recoveryKey);
        
        _currentRecoverySalt = recoverySalt;
        _currentRecoveryNonce = recoveryNonce;
        _currentEncryptedMasterKey = encryptedMasterKey;
        _currentRecoveryTag = recoveryTag;
        
        SaveVault(salt);
        UpdateActivity();
        
        return recoveryKey;
    }

    /// <summary>
    /// Locks the vault, clearing sensitive data from memory.
    /// </summary>
    public void Lock()
    {
        if (_derivedKey != null)
        {
            _crypto.SecureClear(_derivedKey);
            _derivedKey = null;
        }
        _vault = null;
        _isUnlocked = false;
    }

    /// <summary>
    /// Change the master password for the vault.
    /// Like the one-argument form, generates a new recovery key and returns it.
    /// </summary>
    public string ChangeMasterPassword(string currentPassword, string newPassword)
    {
        // This overload proves the current password by decrypting the stored data with a key
        // derived from it, not by comparing strings.
        EnsureUnlocked();
        ValidateMasterPassword(newPassword);
        var encryptedVault = LoadEncryptedVault();
        
        // Verify current password
        var currentKey = _crypto.DeriveKey(
            currentPassword,
            encryptedVault.Salt,
            encryptedVault.Argon2Iterations,
            encryptedVault.Argon2MemorySize,
            encryptedVault.Argon2Parallelism);

        try
        {
            _crypto.Decrypt(encryptedVault.EncryptedData, currentKey, encryptedVault.Nonce, encryptedVault.Tag);
        }
        catch
        {
            throw new UnauthorizedAccessException("Current password is incorrect");
        }
        finally
        {
            // The trial key is zeroed whether verification passed or threw.
            _crypto.SecureClear(currentKey);
        }

        // Generate new key and save
        if (_derivedKey != null)
            _crypto.SecureClear(_derivedKey);
            
        _derivedKey = DeriveKeyFromPassword(newPassword, out var newSalt);
        // The old recovery data wraps the old key, so it is replaced by a new recovery key.
        var recoveryKey = _recovery.GenerateRecoveryKey();
        (_currentRecoverySalt, _currentRecoveryNonce, _currentEncryptedMasterKey, _currentRecoveryTag) =
            _recovery.EncryptMasterKey(_derivedKey, recoveryKey);
        SaveVault(newSalt);
        UpdateActivity();

        return recoveryKey;
    }

    /// <summary>
    /// Adds a new password entry to the vault.
    /// </summary>
    public PasswordEntry AddEntry(string title, string username, string password, 
        string? url = null, string? notes = null, string? category = null)
    {
        EnsureUnlocked();

        var entry = new PasswordEntry
        {
            Title = title,
            Username = username,
            Password = password,
            Url = url ?? string.Empty,
            Notes = notes ?? string.Empty,
            Category = category ?? "General"
        };

        // Every change is written at once, re-encrypting the whole vault with a fresh nonce.
        _vault!.Entries.Add(entry);
        _vault.ModifiedAt = DateTime.UtcNow;
        SaveCurrentVault();
        UpdateActivity();

        return entry;
    }

    /// <summary>
    /// Updates an existing password entry.
    /// </summary>
    public bool UpdateEntry(Guid id, Action<PasswordEntry> updateAction)
    {
        EnsureUnlocked();

        var entry = _vault!.Entries.FirstOrDefault(e => e.Id == id);
        if (entry == null) return false;

        // The callback mutates the live entry in place. Timestamps are set after it, so any
        // ModifiedAt it writes is overwritten.
        updateAction(entry);
        entry.ModifiedAt = DateTime.UtcNow;
        _vault.ModifiedAt = DateTime.UtcNow;
        SaveCurrentVault();
        UpdateActivity();

        return true;
    }

    /// <summary>
    /// Deletes a password entry from the vault.
    /// </summary>
    public bool DeleteEntry(Guid id)
    {
        EnsureUnlocked();

        var entry = _vault!.Entries.FirstOrDefault(e => e.Id == id);
        if (entry == null) return false;

        _vault.Entries.Remove(entry);
        _vault.ModifiedAt = DateTime.UtcNow;
        SaveCurrentVault();
        UpdateActivity();

        return true;
    }

    /// <summary>
    /// Gets a password entry by ID.
    /// </summary>
    public PasswordEntry? GetEntry(Guid id)
    {
        EnsureUnlocked();
        UpdateActivity();
        return _vault!.Entries.FirstOrDefault(e => e.Id == id);
    }

    /// <summary>
    /// Gets all password entries.
    /// </summary>
    public IReadOnlyList<PasswordEntry> GetAllEntries()
    {
        EnsureUnlocked();
        UpdateActivity();
        // This is a read-only view of the live list. The entries themselves stay mutable, and
        // changing them bypasses saving.
        return _vault!.Entries.AsReadOnly();
    }

    /// <summary>
    /// Searches entries by title, username, URL, or category.
    /// </summary>
    public IEnumerable<PasswordEntry> Search(string query)
    {
        EnsureUnlocked();
        UpdateActivity();

        query = query.ToLowerInvariant();
        // The query is evaluated lazily on enumeration. Notes and passwords are not searched, and
        // an empty query matches every entry.
        return _vault!.Entries.Where(e =>
            e.Title.Contains(query, StringComparison.OrdinalIgnoreCase) ||
            e.Username.Contains(query, StringComparison.OrdinalIgnoreCase) ||
            e.Url.Contains(query, StringComparison.OrdinalIgnoreCase) ||
            e.Category.Contains(query, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Gets all distinct categories.
    /// </summary>
    public IEnumerable<string> GetCategories()
    {
        EnsureUnlocked();
        UpdateActivity();
        // Distinct is case-sensitive, so "Work" and "work" are listed separately, while
        // GetByCategory matches either.
        return _vault!.Entries.Select(e => e.Category).Distinct().OrderBy(c => c);
    }

    /// <summary>
    /// Gets entries by category.
    /// </summary>
    public IEnumerable<PasswordEntry> GetByCategory(string category)
    {
        EnsureUnlocked();
        UpdateActivity();
        return _vault!.Entries.Where(e => e.Category.Equals(category, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Exports vault to CSV format.
    /// </summary>
    public void ExportToCsv(string filePath)
    {
        EnsureUnlocked();

        var lines = new List<string> { "Title,Username,Password,URL,Notes,Category" };
        
        foreach (var entry in _vault!.Entries)
        {
            var line = string.Join(",",
                EscapeCsv(entry.Title),
                EscapeCsv(entry.Username),
                EscapeCsv(entry.Password),
                EscapeCsv(entry.Url),
                EscapeCsv(entry.Notes),
                EscapeCsv(entry.Category));
            lines.Add(line);
        }

        // Passwords are written to this file as plain text.
        File.WriteAllLines(filePath, lines);
        UpdateActivity();
    }

    /// <summary>
    /// Imports entries from CSV format.
    /// </summary>
    public int ImportFromCsv(string filePath)
    {
        EnsureUnlocked();

        // A quoted field may hold a line break, as EscapeCsv writes it: while a line leaves a quote
        // open (an odd count so far), the next physical line belongs to the same row.
        var lines = new List<string>();
        foreach (var line in File.ReadAllLines(filePath))
        {
            if (lines.Count > 0 && lines[^1].Count(c => c == '"') % 2 == 1)
                lines[^1] += "\n" + line;
            else
                lines.Add(line);
        }
        // The first line is always treated as a header. An empty or header-only file imports
        // nothing.
        if (lines.Count < 2) return 0;

        int imported = 0;
        foreach (var line in lines.Skip(1)) // Skip header
        {
            var parts = ParseCsvLine(line);
            // Rows with fewer than two fields are skipped; for example, a blank line parses as one
            // empty field.
            if (parts.Length >= 2)
            {
                // Missing columns fall back to these defaults, but empty ones stay empty. "a,b"
                // imports with an empty password and category "Imported". Each AddEntry saves, so
                // n rows mean n full writes.
                AddEntry(
                    parts.ElementAtOrDefault(0) ?? "Imported",
                    parts.ElementAtOrDefault(1) ?? "",
                    parts.ElementAtOrDefault(2) ?? "",
                    parts.ElementAtOrDefault(3),
                    parts.ElementAtOrDefault(4),
                    parts.ElementAtOrDefault(5) ?? "Imported");
                imported++;
            }
        }

        UpdateActivity();
        return imported;
    }

    private byte[] DeriveKeyFromPassword(string password, out byte[] salt)
    {
        salt = _crypto.GenerateSalt();
        return _crypto.DeriveKey(password, salt);
    }

    private void SaveVault(byte[] salt, EncryptedVault? stored = null)
    {
        // The inner vault JSON is compact because only its ciphertext is stored. The outer
        // envelope is indented.
        var json = JsonSerializer.Serialize(_vault, new JsonSerializerOptions { WriteIndented = false });
        var plaintext = System.Text.Encoding.UTF8.GetBytes(json);
        // The key stays the same across saves, so every save needs a new nonce.
        var nonce = _crypto.GenerateNonce();

        var (ciphertext, tag) = _crypto.Encrypt(plaintext, _derivedKey!, nonce);

        var encryptedVault = new EncryptedVault
        {
            Version = 2,
            Salt = salt,
            Nonce = nonce,
            EncryptedData = ciphertext,
            Tag = tag,
            // Preserve recovery key data
            RecoverySalt = _currentRecoverySalt ?? Array.Empty<byte>(),
            RecoveryNonce = _currentRecoveryNonce ?? Array.Empty<byte>(),
            EncryptedMasterKey = _currentEncryptedMasterKey ?? Array.Empty<byte>(),
            RecoveryTag = _currentRecoveryTag ?? Array.Empty<byte>()
        };
        // A new key takes DeriveKey's defaults, which the envelope's defaults match. The key of a
        // stored file was derived with that file's Argon2 values, so they are carried over.
        if (stored != null)
            (encryptedVault.Argon2Iterations, encryptedVault.Argon2MemorySize, encryptedVault.Argon2Parallelism) =
                (stored.Argon2Iterations, stored.Argon2MemorySize, stored.Argon2Parallelism);

        var vaultJson = JsonSerializer.Serialize(encryptedVault, new JsonSerializerOptions { WriteIndented = true });
        var directory = Path.GetDirectoryName(_vaultPath);
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);
            
        // Overwrites the whole file in place.
        File.WriteAllText(_vaultPath, vaultJson);
    }

    private void SaveCurrentVault()
    {
        // Reads the salt and Argon2 values back from disk so they stay paired with _derivedKey.
        // This requires the vault file to exist.
        var encryptedVault = LoadEncryptedVault();
        SaveVault(encryptedVault.Salt, encryptedVault);
    }

    private EncryptedVault LoadEncryptedVault()
    {
        var json = File.ReadAllText(_vaultPath);
        return JsonSerializer.Deserialize<EncryptedVault>(json) ?? throw new InvalidDataException("Failed to deserialize vault");
    }

    private void EnsureUnlocked()
    {
        if (!IsUnlocked)
            throw new InvalidOperationException("Vault is locked. Please unlock first.");
    }

    /// <summary>
    /// The comparison is strict: an idle time of exactly five minutes still counts as active.
    /// </summary>
    private bool IsTimedOut() => DateTime.UtcNow - _lastActivity > _autoLockTimeout;

    private void UpdateActivity() => _lastActivity = DateTime.UtcNow;

    private void ValidateMasterPassword(string password)
    {
        if (string.IsNullOrEmpty(password))
            throw new ArgumentException("Master password cannot be empty");
        // Length counts UTF-16 code units, so a character outside the BMP counts as two.
        if (password.Length < 8)
            throw new ArgumentException("Master password must be at least 8 characters");
    }

    private string EscapeCsv(string value)
    {
        // Fields containing a comma, quote or newline are quoted, with inner quotes doubled: a"b,c
        // becomes "a""b,c".
        if (value.Contains(',') || value.Contains('"') || value.Contains('\n'))
            return $"\"{value.Replace("\"", "\"\"")}\"";
        return value;
    }

    /// <summary>
    /// Parses one row, which may span physical lines. A doubled quote inside quotes yields one
    /// quote, and a trailing comma yields a final empty field: x,"a,b", gives [x, a,b, ""].
    /// </summary>
    private string[] ParseCsvLine(string line)
    {
        var result = new List<string>();
        var current = new System.Text.StringBuilder();
        bool inQuotes = false;

        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (inQuotes)
            {
                if (c == '"')
                {
                    if (i + 1 < line.Length && line[i + 1] == '"')
                    {
                        current.Append('"');
                        i++;
                    }
                    else
                    {
                        inQuotes = false;
                    }
                }
                else
                {
                    current.Append(c);
                }
            }
            else
            {
                if (c == '"')
                {
                    inQuotes = true;
                }
                else if (c == ',')
                {
                    result.Add(current.ToString());
                    current.Clear();
                }
                else
                {
                    current.Append(c);
                }
            }
        }
        result.Add(current.ToString());
        
        return result.ToArray();
    }

    public void Dispose()
    {
        // Disposing zeroes the key and drops the entries. The file on disk is left as it is.
        Lock();
    }
}
