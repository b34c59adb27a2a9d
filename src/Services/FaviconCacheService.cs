namespace PasswordManager.Services;

/// <summary>
/// The favicon cache in ~/.pwmanager/favicons, as the settings window shows and clears it. The path
/// is read on every call, so it follows the user profile.
/// </summary>
public static class FaviconCacheService
{
    private static string CacheDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".pwmanager", "favicons");

    /// <summary>
    /// The number of cached icon files and their total bytes; (0, 0) when the folder is absent.
    /// </summary>
    public static (int count, long size) GetCacheStats()
    {
        if (!Directory.Exists(CacheDirectory))
            return (0, 0);

        var files = new DirectoryInfo(CacheDirectory).GetFiles();
        return (files.Length, files.Sum(f => f.Length));
    }

    public static void ClearCache()
    {
        if (!Directory.Exists(CacheDirectory))
            return;

        foreach (var file in Directory.GetFiles(CacheDirectory))
            File.Delete(file);
    }
}
