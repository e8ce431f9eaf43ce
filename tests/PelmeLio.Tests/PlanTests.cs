/*
 * Exercises the plan repository resolved from a TestHost. Each test seeds products straight
 * through LCDbContext and creates plans through IPlanRepo, optionally passing an XLSX price sheet
 * built in memory with NPOI. It then reads back plan codes, names, per-product plan prices and
 * plan users. The helpers build on one another: PlanAsync recovers the new plan's Id by a name
 * search, LinksAsync fetches the plan's product links with optional sort and price floors, and
 * PricesAsync folds those links into a name-to-plan-price map.
 */
using Microsoft.AspNetCore.Http;
using NPOI.XSSF.UserModel;
using ObroVo_Database.Models.Category;
using ObroVo_Database.Models.Product;
using ObroVo_Database.SQLConnection;
using ObroVo_DTO.Plan;
using ObroVo_DTO.Product;
using ObroVo_SharedKernal.Enum;
using ObroVo_SharedKernal.Exceptions;
using PelmeLio.Order;
using PelmeLio.Plan;

namespace PelmeLio.Tests;

public class PlanTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so each test gets its own host, which
    /// Dispose releases afterwards.
    /// </summary>
    private readonly TestHost host = new();
    /// <summary>
    /// Resolved through host.Get on every access rather than cached in a field.
    /// </summary>
    private IPlanRepo Plans => host.Get<IPlanRepo>();

    public void Dispose() => host.Dispose();

    /// <summary>
    /// Inserts the product and a category of its own straight into the context, bypassing the
    /// product repository, and returns the Id read after the save.
    /// </summary>
    private async Task<Guid> ProductAsync(string name, double price)
    {
        var context = host.Get<LCDbContext>();
        var product = new ProductModel { Name = name, Code = "P" + name, Price = price, Category = new CategoryModel { Name = name, Code = "C" + name } };
        context.Product.Add(product);
        await context.SaveChangesAsync();
        return product.Id;
    }

    // A price sheet: header row, then product Id in column 0 and price in column 3.
    private static IFormFile Sheet(params (Guid id, double price)[] rows)
    {
        var wb = new XSSFWorkbook();
        var sheet = wb.CreateSheet();
        var header = sheet.CreateRow(0);
        // Index() pairs each header title with its column number, so the titles fill columns 0 to
        // 3; data rows below fill only columns 0 and 3.
        foreach (var (c, name) in new[] { "Id", "Code", "Name", "Price" }.Index()) header.CreateCell(c).SetCellValue(name);
        for (var r = 0; r < rows.Length; r++)
        {
            // r + 1 keeps row 0 for the header, so the first pair lands on row 1.
            var row = sheet.CreateRow(r + 1);
            row.CreateCell(0).SetCellValue(rows[r].id.ToString());
            row.CreateCell(3).SetCellValue(rows[r].price);
        }
        var stream = new MemoryStream();
        // false leaves the MemoryStream open, so ToArray can still read the written bytes.
        wb.Write(stream, false);
        return TestHost.File("prices.xlsx", stream.ToArray());
    }

    /// <summary>
    /// Adds the plan, then finds it with a name search over the first page of 10. Single throws
    /// unless exactly one plan matches, so within one test a new name must not be found by the
    /// search for another.
    /// </summary>
    private async Task<Guid> PlanAsync(string name, IFormFile? file = null)
    {
        await Plans.AddAsync(new PlanFormDto { Name = name, File = file });
        return (await Plans.GetAllAsync(name, null, null, 10, 0)).Data.Single().Id;
    }

    /// <summary>
    /// Reads the first 10 links of a plan, passing the helper's sort and its original-price and
    /// plan-price floors in their positions, false as the direction flag and an empty list as the
    /// last argument.
    /// </summary>
    private async Task<List<ProductDto>> LinksAsync(Guid planId, ProductSort? sort = null, double? fromOriginal = null, double? fromPlan = null) =>
        (await Plans.GetPlanProductAsync(10, 0, planId, null, sort, false, fromOriginal, null, fromPlan, null, null, null, [])).Data;

    /// <summary>
    /// ToDictionary would throw on a repeated product name; the products within each test here have
    /// distinct names.
    /// </summary>
    private async Task<Dictionary<string, double>> PricesAsync(Guid planId) =>
        (await LinksAsync(planId)).ToDictionary(p => p.Name, p => p.PlanPrice);

    /// <summary>
    /// Only TotalCount is used, so the result does not depend on the 10-row page size.
    /// </summary>
    private async Task<int> UserCountAsync(Guid planId) => (await Plans.GetPlanUserAsync(10, 0, planId, null, null, null)).TotalCount;

    [Fact]
    public async Task AddCoversTheCatalogueWithSheetPrices()
    {
        var a = await ProductAsync("A", 10);
        await ProductAsync("B", 20);
        // The sheet names only A, yet B still ends up in the plan at its catalogue price, so the
        // sheet sets prices rather than choosing which products join.
        var id = await PlanAsync("Gold", Sheet((a, 8)));
        // The first plan in a fresh host gets PL001; the list test expects PL002 for the second
        // plan created.
        Assert.Equal("PL001", (await Plans.GetAsync(id)).Data.Code);
        Assert.Equal(new Dictionary<string, double> { ["A"] = 8, ["B"] = 20 }, await PricesAsync(id));
    }

    [Fact]
    public async Task UpdateRenamesAndChangesSheetPrices()
    {
        var a = await ProductAsync("A", 10);
        var id = await PlanAsync("Gold");
        // B is created after the plan already exists, and the update still ends with a plan price
        // of 15 for it.
        var b = await ProductAsync("B", 20);
        await Plans.UpdateAsync(new PlanFormDto { Id = id, Name = "Silver", File = Sheet((a, 7), (b, 15)) });
        Assert.Equal("Silver", (await Plans.GetAsync(id)).Data.Name);
        Assert.Equal(new Dictionary<string, double> { ["A"] = 7, ["B"] = 15 }, await PricesAsync(id));
    }

    [Fact]
    public async Task RemoveHidesThePlan()
    {
        var id = await PlanAsync("Gold");
        await Plans.RemoveAsync(id);
        // A removed plan yields null Data from GetAsync rather than an exception, and no longer
        // counts in the list.
        Assert.Null((await Plans.GetAsync(id)).Data);
        Assert.Equal(0, (await Plans.GetAllAsync(null, null, null, 10, 0)).TotalCount);
    }

    [Fact]
    public async Task RemovedPlanNoLongerPricesOrTakesUsers()
    {
        var a = await ProductAsync("A", 10);
        var id = await PlanAsync("Bronze", Sheet((a, 15)));
        var ann = await host.AddCustomerAsync("ann@example.test", 100);
        await Plans.AddPlanUsersAsync(id, [ann.Id], false);
        await Plans.RemoveAsync(id);
        host.SignIn(ann.Id, "User");
        // Ann places the order while signed in, so the order repository looks up her plan. The
        // removed plan refuses the order with a ValidException, while assigning users to it throws
        // NotFoundException even when forced.
        var refused = await Assert.ThrowsAsync<ValidException>(() => host.Get<IOrderRepository>().AddAsync([new() { ProductId = a, Quantity = 1 }]));
        var missing = await Assert.ThrowsAsync<NotFoundException>(() => Plans.AddPlanUsersAsync(id, [ann.Id], true));
        Assert.Equal(("This plan no longer exists", "Plan not found"), (refused.Message, missing.Message));
    }

    [Fact]
    public async Task ListSearchesSortsAndPages()
    {
        await PlanAsync("Gold");
        await PlanAsync("Bronze");
        await PlanAsync("Silver");
        // Sorted by name ascending, the plans run Bronze, Gold, Silver. With a page size of 2,
        // page index 1 skips two plans and leaves only Silver, while TotalCount still counts all
        // three.
        var page = await Plans.GetAllAsync(null, PlanSort.Name, true, 2, 1);
        Assert.Equal((3, "Silver"), (page.TotalCount, page.Data.Single().Name));
        // The fragment ron finds Bronze, the second plan created.
        Assert.Equal("PL002", (await Plans.GetAllAsync("ron", null, null, 10, 0)).Data.Single().Code);
    }

    [Fact]
    public async Task SortWithoutDirectionRunsDescending()
    {
        await PlanAsync("Gold");
        await PlanAsync("Bronze");
        // With the direction left null, the name sort runs descending, so Gold comes before
        // Bronze.
        Assert.Equal(["Gold", "Bronze"], (await Plans.GetAllAsync(null, PlanSort.Name, null, 10, 0)).Data.Select(p => p.Name));
    }

    [Fact]
    public async Task PlanProductsFilterOnOriginalAndPlanPrice()
    {
        var a = await ProductAsync("A", 10);
        await ProductAsync("B", 20);
        var id = await PlanAsync("Gold", Sheet((a, 30)));
        // A's plan price is 30 but its original price is 10, so an original-price floor of 15
        // keeps only B. A plan-price floor of 25 keeps only A, because B's plan price stays at its
        // catalogue 20.
        Assert.Equal("B", (await LinksAsync(id, fromOriginal: 15)).Single().Name);
        Assert.Equal("A", (await LinksAsync(id, ProductSort.PlanPrice, fromPlan: 25)).Single().Name);
    }

    [Fact]
    public async Task AssignNeedsForceToMoveUsersFromAnotherPlan()
    {
        var gold = await PlanAsync("Gold");
        var silver = await PlanAsync("Silver");
        var ann = await host.AddCustomerAsync("ann@example.test");
        var bob = await host.AddCustomerAsync("bob@example.test");
        await Plans.AddPlanUsersAsync(silver, [ann.Id], false);
        // Without force, one user who already belongs to a plan fails the whole call: bob is not
        // added either, and ann stays in Silver.
        var error = await Assert.ThrowsAsync<ValidException>(() => Plans.AddPlanUsersAsync(gold, [ann.Id, bob.Id], false));
        Assert.Equal(("Some users already belong to a plan", 1, 0), (error.Message, await UserCountAsync(silver), await UserCountAsync(gold)));
        // With force, ann moves out of Silver instead of ending up in both plans.
        await Plans.AddPlanUsersAsync(gold, [ann.Id, bob.Id], true);
        Assert.Equal(0, await UserCountAsync(silver));
        var users = await Plans.GetPlanUserAsync(10, 0, gold, "bob", NormalUserSort.UserName, true);
        Assert.Equal((bob.Id, "bob Customer", 1), (users.Data.Single().Id, users.Data.Single().Name, users.TotalCount));
    }

    [Fact]
    public async Task ChangeOnePlanPrice()
    {
        await ProductAsync("A", 10);
        var id = await PlanAsync("Gold");
        // A link is addressed by its own PlanProductId, not by the product Id.
        await Plans.UpdateProductPlanPriceAsync((await LinksAsync(id)).Single().PlanProductId, 6);
        Assert.Equal(6, (await PricesAsync(id))["A"]);
    }

    [Fact]
    public async Task UnlinkUserAndProduct()
    {
        await ProductAsync("A", 10);
        var id = await PlanAsync("Gold");
        await Plans.AddPlanUsersAsync(id, [(await host.AddCustomerAsync("ann@example.test")).Id], false);
        // Users are likewise unlinked by the PlanUserId taken from the user listing.
        await Plans.RemoveUserPlanAsync((await Plans.GetPlanUserAsync(10, 0, id, null, null, null)).Data.Single().PlanUserId);
        await Plans.RemoveProductPlanAsync((await LinksAsync(id)).Single().PlanProductId);
        Assert.Equal(0, await UserCountAsync(id));
        // Listing does not restore the removed link from the catalogue.
        Assert.Empty(await PricesAsync(id));
    }

    [Fact]
    public async Task ExportHoldsTheSearchedPlans()
    {
        await PlanAsync("Gold");
        await PlanAsync("Silver");
        var (file, _) = await Plans.ExportToExcelAsync("Sil");
        var sheet = new XSSFWorkbook(file.OpenReadStream()).GetSheetAt(0);
        // The search Sil keeps only Silver, and LastRowNum is zero-based, so 1 means a header row
        // plus one data row.
        Assert.Equal(1, sheet.LastRowNum);
        // Each data row holds the name, then the code.
        Assert.Equal(["Silver", "PL002"], sheet.GetRow(1).Cells.Select(c => c.StringCellValue));
    }
}
