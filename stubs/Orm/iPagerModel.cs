// Stand-in for the ORM's pager contract: a query paged by UsePager reads Page and PageSize
// and writes the total row count back into Total.
namespace QuaraNo.Orm
{
    public interface iPagerModel
    {
        /// <summary>1-based page number; null or below 1 means the first page.</summary>
        int? Page { get; set; }

        /// <summary>Rows a page; null or 0 means no paging.</summary>
        int? PageSize { get; set; }

        /// <summary>Total number of rows without paging, set when the paged query runs.</summary>
        int? Total { get; set; }
    }
}
