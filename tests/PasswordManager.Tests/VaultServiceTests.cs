/*
 * Exercises VaultService end to end on real files. Each test creates a vault, works on it, then
 * opens the same file with a second VaultService to prove that the change was written to disk.
 * Covers password and recovery-key unlocking, changing the master password, vaults saved with
 * non-default Argon2 values, entry editing and locking, search and categories, and a CSV round
 * trip into a second vault.
 */
using System.Text.Json;
using PasswordManager.Crypto;
using PasswordManager.Models;
using PasswordManager.Services;

namespace PasswordManager.Tests;

/// <summary>
/// Each test works on its own vault file in a fresh temp folder, as the app does on ~/.pwmanager/vault.json.
/// </summary>
public class VaultServiceTests : IDisposable
{
    private const string Password = "correct horse";
    /// <summary>
    /// xUnit creates a new instance of the class per test, so each test gets its own folder, which
    /// Dispose removes afterwards.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("pwm-tests").FullName;
    private string VaultPath => Path.Combine(_directory, "vault.json");

    public void Dispose() => Directory.Delete(_directory, true);

    private (VaultService vault, string recoveryKey) CreateVault()
    {
        var vault = new VaultService(VaultPath);
        return (vault, vault.CreateVault(Password));
    }

    [Fact]
    public void CreatedVaultUnlocksOnlyWithItsPassword()
    {
        // "short" is under the 8-character minimum, and the failed create must leave no file
        // behind.
        Assert.Throws<ArgumentException>(() => new VaultService(VaultPath).CreateVault("short"));
        Assert.False(File.Exists(VaultPath));

        // The using block disposes the first service before the file is reopened.
        using (var vault = CreateVault().vault)
            vault.AddEntry("Mail", "me@example.com", "secret");

        using var reopened = new VaultService(VaultPath);
        Assert.False(reopened.Unlock("wrong password"));
        Assert.True(reopened.Unlock(Password));
        Assert.Equal("secret", Assert.Single(reopened.GetAllEntries()).Password);
    }

    [Fact]
    public void RecoveryKeyOpensTheVaultAndAWrongOneDoesNot()
    {
        var (vault, recoveryKey) = CreateVault();
        vault.AddEntry("Bank", "me", "pin");
        vault.Dispose();

        using var reopened = new VaultService(VaultPath);
        Assert.False(reopened.RecoverWithKey("0000-0000-0000-0000-0000-0000-0000-0000"));
        Assert.True(reopened.RecoverWithKey(recoveryKey));
        Assert.Equal("Bank", Assert.Single(reopened.GetAllEntries()).Title);
    }

    [Fact]
    public void ChangedMasterPasswordReplacesPasswordAndRecoveryKey()
    {
        var (vault, oldRecoveryKey) = CreateVault();
        vault.AddEntry("Mail", "me", "secret");
        // The one-argument overload works on the already unlocked vault and returns the new
        // recovery key.
        var newRecoveryKey = vault.ChangeMasterPassword("new password 1");
        // The two-argument overload checks the current password first and throws when it is wrong.
        Assert.Throws<UnauthorizedAccessException>(() => vault.ChangeMasterPassword("not the password", "new password 2"));
        vault.Dispose();

        using var reopened = new VaultService(VaultPath);
        Assert.False(reopened.Unlock(Password));
        Assert.False(reopened.RecoverWithKey(oldRecoveryKey));
        Assert.True(reopened.RecoverWithKey(newRecoveryKey));
        Assert.True(reopened.Unlock("new password 1"));
        Assert.Single(reopened.GetAllEntries());

        // Run after a recovery-key unlock followed by a password unlock; the recovery key it
        // returns must work from a fresh service.
        var latestRecoveryKey = reopened.ChangeMasterPassword("new password 1", "new password 2");
        using var last = new VaultService(VaultPath);
        Assert.True(last.RecoverWithKey(latestRecoveryKey));
    }

