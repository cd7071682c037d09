/*
 * Runs catalogued sync operations against a fresh service provider, built for each call from the
 * configuration file path and disposed when the call ends. RunAsync first reads the store context
 * from the resolved SyncClient and refuses any operation whose store mode does not match. Only
 * then does it invoke the descriptor's delegate with that same client, logging each stage.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace SyncClient
{
    public interface ISyncOperationRunner
    {
        IReadOnlyList<SyncOperationDescriptor> Operations { get; }

        IReadOnlyList<SyncOperationDescriptor> ComplexOperations { get; }

        IReadOnlyList<SyncOperationDescriptor> ExplicitOperations { get; }

        Task<SyncStoreContext> GetStoreContextAsync();

        Task RunAsync(SyncOperation operation);

        Task RunAsync(SyncOperationDescriptor operation);
    }

    public sealed class SyncOperationRunner : ISyncOperationRunner
    {
        private readonly string _configFilePath;
        /// <summary>
        /// Optional; passed unchanged to the bootstrapper every time a provider is built.
        /// </summary>
        private readonly UiLogEventHub? _logEventHub;

        public SyncOperationRunner(string configFilePath, UiLogEventHub? logEventHub = null)
        {
            _configFilePath = configFilePath;
            _logEventHub = logEventHub;
        }

        public IReadOnlyList<SyncOperationDescriptor> Operations => SyncOperationCatalog.All;

        public IReadOnlyList<SyncOperationDescriptor> ComplexOperations => SyncOperationCatalog.ComplexOperations;

        public IReadOnlyList<SyncOperationDescriptor> ExplicitOperations => SyncOperationCatalog.ExplicitOperations;

        /// <summary>
        /// Builds its own provider and scope, so the context it returns is read separately from any
        /// later RunAsync, which fetches the context again.
        /// </summary>
        public async Task<SyncStoreContext> GetStoreContextAsync()
        {
            using var serviceProvider = SyncClientBootstrapper.BuildServiceProvider(_configFilePath, _logEventHub);
            using var scope = serviceProvider.CreateScope();
            var syncClient = scope.ServiceProvider.GetRequiredService<SyncClient>();
            return await syncClient.GetStoreContextAsync();
        }

        public async Task RunAsync(SyncOperation operation)
        {
            // The catalog lookup throws InvalidOperationException if the value has no descriptor,
            // before any provider is built.
            await RunAsync(SyncOperationCatalog.Get(operation));
        }

        public async Task RunAsync(SyncOperationDescriptor operation)
        {
            // The provider and the scope are both disposed when the method exits, including on the
            // throw paths below, so services created for the run do not outlive it.
            using var serviceProvider = SyncClientBootstrapper.BuildServiceProvider(_configFilePath, _logEventHub);
            using var scope = serviceProvider.CreateScope();

            var logger = scope.ServiceProvider.GetRequiredService<ILogger<SyncOperationRunner>>();
            logger.LogInformation("Starting {Category} operation {Operation}", operation.Category, operation.Name);

            logger.LogInformation("Validating operation {Operation}", operation.Name);
            var syncClient = scope.ServiceProvider.GetRequiredService<SyncClient>();
            var storeContext = await syncClient.GetStoreContextAsync();
            logger.LogInformation(
                "Detected store mode: StoreId={StoreId}, CashRegister={CashRegister}, IsStoreMultimarca={IsStoreMultimarca}",
                storeContext.StoreId,
                storeContext.CashRegisterId,
                storeContext.IsStoreMultimarca);

            // Fails before ExecuteAsync, so a mismatched operation does no work. For example,
            // SyncOutReceipts on a multimarca store logs and throws a message containing "standard
            // stores only" and "multimarca".
            if (!operation.IsAvailableForStoreMode(storeContext.IsStoreMultimarca))
            {
                var storeType = storeContext.IsStoreMultimarca ? "multimarca" : "standard";
                var message = $"Operation {operation.Name} is available for {operation.StoreModeDescription}, but current store is {storeType}.";
                logger.LogError(message);
                throw new InvalidOperationException(message);
            }

            logger.LogInformation("Validation completed for operation {Operation}", operation.Name);

            // Only the operation body sits inside the try, so the store-mode error above is logged
            // once and not again here.
            try
            {
                await operation.ExecuteAsync(syncClient);
                logger.LogInformation("Completed operation {Operation}", operation.Name);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Operation {Operation} failed", operation.Name);
                // Rethrows with throw; so that, after logging, the caller sees the original
                // exception and its stack.
                throw;
            }
        }
    }
}
