/*
 * Runs the permission repository's role and employee operations, dashboard sign-in, the settings
 * statistics and the key-code counter against a fresh TestHost per test, asserting on the results
 * each call returns. xUnit builds a new class instance for each test, so every test gets its own
 * SQLite database, and Dispose deletes it afterwards. RoleAsync and EmployeeAsync create records
 * through the repository and read their ids back by name filter. Later calls depend on those ids.
 * Tests that read "the current user" call host.SignIn first.
 */
using Microsoft.Extensions.Configuration;
using NPOI.XSSF.UserModel;
using ObroVo_Database.Models.Category;
using ObroVo_Database.Models.Order;
using ObroVo_Database.Models.Product;
using ObroVo_Database.Models.Wallet;
using ObroVo_Database.SQLConnection;
using ObroVo_DTO.Employee;
using ObroVo_DTO.Permission;
using ObroVo_SharedKernal.Enum;
using ObroVo_SharedKernal.Exceptions;
using PelmeLio.Permission;
using PelmeLio.Settings;
using PelmeLio.Util.KeyCodeUtil;
using ReCaptcha;

namespace PelmeLio.Tests;

public class StaffTests : IDisposable
{
    /// <summary>
    /// Per-instance host, so no data leaks between tests.
    /// </summary>
    private readonly TestHost host = new();
    /// <summary>
    /// Resolved from the host's single scope, so scoped services are the same instance on every
    /// access within a test.
    /// </summary>
    private IPermissionRepo Staff => host.Get<IPermissionRepo>();

    public void Dispose() => host.Dispose();

    private async Task<Guid> RoleAsync(string name)
    {
        // The role is looked up again by name because the add call returns no id here. Single
        // throws if the filter matches zero or several roles, so role names used in one test must
        // not match each other's filter.
        await Staff.AddAsync(new RoleFormDto { Name = name, HasPlan = true });
        return (await Staff.GetAllAsync(name)).Data.Single().Id;
    }

    private async Task<Guid> EmployeeAsync(string first, Guid roleId)
    {
        await Staff.AddEmployeeAsync(new EmployeeFormDto
        {
            Email = $" {first}@Example.test ", Password = "Passw0rd!", FirstName = first, LastName = "Staff", RoleIds = [roleId]
        });
        // Searches by first name on page size 10, offset 0. Single requires the first name to be
        // unique in the test.
        return (await Staff.GetAllEmployeeAsync(10, 0, null, null, first, null, [])).Data.Single().Id;
    }

    [Fact]
    public async Task RolesAreAddedUpdatedAndRemoved()
    {
        var id = await RoleAsync("Sales");
        await Staff.UpdateAsync(new RoleFormDto { Name = "Orders", HasOrder = true }, id);
        var role = (await Staff.GetAsync(id)).Data;
        // The update omits HasPlan and the result has it false, so updating overwrites every flag
        // rather than merging.
        Assert.Equal(("Orders", true, false), (role.Name, role.HasOrder, role.HasPlan));
        var error = await Assert.ThrowsAsync<NotFoundException>(() => Staff.UpdateAsync(new RoleFormDto { Name = "X" }, Guid.NewGuid()));
        Assert.Equal("Role not found", error.Message);
        await Staff.RemoveAsync(id);
        // A removed role reads as NotFoundException, unlike a removed employee, whose read returns
        // null Data.
        await Assert.ThrowsAsync<NotFoundException>(() => Staff.GetAsync(id));
    }

    [Fact]
    public async Task RolesAreListedAndAnEmployeesRolesRead()
    {
        var sales = await RoleAsync("Sales");
        await RoleAsync("Support");
        var ann = await EmployeeAsync("ann", sales);
        // An empty filter lists every role, here both.
        Assert.Equal(2, (await Staff.GetAllAsync("")).Data.Count);
        host.SignIn(ann, "Employee");
        // Without an id, the call reads the signed-in user's NameIdentifier claim.
        Assert.Equal("Sales", (await Staff.GetEmployeeRoleAsync()).Data.Single().Name);
    }

