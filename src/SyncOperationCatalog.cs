/*
 * Describes each runnable sync operation as a descriptor that pairs its names and text with a
 * delegate driving a SyncClient, and holds the fixed list of complex operations. Callers look up
 * or parse an operation here, check IsAvailableForStoreMode against the current store, and then
 * invoke ExecuteAsync. Explicit operations come from SyncClient and share the same descriptor
 * shape, but they carry no SyncOperation value.
 */
namespace SyncClient
{
    public sealed class SyncOperationDescriptor
    {
        /// <summary>
        /// Builds a complex descriptor whose Name is the enum member's name, so Name always matches
        /// the text that TryParse accepts for that operation.
        /// </summary>
        internal SyncOperationDescriptor(
            SyncOperation operation,
            string displayName,
            string description,
            Func<SyncClient, Task> executeAsync,
            SyncStoreModeCompatibility storeModeCompatibility = SyncStoreModeCompatibility.AllStores
        )
        {
            Operation = operation;
            Category = SyncOperationCategory.Complex;
            Name = operation.ToString();
            DisplayName = displayName;
            Description = description;
            ExecuteAsync = executeAsync;
            StoreModeCompatibility = storeModeCompatibility;
        }

        /// <summary>
        /// Builds a descriptor without an enum value and leaves Operation null, so Get and
        /// TryParse, which match on Operation, never find it.
        /// </summary>
        internal SyncOperationDescriptor(
            string name,
            string displayName,
            string description,
            SyncOperationCategory category,
            Func<SyncClient, Task> executeAsync,
            SyncStoreModeCompatibility storeModeCompatibility = SyncStoreModeCompatibility.AllStores
        )
        {
            Name = name;
            Category = category;
            DisplayName = displayName;
            Description = description;
            ExecuteAsync = executeAsync;
            StoreModeCompatibility = storeModeCompatibility;
        }

        public SyncOperation? Operation { get; }

        public SyncOperationCategory Category { get; }

        public string Name { get; } = string.Empty;

        public string DisplayName { get; }

        public string Description { get; }

        public SyncStoreModeCompatibility StoreModeCompatibility { get; }

        /// <summary>
        /// Internal, so code outside this assembly can read a descriptor but cannot start its work.
        /// </summary>
        internal Func<SyncClient, Task> ExecuteAsync { get; }

        /// <summary>
        /// Returns true for AllStores whatever the flag is; otherwise it is true only when the flag
        /// matches the restriction. For example, SyncOutReceipts is StandardStoreOnly and gives
        /// false when isStoreMultimarca is true.
        /// </summary>
        public bool IsAvailableForStoreMode(bool isStoreMultimarca)
        {
            return StoreModeCompatibility == SyncStoreModeCompatibility.AllStores
                || (StoreModeCompatibility == SyncStoreModeCompatibility.MultimarcaStoreOnly && isStoreMultimarca)
                || (StoreModeCompatibility == SyncStoreModeCompatibility.StandardStoreOnly && !isStoreMultimarca);
        }

        public string StoreModeDescription => StoreModeCompatibility switch
        {
            SyncStoreModeCompatibility.StandardStoreOnly => "standard stores only",
            SyncStoreModeCompatibility.MultimarcaStoreOnly => "multimarca stores only",
            _ => "all stores"
        };
    }

    public static class SyncOperationCatalog
    {
        /// <summary>
        /// All and ComplexOperations expose the operations in this order. MasterSync awaits its
        /// three steps in sequence, so a failure in the inbound step stops the outbound steps from
        /// running.
        /// </summary>
        private static readonly IReadOnlyList<SyncOperationDescriptor> ComplexOperationDescriptors = new List<SyncOperationDescriptor>
        {
            new(
                SyncOperation.MasterSync,
                "MasterSync",
                "Run SyncInPos, SyncOutPos and SyncOutSS.",
                async syncClient =>
                {
                    await syncClient.StartSyncIn();
                    await syncClient.SyncOutPos();
                    await syncClient.SyncOutSS();
                },
                SyncStoreModeCompatibility.AllStores),
            new(
                SyncOperation.SyncInPos,
                "SyncInPos",
                "Run inbound POS synchronization.",
                syncClient => syncClient.StartSyncIn(),
                SyncStoreModeCompatibility.AllStores),
            new(
                SyncOperation.SyncOutPos,
                "SyncOutPos",
                "Run outbound POS synchronization.",
                syncClient => syncClient.SyncOutPos(),
                SyncStoreModeCompatibility.AllStores),
            new(
                SyncOperation.SyncOutSS,
                "SyncOutSS",
                "Run outbound SS synchronization.",
                syncClient => syncClient.SyncOutSS(),
                SyncStoreModeCompatibility.AllStores),
            new(
                SyncOperation.SyncOutReceipts,
                "SyncOutReceipts",
                "Run contacts and receipts outbound synchronization.",
                async syncClient =>
                {
                    await syncClient.SyncOutContacts();
                    await syncClient.SyncOutReceipts();
                },
                SyncStoreModeCompatibility.StandardStoreOnly)
        };

        public static IReadOnlyList<SyncOperationDescriptor> All => ComplexOperationDescriptors;

        public static IReadOnlyList<SyncOperationDescriptor> ComplexOperations => ComplexOperationDescriptors;

        /// <summary>
        /// Fetched from SyncClient on each read rather than cached in this class.
        /// </summary>
        public static IReadOnlyList<SyncOperationDescriptor> ExplicitOperations => SyncClient.GetExplicitSyncOperations();

        /// <summary>
        /// Uses First, so an operation value with no descriptor here throws
        /// InvalidOperationException instead of returning null.
        /// </summary>
        public static SyncOperationDescriptor Get(SyncOperation operation)
        {
            return ComplexOperationDescriptors.First(x => x.Operation == operation);
        }

        /// <summary>
        /// Parsing ignores case and also accepts numeric text, so "2" gives SyncOutPos, while the
        /// Any check rejects numbers with no descriptor, such as "99". On failure the out value is
        /// MasterSync and the result is false.
        /// </summary>
        public static bool TryParse(string? value, out SyncOperation operation)
        {
            if (Enum.TryParse<SyncOperation>(value, ignoreCase: true, out var parsedOperation)
                && ComplexOperationDescriptors.Any(x => x.Operation == parsedOperation))
            {
                operation = parsedOperation;
                return true;
            }

            operation = SyncOperation.MasterSync;
            return false;
        }

        /// <summary>
        /// Falls back to SyncInPos rather than the MasterSync that a failed TryParse puts in the
        /// out value, so null, empty or unknown text resolves to inbound synchronization only.
        /// </summary>
        public static SyncOperation ResolveOrDefault(string? value)
        {
            return TryParse(value, out var operation)
                ? operation
                : SyncOperation.SyncInPos;
        }
    }
}
