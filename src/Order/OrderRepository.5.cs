using Microsoft.AspNetCore.Http;
using ObroVo_Database.Models.Order;
using ObroVo_DTO.CommonDto;
using ObroVo_DTO.Order;
using ObroVo_DTO.Users;
using ObroVo_SharedKernal.Enum;

namespace PelmeLio.Order;

public partial class OrderRepository
{
    // Minutes from UTC of the server's local time, used for the receipt's time.
    private static double TimeZone => TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow).TotalMinutes;

    public Task RemoveAsync(Guid orderId) => throw new NotImplementedException();

    public Task ResponseOnOrderAsync(Guid orderId, OrderStatus status, string note) => throw new NotImplementedException();

    public Task<CommonResponseDto<List<OrderDto>>> GetAllAsync(OrderStatus? orderStatus, int pageSize,
        int pageNum, string? search, bool fromWebsite, OrderSort? orderSort, bool? isAsc, DateTime? from, DateTime? to,
        double? fromTotalPrice, double? toTotalPrice, Guid? userId = null) => throw new NotImplementedException();

    public Task<CommonResponseDto<OrderDetailsDto>> GetDetailsAsync(Guid orderId) => throw new NotImplementedException();

    public Task<CommonResponseDto<OrderDetailsDto>> GetDetailsForWebsiteAsync(Guid orderId) => throw new NotImplementedException();

    public Task<(IFormFile file, MemoryStream stream)> ExportOrderToExcelFileAsync(Guid orderId, string? password) => throw new NotImplementedException();

    public Task<(IFormFile file, MemoryStream stream)> ExportToExcelAsync(OrderStatus? orderStatus, string? search,
        DateTime? from, DateTime? to, double? fromTotalPrice, double? toTotalPrice, Guid? userId = null) => throw new NotImplementedException();

    public Task ResendOrderPasswordAsync(Guid orderId) => throw new NotImplementedException();

    public Task<CommonResponseDto<List<UserDto>>> GetMostUserBuyAsync(int pageSize, int pageNum) => throw new NotImplementedException();

    private List<BuyProduct> ReadCsv(Stream stream) => throw new NotImplementedException();

    private Task UpdateQtyAndPriceAfterEdit(OrderModel orderModel, double totalPrice, List<UpdateOrderProduct> products, string reason) => throw new NotImplementedException();
}
