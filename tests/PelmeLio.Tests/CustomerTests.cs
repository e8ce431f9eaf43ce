/*
 * Tests IUserRepository for customers and companies: waiting boards, filtered and sorted lists,
 * details by id and for the signed-in caller, status changes with their mails, and Excel exports.
 * Companies are created straight through UserManager with a code of "CO" plus their name, while
 * customers come from the host's AddCustomerAsync. Status checks read the database without
 * tracking so they see what the repository saved, and mails are read back from the host with soft
 * line breaks removed.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using NPOI.XSSF.UserModel;
using ObroVo_Database.Models.Auth;
using ObroVo_Database.SQLConnection;
using ObroVo_SharedKernal.Enum;
using ObroVo_SharedKernal.Exceptions;
using PelmeLio.Users;

namespace PelmeLio.Tests;

public class CustomerTests : IDisposable
{
    private readonly TestHost host = new();
    private IUserRepository Users => host.Get<IUserRepository>();

    public void Dispose() => host.Dispose();

    private async Task<CompanyModel> AddCompanyAsync(string name, AccountStatus status = AccountStatus.Active)
    {
        // One partner with one attachment is included so the details test can read p.pdf back
        // through the nested collections.
        var company = new CompanyModel
        {
            UserName = name + "@co", Email = name + "@co", FirstName = "Owner", LastName = name, CompanyName = name,
            Code = "CO" + name, AccountStatus = status, UserType = UserType.Company,
            Partners = [new() { Name = "Partner", PartnersAttachments = [new() { FileUrl = "p.pdf" }] }]
        };
        Assert.True((await host.Get<UserManager<UserModel>>().CreateAsync(company, "Passw0rd!")).Succeeded);
        return company;
    }

    /// <summary>
    /// Assert.Single requires exactly one mail in the test; only soft line breaks are undone, not
    /// =XX hex escapes.
    /// </summary>
    private async Task<string> Mail() => Assert.Single(await host.MailsAsync()).Replace("=\r\n", "");

    /// <summary>
    /// AsNoTracking reads the stored status instead of a tracked entity that may still hold the
    /// value from before the repository's change.
    /// </summary>
    private Task<AccountStatus> Status(Guid id) => host.Get<LCDbContext>().Users.AsNoTracking().Where(u => u.Id == id).Select(u => u.AccountStatus).SingleAsync();

    [Fact]
    public async Task WaitingBoardsHoldInactiveOnly()
    {
        await AddCompanyAsync("Acme");
        await AddCompanyAsync("Bolt", AccountStatus.Inactive);
        await host.AddCustomerAsync("ann@x.t");
        await host.AddCustomerAsync("bobby@x.t", accountStatus: AccountStatus.Inactive);
        // The same instant is used as both date bounds, so the boards are filtered to today's
        // sign-ups.
        var day = DateTime.UtcNow;
        // Search "Bol" plus the waiting filter leaves only the inactive Bolt; the active Acme
        // never appears on a waiting board.
        var companies = await Users.GetCompanyWaitingBoard(10, 0, "Bol", CompanySort.OwnerName, true, day, day);
        Assert.Equal((1, "Bolt", AccountStatus.Inactive), (companies.TotalCount, companies.Data.Single().CompanyName, companies.Data.Single().AccountStatus));
        // An upper date bound of yesterday excludes everyone created today.
        Assert.Empty((await Users.GetNormalUserWaitingBoard(10, 0, null, null, null, null, day.AddDays(-1))).Data);
        // Bobby was created before day was read, yet matches a lower bound of day, so the test
        // expects that bound to compare by calendar day.
        var bobby = (await Users.GetNormalUserWaitingBoard(10, 0, null, null, null, day, null)).Data.Single();
        Assert.Equal(("bobby", AccountStatus.Inactive), (bobby.FirstName, bobby.AccountStatus));
    }

    [Fact]
    public async Task ListsFilterSortAndSearch()
    {
        await AddCompanyAsync("Bolt");
        await AddCompanyAsync("Acme");
        await AddCompanyAsync("Cork", AccountStatus.Rejected);
        await host.AddCustomerAsync("ann@x.t");
        await host.AddCustomerAsync("bobby@x.t", accountStatus: AccountStatus.DeActivated);
        // Cork is Rejected and filtered out by the Active-only status list; ascending company-name
        // sort puts Acme before Bolt.
        var companies = await Users.GetAllCompanies(10, 0, null, CompanySort.CompanyName, true, [AccountStatus.Active], null, null);
        Assert.Equal(["Acme", "Bolt"], companies.Data.Select(c => c.CompanyName));
        // An empty status list applies no status filter, so both customers count; descending
        // first-name order is bobby, ann, and page 1 of size 1 holds ann.
        var people = await Users.GetAllNormalUsers(1, 1, null, NormalUserSort.FirstName, false, [], null, null);
        Assert.Equal((2, "ann"), (people.TotalCount, people.Data.Single().FirstName));
        Assert.Equal("bobby", (await Users.GetAllNormalUsers(10, 0, "bob", null, null, [], null, null)).Data.Single().FirstName);
        var users = await Users.GetAllUsers("ann", 10, 0);
        // The expected display name has two spaces between the first and last names.
        Assert.Equal((1, "ann  Customer"), (users.TotalCount, users.Data.Single().Name));
        Assert.Equal(3, (await Users.GetAllUsers(null, 10, 0)).TotalCount);
        // With no sort direction given, the test expects bobby, the customer added later, to come
        // first.
        Assert.Equal(["bobby", "ann"], (await Users.GetAllNormalUsers(10, 0, null, NormalUserSort.Code, null, [], null, null)).Data.Select(u => u.FirstName));
    }

    [Fact]
    public async Task DetailsByIdAndForTheCaller()
    {
        var company = await AddCompanyAsync("Acme");
        // The second argument is the customer's starting balance, read back as 12.0.
        var ann = await host.AddCustomerAsync("ann@x.t", 12);
        var info = await Users.GetCompany(company.Id);
        Assert.Equal(("Acme", "Acme", "p.pdf"), (info!.CompanyName, info.LastName, info.Partners.Single().PartnersAttachmentsUrls.Single()));
        var person = (await Users.GetNormalUser(ann.Id))!;
        Assert.Equal((12.0, "ann@x.t"), (person.Balance, person.Email));
        // A company's id is not a normal user, so the customer lookup throws.
        await Assert.ThrowsAsync<NotFoundException>(() => Users.GetNormalUser(company.Id));
        host.SignIn(ann.Id, "User");
        Assert.Equal(ann.Id, (await Users.GetCureentNormalUser())!.Id);
        host.SignIn(company.Id, "User");
        // The current company's CompanyEmail comes from the email the company was created with.
        Assert.Equal("Acme@co", (await Users.GetCurrentCompany())!.CompanyEmail);
    }

    [Fact]
    public async Task ActivateMailsAndIsNotRepeated()
    {
        var ann = await host.AddCustomerAsync("ann@x.t", accountStatus: AccountStatus.Inactive);
        await Users.ActiveUser(ann.Id);
        Assert.Equal(AccountStatus.Active, await Status(ann.Id));
        Assert.Contains("Dear ann Customer (U007), your account has been activated.", await Mail());
        // Activating an already active account is refused.
        await Assert.ThrowsAsync<ValidException>(() => Users.ActiveUser(ann.Id));
    }

    [Fact]
    public async Task RejectMailsTheMessage()
    {
        var ann = await host.AddCustomerAsync("ann@x.t", accountStatus: AccountStatus.Inactive);
        await Users.RejectUser(ann.Id, "No passport");
        Assert.Equal(AccountStatus.Rejected, await Status(ann.Id));
        Assert.Contains("Reason: No passport", await Mail());
        // Rejecting an already rejected account is refused.
        await Assert.ThrowsAsync<ValidException>(() => Users.RejectUser(ann.Id, "again"));
    }

    [Fact]
    public async Task DeactivateTouchesActiveOnly()
    {
        var ann = await host.AddCustomerAsync("ann@x.t");
        var bob = await host.AddCustomerAsync("bobby@x.t", accountStatus: AccountStatus.Inactive);
        await Users.DeActiveUserAsync(ann.Id);
        await Users.DeActiveUserAsync(bob.Id);
        // Deactivating an Inactive account is a silent no-op: no exception, and the status stays
        // Inactive.
        Assert.Equal((AccountStatus.DeActivated, AccountStatus.Inactive), (await Status(ann.Id), await Status(bob.Id)));
    }

    [Fact]
    public async Task ExportsHoldTheFilteredRows()
    {
        await host.AddCustomerAsync("ann@x.t");
        await host.AddCustomerAsync("bobby@x.t", accountStatus: AccountStatus.Rejected);
        await AddCompanyAsync("Acme");
        await AddCompanyAsync("Bolt", AccountStatus.Inactive);
        // Only the Rejected customer passes the status filter, with both date bounds set to now.
        var (people, _) = await Users.ExportNormalUsersToExcelAsync(null, [AccountStatus.Rejected], DateTime.UtcNow, DateTime.UtcNow);
        var sheet = new XSSFWorkbook(people.OpenReadStream()).GetSheetAt(0);
        // The local function captures the sheet variable, so after sheet is reassigned below it
        // reads the company export instead.
        string Cell(int c) => sheet.GetRow(1).GetCell(c).StringCellValue;
        Assert.Equal((1, "U009", "bobby Customer", "Rejected"), (sheet.LastRowNum, Cell(0), Cell(1), Cell(3)));
        // Search "lt@co" matches only Bolt's email, and an empty status list keeps the inactive
        // company in.
        var (companies, _) = await Users.ExportCompaniesToExcelAsync("lt@co", [], null, null);
        sheet = new XSSFWorkbook(companies.OpenReadStream()).GetSheetAt(0);
        Assert.Equal((1, "COBolt", "Bolt@co", "Owner Bolt", "Inactive"), (sheet.LastRowNum, Cell(0), Cell(2), Cell(3), Cell(5)));
    }
}
