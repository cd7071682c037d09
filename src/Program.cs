using SyncClient;

/// <summary>
/// The start. With no arguments on Windows it shows the window; otherwise it runs the operation
/// named by the first argument (SyncInPos when none or unknown), with the settings file that
/// SyncClientBootstrapper resolves, and exits non-zero when the run fails.
/// </summary>
internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
#if WINDOWS
        if (args.Length == 0)
        {
            ApplicationConfiguration.Initialize();
            System.Windows.Forms.Application.Run(new SyncClientForm());
            return 0;
        }
#endif
        var operation = SyncOperationCatalog.ResolveOrDefault(args.FirstOrDefault());
        try
        {
            new SyncOperationRunner(SyncClientBootstrapper.ResolveConfigurationPath(args)).RunAsync(operation).GetAwaiter().GetResult();
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
    }
}
