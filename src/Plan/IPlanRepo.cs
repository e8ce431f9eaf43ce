/*
 * Declares plan management: create, update, remove and listing of plans, paged views of a plan's
 * products and users, adding users to a plan, per-product plan prices, removing user or product
 * links, and Excel export.
 */
using ObroVo_DTO.CommonDto;
using ObroVo_DTO.Plan;
using ObroVo_DTO.Product;
using ObroVo_DTO.Users;
using ObroVo_SharedKernal.Enum;
using Microsoft.AspNetCore.Http;

namespace PelmeLio.Plan;

public interface IPlanRepo
{
    Task AddAsync(PlanFormDto planFormDto);
    Task UpdateAsync(PlanFormDto planFormDto);
    Task RemoveAsync(Guid id);
    Task<CommonResponseDto<List<PlanDto>>> GetAllAsync(string? search, PlanSort? planSort, bool? isAsc, int pageSize, int pageNum);
    Task<CommonResponseDto<PlanDto>> GetAsync(Guid id);
    /// <summary>
    /// Products can be filtered on two separate price ranges, the original price and the plan
    /// price, and every bound is nullable.
    /// </summary>
    Task<CommonResponseDto<List<ProductDto>>> GetPlanProductAsync(int pageSize, int pageNum, Guid planId,
        string? search, ProductSort? productSort, bool? isAsc,
        double? fromOriginalPrice, double? toOriginalPrice, double? fromPlanPrice, double? toPlanPrice,
        DateTime? from, DateTime? to, List<Guid>? categoryIds);

    Task<CommonResponseDto<List<UserDto>>> GetPlanUserAsync(int pageSize, int pageNum, Guid planId, 
        string? search, NormalUserSort? normalUserSort,  bool? isAsc);

    /// <summary>
    /// Adds a list of users to one plan in a single call and requires a force flag.
    /// </summary>
    Task AddPlanUsersAsync(Guid planId, List<Guid> userIds, bool force);
    Task UpdateProductPlanPriceAsync(Guid id, double price);
    Task RemoveUserPlanAsync(Guid id);
    Task RemoveProductPlanAsync(Guid id);
    Task<(IFormFile file, MemoryStream stream)> ExportToExcelAsync(string search);
}
