/*
 * Manages categories stored through the database context: it creates, edits, soft-deletes, pages
 * through and exports them to an Excel workbook. New rows take the next number after the highest
 * IncrementNumber, and their code and default order are derived from it. A removed row keeps its
 * place in the table with IsValid cleared, so every read filters on IsValid. Logo images go
 * through FileManagement, and only their URL is kept on the row. Lookups that find nothing throw
 * NotFoundException with a localized message.
 */
using ObroVo_Database.Models.Category;
using ObroVo_Database.SQLConnection;
using Microsoft.AspNetCore.Http;
using PelmeLio.Util.FileUtil;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using ObroVo_DTO.Category;
using ObroVo_DTO.CommonDto;
using PelmeLio.Util.KeyCodeUtil;
using ObroVo_SharedKernal.Exceptions;
using ObroVo_SharedKernal.Resource;
using ObroVo_SharedKernal.Enum;

namespace PelmeLio.Category;

public class CategoryRepository : ICategoryRepository
{
    /// <summary>
    /// Each SaveChangesAsync below commits the tracked changes made through this context.
    /// </summary>
    private readonly LCDbContext context;
    private readonly IKeyCodeRepository keyCodeRepository;
    /// <summary>
    /// Gives shared error texts, such as the missing-file message in AddAsync.
    /// </summary>
    private readonly IStringLocalizer<SharedResource> sharedLocalizer;
    /// <summary>
    /// Gives category-specific error texts used by the not-found checks.
    /// </summary>
    private readonly IStringLocalizer<CategoryResource> categoryLocalizer;

    public CategoryRepository(LCDbContext context, IStringLocalizer<CategoryResource> categoryLocalizer,
        IStringLocalizer<SharedResource> sharedLocalizer, IKeyCodeRepository keyCodeRepository)
    {
        this.context = context;
        this.sharedLocalizer = sharedLocalizer;
        this.categoryLocalizer = categoryLocalizer;
        this.keyCodeRepository = keyCodeRepository;
    }

    /// <summary>
    /// A logo file is required here, unlike in UpdateAsync. The file is saved before the row is
    /// added, so LogoUrl is set when the row is committed.
    /// </summary>
    public async Task AddAsync(AddCategoryDto addCategoryDto)
    {
        if (addCategoryDto.LogoFile == null)
        {
            throw new ValidException(sharedLocalizer[ErrorMessages.FileRequired]);
        }

        var maxValue = 0;

        // Checking for rows before MaxAsync avoids an aggregate over an empty set. With no rows
        // the first category gets number 1.
        if (await context.Category.AnyAsync())
        {
            // Soft-deleted rows count toward the maximum too, so a deleted row's number and code
            // are never given out again. Example: numbers 1 to 4 are valid and row 5 was deleted,
            // so the next row gets 6.
            maxValue = await context.Category.MaxAsync(p => p.IncrementNumber);
        }

        // Worked example: with maxValue 9 the new row gets IncrementNumber 10 and Code "C0010". An
        // Order of 0 is read as unset and becomes 10 too.
        var category = new CategoryModel
        {
            Name = addCategoryDto.Name,

            Code = "C00" + (maxValue + 1),
            IncrementNumber = maxValue + 1,
            IsActive = addCategoryDto.IsActive,
            Order = addCategoryDto.Order == 0 ? maxValue + 1 : addCategoryDto.Order,
        };

        category.LogoUrl = await FileManagement.SaveFile(addCategoryDto.LogoFile, FileKind.Image);
        await context.Category.AddAsync(category);
        await context.SaveChangesAsync();
    }

