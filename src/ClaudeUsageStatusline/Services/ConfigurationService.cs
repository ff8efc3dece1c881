using Microsoft.Extensions.Configuration;

namespace ClaudeUsageStatusline.Services;

/// <summary>
/// Builds the settings: an optional appsettings.json beside the executable, then environment
/// variables, which win (e.g. Zai__DisplayCurrency=EUR sets Zai:DisplayCurrency).
/// </summary>
public static class ConfigurationService
{
    public static IConfiguration BuildConfiguration()
    {
        return new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: true)
            .AddEnvironmentVariables()
            .Build();
    }
}
