/*
 * Tests the product repository through a TestHost, mostly by way of spreadsheets. Items come in
 * from XLSX sheets built by appending rows to the repository's own item guide export. Plan prices
 * come in through the plan guide export, edited in place. Exports are read back as rows of cell
 * text. SellAsync marks an item sold by attaching a new order to it in the context, and the stock,
 * detail and export tests depend on that. The caller set through host.SignIn decides plan pricing
 * and favourites, and is recorded as the modifier of a batch.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using ObroVo_Database.Models.Category;
using ObroVo_Database.Models.Order;
using ObroVo_Database.SQLConnection;
using ObroVo_DTO.Plan;
using ObroVo_DTO.Product;
using ObroVo_SharedKernal.Enum;
using ObroVo_SharedKernal.Exceptions;
using PelmeLio.Plan;
using PelmeLio.Product;

namespace PelmeLio.Tests;

public class ProductTests : IDisposable
{
    /// <summary>
    /// Expiry date for items added without a date of their own; batch dates and the expiry filters
    /// are compared against it.
    /// </summary>
    private static readonly DateTime Later = new(2030, 1, 5);
    private readonly TestHost host = new();
    private IProductRepository Products => host.Get<IProductRepository>();
    private IPlanRepo Plans => host.Get<IPlanRepo>();

    public void Dispose() => host.Dispose();

    /// <summary>
    /// Each call creates a fresh category named after the product, then adds the product through
    /// the repository. Single requires the name search, run right after the add, to match exactly
    /// one product at that moment.
    /// </summary>
    private async Task<Guid> AddAsync(string name, double price, params string[] itemCodes)
    {
        var context = host.Get<LCDbContext>();
        var category = new CategoryModel { Name = "Cat " + name, Code = "C0" + name };
        context.Category.Add(category);
        await context.SaveChangesAsync();
        await Products.AddAsync(new AddProductDto { Name = name, Price = price, CategoryId = category.Id });
        var id = (await Products.GetAllAsync(name, [], 10, 0, null, null, null, null, null, null)).Data.Single().Id;
        if (itemCodes.Length > 0)
            await Products.AddProductItemsByProductIdAsync(ItemSheet(itemCodes.Select(c => new[] { c }).ToArray()), id, Later);
        return id;
    }

    /// <summary>
    /// Opens the first sheet, lets the caller change it and returns the rewritten bytes as a new
    /// form file instead of altering the one passed in.
    /// </summary>
    private static IFormFile Edit(IFormFile file, Action<ISheet> change)
    {
        var workbook = new XSSFWorkbook(file.OpenReadStream());
        change(workbook.GetSheetAt(0));
        var stream = new MemoryStream();
        workbook.Write(stream, false);
        return TestHost.File("sheet.xlsx", stream.ToArray());
    }

    /// <summary>
    /// Starts from the item guide, whose only row is the header (code, serial number, expiry), and
    /// appends each row after the current last row in that column order.
    /// </summary>
    private IFormFile ItemSheet(params string?[][] rows) => Edit(Products.ExportProductGuideImportExcelFileAsync().file, sheet =>
    {
        foreach (var values in rows)
        {
            var row = sheet.CreateRow(sheet.LastRowNum + 1);
            for (var c = 0; c < values.Length; c++) row.CreateCell(c).SetCellValue(values[c]);
        }
    });

    private static List<string[]> Rows(IFormFile file)
    {
        var sheet = new XSSFWorkbook(file.OpenReadStream()).GetSheetAt(0);
        // Turns rows 0 to LastRowNum inclusive into arrays of cell display text, so a numeric cell
        // such as 7 reads as "7". GetRow returns null for a missing row, so the sheets read here
        // must have no gaps.
        return Enumerable.Range(0, sheet.LastRowNum + 1).Select(r => sheet.GetRow(r).Cells.Select(c => c.ToString()!).ToArray()).ToList();
    }

    private async Task<string> SellAsync(string itemCode)
    {
        var user = await host.AddCustomerAsync(itemCode + "@shop.test");
        var context = host.Get<LCDbContext>();
        // Attaching the order to the item is what counts the item as sold in the tests below.
        var order = new OrderModel { UserId = user.Id, Code = "O" + itemCode, Password = "secret" };
        (await context.ProductItem.SingleAsync(pi => pi.Code == itemCode)).Order = order;
        await context.SaveChangesAsync();
        return order.Code;
    }

    /// <summary>
    /// Reading Result inside ContinueWith wraps a failure in an AggregateException, so the tests
    /// that expect NotFoundException call Products.GetAsync directly.
    /// </summary>
    private Task<ProductDetailsDto> GetAsync(Guid id) => Products.GetAsync(id).ContinueWith(t => t.Result.Data);

    [Fact]
    public async Task AddGivesCodeAndSavesPhoto()
    {
        var first = await AddAsync("Steam", 10);
        await Products.AddAsync(new AddProductDto { Name = "Xbox", Price = 20, Order = 3, CategoryId = (await GetAsync(first)).Category.Id, PhotoFile = TestHost.File("x.png", [1]) });
        var added = (await Products.GetAllAsync("Xbox", [], 10, 0, null, null, null, null, null, null)).Data.Single();
        // Steam was added first, so Xbox takes the second code P002, and it shares Steam's
        // category.
        Assert.Equal(("P002", 20d, 3, "Cat Steam"), (added.Code, added.Price, added.Order, added.Category.Name));
        // The stored photo path is relative to a wwwroot folder under the working directory.
        Assert.True(File.Exists(Path.Combine("wwwroot", added.PhotoUrl!)));
    }

    [Fact]
    public async Task UpdateChangesFieldsAndReplacesPhoto()
    {
        var id = await AddAsync("Steam", 10);
        var category = (await GetAsync(id)).Category.Id;
        await Products.UpdateAsync(new UpdateProductDto { Id = id, Name = "Steam 10", Price = 12, Order = 2, CategoryId = category, PhotoFile = TestHost.File("a.png", [1]) });
        var oldPhoto = (await GetAsync(id)).PhotoUrl;
        // A second photo upload replaces the first, and the stored URL must change.
        await Products.UpdateAsync(new UpdateProductDto { Id = id, Name = "Steam 10", Price = 12, Order = 2, CategoryId = category, PhotoFile = TestHost.File("b.png", [2]) });
        var product = await GetAsync(id);
        Assert.Equal(("Steam 10", 12d, 2), (product.Name, product.Price, product.Order));
        Assert.NotEqual(oldPhoto, product.PhotoUrl);
        // Updating an Id that does not exist throws NotFoundException.
        await Assert.ThrowsAsync<NotFoundException>(() => Products.UpdateAsync(new UpdateProductDto { Id = Guid.NewGuid(), Name = "X" }));
    }

    [Fact]
    public async Task RemoveIsRefusedWhileUnsoldItemsRemainUnlessForced()
    {
        var stocked = await AddAsync("Steam", 10, "A1");
        var empty = await AddAsync("Xbox", 20);
        // The plan is created after both products, so it links both, and the removals must take
        // those links with them for the final count of zero.
        await Plans.AddAsync(new PlanFormDto { Name = "Gold" });
        var planId = (await Plans.GetAllAsync(null, null, null, 10, 0)).Data.Single().Id;

        // Unsold items block removal without force, while the product with no items is removed
        // without it.
        var error = await Assert.ThrowsAsync<ValidException>(() => Products.RemoveAsync(stocked, false));
        Assert.Equal("The product still has unsold items", error.Message);
        await Products.RemoveAsync(empty, false);
        await Products.RemoveAsync(stocked, true);
        await Assert.ThrowsAsync<NotFoundException>(() => Products.GetAsync(stocked));
        Assert.Equal(0, (await Plans.GetPlanProductAsync(10, 0, planId, null, null, null, null, null, null, null, null, null, [])).TotalCount);
    }

    [Fact]
    public async Task ImportFilesItemsUnderTheirExpiryBatchesAndRefusesRepeatedCodes()
    {
        var id = await AddAsync("Steam", 10);
        // Each row carries its own expiry. A1 and A2 share Later and join one batch, and A3 forms
        // a second batch. A4, given no date in its row, is then filed under Later, which makes
        // three items in the first batch.
        await Products.AddProductItemsAsync(ItemSheet(["A1", "S1", "2030-01-05"], ["A2", null, "2030-01-05"], ["A3", "S3", "2031-02-01"]), id);
        await Products.AddProductItemsByProductIdAsync(ItemSheet(["A4"]), id, Later);

        var product = await GetAsync(id);
        Assert.Equal([(Later, 3), (new DateTime(2031, 2, 1), 1)], product.ProductExpires.Select(pe => (pe.ExpireDate, pe.Items.Count)));
        Assert.Equal("S1", product.ProductExpires[0].Items.Single(i => i.Code == "A1").SerialNumber);
        await Assert.ThrowsAsync<ValidException>(() => Products.AddProductItemsByProductIdAsync(ItemSheet(["A1"]), id, Later));
        // A code already stored, or one repeated within a single sheet, rejects the whole sheet;
        // stock stays at 4, so not even one B1 was added.
        await Assert.ThrowsAsync<ValidException>(() => Products.AddProductItemsByProductIdAsync(ItemSheet(["B1"], ["B1"]), id, Later));
        Assert.Equal(4, (await GetAsync(id)).Stock);
    }

    [Fact]
    public async Task StaffListFiltersSortsByStockAndPages()
    {
        await AddAsync("Steam 10", 10, "A1");
        var xbox = await AddAsync("Xbox", 20, "B1", "B2");
        await AddAsync("Steam 50", 50, "C1", "C2", "C3");

        // Stock is 1 for Steam 10, 2 for Xbox and 3 for Steam 50. The 15 in that position excludes
        // Steam 10, priced at 10, leaving two products. With false, the stock sort runs descending
        // (Steam 50, then Xbox), and page size 1 at page index 1 yields Xbox.
        var page = await Products.GetAllAsync(null, [], 1, 1, 15, null, null, null, ProductSort.Stock, false);
        Assert.Equal((2, "Xbox", 2), (page.TotalCount, page.Data.Single().Name, page.Data.Single().Stock));
        var category = (await GetAsync(xbox)).Category.Id;
        Assert.Equal(xbox, (await Products.GetAllAsync(null, [category], 10, 0, null, null, null, null, null, null)).Data.Single().Id);
        // A date bound one day past Later leaves nothing, because every item here expires on
        // Later.
        Assert.Empty((await Products.GetAllAsync(null, [], 10, 0, null, null, Later.AddDays(1), null, null, null)).Data);
    }

    [Fact]
    public async Task WebsiteListShowsThePlanPriceAndFiltersOnExpiry()
    {
        await AddAsync("Steam", 10, "A1");
        var xbox = await AddAsync("Xbox", 20);
        await Products.AddProductItemsByProductIdAsync(ItemSheet(["B1"]), xbox, new DateTime(2031, 6, 1));
        // The guide filtered to Steam has one data row; setting column 3 of row 1 to 7 gives Steam
        // a plan price of 7.
        await Plans.AddAsync(new PlanFormDto { Name = "Gold", File = Edit((await Products.ExportProductPlanGuideImportExcelFileAsync("Steam", [], null, null, null, null)).file, s => s.GetRow(1).GetCell(3).SetCellValue(7)) });
        var customer = await host.AddCustomerAsync("buyer@shop.test");
        await Plans.AddPlanUsersAsync((await Plans.GetAllAsync(null, null, null, 10, 0)).Data.Single().Id, [customer.Id], false);
        // Once the customer is in Gold and signed in, the website list shows Steam at its plan
        // price, while Xbox shows its catalogue 20.
        host.SignIn(customer.Id, "User");

        var all = await Products.GetAllForWebsiteAsync(null, [], 10, 0, null, null, ProductSort.Name, true, null, null, null, null);
        Assert.Equal([("Steam", 7d), ("Xbox", 20d)], all.Data.Select(p => (p.Name, p.Price)));
        // As in the plan list, a null direction sorts names descending.
        Assert.Equal(["Xbox", "Steam"], (await Products.GetAllForWebsiteAsync(null, [], 10, 0, null, null, ProductSort.Name, null, null, null, null, null)).Data.Select(p => p.Name));
        // The date filter keeps only Xbox, whose item expires later than Steam's.
        var late = await Products.GetAllForWebsiteAsync(null, [], 10, 0, null, null, null, null, null, null, new DateTime(2031, 1, 1), null);
        Assert.Equal((1, xbox), (late.TotalCount, late.Data.Single().Id));
    }

    [Fact]
    public async Task DetailsCountUnsoldStockAndListBatchesEarliestFirst()
    {
        var id = await AddAsync("Steam", 10, "A1", "A2");
        // A3's batch expires a year before Later, so it is listed first; A1 is sold, which leaves
        // a stock of 2 and only A2 in the Later batch.
        await Products.AddProductItemsByProductIdAsync(ItemSheet(["A3"]), id, Later.AddYears(-1));
        await SellAsync("A1");

        var product = await GetAsync(id);
        Assert.Equal(("Steam", 2), (product.Name, product.Stock));
        Assert.Equal([["A3"], ["A2"]], product.ProductExpires.Select(pe => pe.Items.Select(i => i.Code)));
    }

    [Fact]
    public async Task FavouritesAreKeptOncePerCaller()
    {
        var steam = await AddAsync("Steam", 10, "A1");
        await AddAsync("Xbox", 20, "B1");
        var customer = await host.AddCustomerAsync("fan@shop.test");
        host.SignIn(customer.Id, "User");
        await Products.AddToFavoriteAsync(steam);
        // The repeated add stores no second favourite row.
        await Products.AddToFavoriteAsync(steam);

        // true in this position limits the list to the caller's favourites.
        var favourites = await Products.GetAllForWebsiteAsync(null, [], 10, 0, true, null, null, null, null, null, null, null);
        Assert.Equal((1, steam, true), (favourites.TotalCount, favourites.Data.Single().Id, favourites.Data.Single().IsFavorite));
        Assert.Equal(1, await host.Get<LCDbContext>().ProductFavorite.CountAsync());
        await Products.RemoveFromFavoriteAsync(steam);
        Assert.Empty((await Products.GetAllForWebsiteAsync(null, [], 10, 0, true, null, null, null, null, null, null, null)).Data);
    }

    [Fact]
    public void ItemGuideIsTheHeaderRowOnly()
    {
        Assert.Equal([["Code", "Serial number", "Expire date"]], Rows(Products.ExportProductGuideImportExcelFileAsync().file));
    }

    [Fact]
    public async Task PlanGuideSheetReadsBackIntoAPlan()
    {
        var steam = await AddAsync("Steam", 10);
        var xbox = await AddAsync("Xbox", 20);
        var (guide, _) = await Products.ExportProductPlanGuideImportExcelFileAsync(null, [], null, null, null, null);
        await Plans.AddAsync(new PlanFormDto { Name = "Gold", File = Edit(guide, s =>
        {
            // Rows are matched by the name in column 2 rather than by position, and the price goes
            // into column 3.
            for (var r = 1; r <= 2; r++) s.GetRow(r).GetCell(3).SetCellValue(s.GetRow(r).GetCell(2).StringCellValue == "Steam" ? 15 : 7);
        }) });
        var planId = (await Plans.GetAllAsync(null, null, null, 10, 0)).Data.Single().Id;

        var prices = (await Plans.GetPlanProductAsync(10, 0, planId, null, ProductSort.Name, true, null, null, null, null, null, null, [])).Data;
        // Sorted by name ascending, each link pairs the catalogue price with the plan price taken
        // from the sheet.
        Assert.Equal([(steam, 10d, 15d), (xbox, 20d, 7d)], prices.Select(p => (p.Id, p.Price, p.PlanPrice)));
        var (file, _) = await Products.ExportProductPlanFileByPlanIdAsync(planId, "Xbox", [], null, null, null, null, null, null);
        // The plan export keeps the guide's four columns, with the plan price 7 in the Price
        // column.
        Assert.Equal([["Id", "Code", "Name", "Price"], [xbox.ToString(), "P002", "Xbox", "7"]], Rows(file));
    }

    [Fact]
    public async Task ItemExportsHoldUnsoldOrAllItemsWithOrderCodes()
    {
        var id = await AddAsync("Steam", 10, "A1", "A2");
        var orderCode = await SellAsync("A1");

        // The unsold export omits the sold A1, and the blank serial number reads as an empty cell.
        Assert.Equal([["Code", "Serial number", "Expire date"], ["A2", "", "2030-01-05"]], Rows((await Products.ExportProductItemAsync(id)).file));
        var all = Rows((await Products.ExportAllProductItemAsync(id)).file);
        // The full export adds the order code as a fourth cell for sold items and holds the header
        // plus both items.
        Assert.Equal(["A1", "", "2030-01-05", orderCode], all.Single(r => r[0] == "A1"));
        Assert.Equal(3, all.Count);
    }

    [Fact]
    public async Task ExpiryBatchDateChangesAndBatchRemovalTakesItsUnsoldItems()
    {
        var id = await AddAsync("Steam", 10, "A1", "A2");
        var staff = Guid.NewGuid();
        // Signing in as an Employee makes the batch change record this Id as its modifier.
        host.SignIn(staff, "Employee");
        var batch = (await GetAsync(id)).ProductExpires.Single().Id;

        await Products.UpdateProductExpireDateAsync(batch, new DateTime(2032, 3, 3));
        Assert.Equal(new DateTime(2032, 3, 3), (await GetAsync(id)).ProductExpires.Single().ExpireDate);
        Assert.Equal(staff, (await host.Get<LCDbContext>().ProductExpire.AsNoTracking().SingleAsync()).ModifierId);
        // Removing the batch takes its unsold items with it, so the stock and the batch count both
        // fall to zero.
        await Products.RemoveProductExpireDateAsync(batch);
        var product = await GetAsync(id);
        Assert.Equal((0, 0), (product.Stock, product.ProductExpires.Count));
    }
}