    [Fact]
    public async Task ChangeRolesReplacesThem()
    {
        var sales = await RoleAsync("Sales");
        var support = await RoleAsync("Support");
        var ann = await EmployeeAsync("ann", sales);
        await Staff.ChangeEmployeeRoleAsync(ann, [support]);
        // Only Support remains, so changing roles replaces the set instead of adding to it.
        Assert.Equal("Support", (await Staff.GetEmployeeRoleAsync(ann)).Data.Single().Name);
    }

    [Fact]
    public async Task EmployeesAreAddedUpdatedAndRemoved()
    {
        var sales = await RoleAsync("Sales");
        var ann = await EmployeeAsync("ann", sales);
        // Same first name means the same email, which is rejected with ValidException.
        await Assert.ThrowsAsync<ValidException>(() => EmployeeAsync("ann", sales));
        await Staff.UpdateEmployeeAsync(new EmployeeFormDto { Id = ann, Email = "ANN@x.test", FirstName = "Anna", LastName = "Lee", IsActive = false });
        var employee = (await Staff.GetEmployeeAsync(ann)).Data;
        // "E001" is the code given to the first employee added. The lower-cased email shows
        // updates normalise too. Roles count 0 because the update passed no RoleIds.
        Assert.Equal(("E001", "ann@x.test", "Anna", false, 0, UserType.Employee), (employee.Code, employee.Email, employee.FirstName, employee.IsActive, employee.Roles.Count, employee.UserType));
        await Staff.RemoveEmployeeAsync(ann);
        Assert.Null((await Staff.GetEmployeeAsync(ann)).Data);
    }

    [Fact]
    public async Task EmployeesAreListedByFilterAndExported()
    {
        var sales = await RoleAsync("Sales");
        await EmployeeAsync("ann", sales);
        await EmployeeAsync("bob", await RoleAsync("Support"));
        await EmployeeAsync("cid", sales);
        // Of the two Sales employees, a page of size one at offset one is expected to hold ann.
        // TotalCount counts both filtered rows, not just the page.
        var page = await Staff.GetAllEmployeeAsync(1, 1, EmployeeSort.Name, false, null, true, [sales]);
        Assert.Equal((2, "ann", "Sales", UserType.Employee), (page.TotalCount, page.Data.Single().FirstName, page.Data.Single().Roles.Single().Name, page.Data.Single().UserType));
        // Filtering on "bob" yields a header row plus one data row, which is why LastRowNum is 1.
        // The second tuple element is discarded.
        var (file, _) = await Staff.ExportEmployeeToExcelAsync("bob", null, []);
        var sheet = new XSSFWorkbook(file.OpenReadStream()).GetSheetAt(0);
        // Columns traced: code E002, full name, trimmed lower-cased email, an empty cell, then
        // role names.
        Assert.Equal(["E002", "bob Staff", "bob@example.test", "", "Support"], sheet.GetRow(1).Cells.Select(c => c.StringCellValue));
        Assert.Equal(1, sheet.LastRowNum);
        // Codes were assigned in creation order (ann E001, bob E002, cid E003), so sorting by Code
        // with a null direction is expected to come out descending.
        Assert.Equal(["cid", "bob", "ann"], (await Staff.GetAllEmployeeAsync(10, 0, EmployeeSort.Code, null, null, null, [])).Data.Select(e => e.FirstName));
    }

