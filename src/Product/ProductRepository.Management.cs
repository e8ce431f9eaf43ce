using System.Linq.Expressions;
using System.Text;
using ExcelDataReader;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using ObroVo_Database.Models.Product;
using ObroVo_Database.SQLConnection;
using ObroVo_DTO.CommonDto;
using ObroVo_DTO.ExportExcel;
using ObroVo_DTO.Product;
using ObroVo_Services;
using ObroVo_SharedKernal.Enum;
using ObroVo_SharedKernal.Exceptions;
using ObroVo_SharedKernal.Extensions;
using ObroVo_SharedKernal.Resource;
using PelmeLio.Authentication;
using PelmeLio.Plan;
using PelmeLio.Util.FileUtil;

namespace PelmeLio.Product;

public partial class ProductRepository(
    LCDbContext context,
    IStringLocalizer<ProductResource> productLocalizer,
    IAuthenticationRepository authenticationRepository,
    JwtVerification jwtVerification,
    IPlanRepo planRepo)
{
    /// <summary>
    /// Column order of the item sheet. AddItemsAsync reads code, serial number and expiry date by
    /// position, so reordering these breaks imports made from the guide.
    /// </summary>
    private static readonly string[] ItemColumns = ["Code", "Serial number", "Expire date"];

    public async Task AddAsync(AddProductDto addProductDto)
    {
        // Numbering continues from the highest IncrementNumber among valid products, as the
        // category and plan codes do: a max of 7 gives "P008".
        var maxValue = 0;
        // MaxAsync over an empty set of a non-nullable int throws, so the first product is checked
        // for separately and gets IncrementNumber 1.
        if (await context.Product.Where(p => p.IsValid).AnyAsync())
        {
            maxValue = await context.Product.Where(p => p.IsValid).MaxAsync(p => p.IncrementNumber);
        }
        // The prefix is fixed rather than padded, so a max of 11 gives "P0012".
        var product = new ProductModel
        {
            Name = addProductDto.Name,
            Code = "P00" + (maxValue + 1),
            IncrementNumber = maxValue + 1,
            Price = addProductDto.Price,
            Order = addProductDto.Order,
            CategoryId = addProductDto.CategoryId,
        };
        if (addProductDto.PhotoFile is not null)
        {
            product.PhotoUrl = await FileManagement.SaveFile(addProductDto.PhotoFile, FileKind.Image);
        }
        await context.Product.AddAsync(product);
        await context.SaveChangesAsync();
    }

    public async Task UpdateAsync(UpdateProductDto updateProductDto)
    {
        // A soft-deleted product cannot be updated; it is reported as not found.
        var product = await context.Product.FirstOrDefaultAsync(p => p.IsValid && p.Id == updateProductDto.Id)
            ?? throw new NotFoundException(productLocalizer[ErrorMessages.ProductNotFound]);
        product.Name = updateProductDto.Name;
        product.Price = updateProductDto.Price;
        product.Order = updateProductDto.Order;
        product.CategoryId = updateProductDto.CategoryId;
        if (updateProductDto.PhotoFile is not null)
        {
            // The new photo is saved before the old one is deleted, as CategoryRepository does.
            var photoUrl = await FileManagement.SaveFile(updateProductDto.PhotoFile, FileKind.Image);
            FileManagement.DeleteFile(product.PhotoUrl);
            product.PhotoUrl = photoUrl;
        }
        await context.SaveChangesAsync();
    }

    /// <summary>
    /// Soft delete. Without force a product with valid unsold items is refused; the plan links of a
    /// removed product are soft-deleted with it.
    /// </summary>
    public async Task RemoveAsync(Guid id, bool force)
    {
        var product = await context.Product.FirstOrDefaultAsync(p => p.IsValid && p.Id == id)
            ?? throw new NotFoundException(productLocalizer[ErrorMessages.ProductNotFound]);
        // Unsold means valid with no OrderId. With force the product goes even when such items
        // exist, and the items themselves are left untouched.
        if (!force && await context.ProductItem.AnyAsync(pi => pi.IsValid && !pi.OrderId.HasValue && pi.ProductExpire.ProductId == id))
        {
            throw new ValidException(productLocalizer[ErrorMessages.ProductHasItems]);
        }
        product.IsValid = false;
        product.DeleteDate = DateTime.Now;
        // UpdateFromQueryAsync runs its own statement at once, outside the SaveChangesAsync below,
        // so the plan links are already updated if that save fails.
        await context.PlanProduct.Where(pp => pp.IsValid && pp.ProductId == id).UpdateFromQueryAsync(pp => new() { IsValid = false, DeleteDate = DateTime.Now });
        await context.SaveChangesAsync();
    }

    public Task AddProductItemsAsync(IFormFile items, Guid productId) => AddItemsAsync(items, productId, null);

    public Task AddProductItemsByProductIdAsync(IFormFile items, Guid productId, DateTime expireDate) =>
        AddItemsAsync(items, productId, expireDate);

    /// <summary>
    /// Reads the sheet of ExportProductGuideImportExcelFileAsync (row 0 is its header; then code,
    /// serial number, expiry date) and files each item under the product's valid expiry batch of
    /// its date, made when missing. expireDate, when given, replaces every row's date. A code
    /// repeated in the file or held by a valid item refuses the whole file.
    /// </summary>
    private async Task AddItemsAsync(IFormFile items, Guid productId, DateTime? expireDate)
    {
        // ExcelDataReader needs code page encodings that .NET Core has only once this provider is
        // registered.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var rows = new List<(string Code, string? SerialNumber, DateTime ExpireDate)>();
        using (var memoryStream = new MemoryStream())
        {
            // The upload is buffered in memory so the reader gets a seekable stream.
            await items.CopyToAsync(memoryStream);
            using var reader = ExcelReaderFactory.CreateReader(memoryStream, new ExcelReaderConfiguration { FallbackEncoding = Encoding.UTF8 });
            // Skips the header row. A sheet with only the header adds nothing.
            reader.Read();
            while (reader.Read())
            {
                // .Date drops the time of day, so rows group by calendar day. A blank serial
                // number is stored as null.
                rows.Add((reader.GetValue(0).ToString()!, reader.GetValue(1)?.ToString(), (expireDate ?? Convert.ToDateTime(reader.GetValue(2))).Date));
            }
        }
        var codes = rows.Select(r => r.Code).ToList();
        // Codes must be unique within the file and against every valid item of any product. A
        // single clash refuses the whole file before anything is added.
        if (codes.Distinct().Count() != codes.Count || await context.ProductItem.AnyAsync(pi => pi.IsValid && codes.Contains(pi.Code)))
        {
            throw new ValidException(productLocalizer[ErrorMessages.ItemCodeRepeated]);
        }
        // One batch per distinct day: three rows on two days touch two batches.
        foreach (var batch in rows.GroupBy(r => r.ExpireDate))
        {
            // Only a valid batch is reused. After RemoveProductExpireDateAsync, the same day gets
            // a new batch.
            var productExpire = await context.ProductExpire.FirstOrDefaultAsync(pe => pe.IsValid && pe.ProductId == productId && pe.ExpireDate.Date == batch.Key);
            if (productExpire is null)
            {
                productExpire = new ProductExpireModel { ProductId = productId, ExpireDate = batch.Key };
                await context.ProductExpire.AddAsync(productExpire);
            }
            // Items are attached through the batch, so their ProductExpireId is set on save, also
            // for a batch made just above.
            productExpire.Items.AddRange(batch.Select(r => new ProductItemModel { Code = r.Code, SerialNumber = r.SerialNumber }));
        }
        // All batches and items go in one save.
        await context.SaveChangesAsync();
    }

    /// <summary>
    /// The staff list: from/to keep products with an expiry batch on or after / on or before the
    /// date, as PlanRepo.GetPlanProductAsync does. pageNum is zero-based.
    /// </summary>
    public async Task<CommonResponseDto<List<ProductDto>>> GetAllAsync(string? search, IEnumerable<Guid> categoryIds,
        int pageSize, int pageNum, double? fromPrice, double? toPrice, DateTime? from, DateTime? to,
        ProductSort? productSort, bool? isAsc)
    {
        // Kept as one expression so the total at the end counts exactly what the page is drawn
        // from. from and to may be met by different batches of the same product.
        Expression<Func<ProductModel, bool>> where = p => p.IsValid
            && (string.IsNullOrEmpty(search) || p.Name.Contains(search) || p.Code.Contains(search))
            && (!categoryIds.Any() || categoryIds.Contains(p.CategoryId))
            && (!fromPrice.HasValue || p.Price >= fromPrice)
            && (!toPrice.HasValue || p.Price <= toPrice)
            && (!from.HasValue || p.ProductExpires.Any(pe => pe.ExpireDate.Date >= from.Value.Date))
            && (!to.HasValue || p.ProductExpires.Any(pe => pe.ExpireDate.Date <= to.Value.Date));
        var query = context.Product.Where(where);
        // Only isAsc == true sorts ascending; null or false sorts descending.
        IQueryable<ProductModel> Sort<TKey>(Expression<Func<ProductModel, TKey>> key) =>
            isAsc == true ? query.OrderBy(key) : query.OrderByDescending(key);
        // Without a sort, the newest products come first.
        query = productSort switch
        {
            ProductSort.Name => Sort(p => p.Name),
            ProductSort.Code => Sort(p => p.Code),
            ProductSort.CategoryName or ProductSort.Category => Sort(p => p.Category.Name),
            ProductSort.Order => Sort(p => p.Order),
            ProductSort.Price => Sort(p => p.Price),
            ProductSort.Stock => Sort(p => p.ProductExpires.SelectMany(x => x.Items).Where(e => e.IsValid && !e.OrderId.HasValue).Count()),
            _ => query.OrderByDescending(p => p.CreateDate),
        };
        // pageNum is zero-based: pageSize 20 and pageNum 2 skip 40 products.
        var products = await query.Skip(pageSize * pageNum).Take(pageSize).Select(p => new ProductDto
        {
            Id = p.Id,
            Name = p.Name,
            Code = p.Code,
            Order = p.Order,
            PhotoUrl = p.PhotoUrl,
            Price = p.Price,
            Stock = p.ProductExpires.SelectMany(x => x.Items).Where(e => e.IsValid && !e.OrderId.HasValue).Count(),
            Category = new()
            {
                Id = p.CategoryId,
                Code = p.Category.Code,
                Name = p.Category.Name,
                LogoUrl = p.Category.LogoUrl
            }
        }).ToListAsync();
        // Counted without Skip/Take, so it is the total over all pages.
        var count = await context.Product.Where(where).CountAsync();
        return new CommonResponseDto<List<ProductDto>>(products, pageSize, pageNum, count);
    }

    public async Task AddToFavoriteAsync(Guid productId)
    {
        var userId = jwtVerification.UserId;
        // Adding a favourite twice leaves one row.
        if (!await context.ProductFavorite.AnyAsync(pf => pf.ProductId == productId && pf.UserId == userId))
        {
            await context.ProductFavorite.AddAsync(new ProductFavoriteModel { ProductId = productId, UserId = userId });
            await context.SaveChangesAsync();
        }
    }

    /// <summary>
    /// A hard delete, since GetAllForWebsiteAsync reads favourites without IsValid.
    /// </summary>
    public async Task RemoveFromFavoriteAsync(Guid productId)
    {
        var userId = jwtVerification.UserId;
        // Runs straight against the database without SaveChangesAsync. Nothing matching means
        // nothing is deleted.
        await context.ProductFavorite.Where(pf => pf.ProductId == productId && pf.UserId == userId).ExecuteDeleteAsync();
    }

    /// <summary>
    /// A header-only sheet, the template AddItemsAsync reads back.
    /// </summary>
    public (IFormFile file, MemoryStream stream) ExportProductGuideImportExcelFileAsync() =>
        ToExcel("Product items guide", ItemColumns, []);

    /// <summary>
    /// The sheet PlanRepo.AddAsync/UpdateAsync read back: the header's first cell is in
    /// Constants.ExcelStaticColumnNames, then each row has the product Id in column 0 and its price
    /// in column 3.
    /// </summary>
    public async Task<(IFormFile file, MemoryStream stream)> ExportProductPlanGuideImportExcelFileAsync(string? search,
        IEnumerable<Guid> categoryIds, double? fromPrice, double? toPrice, DateTime? from, DateTime? to)
    {
        // int.MaxValue with page 0 puts every matching product in one page, newest first.
        var products = await GetAllAsync(search, categoryIds, int.MaxValue, 0, fromPrice, toPrice, from, to, null, null);
        return ToExcel("Plan prices guide", ["Id", "Code", "Name", "Price"],
            products.Data.Select(p => new object?[] { p.Id, p.Code, p.Name, p.Price }));
    }

    public async Task<(IFormFile file, MemoryStream stream)> ExportProductPlanFileByPlanIdAsync(Guid planId, string? search,
        IEnumerable<Guid> categoryIds, double? fromOriginalPrice, double? toOriginalPrice, double? fromPlanPrice,
        double? toPlanPrice, DateTime? from, DateTime? to)
    {
        var products = await planRepo.GetPlanProductAsync(int.MaxValue, 0, planId, search, null, null, fromOriginalPrice,
            toOriginalPrice, fromPlanPrice, toPlanPrice, from, to, categoryIds.ToList());
        // The plan price goes under "Price" so the file keeps the guide's layout and can be
        // imported again.
        return ToExcel("Plan prices", ["Id", "Code", "Name", "Price"],
            products.Data.Select(p => new object?[] { p.Id, p.Code, p.Name, p.PlanPrice }));
    }

    public Task<(IFormFile file, MemoryStream stream)> ExportProductItemAsync(Guid productId) => ExportItemsAsync(productId, false);

    public Task<(IFormFile file, MemoryStream stream)> ExportAllProductItemAsync(Guid productId) => ExportItemsAsync(productId, true);

    /// <summary>
    /// The product's valid items, unsold only or all of them with the code of the order that
    /// bought each sold one.
    /// </summary>
    private async Task<(IFormFile file, MemoryStream stream)> ExportItemsAsync(Guid productId, bool all)
    {
        // Oldest expiry first. For an unsold item the Order navigation is null and the projection
        // yields a null order code.
        var items = await context.ProductItem
            .Where(pi => pi.IsValid && pi.ProductExpire.ProductId == productId && (all || !pi.OrderId.HasValue))
            .OrderBy(pi => pi.ProductExpire.ExpireDate)
            .Select(pi => new ProductItemExcel
            {
                Code = pi.Code,
                SerialNumber = pi.SerialNumber,
                ExpireDate = pi.ProductExpire.ExpireDate,
                OrderCode = pi.Order!.Code
            }).ToListAsync();
        // ToExcel writes only as many cells as the header has, so the unsold-only export drops the
        // fourth value.
        return ToExcel("Product items", all ? [.. ItemColumns, "Order code"] : ItemColumns,
            items.Select(i => new object?[] { i.Code, i.SerialNumber, i.ExpireDate.ToString("yyyy-MM-dd"), i.OrderCode }));
    }

    /// <summary>
    /// Soft-deletes the expiry batch and its unsold items; sold items stay with their orders.
    /// </summary>
    public async Task RemoveProductExpireDateAsync(Guid productExpireDateId)
    {
        // Both updates run at once, items first. Sold items stay valid and keep their
        // ProductExpireId.
        await context.ProductItem.Where(pi => pi.IsValid && !pi.OrderId.HasValue && pi.ProductExpireId == productExpireDateId)
            .UpdateFromQueryAsync(pi => new() { IsValid = false, DeleteDate = DateTime.Now });
        await context.ProductExpire.Where(pe => pe.IsValid && pe.Id == productExpireDateId)
            .UpdateFromQueryAsync(pe => new() { IsValid = false, DeleteDate = DateTime.Now });
    }

    /// <summary>
    /// A sheet with a bold header row and one row per value array (as many cells as the header);
    /// doubles are written as numbers, anything else as text. The returned stream starts at 0.
    /// </summary>
    private static (IFormFile file, MemoryStream stream) ToExcel(string name, string[] header, IEnumerable<object?[]> rows)
    {
        IWorkbook workbook = new XSSFWorkbook();
        var sheet = workbook.CreateSheet(name);
        var headerStyle = workbook.CreateCellStyle();
        var font = workbook.CreateFont();
        font.IsBold = true;
        headerStyle.SetFont(font);
        var headerRow = sheet.CreateRow(0);
        for (var c = 0; c < header.Length; c++)
        {
            headerRow.CreateCell(c).SetCellValue(header[c]);
            headerRow.Cells[c].CellStyle = headerStyle;
        }
        var rowNumber = 1;
        foreach (var values in rows)
        {
            var row = sheet.CreateRow(rowNumber++);
            for (var c = 0; c < header.Length; c++)
            {
                // Only a double becomes a numeric cell. Guid ids, dates already formatted as text
                // and any other type are written through ToString.
                if (values[c] is double number)
                    row.CreateCell(c).SetCellValue(number);
                else
                    row.CreateCell(c).SetCellValue(values[c]?.ToString());
            }
        }
        var memoryStream = new MemoryStream();
        // The false argument lets NPOI close memoryStream after writing. ToArray still works on a
        // closed MemoryStream, so the bytes are copied into a fresh stream.
        workbook.Write(memoryStream, false);
        var fileStream = new MemoryStream(memoryStream.ToArray());
        // The returned stream backs the FormFile and is handed to the caller to dispose.
        IFormFile formFile = new FormFile(fileStream, 0, fileStream.Length, null!, name + ".xlsx")
        {
            Headers = new HeaderDictionary(),
            ContentType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"
        };
        return (formFile, fileStream);
    }
}
