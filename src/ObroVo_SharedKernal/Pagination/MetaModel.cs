/*
 * Holds the paging numbers returned with a list: the current page, the page size, the page count
 * and the total item count.
 */
namespace ObroVo_SharedKernal.Pagination;

public class MetaModel
{
    public int CurrentPage { get; set; }
    public int ItemsPerPage { get; set; }
    public int TotalPage { get; set; }
    public int TotalItem { get; set; }
}
