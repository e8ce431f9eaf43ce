/*
 * Manages plans and their links to products and users in the database through one injected EF Core
 * context. Creating a plan gives it every valid product at its catalogue price, and an uploaded
 * spreadsheet can override or add prices. Updating a plan renames it and merges in spreadsheet
 * prices. Paged queries return plans, plan users and plan products, each with a total count from
 * the same filter. Multi-step writes run inside an explicit transaction on the context, rolled
 * back and rethrown on any exception. The single-row price update and link deletions run directly
 * with no transaction.
 */
using ExcelDataReader;
using ObroVo_Database.Models.Product;
using ObroVo_Database.SQLConnection;
using ObroVo_Database.Models.Plan;
using Microsoft.EntityFrameworkCore;
using NPOI.XSSF.UserModel;
using System.Data;
using System.Linq.Expressions;
using System.Text;
using ObroVo_DTO.CommonDto;
using ObroVo_DTO.Plan;
using ObroVo_SharedKernal.Enum;
using ObroVo_SharedKernal.Resource;
using ObroVo_Database.Models.Category;
using Microsoft.Extensions.Localization;
using ObroVo_SharedKernal.Exceptions;
using ObroVo_DTO.Users;
using ObroVo_DTO.Product;
using ObroVo_SharedKernal.Helper;
using Microsoft.AspNetCore.Http;
using NPOI.SS.UserModel;
using System.ComponentModel;
using ObroVo_DTO.Category;

