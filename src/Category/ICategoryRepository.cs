/*
 * Declares the category contract: create, update, remove, paged and searchable listing in two
 * variants, lookup by id, and Excel export.
 */
using ObroVo_DTO.Category;
using ObroVo_DTO.CommonDto;
using Microsoft.AspNetCore.Http;

namespace PelmeLio.Category;

public interface ICategoryRepository
{
    Task AddAsync(AddCategoryDto addCategoryDto);
    Task UpdateAsync(UpdateCategoryDto updateCategoryDto);
    Task RemoveAsync(Guid id);
    Task<CommonResponseDto<List<CategoryDto>>> GetAllAsync(int pageSize, int pageNum, string search);
    Task<CommonResponseDto<List<CategoryDto>>> GetAllForWebsiteAsync(int pageSize, int pageNum, string search);
    Task<CommonResponseDto<CategoryDto>> GetAsync(Guid id);
    /// <summary>
    /// Returns the IFormFile and its MemoryStream together as a tuple, so the caller holds the
    /// stream.
    /// </summary>
    Task<(IFormFile file, MemoryStream stream)> ExportToExcelAsync(string search);
}
