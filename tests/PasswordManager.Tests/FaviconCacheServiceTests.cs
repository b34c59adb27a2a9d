/*
 * Checks the favicon cache counters and clearing against a throwaway home folder. HOME is
 * redirected for the duration of the test and restored afterwards, even if an assertion fails.
 */
using PasswordManager.Services;

namespace PasswordManager.Tests;

public class FaviconCacheServiceTests
{
    [Fact]
    public void StatsCountPlacedIconsAndClearRemovesThem()
    {
        var home = Directory.CreateTempSubdirectory("pwm-home").FullName;
        var previousHome = Environment.GetEnvironmentVariable("HOME");
        // On Unix-like systems UserProfile follows HOME, and the cache path is re-read on every
        // call, so the service works inside this temp folder.
        Environment.SetEnvironmentVariable("HOME", home);
        try
        {
            // The favicons folder does not exist yet, which must report (0, 0).
            Assert.Equal((0, 0L), FaviconCacheService.GetCacheStats());

            var cache = Directory.CreateDirectory(Path.Combine(home, ".pwmanager", "favicons")).FullName;
            File.WriteAllBytes(Path.Combine(cache, "a.png"), new byte[100]);
            File.WriteAllBytes(Path.Combine(cache, "b.ico"), new byte[50]);
            // Two files of 100 and 50 bytes give a count of 2 and a size of 150.
            Assert.Equal((2, 150L), FaviconCacheService.GetCacheStats());

            FaviconCacheService.ClearCache();
            Assert.Equal((0, 0L), FaviconCacheService.GetCacheStats());
        }
        finally
        {
            Environment.SetEnvironmentVariable("HOME", previousHome);
            Directory.Delete(home, true);
        }
    }
}
