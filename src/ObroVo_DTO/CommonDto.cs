/*
 * Wraps a response's data. The four-argument constructor adds paging, while the one-argument
 * constructor leaves PageSize, PageNum and TotalCount at 0.
 */
namespace ObroVo_DTO.CommonDto;

public class CommonResponseDto<T>
{
    public CommonResponseDto(T data)
    {
        Data = data;
    }

    public CommonResponseDto(T data, int pageSize, int pageNum, int totalCount)
    {
        Data = data;
        PageSize = pageSize;
        PageNum = pageNum;
        TotalCount = totalCount;
    }

    public T Data { get; set; }
    public int PageSize { get; set; }
    public int PageNum { get; set; }
    public int TotalCount { get; set; }
}
