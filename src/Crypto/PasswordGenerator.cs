/*
 * Produces random passwords and word passphrases, and scores password strength. Generate draws
 * each character on its own from the pool BuildCharset returns. When that pool came from the built
 * classes, MeetsRequirements checks that each chosen class appears, and the whole password is
 * drawn again if one is missing. EstimateStrength turns length, class variety and share of
 * distinct characters into a score from 0 to 100, which GetStrengthDescription maps to a label.
 * All randomness comes from RandomNumberGenerator.
 */
using System.Security.Cryptography;
using System.Text;

namespace PasswordManager.Crypto;

public class PasswordGenerator
{
    private const string LowercaseChars = "abcdefghijklmnopqrstuvwxyz";
    private const string UppercaseChars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
    private const string DigitChars = "0123456789";
    private const string SpecialChars = "!@#$%^&*()_+-=[]{}|;:,.<>?";
    /// <summary>
    /// ExcludeAmbiguous strips these from the built pool only, since a custom charset is returned
    /// before that filter runs.
    /// </summary>
    private const string AmbiguousChars = "0O1lI";

    public class PasswordOptions
    {
        public int Length { get; set; } = 16;
        public bool IncludeLowercase { get; set; } = true;
        public bool IncludeUppercase { get; set; } = true;
        public bool IncludeDigits { get; set; } = true;
        public bool IncludeSpecial { get; set; } = true;
        public bool ExcludeAmbiguous { get; set; } = false;
        public string? CustomCharset { get; set; }
    }

    public string Generate(PasswordOptions? options = null)
    {
        options ??= new PasswordOptions();
        
        var charset = BuildCharset(options);
        if (string.IsNullOrEmpty(charset))
            throw new ArgumentException("No characters available for password generation");

        // A negative Length makes this constructor throw ArgumentOutOfRangeException, and a Length
        // of zero yields an empty string.
        var result = new StringBuilder(options.Length);
        
        for (int i = 0; i < options.Length; i++)
        {
            // GetInt32 picks each index uniformly, so with default options each of the 88 pool
            // characters (26 lower, 26 upper, 10 digits, 26 specials) is equally likely.
            // ExcludeAmbiguous cuts the pool to 83.
            var index = RandomNumberGenerator.GetInt32(charset.Length);
            result.Append(charset[index]);
        }

        var generated = result.ToString();
        
        // Ensure password meets requirements
        // A custom charset replaces the built classes outright, so only the built charset is checked,
        // and only when the length can hold one character of each chosen class.
        var classCount = new[] { options.IncludeLowercase, options.IncludeUppercase, options.IncludeDigits, options.IncludeSpecial }.Count(included => included);
        // Example: Length 3 with all four classes gives classCount 4, so the check is skipped and
        // the draw is returned as it stands.
        if (string.IsNullOrEmpty(options.CustomCharset) && options.Length >= classCount && !MeetsRequirements(generated, options))
            return Generate(options); // Retry if requirements not met

        return generated;
    }

    public string GeneratePassphrase(int wordCount = 4, string separator = "-")
    {
        // Simple word list for passphrases
        var words = new[]
        {
            "apple", "banana", "cherry", "dragon", "eagle", "forest", "galaxy", "harbor",
            "island", "jungle", "knight", "lemon", "mountain", "noble", "ocean", "planet",
            "queen", "river", "sunset", "tiger", "umbrella", "valley", "winter", "xenon",
            "yellow", "zebra", "anchor", "bridge", "castle", "diamond", "engine", "falcon",
            "garden", "helmet", "ivory", "jasper", "kitten", "lantern", "marble", "nebula",
            "orchid", "palace", "quartz", "rocket", "silver", "temple", "unique", "velvet",
            "wizard", "crystal", "thunder", "phantom", "copper", "golden", "shadow", "bronze"
        };

        var selected = new List<string>();
        for (int i = 0; i < wordCount; i++)
        {
            // Words are drawn with replacement from the 56-word list, so a word may repeat, and a
            // wordCount of zero or less gives an empty string.
            var index = RandomNumberGenerator.GetInt32(words.Length);
            selected.Add(words[index]);
        }

        return string.Join(separator, selected);
    }

    public int EstimateStrength(string password)
    {
        if (string.IsNullOrEmpty(password)) return 0;

        int score = 0;
        int length = password.Length;

        // Length score (up to 40 points)
        score += Math.Min(length * 4, 40);

        // Character variety (up to 40 points)
        bool hasLower = password.Any(char.IsLower);
        bool hasUpper = password.Any(char.IsUpper);
        bool hasDigit = password.Any(char.IsDigit);
        // Only characters listed in SpecialChars count, so a space or a tilde adds nothing to
        // variety.
        bool hasSpecial = password.Any(c => SpecialChars.Contains(c));

        int varietyCount = (hasLower ? 1 : 0) + (hasUpper ? 1 : 0) + (hasDigit ? 1 : 0) + (hasSpecial ? 1 : 0);
        score += varietyCount * 10;

        // Entropy bonus (up to 20 points)
        double entropy = (double)password.Distinct().Count() / length;
        // Example: "abc" scores 12 for length, 10 for one class and 3/3 × 20 = 20 here, 42 in all,
        // labelled Fair. "aaaa" gets (int)(0.25 × 20) = 5 here and 31 in all.
        score += (int)(entropy * 20);

        return Math.Min(score, 100);
    }

    public string GetStrengthDescription(int strength) => strength switch
    {
        < 20 => "Very Weak",
        < 40 => "Weak",
        < 60 => "Fair",
        < 80 => "Strong",
        _ => "Very Strong"
    };

    private string BuildCharset(PasswordOptions options)
    {
        if (!string.IsNullOrEmpty(options.CustomCharset))
            return options.CustomCharset;

        var charset = new StringBuilder();
        if (options.IncludeLowercase) charset.Append(LowercaseChars);
        if (options.IncludeUppercase) charset.Append(UppercaseChars);
        if (options.IncludeDigits) charset.Append(DigitChars);
        if (options.IncludeSpecial) charset.Append(SpecialChars);

        var result = charset.ToString();

        if (options.ExcludeAmbiguous)
            result = new string(result.Where(c => !AmbiguousChars.Contains(c)).ToArray());

        return result;
    }

    private bool MeetsRequirements(string password, PasswordOptions options)
    {
        if (options.IncludeLowercase && !password.Any(char.IsLower)) return false;
        if (options.IncludeUppercase && !password.Any(char.IsUpper)) return false;
        if (options.IncludeDigits && !password.Any(char.IsDigit)) return false;
        // A class that was not chosen is never required, even if it appears in the password.
        if (options.IncludeSpecial && !password.Any(c => SpecialChars.Contains(c))) return false;
        return true;
    }
}