    /// <summary>
    /// Only a row with IsValid set can be edited. Name, IsActive and Order are always overwritten,
    /// while the logo changes only when a new file is sent.
    /// </summary>
    public async Task UpdateAsync(UpdateCategoryDto updateCategoryDto)
    {
        var category =
            await context.Category.FirstOrDefaultAsync(c => c.IsValid && c.Id == updateCategoryDto.Id);

        if (category is null)
        {
            throw new NotFoundException(categoryLocalizer[ErrorMessages.CategoryNotFound]);
        }

        category.Name = updateCategoryDto.Name;
        category.IsActive = updateCategoryDto.IsActive;
        category.Order = updateCategoryDto.Order;

        if (updateCategoryDto.LogoFile is not null)
        {
            // The new file is saved before the old one is deleted, so a failed save leaves the old
            // logo in place.
            var newLogoUrl = await FileManagement.SaveFile(updateCategoryDto.LogoFile, FileKind.Image);
            FileManagement.DeleteFile(category.LogoUrl);

            category.LogoUrl = newLogoUrl;
        }

        await context.SaveChangesAsync();
    }

    /// <summary>
    /// Marks a category as removed instead of deleting it, and only when no CompanyCategoryMapping
    /// row refers to it.
    /// </summary>
    public async Task RemoveAsync(Guid id)
    {
        var maxValue = await context.Category.MaxAsync(p => (int?)p.IncrementNumber);

        // A missing id, an already removed row and a row still mapped to a company all yield null
        // here. All three raise the same exception.
        var category =
            await context.Category.FirstOrDefaultAsync(p => p.IsValid &&
                p.Id == id && !context.CompanyCategoryMapping.Where(cm => cm.CategoryId == p.Id).Any());

        if (category is null)
        {
            throw new NotFoundException(categoryLocalizer[ErrorMessages.CategoryCountAssociated]);
        }

        category.IsValid = false;
        // The row is kept with a removal time, and later reads skip it through the IsValid filter.
        category.DeleteDate = DateTime.Now;

        await context.SaveChangesAsync();
    }

    /// <summary>
    /// pageNum counts from zero. Example: pageSize 10 and pageNum 2 skip 20 rows and return rows 21
    /// to 30 by Order. A null or empty search matches every valid row, and otherwise it matches on
    /// Name or Code.
    /// </summary>
    public async Task<CommonResponseDto<List<CategoryDto>>> GetAllAsync(int pageSize, int pageNum, string search)
    {
        var categoriesDto = await context.Category
            .Where(c => c.IsValid &&
                        (string.IsNullOrEmpty(search) ||
                         c.Name.Contains(search) || c.Code.Contains(search))).OrderBy(c => c.Order)
            .Skip(pageSize * pageNum).Take(pageSize).Select(c =>
                new CategoryDto
                {
                    Id = c.Id,
                    Name = c.Name,
                    Code = c.Code,
                    Order = c.Order,
                    LogoUrl = c.LogoUrl,
                    IsActive = c.IsActive
                }).ToListAsync();

        // The count applies the same filter without Skip and Take, so it gives the total number of
        // matches for paging, not the size of this page.
        var count = await context.Category
            .Where(c => c.IsValid &&
                        (string.IsNullOrEmpty(search) ||
                         c.Name.Contains(search) || c.Code.Contains(search))).CountAsync();

        return new CommonResponseDto<List<CategoryDto>>(categoriesDto, pageSize, pageNum, count);
    }
    
    /// <summary>
    /// Same paging and search as GetAllAsync, but inactive categories are left out as well.
    /// </summary>
    public async Task<CommonResponseDto<List<CategoryDto>>> GetAllForWebsiteAsync(int pageSize, int pageNum, string search)
    {
        var categoriesDto = await context.Category
            .Where(c => c.IsValid &&c.IsActive &&
                        (string.IsNullOrEmpty(search) ||
                         c.Name.Contains(search) || c.Code.Contains(search))).OrderBy(c => c.Order)
            .Skip(pageSize * pageNum).Take(pageSize).Select(c =>
                new CategoryDto
                {
                    Id = c.Id,
                    Name = c.Name,
                    Code = c.Code,
                    Order = c.Order,
                    LogoUrl = c.LogoUrl,
                    IsActive = c.IsActive
                }).ToListAsync();

        var count = await context.Category
            .Where(c => c.IsValid &&c.IsActive&&
                        (string.IsNullOrEmpty(search) ||
                         c.Name.Contains(search) || c.Code.Contains(search))).CountAsync();

        return new CommonResponseDto<List<CategoryDto>>(categoriesDto, pageSize, pageNum, count);
    }

