/*
 * Sets up the process-wide Serilog logger and then builds and runs a generic host whose only
 * hosted service is Worker. Run blocks until the host shuts down.
 */
using Serilog;
using TalreTix.Service.Client.Services;
using TalreTix.Service.Client;

internal class Program
{
    public static void Main(string[] args)
    {
        // Runs before the host is built so that Serilog calls made from Worker already go to the
        // console and to the rolling file.
        InitializeLogger();
        CreateHostBuilder(args).Build().Run();
    }

    public static IHostBuilder CreateHostBuilder(string[] args) =>
    Host.CreateDefaultBuilder(args)
        .ConfigureServices((hostContext, services) =>
        {
            services.AddHostedService<Worker>();
        })
        .ConfigureLogging(logging =>
        {
            logging.ClearProviders();
            logging.AddConsole();
        });
    private static void InitializeLogger()
    {

        // Daily rolling puts the date before the extension and keeps the newest 31 files. With
        // rolling on size turned off, each file stops growing at 1 GiB (1,073,741,824 bytes).
        Log.Logger = new LoggerConfiguration()
                .WriteTo.Console()
                .WriteTo.File(
                path: "logs/log-.txt",
                rollingInterval: RollingInterval.Day,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                fileSizeLimitBytes: 1024 * 1024 * 1024,
                rollOnFileSizeLimit: false,
                shared: false,
                retainedFileCountLimit: 31,
                encoding: null,
                hooks: null
            )
            .CreateLogger();
    }

}