    [Fact]
    public async Task SignInChecksPasswordAndCaptcha()
    {
        await using var server = await ReCaptchaStandIn.StartAsync("captcha-secret");
        using var host = new TestHost(new() { ["ReCaptcha:VerifyUrl"] = server.Url, ["ReCaptcha:Secret"] = "captcha-secret" });
        var staff = host.Get<IPermissionRepo>();
        var ann = await host.AddEmployeeAsync("ann@example.test");

        // A leading space and mixed case in the email still sign in.
        var signedIn = await staff.SignInIntoDashboardAsync(" Ann@Example.test", "Passw0rd!", "answer");
        Assert.Equal((ann.Id, UserType.Employee), (signedIn.Id, signedIn.UserType));
        // The token carries a "Bearer " prefix, and a JWT starts with "ey" because its header
        // begins with {".
        Assert.StartsWith("Bearer ey", signedIn.Token!.Token);

        var wrong = await Assert.ThrowsAsync<ValidException>(() => staff.SignInIntoDashboardAsync(ann.Email, "wrong", "answer"));
        Assert.Equal("Wrong email or password", wrong.Message);
        // A correct password alone is not enough: an empty captcha answer is rejected.
        var empty = await Assert.ThrowsAsync<ValidException>(() => staff.SignInIntoDashboardAsync(ann.Email, "Passw0rd!", ""));
        Assert.Equal("reCAPTCHA verification failed", empty.Message);
        // The secret changes after the services were built, so this expects the secret to be read
        // on each sign-in.
        host.Get<IConfiguration>()["ReCaptcha:Secret"] = "other-secret";
        await Assert.ThrowsAsync<ValidException>(() => staff.SignInIntoDashboardAsync(ann.Email, "Passw0rd!", "answer"));
    }

    [Fact]
    public async Task ActiveCheckAndCurrentInfo()
    {
        var ann = await EmployeeAsync("ann", await RoleAsync("Sales"));
        // An unknown id yields false rather than an exception.
        Assert.Equal((true, false), (await Staff.CheckIfEmployeeActiveAsync(ann), await Staff.CheckIfEmployeeActiveAsync(Guid.NewGuid())));
        host.SignIn(ann, "Employee");
        var info = await Staff.GetCurrentUserInfoAsync();
        Assert.Equal(("ann@example.test", "Sales"), (info.Email, info.Roles.Single().Name));
    }

    [Fact]
    public async Task DashboardCountsValidRecords()
    {
        var context = host.Get<LCDbContext>();
        var ann = await host.AddCustomerAsync("ann@example.test");
        await host.AddCustomerAsync("bob@example.test", accountStatus: AccountStatus.Inactive);
        await host.AddEmployeeAsync("staff@example.test");
        var product = new ProductModel { Name = "A", Code = "P1", Category = new CategoryModel { Name = "C", Code = "C1" } };
        context.Order.Add(new OrderModel { UserId = ann.Id, Code = "O1", Password = "x", OrderProducts = [new() { Product = product, Quantity = 3 }] });
        context.BankTransaction.AddRange(
            new BankTransactionModel { UserId = ann.Id, Code = "B1", TransactionNumber = "1", BankTransactionStatus = BankTransactionStatus.Accepted },
            new BankTransactionModel { UserId = ann.Id, Code = "B2", TransactionNumber = "2", IsValid = false });
        await context.SaveChangesAsync();

        var s = (await host.Get<ISettingsRepo>().GetStatisticsAsync()).Data;
        // Traced: one order; B1 accepted; B2 marked invalid and not counted as pending; two
        // customers, one Inactive, giving 1 and 1 in the two user counts; one employee; and 3
        // purchased from the single order line's quantity.
        Assert.Equal((1, 1, 0, 1, 1, 1, 3), (s.OrdersCount, s.AcceptedBankTransactionsCount, s.PendingBankTransactionsCount,
            s.NormalUsersCount, s.NormalWaitingBoardCount, s.EmployeesCount, s.TotalYearPurchased));
    }

    [Fact]
    public async Task CounterIsKeptAndSet()
    {
        var counters = host.Get<IKeyCodeRepository>();
        // The enum's zero value is used as the key.
        var key = default(KeyCode);
        // Each read increments and returns the stored value: 1, then 2.
        Assert.Equal((1, 2), (await counters.GetValueAsync(key), await counters.GetValueAsync(key)));
        await counters.UpdateValueAsync(key, 7);
        // Update sets the stored value to 7, and the next read increments it to 8.
        Assert.Equal(8, await counters.GetValueAsync(key));
    }
}