    [Fact]
    public void VaultWithOtherArgon2ValuesStillOpensAfterAWrongPasswordAndASave()
    {
        var crypto = new CryptoService();
        var (salt, nonce) = (crypto.GenerateSalt(), crypto.GenerateNonce());
        // Derived with Argon2 values of 1, 1024 and 1 instead of the defaults, and written by hand
        // with those values stored in the envelope.
        var key = crypto.DeriveKey(Password, salt, 1, 1024, 1);
        var (data, tag) = crypto.Encrypt(JsonSerializer.SerializeToUtf8Bytes(new Vault()), key, nonce);
        File.WriteAllText(VaultPath, JsonSerializer.Serialize(new EncryptedVault
        {
            Salt = salt, Nonce = nonce, EncryptedData = data, Tag = tag,
            Argon2Iterations = 1, Argon2MemorySize = 1024, Argon2Parallelism = 1
        }));

        using (var vault = new VaultService(VaultPath))
        {
            Assert.True(vault.Unlock(Password));
            // A failed unlock after a good one must not break the session: AddEntry still works,
            // and the file it saves must still open with the password.
            Assert.False(vault.Unlock("wrong password"));
            vault.AddEntry("Mail", "me", "secret");
        }

        using var reopened = new VaultService(VaultPath);
        Assert.True(reopened.Unlock(Password));
        Assert.Single(reopened.GetAllEntries());
    }

    [Fact]
    public void EntriesAreAddedUpdatedDeletedAndLockedAway()
    {
        var (vault, _) = CreateVault();
        var entry = vault.AddEntry("Mail", "me", "secret", category: "Work");
        var other = vault.AddEntry("Shop", "me", "pass");

        Assert.True(vault.UpdateEntry(entry.Id, e => e.Password = "changed"));
        Assert.True(vault.DeleteEntry(other.Id));
        Assert.False(vault.DeleteEntry(other.Id));
        Assert.Null(vault.GetEntry(other.Id));

        // A second service sees the update and the delete, so each change is saved as it is made.
        using (var reopened = new VaultService(VaultPath))
        {
            Assert.True(reopened.Unlock(Password));
            Assert.Equal("changed", Assert.Single(reopened.GetAllEntries()).Password);
        }

        vault.Lock();
        // After Lock, both reads and writes throw InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => vault.GetEntry(entry.Id));
        Assert.Throws<InvalidOperationException>(() => vault.AddEntry("x", "y", "z"));
    }

    [Fact]
    public void SearchAndCategoriesFindTheirEntries()
    {
        using var vault = CreateVault().vault;
        vault.AddEntry("GitHub", "dev", "a", "https://github.com", category: "Work");
        vault.AddEntry("Bank", "saver", "b", category: "Finance");
        vault.AddEntry("Forum", "DevUser", "c", category: "work");

        // Matching ignores case: "DEV" finds the username "dev" and the username "DevUser".
        Assert.Equal(new[] { "Forum", "GitHub" }, vault.Search("DEV").Select(e => e.Title).OrderBy(t => t));
        // Search also matches the category: "finance" finds Bank through its Finance category.
        Assert.Equal("Bank", Assert.Single(vault.Search("finance")).Title);
        // Categories keep case-distinct names as separate items, in this exact order.
        Assert.Equal(new[] { "Finance", "work", "Work" }, vault.GetCategories());
        // GetByCategory ignores case, so "WORK" matches both "Work" and "work".
        Assert.Equal(2, vault.GetByCategory("WORK").Count());
    }

    [Fact]
    public void CsvExportImportsIntoAnotherVault()
    {
        using var vault = CreateVault().vault;
        // The title, password and notes hold a comma, a quote and a newline, so the export must
        // quote and escape them for the round trip to hold.
        vault.AddEntry("Shop, online", "me", "pa\"ss,word", "https://shop.example", "line one\nline two", "Shopping");
        var csv = Path.Combine(_directory, "export.csv");
        vault.ExportToCsv(csv);

        using var other = new VaultService(Path.Combine(_directory, "other.json"));
        other.CreateVault(Password);
        // ImportFromCsv returns the number of imported entries, here the single exported one.
        Assert.Equal(1, other.ImportFromCsv(csv));
        var imported = Assert.Single(other.GetAllEntries());
        Assert.Equal(("Shop, online", "pa\"ss,word", "https://shop.example", "line one\nline two", "Shopping"),
            (imported.Title, imported.Password, imported.Url, imported.Notes, imported.Category));
    }
}
