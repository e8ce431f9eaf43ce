/*
 * Declares the order contract: placing an order from a list of line forms, removal, responding
 * with a status and note, filtered paged listing, details, Excel exports, and yearly purchase logs
 * and counts. Listing and export take the same status, search, date, price and user filters, so an
 * export can match a listed view.
 */
using ObroVo_DTO.CommonDto;
using ObroVo_DTO.Order;
using ObroVo_DTO.Users;
using ObroVo_SharedKernal.Enum;
using Microsoft.AspNetCore.Http;

namespace PelmeLio.Order;

public interface IOrderRepository
{
    /// <summary>
    /// Takes every line of one order in a single call and yields one Guid.
    /// </summary>
    Task<Guid> AddAsync(List<AddOrderFormDto> dto);
    Task RemoveAsync(Guid orderId);
    Task ResponseOnOrderAsync(Guid orderId, OrderStatus status, string note);
    /// <summary>
    /// Most filters are nullable and userId defaults to null, so a caller can leave them unset;
    /// fromWebsite is a required flag.
    /// </summary>
    Task<CommonResponseDto<List<OrderDto>>> GetAllAsync(OrderStatus? orderStatus, int pageSize, 
        int pageNum, string? search, bool fromWebsite, OrderSort? orderSort, bool? isAsc, DateTime? from, DateTime? to,
        double? fromTotalPrice, double? toTotalPrice, Guid? userId = null);
    Task<CommonResponseDto<OrderDetailsDto>> GetDetailsAsync(Guid orderId);
    Task<CommonResponseDto<OrderDetailsDto>> GetDetailsForWebsiteAsync(Guid orderId);
    /// <summary>
    /// password is nullable, so a single order can be exported without one.
    /// </summary>
    Task<(IFormFile file, MemoryStream stream)> ExportOrderToExcelFileAsync(Guid orderId, string? password);
    Task<(IFormFile file, MemoryStream stream)> ExportToExcelAsync(OrderStatus? orderStatus, string? search,
        DateTime? from, DateTime? to, double? fromTotalPrice, double? toTotalPrice, Guid? userId = null);
    Task ResendOrderPasswordAsync(Guid orderId);
    Task<CommonResponseDto<OrderLogDto>> GetLogByYearAsync(int year, string? search, int pageSize, int pageNum,
        Guid? categoryId, OrderLogSort orderLogSort, bool isAsc);
    Task<CommonResponseDto<List<UserDto>>> GetMostUserBuyAsync(int pageSize, int pageNum);
    Task<int> GetAllPurchasedAsync(int year);
    /// <summary>
    /// Has the same parameters and result type as GetLogByYearAsync, so either can be called with
    /// the same arguments.
    /// </summary>
    Task<CommonResponseDto<OrderLogDto>> GetLogByYearAsync2(int year, string? search, int pageSize, int pageNum,
        Guid? categoryId, OrderLogSort orderLogSort, bool isAsc);
}
