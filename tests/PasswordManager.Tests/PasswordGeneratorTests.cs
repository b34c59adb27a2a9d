/*
 * Pins the generator's observable results: the requested length, presence of each character class,
 * exclusion of ambiguous characters, a custom charset overriding the classes, passphrase word
 * counts, a fixed strength score with its label, and rejection of options with every class
 * switched off.
 */
using PasswordManager.Crypto;
using static PasswordManager.Crypto.PasswordGenerator;

namespace PasswordManager.Tests;

public class PasswordGeneratorTests
{
    private readonly PasswordGenerator _generator = new();

    [Fact]
    public void GeneratedPasswordHasLengthAndEveryClass()
    {
        var password = _generator.Generate(new PasswordOptions { Length = 12 });
        Assert.Equal(12, password.Length);
        Assert.Contains(password, char.IsLower);
        Assert.Contains(password, char.IsUpper);
        Assert.Contains(password, char.IsDigit);
        Assert.Contains(password, c => !char.IsLetterOrDigit(c));
        // A length of 2 still yields exactly two characters, even though four classes are enabled.
        Assert.Equal(2, _generator.Generate(new PasswordOptions { Length = 2 }).Length);
    }

    [Fact]
    public void ExcludeAmbiguousLeavesThemOut()
    {
        var password = _generator.Generate(new PasswordOptions { Length = 500, ExcludeAmbiguous = true });
        // Length 500 makes it very unlikely that any of these five characters would be missed by
        // chance if they were still in the pool.
        Assert.DoesNotContain(password, c => "0O1lI".Contains(c));
    }

    [Fact]
    public void CustomCharsetReplacesTheBuiltClasses()
    {
        // With a custom charset set, only its characters appear, even though the built-in classes
        // keep their default switches.
        var password = _generator.Generate(new PasswordOptions { Length = 20, CustomCharset = "0123456789" });
        Assert.Equal(20, password.Length);
        Assert.All(password, c => Assert.True(char.IsDigit(c)));
    }

    [Fact]
    public void PassphraseHasTheWordCount()
    {
        // Splitting on the same separator must give back exactly the requested five words, each
        // made only of lowercase letters.
        var words = _generator.GeneratePassphrase(5, " ").Split(' ');
        Assert.Equal(5, words.Length);
        Assert.All(words, word => Assert.Matches("^[a-z]+$", word));
    }

    [Fact]
    public void StrengthIsScoredAndDescribed()
    {
        var strength = _generator.EstimateStrength("Passw0rd!");
        // The exact score is pinned, so any change to the scoring will fail this test.
        Assert.Equal(93, strength);
        Assert.Equal("Very Strong", _generator.GetStrengthDescription(strength));
    }

    [Fact]
    public void NoClassesAtAllIsRefused()
    {
        // Every class is off and no custom charset is given, which must throw ArgumentException
        // rather than return a password.
        Assert.Throws<ArgumentException>(() => _generator.Generate(new PasswordOptions
        {
            IncludeLowercase = false, IncludeUppercase = false, IncludeDigits = false, IncludeSpecial = false
        }));
    }
}
