/*
 * Immutable snapshot of the current store and cash register ids, either of which may be unknown,
 * and of whether the store is multimarca.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace SyncClient
{
    public sealed class SyncStoreContext
    {
        public SyncStoreContext(int? storeId, int? cashRegisterId, bool isStoreMultimarca)
        {
            StoreId = storeId;
            CashRegisterId = cashRegisterId;
            IsStoreMultimarca = isStoreMultimarca;
        }

        public int? StoreId { get; }

        public int? CashRegisterId { get; }

        public bool IsStoreMultimarca { get; }

        /// <summary>
        /// Capitalised display label, separate from the lowercase wording that the runner builds
        /// for its error message.
        /// </summary>
        public string StoreModeName => IsStoreMultimarca ? "Multimarca" : "Standard";
    }
}
