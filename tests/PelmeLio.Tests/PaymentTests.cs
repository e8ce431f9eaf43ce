using Microsoft.EntityFrameworkCore;
using NPOI.XSSF.UserModel;
using ObroVo_Database.Models.Auth;
using ObroVo_Database.SQLConnection;
using ObroVo_DTO.CommonDto;
using ObroVo_DTO.Payment;
using ObroVo_SharedKernal.Enum;
using ObroVo_SharedKernal.Exceptions;
using PelmeLio.PaymentRepository;
using PelmeLio.Wallet;

namespace PelmeLio.Tests;

/// <summary>
/// Each test builds its own TestHost, so codes such as T001 start fresh in every test and Dispose
/// tears the host down.
/// </summary>
public class PaymentTests : IDisposable
{
    private readonly TestHost host = new();
    private IPaymentRepository Payments => host.Get<IPaymentRepository>();
    private IWalletRepository Wallet => host.Get<IWalletRepository>();
    private LCDbContext Context => host.Get<LCDbContext>();

    public void Dispose() => host.Dispose();

    /// <summary>
    /// PaymentDate is fixed at 2025-03-05 18:00, so a date filter of 5 March matches every transfer
    /// and 6 March matches none. Passing screenshot: false sends a null ImageFile, which the
    /// submission refuses.
    /// </summary>
    private Task Submit(string number, double value, bool screenshot = true) => Payments.AddBankTransaction(new BankTransactionFormDto
    {
        Value = value, BankName = "Bank", TransactionNumber = number, PaymentDate = new DateTime(2025, 3, 5, 18, 0, 0),
        ImageFile = screenshot ? TestHost.File("shot.png", [1]) : null
    });

    // SignIn clears the caller's context: sign in again after this.
    private async Task<(UserModel user, Guid id)> Transfer(string email, string number, double value, double balance = 0)
    {
        var user = await host.AddCustomerAsync(email, balance);
        host.SignIn(user.Id, "User");
        await Submit(number, value);
        // The transfer is looked up by its number because the submit call does not return the new
        // Id.
        return (user, (await Context.BankTransaction.SingleAsync(b => b.TransactionNumber == number)).Id);
    }

    /// <summary>
    /// Removing "=\r\n" joins quoted-printable soft line breaks, so a phrase wrapped across lines
    /// can still be matched. Encoded newlines such as "=0A" stay in the text.
    /// </summary>
    private async Task<List<string>> Mails(int atLeast = 1) => (await host.MailsAsync(atLeast)).Select(m => m.Replace("=\r\n", "")).ToList();

    private void Staff() => host.SignIn(Guid.NewGuid(), "Employee");

    /// <summary>
    /// AsNoTracking reads the balance from the database rather than from an entity the shared
    /// context may already hold with an older value.
    /// </summary>
    private Task<double> Balance(Guid id) => Context.Users.AsNoTracking().Where(u => u.Id == id).Select(u => u.Balance).SingleAsync();

    /// <summary>
    /// Each call asks for 10 rows from offset 0. The same `from` date fills both of the last two
    /// date arguments.
    /// </summary>
    private Task<CommonResponseDto<IEnumerable<BankTransactionDto>>> List(Guid? userId = null,
        BankTransactionSort? sort = null, bool? isAsc = null, string? search = null, DateTime? from = null, params BankTransactionStatus[] statuses) =>
        Payments.GetAllBankTransactionAsync(userId, 10, 0, [.. statuses], sort, isAsc, search, null, from, from);

    [Fact]
    public async Task SubmitNeedsScreenshotAndNotifiesStaff()
    {
        var (user, id) = await Transfer("ann@x", "N1", 50);
        Staff();
        var transfer = (await List()).Data.Single();
        Assert.Equal(("T001", BankTransactionStatus.Pending, 50.0, user.Id), (transfer.Code, transfer.BankTransactionStatus, transfer.Value, transfer.User.Id));
        Assert.True(File.Exists(Path.Combine("wwwroot", transfer.ImageUrl!)));
        // Staff are told through a notification with no recipient, sent by the customer, whose
        // ObjectId is the new transfer.
        Assert.Equal(id, (await Context.Notification.SingleAsync(n => n.SenderId == user.Id && n.RecipientId == null)).ObjectId);
        // Staff() switched the caller, so the customer signs in again before the second submit.
        host.SignIn(user.Id, "User");
        await Assert.ThrowsAsync<ValidException>(() => Submit("N2", 5, screenshot: false));
    }

    [Fact]
    public async Task RepeatedNumberIsRefusedUntilTheFirstIsRemoved()
    {
        var (user, id) = await Transfer("ann@x", "N1", 50);
        host.SignIn(user.Id, "User");
        // A number still held by a live transfer is refused for the same customer.
        await Assert.ThrowsAsync<ValidException>(() => Submit("N1", 20));
        await Payments.RemoveAsync(id, "dup");
        // Once the first row is removed, the number is accepted again. The listing shows only the
        // new row, and it receives the code T001 again.
        await Submit("N1", 20);
        Assert.Equal("T001", (await List()).Data.Single().Code);
    }

