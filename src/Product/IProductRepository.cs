/*
 * Declares product operations: create, update and remove, importing product items from an uploaded
 * file, paged listing in a dashboard and a website variant, favorites, expiry-date edits, and
 * several Excel exports. Each export returns the IFormFile together with its MemoryStream.
 */
using ObroVo_DTO.CommonDto;
using ObroVo_DTO.Product;
using ObroVo_SharedKernal.Enum;
using Microsoft.AspNetCore.Http;

namespace PelmeLio.Product;

public interface IProductRepository
{
    Task AddAsync(AddProductDto addProductDto);
    Task UpdateAsync(UpdateProductDto updateProductDto);
    /// <summary>
    /// Removal takes a required force flag alongside the id.
    /// </summary>
    Task RemoveAsync(Guid id, bool force);
    Task AddProductItemsAsync(IFormFile items, Guid productId);
    Task<CommonResponseDto<List<ProductDto>>> GetAllAsync(string? search, IEnumerable<Guid> categoryIds,
        int pageSize, int pageNum, double? fromPrice, double? toPrice, DateTime? from, DateTime? to,
        ProductSort? productSort, bool? isAsc);
    /// <summary>
    /// The website listing adds getAllFavorite and previouslyPurchase filters that GetAllAsync does
    /// not have.
    /// </summary>
    Task<CommonResponseDto<List<ProductDto>>> GetAllForWebsiteAsync(string? search, IEnumerable<Guid> categoryIds,
        int pageSize, int pageNum, bool? getAllFavorite, bool? previouslyPurchase, ProductSort? productSort, bool? isAsc,
        double? fromPrice, double? toPrice, DateTime? from, DateTime? to);
    Task<CommonResponseDto<ProductDetailsDto>> GetAsync(Guid id);
    Task AddToFavoriteAsync(Guid productId);
    Task RemoveFromFavoriteAsync(Guid productId);
    (IFormFile file, MemoryStream stream) ExportProductGuideImportExcelFileAsync();
    Task<(IFormFile file, MemoryStream stream)> ExportProductPlanGuideImportExcelFileAsync(string? search,
        IEnumerable<Guid> categoryIds, double? fromPrice, double? toPrice, DateTime? from, DateTime? to);
    Task<(IFormFile file, MemoryStream stream)> ExportProductPlanFileByPlanIdAsync(Guid planId, string? search,
        IEnumerable<Guid> categoryIds,
        double? fromOriginalPrice, double? toOriginalPrice, double? fromPlanPrice, double? toPlanPrice,
        DateTime? from, DateTime? to);
    Task<(IFormFile file, MemoryStream stream)> ExportProductItemAsync(Guid productId);
    /// <summary>
    /// Expiry dates are addressed by their own id, not by product id.
    /// </summary>
    Task UpdateProductExpireDateAsync(Guid productExpireDateId, DateTime newExpireDate);
    Task RemoveProductExpireDateAsync(Guid productExpireDateId);
    Task<(IFormFile file, MemoryStream stream)> ExportAllProductItemAsync(Guid productId);
    /// <summary>
    /// Unlike AddProductItemsAsync, this import also takes an expire date for the items.
    /// </summary>
    Task AddProductItemsByProductIdAsync(IFormFile items, Guid productId, DateTime expireDate);
}
