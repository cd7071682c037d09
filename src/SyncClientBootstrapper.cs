/*
 * Finds a JSON settings file, builds configuration from it, applies its "NLog" section to NLog,
 * and registers the database context, mapper, sync client and logging in a service container.
 * BuildServiceProvider chains these steps: it builds the configuration, passes it with the
 * optional UI hub to ConfigureServices, then builds the provider.
 */
using Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NLog;
using NLog.Extensions.Logging;
using SyncClient;
using System.Reflection;

internal static class SyncClientBootstrapper
{
    private const string ConfigDirectory = @"C:\Sync\Configurations\";
    private const string DefaultConfigFile = "appsettings.json";

    public static string ResolveConfigurationPath(string[] args)
    {
        // With two or more arguments, the second names a file under the fixed folder and the first
        // is ignored here; for example, args {"x", "prod.json"} gives
        // C:\Sync\Configurations\prod.json.
        if (args.Length > 1)
        {
            return Path.Combine(ConfigDirectory, args[1]);
        }

        var localPath = Path.Combine(Directory.GetCurrentDirectory(), DefaultConfigFile);
        if (File.Exists(localPath))
        {
            return localPath;
        }

        var baseDirPath = Path.Combine(AppContext.BaseDirectory, DefaultConfigFile);
        // If neither file exists, the working-directory path is returned, so the required
        // AddJsonFile call in BuildConfiguration fails on it.
        return File.Exists(baseDirPath) ? baseDirPath : localPath;
    }

    public static IConfigurationRoot BuildConfiguration(string configFilePath)
    {
        var configuration = new ConfigurationBuilder()
            .SetBasePath(Path.GetDirectoryName(configFilePath)!)
            .AddJsonFile(Path.GetFileName(configFilePath), optional: false, reloadOnChange: true)
            .Build();
        // NLog's global configuration is set here, before any container exists.
        LogManager.Configuration = new NLogLoggingConfiguration(configuration.GetSection("NLog"));

        return configuration;
    }

    public static ServiceProvider BuildServiceProvider(string configFilePath, UiLogEventHub? logEventHub = null)
    {
        var configuration = BuildConfiguration(configFilePath);
        var services = new ServiceCollection();
        ConfigureServices(services, configuration, logEventHub);
        return services.BuildServiceProvider();
    }

    private static void ConfigureServices(IServiceCollection services, IConfiguration configuration, UiLogEventHub? logEventHub)
    {
        var connectionString = configuration.GetConnectionString("LocalDatabase");
        // Missing connection string stops startup before any service is registered.
        if (connectionString == null)
        {
            throw new Exception("Cannot find database connection string 'LocalDatabase' in appsettings.json");
        }

        services.AddSqlServer<AppDbContext>(
                    connectionString,
                    options => options.CommandTimeout(300))
                .AddAutoMapper(Assembly.GetExecutingAssembly())
                .AddScoped<SyncClient.SyncClient>()
                .AddSingleton<IConfiguration>(configuration)
                .AddLogging(loggingBuilder =>
                {
                    // Default providers are cleared so output goes only to NLog and, when a hub is
                    // given, the UI provider.
                    loggingBuilder.ClearProviders();
                    loggingBuilder.SetMinimumLevel(Microsoft.Extensions.Logging.LogLevel.Information);
                    loggingBuilder.AddNLog(configuration); //need Config 
                    if (logEventHub != null)
                    {
                        loggingBuilder.AddProvider(new UiLoggerProvider(logEventHub));
                    }
                });
    }
}
