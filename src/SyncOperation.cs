/*
 * Enumerations naming the catalogued sync operations, their category, and which store mode,
 * standard or multimarca, may run each one.
 */
namespace SyncClient
{
    public enum SyncOperation
    {
        MasterSync = 0,
        SyncInPos = 1,
        SyncOutPos = 2,
        SyncOutSS = 3,
        SyncOutReceipts = 4
    }

    public enum SyncOperationCategory
    {
        Complex = 0,
        Explicit = 1
    }

    public enum SyncStoreModeCompatibility
    {
        AllStores = 0,
        StandardStoreOnly = 1,
        MultimarcaStoreOnly = 2
    }
}
