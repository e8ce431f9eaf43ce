/*
 * Tests ICategoryRepository on a fresh TestHost per test: adding with a logo and generated code,
 * updating, refusing removal while a company mapping exists, paging staff and website lists, and
 * the Excel export. Categories are always created through AddAsync, which looks the new id up by a
 * name search, so the names used in one test must not match each other's searches.
 */
using NPOI.XSSF.UserModel;
using ObroVo_Database.Models.Category;
using ObroVo_Database.SQLConnection;
using ObroVo_DTO.Category;
using ObroVo_SharedKernal.Exceptions;
using PelmeLio.Category;

namespace PelmeLio.Tests;

public class CategoryTests : IDisposable
{
    private readonly TestHost host = new();
    private ICategoryRepository Categories => host.Get<ICategoryRepository>();

    public void Dispose() => host.Dispose();

    private async Task<Guid> AddAsync(string name, bool isActive = true)
    {
        // A logo file is always supplied because AddAsync without one is refused.
        await Categories.AddAsync(new AddCategoryDto { Name = name, IsActive = isActive, LogoFile = TestHost.File("logo.png", [1, 2]) });
        // The name search must match only the new category; Single throws otherwise.
        return (await Categories.GetAllAsync(10, 0, name)).Data.Single().Id;
    }

    [Fact]
    public async Task AddGivesCodeAndSavesLogo()
    {
        await AddAsync("Games");
        var category = (await Categories.GetAllAsync(10, 0, "")).Data.Single();
        Assert.Equal("C001", category.Code);
        // LogoUrl is stored relative to wwwroot, where the saved file must exist.
        Assert.True(File.Exists(Path.Combine("wwwroot", category.LogoUrl!)));
    }

    [Fact]
    public async Task AddWithoutLogoIsRefused()
    {
        var error = await Assert.ThrowsAsync<ValidException>(() => Categories.AddAsync(new AddCategoryDto { Name = "Games" }));
        Assert.Equal("A file is required", error.Message);
    }

    [Fact]
    public async Task UpdateChangesNameAndLogo()
    {
        var id = await AddAsync("Games");
        var oldLogo = (await Categories.GetAsync(id)).Data.LogoUrl;
        await Categories.UpdateAsync(new UpdateCategoryDto { Id = id, Name = "Gift cards", Order = 4, LogoFile = TestHost.File("new.png", [3]) });
        var category = (await Categories.GetAsync(id)).Data;
        // The update DTO does not set IsActive, and the category reads back as inactive after the
        // update.
        Assert.Equal(("Gift cards", 4, false), (category.Name, category.Order, category.IsActive));
        Assert.NotEqual(oldLogo, category.LogoUrl);
    }

    [Fact]
    public async Task RemoveIsRefusedWhileACompanyIsMapped()
    {
        var free = await AddAsync("Games");
        var mapped = await AddAsync("Gifts");
        var context = host.Get<LCDbContext>();
        // The mapping row points at a random company id; the row alone is enough to block removal.
        context.CompanyCategoryMapping.Add(new CompanyCategoryMappingModel { CategoryId = mapped, CompanyId = Guid.NewGuid() });
        await context.SaveChangesAsync();

        await Categories.RemoveAsync(free);
        // Removal of a mapped category throws NotFoundException, and a removed category is no
        // longer found either.
        await Assert.ThrowsAsync<NotFoundException>(() => Categories.RemoveAsync(mapped));
        await Assert.ThrowsAsync<NotFoundException>(() => Categories.GetAsync(free));
        Assert.Equal(mapped, (await Categories.GetAllAsync(10, 0, "")).Data.Single().Id);
    }

    [Fact]
    public async Task WebsiteListShowsActiveOnlyAndPagesCount()
    {
        await AddAsync("Games");
        await AddAsync("Hidden", isActive: false);
        await AddAsync("Music");

        // Page size 2, page 1 (zero-based) holds only the third category, C003; the total of 3
        // includes the inactive one.
        var staff = await Categories.GetAllAsync(2, 1, "");
        Assert.Equal((3, "C003"), (staff.TotalCount, staff.Data.Single().Code));
        var website = await Categories.GetAllForWebsiteAsync(10, 0, "");
        Assert.Equal(["Games", "Music"], website.Data.Select(c => c.Name));
        Assert.Equal(2, website.TotalCount);
    }

    [Fact]
    public async Task ExportHoldsTheSearchedRows()
    {
        await AddAsync("Games");
        await AddAsync("Music", isActive: false);
        // Search "Mus" matches Music only, which the export includes despite being inactive; row 0
        // is the header, so LastRowNum 1 means one data row, and "No" shows IsActive false.
        var (file, stream) = await Categories.ExportToExcelAsync("Mus");
        var sheet = new XSSFWorkbook(file.OpenReadStream()).GetSheetAt(0);
        Assert.Equal(1, sheet.LastRowNum);
        Assert.Equal(["C002", "Music", "No"], sheet.GetRow(1).Cells.Select(c => c.StringCellValue));
    }
}