    [Fact]
    public async Task CustomersListOnlyTheirOwnStaffFilter()
    {
        var (ann, _) = await Transfer("ann@x", "N1", 50);
        var (bob, bobs) = await Transfer("bob@x", "N2", 70);
        Staff();
        await Payments.AcceptBankTransaction(bobs);
        Assert.Equal(["T002"], (await List(statuses: BankTransactionStatus.Accepted)).Data.Select(b => b.Code));
        // Sorting by Value in descending order puts the 70 transfer (T002) before the 50 one
        // (T001).
        Assert.Equal(["T002", "T001"], (await List(sort: BankTransactionSort.Value, isAsc: false)).Data.Select(b => b.Code));
        // Searching for "ann" matches the customer behind T001, not a transfer field.
        Assert.Equal(["T001"], (await List(search: "ann")).Data.Select(b => b.Code));
        Assert.Equal(2, (await List(from: new DateTime(2025, 3, 5))).TotalCount);
        Assert.Empty((await List(from: new DateTime(2025, 3, 6))).Data);
        // With no direction given, the Code sort runs descending.
        Assert.Equal(["T002", "T001"], (await List(sort: BankTransactionSort.Code)).Data.Select(b => b.Code));
        host.SignIn(ann.Id, "User");
        // A customer who asks for another user's transfers still gets only their own: one row,
        // T001.
        var own = await List(userId: bob.Id);
        Assert.Equal((1, "T001"), (own.TotalCount, own.Data.Single().Code));
    }

    [Fact]
    public async Task AcceptCreditsMailsAndNotifies()
    {
        var (user, id) = await Transfer("ann@x", "N1", 50, balance: 10);
        await Payments.AcceptBankTransaction(id);
        // The opening balance of 10 plus the accepted 50 gives 60.
        Assert.Equal(60, await Balance(user.Id));
        Assert.Contains("T001 of 50 was accepted. Your balance is now 60.", Assert.Single(await Mails()));
        Assert.Equal(id, (await Context.Notification.SingleAsync(n => n.RecipientId == user.Id)).ObjectId);
        // A transfer that has been decided cannot be accepted or rejected again, and the balance
        // stays at 60 rather than being credited twice.
        await Assert.ThrowsAsync<ValidException>(() => Payments.AcceptBankTransaction(id));
        await Assert.ThrowsAsync<ValidException>(() => Payments.RejectBankTransaction(id, "Late"));
        Assert.Equal((60, BankTransactionStatus.Accepted), (await Balance(user.Id), (await Context.BankTransaction.AsNoTracking().SingleAsync()).BankTransactionStatus));
    }

    [Fact]
    public async Task RejectKeepsTheMessageAndMails()
    {
        var (_, id) = await Transfer("ann@x", "N1", 50);
        Staff();
        await Payments.RejectBankTransaction(id, "Blurry");
        var transfer = (await List()).Data.Single();
        Assert.Equal((BankTransactionStatus.Rejected, "Blurry"), (transfer.BankTransactionStatus, transfer.Message));
        // "=0A" is the quoted-printable newline between the two paragraphs of the mail.
        Assert.Contains("T001 was rejected.</p>=0A<p>Reason: Blurry", Assert.Single(await Mails()));
    }

    [Fact]
    public async Task UpdateTurnsAnAcceptanceIntoRejectionWithinTheCoolDown()
    {
        var (user, id) = await Transfer("ann@x", "N1", 50);
        await Payments.AcceptBankTransaction(id);
        // Changing an accepted transfer to Rejected takes the 50 back, so the balance returns from
        // 50 to 0. A second mail is sent in addition to the acceptance mail.
        await Payments.UpdateAsync(id, "N1", DateTime.Now, 50, BankTransactionStatus.Rejected, "Bounced");
        Assert.Equal(0, await Balance(user.Id));
        Assert.Contains(await Mails(2), m => m.Contains("N1 was accepted by mistake and has been rejected.</p>=0A<p>Reason: Bounced"));
        // The row is tracked here, so the edited ResponseDate is saved.
        var transfer = await Context.BankTransaction.SingleAsync();
        // Moving the response 25 hours into the past puts it outside the cool-down, so a further
        // status change is refused.
        transfer.ResponseDate = DateTime.UtcNow.AddHours(-25);
        await Context.SaveChangesAsync();
        await Assert.ThrowsAsync<ValidException>(() => Payments.UpdateAsync(id, "N1", DateTime.Now, 50, BankTransactionStatus.Accepted, ""));
    }

