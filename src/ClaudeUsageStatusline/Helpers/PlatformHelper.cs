namespace ClaudeUsageStatusline.Helpers;

/// <summary>
/// Helper for platform-specific operations such as path handling.
/// </summary>
public static class PlatformHelper
{
    /// <summary>
    /// Gets the home directory path, handling platform differences.
    /// </summary>
    public static string GetHomeDirectory()
    {
        string? homeDir = null;
        // On Windows, USERPROFILE comes first and HOMEDRIVE+HOMEPATH second; elsewhere only HOME
        // is read before falling back to the framework.
        if (OperatingSystem.IsWindows())
        {
            homeDir = Environment.GetEnvironmentVariable("USERPROFILE");
            if (string.IsNullOrEmpty(homeDir))
            {
                var homeDrive = Environment.GetEnvironmentVariable("HOMEDRIVE");
                var homePath = Environment.GetEnvironmentVariable("HOMEPATH");
                if (!string.IsNullOrEmpty(homeDrive) && !string.IsNullOrEmpty(homePath))
                    homeDir = homeDrive + homePath;
            }
        }
        else
        {
            homeDir = Environment.GetEnvironmentVariable("HOME");
        }

        if (string.IsNullOrEmpty(homeDir))
            homeDir = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        // This can return an empty string, in which case callers build paths relative to the
        // working directory.
        return homeDir ?? string.Empty;
    }

    /// <summary>
    /// Gets the last segment of a path, safely handling various path formats.
    /// </summary>
    public static string GetDisplayDirectory(string absolutePath)
    {
        if (string.IsNullOrEmpty(absolutePath))
        {
            return string.Empty;
        }

        // Split by both forward and backward slashes
        var segments = absolutePath.Split(
            new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
            StringSplitOptions.RemoveEmptyEntries);

        // Drop drive root segments like "C:"
        segments = segments.Where(p => !p.EndsWith(":")).ToArray();

        // Example: "C:\\" gives only "C:", which is dropped, so the result is an empty string.
        return segments.Length > 0 ? segments[^1] : string.Empty;
    }

    /// <summary>
    /// Gets current working directory.
    /// </summary>
    public static string GetCurrentDirectory()
    {
        return Directory.GetCurrentDirectory();
    }
}
