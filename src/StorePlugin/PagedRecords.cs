using System;
using System.Collections.Generic;
using System.Linq;

namespace StorePlugin
{
    public partial class PagedRecords<T>
    {
        public int TotalCount { get; set; }
        public int PageIndex { get; set; }
        public int PageSize { get; set; }
        public int TotalPages => PageSize > 0 ? (int)Math.Ceiling(TotalCount / (double)PageSize) : 0;
        public bool HasNextPage => PageIndex < TotalPages - 1;
        public bool HasPreviousPage => PageIndex > 0;
        public IEnumerable<T> Records { get; set; }

        public PagedRecords(int totalCount, int pageIndex, int pageSize, IEnumerable<T> records)
        {
            TotalCount = totalCount;
            PageIndex = pageIndex;
            PageSize = pageSize;
            Records = records;
        }

        /// <summary>
        /// Used to create a paginated record, takes all records, and will split it dynamically into your pagination max size.
        /// </summary>
        /// <param name="records"></param>
        /// <returns></returns>
        public static PagedRecords<T> From(IEnumerable<T> records)
        {
            if (records == null || !records.Any())
            {
                return Empty;
            }

            var totalCount = records.Count();
            return new PagedRecords<T>(totalCount, 0, totalCount, records);
        }

        /// <summary>
        /// Used to create a paginated record, takes all records, and will split it into your specified pageSize and pageNumber
        /// </summary>
        /// <param name="records"></param>
        /// <param name="pageSize"></param>
        /// <param name="pageNumber">Zero-based index here</param>
        /// <returns></returns>
        public static PagedRecords<T> From(IEnumerable<T> records, int pageSize, int pageNumber)
        {
            if (records == null || !records.Any() || pageSize <= 0 || pageNumber < 0)
            {
                return Empty;
            }

            var totalCount = records.Count();
            var totalPages = (int)Math.Ceiling(totalCount / (double)pageSize);

            if (pageNumber >= totalPages)
            {
                return Empty;
            }

            var pagedRecords = records
                .Skip(pageNumber * pageSize)
                .Take(pageSize);

            return new PagedRecords<T>(totalCount, pageNumber, pageSize, pagedRecords);
        }

        public static PagedRecords<T> Empty { get; } = new(0, 0, 0, []);
    }
}