    [Fact]
    public async Task RemoveTakesBackACreditAndMails()
    {
        var (user, id) = await Transfer("ann@x", "N1", 50, balance: 10);
        Staff();
        await Payments.AcceptBankTransaction(id);
        // Removing an accepted transfer takes back its credit: 10 + 50 − 50 = 10.
        await Payments.RemoveAsync(id, "Fraud");
        Assert.Equal(10, await Balance(user.Id));
        var row = await Context.BankTransaction.AsNoTracking().SingleAsync();
        // Removal is soft. The row stays with IsValid false, the reason kept in Message and
        // DeleteDate set, and it drops out of the listing.
        Assert.Equal((false, "Fraud", true), (row.IsValid, row.Message, row.DeleteDate.HasValue));
        Assert.Contains(await Mails(2), m => m.Contains("transfer of 50 has been removed"));
        Assert.Empty((await List()).Data);
        // An already removed transfer counts as not found.
        await Assert.ThrowsAsync<NotFoundException>(() => Payments.RemoveAsync(id, "again"));
    }

    [Fact]
    public async Task ExportHoldsTheFilteredRows()
    {
        var (_, id) = await Transfer("ann@x", "N1", 50);
        await Transfer("bob@x", "N2", 70);
        var directed = await host.AddCustomerAsync("cid@x");
        // Top-ups share the T sequence: N1 is T001, N2 is T002, D1 becomes T003 and D2 becomes
        // T004.
        await Wallet.AddBalance(directed.Id, 30, "D1", new DateTime(2025, 3, 5));
        await Wallet.AddBalance(directed.Id, 30, "D2", new DateTime(2025, 3, 6));
        await Payments.AcceptBankTransaction(id);
        var day = new DateTime(2025, 3, 5);
        // Only accepted or directed rows from 5 March are exported. Bob's pending T002 and the 6
        // March top-up T004 are left out.
        var (file, _) = await Payments.ExportWalletToExcelAsync(null, [BankTransactionStatus.Accepted, BankTransactionStatus.Directed], null, null, day, day);
        var sheet = new XSSFWorkbook(file.OpenReadStream()).GetSheetAt(0);
        string Cell(int r, int c) => sheet.GetRow(r).GetCell(c).StringCellValue;
        // Row 0 is the header, so LastRowNum 2 means two data rows. Column 6 holds the status,
        // with T003 listed before T001.
        Assert.Equal((2, "T003", "Directed", "T001", "Accepted"), (sheet.LastRowNum, Cell(1, 0), Cell(1, 6), Cell(2, 0), Cell(2, 6)));
    }

    [Fact]
    public async Task AddBalanceRecordsADirectedTransferAndMails()
    {
        var user = await host.AddCustomerAsync("ann@x", 5);
        Staff();
        await Wallet.AddBalance(user.Id, 40, "D1", DateTime.Now);
        // The opening 5 plus the 40 top-up gives 45.
        Assert.Equal(45, await Balance(user.Id));
        var transfer = (await List()).Data.Single();
        Assert.Equal(("T001", BankTransactionStatus.Directed), (transfer.Code, transfer.BankTransactionStatus));
        Assert.Contains("top-up T001 of 40 was added to your balance. Your balance is now 45.", Assert.Single(await Mails()));
        var inactive = await host.AddCustomerAsync("bob@x", accountStatus: AccountStatus.Inactive);
        // A customer whose account is inactive cannot be topped up.
        await Assert.ThrowsAsync<ValidException>(() => Wallet.AddBalance(inactive.Id, 1));
        // With no mail template the credit still stands and the call succeeds.
        host.Get<Microsoft.AspNetCore.Hosting.IWebHostEnvironment>().WebRootPath = host.Root;
        await Wallet.AddBalance(user.Id, 5, "D2", DateTime.Now);
        Assert.Equal(50, await Balance(user.Id));
    }

    [Fact]
    public async Task WalletHistoriesAllByUserAndCaller()
    {
        var ann = await host.AddCustomerAsync("ann@x");
        var bob = await host.AddCustomerAsync("bob@x");
        await Wallet.AddBalance(ann.Id, 10);
        await Wallet.AddBalance(bob.Id, 20);
        await Wallet.AddBalance(bob.Id, 30);
        var all = await Wallet.GetAllWalletHistories();
        // Three top-ups totalling 10 + 20 + 30 = 60 across both customers.
        Assert.Equal((3, 60.0), (all.TotalCount, all.Data.Sum(w => w.Value)));
        Assert.Equal([10.0], (await Wallet.GetAllWalletHistoriesByUser(ann.Id)).Data.Select(w => w.Value));
        host.SignIn(bob.Id, "User");
        // Only one row comes back, while TotalCount still counts both of bob's entries.
        var own = await Wallet.GetAllWalletHistoriesByCurrentUser(1, 1);
        Assert.Equal((2, "bob Customer"), (own.TotalCount, own.Data.Single().User.Name));
    }
}
