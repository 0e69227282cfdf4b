using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace StorePlugin
{
    public interface IStoreRepository
    {
        IEnumerable<StoreBase> GetStores();
        void RegisterStore(StoreBase store);
        Task RegisterStore(Type storeType);
        Task RegisterStore<T>() where T : StoreBase, new();
    }

    public interface IStoreFilterProvider
    {
        /// <summary>
        /// Gets the list of filter keys supported by this store
        /// </summary>
        /// <returns>List of supported filter keys</returns>
        IEnumerable<string> GetSupportedFilterKeys();

        /// <summary>
        /// Gets available values for a specific filter key
        /// </summary>
        /// <param name="filterKey">The filter key to get values for</param>
        /// <returns>List of available values for the filter key</returns>
        Task<IEnumerable<string>> GetAvailableFilterValues(string filterKey);

        /// <summary>
        /// Gets available values for a specific filter key with context from currently selected filters
        /// </summary>
        /// <param name="filterKey">The filter key to get values for</param>
        /// <param name="currentFilters">Currently selected filters for context</param>
        /// <returns>List of available values for the filter key</returns>
        Task<IEnumerable<string>> GetAvailableFilterValues(string filterKey, Dictionary<string, string> currentFilters)
            => GetAvailableFilterValues(filterKey);
    }
}
