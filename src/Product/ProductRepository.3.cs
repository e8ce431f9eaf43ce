using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Localization;
using ObroVo_Database.SQLConnection;
using ObroVo_DTO.CommonDto;
using ObroVo_DTO.Product;
using ObroVo_Services;
using ObroVo_SharedKernal.Enum;
using ObroVo_SharedKernal.Resource;
using PelmeLio.Authentication;

namespace PelmeLio.Product;

public partial class ProductRepository(
    LCDbContext context,
    IStringLocalizer<ProductResource> productLocalizer,
    IAuthenticationRepository authenticationRepository,
    JwtVerification jwtVerification)
{
    public Task AddAsync(AddProductDto addProductDto) => throw new NotImplementedException();

    public Task UpdateAsync(UpdateProductDto updateProductDto) => throw new NotImplementedException();

    public Task RemoveAsync(Guid id, bool force) => throw new NotImplementedException();

    public Task AddProductItemsAsync(IFormFile items, Guid productId) => throw new NotImplementedException();

    public Task AddProductItemsByProductIdAsync(IFormFile items, Guid productId, DateTime expireDate) => throw new NotImplementedException();

    public Task<CommonResponseDto<List<ProductDto>>> GetAllAsync(string? search, IEnumerable<Guid> categoryIds,
        int pageSize, int pageNum, double? fromPrice, double? toPrice, DateTime? from, DateTime? to,
        ProductSort? productSort, bool? isAsc) => throw new NotImplementedException();

    public Task AddToFavoriteAsync(Guid productId) => throw new NotImplementedException();

    public Task RemoveFromFavoriteAsync(Guid productId) => throw new NotImplementedException();

    public (IFormFile file, MemoryStream stream) ExportProductGuideImportExcelFileAsync() => throw new NotImplementedException();

    public Task<(IFormFile file, MemoryStream stream)> ExportProductPlanGuideImportExcelFileAsync(string? search,
        IEnumerable<Guid> categoryIds, double? fromPrice, double? toPrice, DateTime? from, DateTime? to) => throw new NotImplementedException();

    public Task<(IFormFile file, MemoryStream stream)> ExportProductPlanFileByPlanIdAsync(Guid planId, string? search,
        IEnumerable<Guid> categoryIds, double? fromOriginalPrice, double? toOriginalPrice, double? fromPlanPrice,
        double? toPlanPrice, DateTime? from, DateTime? to) => throw new NotImplementedException();

    public Task<(IFormFile file, MemoryStream stream)> ExportProductItemAsync(Guid productId) => throw new NotImplementedException();

    public Task<(IFormFile file, MemoryStream stream)> ExportAllProductItemAsync(Guid productId) => throw new NotImplementedException();

    public Task RemoveProductExpireDateAsync(Guid productExpireDateId) => throw new NotImplementedException();
}