    /// <summary>
    /// Wraps a single valid category in the response. A removed or unknown id raises
    /// NotFoundException.
    /// </summary>
    public async Task<CommonResponseDto<CategoryDto>> GetAsync(Guid id)
    {
        var categoryDto = await context.Category.Where(c => c.IsValid && c.Id == id).Select(c => new CategoryDto
        {
            Id = c.Id,
            Name = c.Name,
            Code = c.Code,
            Order = c.Order,
            LogoUrl = c.LogoUrl,
            IsActive = c.IsActive
        }).FirstOrDefaultAsync();

        if (categoryDto is null)
        {
            throw new NotFoundException(categoryLocalizer[ErrorMessages.CategoryNotFound]);
        }

        return new CommonResponseDto<CategoryDto>(categoryDto);
    }

    /// <summary>
    /// Builds an .xlsx file from every valid category matching the search, with no paging, ordered
    /// newest CreateDate first. It returns the file and the stream behind it.
    /// </summary>
    public async Task<(IFormFile?, MemoryStream)> ExportToExcelAsync(string search)
    {
        try
        {
            //Get all List With FilterColumns

            var categories = await context.Category
                .Where(c => c.IsValid &&
                            (string.IsNullOrEmpty(search) ||
                             c.Name.Contains(search) || c.Code.Contains(search))).OrderByDescending(c => c.CreateDate)
                .AsNoTracking().ToListAsync();

            //Create New Workbook
            IWorkbook workbook = new XSSFWorkbook();

            //Sheet Name
            var sheet = workbook.CreateSheet("Categories");
            // A bold font is used only for the header cells in row 0.
            var headerStyle = workbook.CreateCellStyle();
            var font = workbook.CreateFont();
            font.IsBold = true;
            headerStyle.SetFont(font);

            var headerRow = sheet.CreateRow(0);
            headerRow.CreateCell(0).SetCellValue("Document number");
            headerRow.Cells[0].CellStyle = headerStyle;
            headerRow.CreateCell(1).SetCellValue("Name");
            headerRow.Cells[1].CellStyle = headerStyle;
            headerRow.CreateCell(2).SetCellValue("Active");
            headerRow.Cells[2].CellStyle = headerStyle;

            //Cells row
            var rowNumber = 1;
            // Data rows start at row 1, below the header, with one row per category: Code, Name,
            // and IsActive as Yes or No.
            foreach (var category in categories)
            {
                var columnNumber = 0;
                var row = sheet.CreateRow(rowNumber);

                row.CreateCell(columnNumber).SetCellValue(category.Code);
                columnNumber++;

                row.CreateCell(columnNumber).SetCellValue(category.Name);
                columnNumber++;

                row.CreateCell(columnNumber).SetCellValue((category.IsActive) ? "Yes" : "No");
                rowNumber++;
            }

            //برای تغیر نام فایل اکسل
            var fileName = "List of categories.xlsx";
            var memoryStream = new MemoryStream();
            // With leaveOpen false the workbook closes memoryStream after writing. ToArray still
            // works on a closed MemoryStream, so its bytes are copied into a new stream positioned
            // at 0.
            workbook.Write(memoryStream, false);
            var fileStream = new MemoryStream(memoryStream.ToArray());
            // The FormFile reads from fileStream, and that same stream is returned so the caller
            // can use or dispose of it after the file is consumed.
            IFormFile formFile = new FormFile(fileStream, 0, fileStream.Length, null, fileName)

            {
                Headers = new HeaderDictionary(),
                ContentType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"
            };

            return (formFile, fileStream);
        }
        catch (Exception)
        {
            throw;
        }
    }
}