namespace PelmeLio.Plan
{
    public class PlanRepo : IPlanRepo
    {
        /// <summary>
        /// Every method shares this context, so a transaction begun on it covers every query, bulk
        /// update and save made through it until commit or rollback.
        /// </summary>
        private readonly LCDbContext context;
        /// <summary>
        /// Used only to build the error messages thrown by AddPlanUsersAsync.
        /// </summary>
        private readonly IStringLocalizer<PlanResource> planLocalizer;
        public PlanRepo(LCDbContext context, IStringLocalizer<PlanResource> planLocalizer)
        {
            this.context = context;
            this.planLocalizer = planLocalizer;
        }
        /// <summary>
        /// Builds the price list in two layers: all valid products at their catalogue price, then
        /// spreadsheet prices on top. For example, products A=10 and B=20 with a sheet row for B at
        /// 15 give a plan with A at 10 and B at 15. With no file, every valid product keeps its
        /// catalogue price.
        /// </summary>
        public async Task AddAsync(PlanFormDto planFormDto)
        {
            try
            {
                await context.Database.BeginTransactionAsync();
                Dictionary<Guid, double> planPrices = await context.Product.AsNoTracking()
                   .Where(p => p.IsValid)
                   .ToDictionaryAsync(p => p.Id, p => p.Price);
                Dictionary<Guid, double> sheetPrices = new Dictionary<Guid, double>();
                if (planFormDto.File != null)
                {
                    // Registers the code-pages encoding provider so ExcelDataReader can decode
                    // workbooks that use legacy code pages. UTF-8 is the fallback when a file
                    // declares no encoding.
                    Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                    Encoding encoding = Encoding.GetEncoding("UTF-8");
                    var config = new ExcelReaderConfiguration()
                    {
                        FallbackEncoding = encoding
                    };
                    // The upload is copied into memory so the reader gets a seekable stream, which
                    // ExcelDataReader needs to detect the format.
                    using (var memoryStream = new MemoryStream())
                    {
                        await planFormDto.File.CopyToAsync(memoryStream);
                        using (var reader = ExcelReaderFactory.CreateReader(memoryStream, config))
                        {
                            while (reader.Read())
                            {
                                // Rows whose lowercased first cell is in
                                // Constants.ExcelStaticColumnNames count as header rows and are
                                // skipped. Every other row must hold a GUID in column 0 and a
                                // number in column 3, or parsing throws and the transaction rolls
                                // back. The number is parsed with the current culture.
                                var firstCell = reader.GetValue(0).ToString().ToLower();
                                if (!Constants.ExcelStaticColumnNames.Contains(firstCell))
                                {
                                    // Dictionary.Add throws on a repeated product id, so a sheet
                                    // that lists one product twice aborts the whole call.
                                    sheetPrices.Add(Guid.Parse(reader.GetValue(0).ToString()), double.Parse(reader.GetValue(3).ToString()));
                                }
                            }
                        }
                    }
                }
                foreach (var item in sheetPrices)
                {
                    // The indexer overwrites a catalogue price or adds a new entry. Sheet products
                    // that are not among the valid products still get a plan row.
                    planPrices[item.Key] = item.Value;
                }
                // The new plan takes the highest IncrementNumber among valid plans plus one.
                // Highest 7 gives 8 and Code "PL008", and highest 12 gives "PL0013", since the
                // prefix is not padded. Soft-deleted plans are ignored, so deleting the top plan
                // lets its number be issued again.
                int maxValue = 0;
                if (await context.Plan.Where(p => p.IsValid).AnyAsync())
                {
                    maxValue = await context.Plan.Where(p => p.IsValid).MaxAsync(p => p.IncrementNumber);
                }
                // The product rows are attached through the navigation collection, so EF fills
                // their PlanId when the plan is saved.
                await context.Plan.AddAsync(new PlanModel
                {
                    Name = planFormDto.Name,
                    Code = "PL00" + (maxValue + 1),
                    IncrementNumber = maxValue + 1,
                    PlanProducts = planPrices.Select(p => new PlanProductModel
                    {
                        Price = p.Value,
                        ProductId = p.Key
                    }).ToList()
                });
                await context.SaveChangesAsync();
                await context.Database.CommitTransactionAsync();
            }
            catch (Exception)
            {
                await context.Database.RollbackTransactionAsync();
                throw;
            }
        }
        /// <summary>
        /// Renames the plan and merges sheet prices into it. Products already linked by a valid row
        /// get the new price, and other products get new rows. Products left out of the sheet keep
        /// their rows and prices, and with no file only the name changes.
        /// </summary>
        public async Task UpdateAsync(PlanFormDto planFormDto)
        {
            try
            {
                await context.Database.BeginTransactionAsync();
                var planModel = await context.Plan.Where(p => p.IsValid && p.Id == planFormDto.Id).FirstOrDefaultAsync();
                // An unknown or soft-deleted id leaves planModel null. The assignment then throws,
                // and the catch rolls back and rethrows.
                planModel!.Name = planFormDto.Name;
                Dictionary<Guid, double> sheetPrices = new Dictionary<Guid, double>();
                List<PlanProductModel> newPlanProducts = new List<PlanProductModel>();
                if (planFormDto.File != null)
                {
                    Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                    Encoding encoding = Encoding.GetEncoding("UTF-8");
                    var config = new ExcelReaderConfiguration()
                    {
                        FallbackEncoding = encoding
                    };
                    using (var memoryStream = new MemoryStream())
                    {
                        await planFormDto.File.CopyToAsync(memoryStream);
                        using (var reader = ExcelReaderFactory.CreateReader(memoryStream, config))
                        {
                            while (reader.Read())
                            {
                                var firstCell = reader.GetValue(0).ToString().ToLower();
                                if (!Constants.ExcelStaticColumnNames.Contains(firstCell))
                                {
                                    sheetPrices.Add(Guid.Parse(reader.GetValue(0).ToString()), double.Parse(reader.GetValue(3).ToString()));
                                }
                            }
                        }
                    }
                }
                // The existing rows are loaded tracked, so setting Price on them is written by the
                // later SaveChangesAsync. Keying by ProductId throws if two valid rows in this
                // plan share a product.
                if (sheetPrices.Count > 0)
                {
                    var existingPlanProducts = await context.PlanProduct.Where(pp => pp.IsValid && pp.PlanId == planFormDto.Id).ToDictionaryAsync(pp => pp.ProductId);
                    foreach (var item in sheetPrices)
                    {
                        if (existingPlanProducts.ContainsKey(item.Key))
                        {
                            existingPlanProducts[item.Key].Price = item.Value;
                        }
                        else
                        {
                            newPlanProducts.Add(new PlanProductModel
                            {
                                ProductId = item.Key,
                                Price = item.Value,
                                PlanId = planFormDto.Id
                            });
                        }
                    }
                }

                // New rows are added as one batch; an empty list adds nothing. The changes are
                // then saved inside the transaction.
                await context.PlanProduct.AddRangeAsync(newPlanProducts);
                await context.SaveChangesAsync();
                await context.Database.CommitTransactionAsync();
            }
            catch (Exception)
            {
                await context.Database.RollbackTransactionAsync();
                throw;
            }
        }
        /// <summary>
        /// Soft-deletes the plan and its user and product links by setting IsValid to false.
        /// ExecuteUpdateAsync writes straight to the database and bypasses the change tracker. The
        /// three updates share the transaction, so either all of them land or none do.
        /// </summary>
        public async Task RemoveAsync(Guid id)
        {
            try
            {
                await context.Database.BeginTransactionAsync();
                await context.Plan.Where(p => p.Id == id && p.IsValid).ExecuteUpdateAsync(p => p.SetProperty(s => s.IsValid, _ => false));
                await context.PlanUser.Where(pu => pu.PlanId == id && pu.IsValid).ExecuteUpdateAsync(pu => pu.SetProperty(s => s.IsValid, _ => false));
                await context.PlanProduct.Where(pp => pp.PlanId == id && pp.IsValid).ExecuteUpdateAsync(pp => pp.SetProperty(s => s.IsValid, _ => false));
                await context.SaveChangesAsync();
                await context.Database.CommitTransactionAsync();
            }
            catch (Exception)
            {
                await context.Database.RollbackTransactionAsync();
                throw;
            }
        }
        /// <summary>
        /// pageNum is zero-based: page 0 skips nothing, and page 2 with size 10 skips 20 rows. When
        /// a name or code sort is chosen without isAsc, it sorts descending.
        /// </summary>
        public async Task<CommonResponseDto<List<PlanDto>>> GetAllAsync(string? search, PlanSort? planSort, bool? isAsc, int pageSize, int pageNum)
        {
            // The same predicate drives the page query and the total count, so the total matches
            // the filter and not the page size.
            Expression<Func<PlanModel, bool>> predicate = p => (p.IsValid && (string.IsNullOrEmpty(search) || p.Name.Contains(search) || p.Code.Contains(search)));
            var data = context.Plan.Where(predicate);
            if (planSort is not null)
            {
                switch (planSort.Value)
                {
                    case PlanSort.Name:
                        data = (isAsc == true) ? data.OrderBy(p => p.Name) : data.OrderByDescending(p => p.Name);
                        break;
                    case PlanSort.Code:
                        data = (isAsc == true) ? data.OrderBy(p => p.Code) : data.OrderByDescending(p => p.Code);
                        break;
                    default:
                        // Any other sort value, like no sort at all, lists the newest plans first.
                        data = data.OrderByDescending(p => p.CreateDate);
                        break;
                }
            }
            else
            {
                data = data.OrderByDescending(p => p.CreateDate);
            }
            var plansDto = await data.Skip(pageNum * pageSize).Take(pageSize).Select(p => new PlanDto
            {
                Id = p.Id,
                Name = p.Name,
                Code = p.Code,
            }).ToListAsync();
            // The count is a separate query with no ordering or paging applied.
            var totalCount = await context.Plan.Where(predicate).CountAsync();
            return new CommonResponseDto<List<PlanDto>>(plansDto, pageSize, pageNum, totalCount);
        }
        /// <summary>
        /// A missing or soft-deleted plan gives a response wrapping null rather than an exception.
        /// </summary>
        public async Task<CommonResponseDto<PlanDto>> GetAsync(Guid id)
        {
            var plan = await context.Plan.Where(p => p.Id == id && p.IsValid)
                .Select(p => new PlanDto
                {
                    Id = p.Id,
                    Name = p.Name,
                    Code = p.Code,
                }).FirstOrDefaultAsync();
            return new CommonResponseDto<PlanDto>(plan);
        }
        /// <summary>
        /// Search matches any of the user's first, middle or last name, code or email. With no sort
        /// value the query has no ordering, so row order across pages is left to the database.
        /// </summary>
        public async Task<CommonResponseDto<List<UserDto>>> GetPlanUserAsync(int pageSize, int pageNum, Guid planId, string? search, NormalUserSort? normalUserSort, bool? isAsc)
        {
            Expression<Func<PlanUserModel, bool>> predicate = pu => pu.IsValid && pu.PlanId == planId
                    && (string.IsNullOrEmpty(search)
                        || pu.User.FirstName.Contains(search)
                        || pu.User.LastName.Contains(search)
                        || pu.User.MiddleName.Contains(search)
                        || pu.User.Code.Contains(search)
                        || pu.User.Email.Contains(search)
                    );
            var users = context.PlanUser.Where(predicate);

            if (normalUserSort is not null)
            {
                users = normalUserSort switch
                {
                    NormalUserSort.UserCode => isAsc == true ? users.OrderBy(e => e.User.Code) : users.OrderByDescending(e => e.User.Code),
                    NormalUserSort.UserName => isAsc == true ? users.OrderBy(e => e.User.FirstName) : users.OrderByDescending(e => e.User.FirstName),
                    _ => users.OrderByDescending(e => e.CreateDate),
                };
            }
            // Each entry carries both the user id and the link row id, so callers can later remove
            // the link with RemoveUserPlanAsync.
            var planUsers = await users.Skip(pageNum * pageSize).Take(pageSize)
                    .Select(pu => new UserDto
                    {
                        Id = pu.UserId,
                        PlanUserId = pu.Id,
                        Code = pu.User.Code,
                        Name = pu.User.FullName,
                    }).ToListAsync();
            int totalCount = await context.PlanUser.Where(predicate).CountAsync();
            return new CommonResponseDto<List<UserDto>>(planUsers, pageSize, pageNum, totalCount);
        }
        public async Task<CommonResponseDto<List<ProductDto>>> GetPlanProductAsync(int pageSize, int pageNum, Guid planId, string? search, ProductSort? productSort, bool? isAsc, double? fromOriginalPrice, double? toOriginalPrice, double? fromPlanPrice, double? toPlanPrice, DateTime? from, DateTime? to, List<Guid> categoryIds)
        {
            // The "Original" price bounds filter on the product's catalogue price and the "Plan"
            // price bounds on the plan price (pp.Price), as the sorts below name them.
            // An empty categoryIds list means no category filter; a null list throws.
            Expression<Func<PlanProductModel, bool>> predicate = pp => pp.IsValid && pp.PlanId == planId
                    && (string.IsNullOrEmpty(search) || pp.Product.Name.Contains(search) || pp.Product.Code.Contains(search))
                    && (!categoryIds.Any() || categoryIds.Contains(pp.Product.CategoryId))
                    && (!fromOriginalPrice.HasValue || pp.Product.Price >= fromOriginalPrice)
                    && (!toOriginalPrice.HasValue || pp.Product.Price <= toOriginalPrice)
                    && (!fromPlanPrice.HasValue || pp.Price >= fromPlanPrice)
                    && (!toPlanPrice.HasValue || pp.Price <= toPlanPrice)
                    && (!from.HasValue || pp.Product.ProductExpires.Any(pe => pe.ExpireDate.Date >= from.Value.Date))
                    && (!to.HasValue || pp.Product.ProductExpires.Any(pe => pe.ExpireDate.Date <= to.Value.Date));
            // The from and to dates are tested by separate Any calls, so they may match different
            // expiries. For example, expiries on January 1 and December 1 pass a June–July range,
            // because December satisfies from and January satisfies to. With no sort value, no
            // ordering is applied.
            var planProducts = context.PlanProduct.Where(predicate);
            if (productSort is not null)
            {
                switch (productSort.Value)
                {
                    case ProductSort.Name:
                        planProducts = isAsc == true ? planProducts.OrderBy(p => p.Product.Name) : planProducts.OrderByDescending(p => p.Product.Name);
                        break;
                    case ProductSort.Code:
                        planProducts = isAsc == true ? planProducts.OrderBy(p => p.Product.Code) : planProducts.OrderByDescending(p => p.Product.Code);
                        break;
                    case ProductSort.Category:
                        planProducts = isAsc == true ? planProducts.OrderBy(p => p.Product.Category.Name) : planProducts.OrderByDescending(p => p.Product.Category.Name);
                        break;
                    case ProductSort.OriginalPrice:
                        planProducts = isAsc == true ? planProducts.OrderBy(p => p.Product.Price) : planProducts.OrderByDescending(p => p.Product.Price);
                        break;
                    case ProductSort.PlanPrice:
                        planProducts = isAsc == true ? planProducts.OrderBy(p => p.Price) : planProducts.OrderByDescending(p => p.Price);
                        break;
                    case ProductSort.Stock:
                        // The stock sort counts valid unsold items, as the Stock value below does.
                        planProducts = isAsc == true ? planProducts.OrderBy(p => p.Product.ProductExpires.SelectMany(pe => pe.Items.Where(pi => pi.IsValid && !pi.OrderId.HasValue)).Count()) : planProducts.OrderByDescending(p => p.Product.ProductExpires.SelectMany(pe => pe.Items.Where(pi => pi.IsValid && !pi.OrderId.HasValue)).Count());
                        break;
                    default:
                        planProducts = planProducts.OrderByDescending(p => p.CreateDate);
                        break;
                }
            }
            // Stock counts valid items with no OrderId across all of the product's expiries.
            // Category fields come from the product's category navigation.
            var products = await planProducts.Skip(pageNum * pageSize)
                .Take(pageSize)
                .Select(pp => new ProductDto
                {
                    Id = pp.ProductId,
                    PlanPrice = pp.Price,
                    PlanProductId = pp.Id,
                    Code = pp.Product.Code,
                    Name = pp.Product.Name,
                    Price = pp.Product.Price,
                    Stock = pp.Product.ProductExpires.SelectMany(pe => pe.Items.Where(e => e.IsValid && !e.OrderId.HasValue)).Count(),
                    Category = new CategoryDto
                    {
                        Id = pp.Product.Category.Id,
                        Code = pp.Product.Category.Code,
                        Name = pp.Product.Category.Name,
                        LogoUrl = pp.Product.Category.LogoUrl
                    }
                }).ToListAsync();
            // The total uses the full filter without paging, for the response's page metadata.
            int totalCount = await context.PlanProduct.Where(predicate).CountAsync();
            return new CommonResponseDto<List<ProductDto>>(products, pageSize, pageNum, totalCount);
        }
        /// <summary>
        /// Replaces the plan's user list with userIds. Links to users not in the list are removed,
        /// and missing users are added. With force, added users' valid links to other plans are
        /// deleted first. For example, current users {A, B} with userIds {B, C} remove A, add C and
        /// leave B untouched.
        /// </summary>
        public async Task AddPlanUsersAsync(Guid planId, List<Guid> userIds, bool force)
        {
            try
            {
                await context.Database.BeginTransactionAsync();
                var planModel = await context.Plan.Where(p => p.Id == planId && p.IsValid).AsNoTracking().Include(p => p.Users).FirstOrDefaultAsync();
                // The plan is checked before any change, so an unknown or soft-deleted plan id
                // throws NotFoundException and the catch rolls back.
                if (planModel is null) throw new NotFoundException(planLocalizer[ErrorMessages.PlanNotFound]);
                // Without force, the request is refused if any listed user is linked to another
                // plan, valid or not.
                if (!force && await context.PlanUser.Where(pu => pu.PlanId != planId && userIds.Contains(pu.UserId)).AnyAsync())
                {
                    throw new ValidException(planLocalizer[ErrorMessages.PlanUserWarning]);
                }
                // Both sequences are deferred LINQ over the untracked plan's Users. They are
                // evaluated when used: the delete and the add below each re-run the added-users
                // filter.
                var addedUserIds = userIds.Where(uId => !planModel.Users.Select(u => u.UserId).Contains(uId));
                var removedUsers = planModel.Users.Where(u => !userIds.Contains(u.UserId));
                // The loaded links are untracked, so RemoveRange attaches them as deleted. This is
                // a hard delete on save, unlike RemoveAsync's soft delete.
                context.PlanUser.RemoveRange(removedUsers);
                // Runs at once inside the transaction, before SaveChangesAsync. It removes only
                // valid links of the added users to other plans, while the force check above also
                // counts invalid ones.
                await context.PlanUser.Where(pu => pu.IsValid && pu.PlanId != planId && addedUserIds.Contains(pu.UserId)).ExecuteDeleteAsync();
                await context.PlanUser.AddRangeAsync(addedUserIds.Select(uId => new PlanUserModel
                {
                    UserId = uId,
                    PlanId = planId,
                }));
                await context.SaveChangesAsync();
                await context.Database.CommitTransactionAsync();
            }
            catch (Exception)
            {
                await context.Database.RollbackTransactionAsync();
                throw;
            }
        }
        /// <summary>
        /// Exports every matching valid plan, newest first, with no paging. Row 0 holds bold
        /// headers and each plan takes one row from row 1. The returned stream backs the FormFile,
        /// so the caller must keep it open until the file is read.
        /// </summary>
        public async Task<(IFormFile file, MemoryStream stream)> ExportToExcelAsync(string? search)
        {
            try
            {
                var plans = await context.Plan.Where(p => p.IsValid && (string.IsNullOrEmpty(search) || p.Name.Contains(search) || p.Code.Contains(search))).AsNoTracking().OrderByDescending(c => c.CreateDate).ToListAsync();
                IWorkbook workbook = new XSSFWorkbook();
                var sheet = workbook.CreateSheet("Plans");
                var headerStyle = workbook.CreateCellStyle();
                var font = workbook.CreateFont();
                font.IsBold = true;
                headerStyle.SetFont(font);
                var rowHeader = sheet.CreateRow(0);
                rowHeader.CreateCell(0).SetCellValue("Name");
                rowHeader.Cells[0].CellStyle = headerStyle;
                rowHeader.CreateCell(1).SetCellValue("Document number");
                rowHeader.Cells[1].CellStyle = headerStyle;
                int rowNumber = 1;
                foreach (var item in plans)
                {
                    var columnNumber = 0;
                    var row = sheet.CreateRow(rowNumber);
                    row.CreateCell(columnNumber).SetCellValue(item.Name);
                    columnNumber++;
                    row.CreateCell(columnNumber).SetCellValue(item.Code);
                    rowNumber++;
                }
                var workbookStream = new MemoryStream();
                // With leaveOpen false, NPOI closes workbookStream after writing. ToArray still
                // works on a closed MemoryStream, and the copy gives a fresh stream positioned at
                // 0 for the FormFile.
                workbook.Write(workbookStream, false);
                var fileStream = new MemoryStream(workbookStream.ToArray());
                string fileName = "List of plans.xlsx";
                // The form field name is null, and the length is the full byte count of the
                // written workbook.
                var formFile = new FormFile(fileStream, 0, fileStream.Length, null!, fileName)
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
        /// <summary>
        /// Sets one plan-product price directly in the database, with no transaction and no IsValid
        /// check. An unknown id updates zero rows without error.
        /// </summary>
        public async Task UpdateProductPlanPriceAsync(Guid id, double price)
        {
            await context.PlanProduct.Where(p => p.Id == id).ExecuteUpdateAsync(p => p.SetProperty(c => c.Price, _ => price));
        }
        /// <summary>
        /// Hard-deletes one plan-user link by its own id, unlike the soft delete in RemoveAsync. An
        /// unknown id deletes nothing.
        /// </summary>
        public async Task RemoveUserPlanAsync(Guid id)
        {
            await context.PlanUser.Where(pu => id == pu.Id).ExecuteDeleteAsync();
        }
        /// <summary>
        /// Hard-deletes one plan-product link by its own id. Other rows of the same plan are
        /// untouched.
        /// </summary>
        public async Task RemoveProductPlanAsync(Guid id)
        {
            await context.PlanProduct.Where(pp => id == pp.Id).ExecuteDeleteAsync();
        }
    }
}
