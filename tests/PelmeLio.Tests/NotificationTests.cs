using Microsoft.EntityFrameworkCore;
using ObroVo_Database.SQLConnection;
using ObroVo_DTO.Notification;
using ObroVo_SharedKernal.Enum;
using ObroVo_SharedKernal.Exceptions;
using PelmeLio.Notification;

namespace PelmeLio.Tests;

public class NotificationTests : IDisposable
{
    private readonly TestHost host = new();
    private INotificationRepo Notifications => host.Get<INotificationRepo>();

    public void Dispose() => host.Dispose();

    /// <summary>
    /// A recipient makes an ApproveBankTransaction notification for that customer; null makes a
    /// RechargeBalance notification meant for staff.
    /// </summary>
    private Task SendAsync(Guid? recipientId, string code) => Notifications.SendAsync(new SendNotificationDto
    {
        RecipientId = recipientId, ObjectId = Guid.NewGuid(), ObjectCode = code,
        NotificationType = recipientId.HasValue ? NotificationType.ApproveBankTransaction : NotificationType.RechargeBalance
    });

    private async Task<List<string?>> CodesAsync(int pageSize, int pageNum) =>
        (await Notifications.GetAllAsync(pageSize, pageNum)).Data.Select(n => n.ObjectCode).ToList();

    [Fact]
    public async Task SendStoresAndPushesToTheCustomerOrActiveStaffByLanguage()
    {
        var customer = await host.AddCustomerAsync("ann@example.test");
        var silent = await host.AddCustomerAsync("bob@example.test");
        // The tracked customer and employees are changed in memory and persisted together by the
        // SaveChangesAsync call below.
        customer.FCMToken = "phone-1";
        (await host.AddEmployeeAsync("a@example.test", "desk-1")).Language = "my";
        await host.AddEmployeeAsync("b@example.test", "desk-2");
        await host.AddEmployeeAsync("c@example.test");
        (await host.AddEmployeeAsync("d@example.test", "desk-4")).IsActive = false;
        // Only the customer gets a token; employee a has token desk-1 and language "my", b has
        // desk-2, c has no token and d is inactive.
        await host.Get<LCDbContext>().SaveChangesAsync();

        await SendAsync(customer.Id, "B001");
        await SendAsync(silent.Id, "B002");
        await SendAsync(null, "B003");

        Assert.Equal(3, await host.Get<LCDbContext>().Notification.CountAsync());
        // Only active recipients with a token get a push: B002's customer has no token, and c and
        // d are skipped. Each staff token gets its own line with the same English text even though
        // a's language is "my". Lines are sorted because the order they are written in is not
        // asserted.
        Assert.Equal([
            """{"Tokens":["desk-1"],"Title":"New bank transfer","Body":"Bank transfer B003 waits for an answer."}""",
            """{"Tokens":["desk-2"],"Title":"New bank transfer","Body":"Bank transfer B003 waits for an answer."}""",
            """{"Tokens":["phone-1"],"Title":"Bank transfer accepted","Body":"Your bank transfer B001 was accepted."}"""],
            File.ReadAllLines(Path.Combine(host.Root, "outbox.txt")).Order());
    }

    [Fact]
    public async Task CallerSeesOwnNotificationsNewestFirstWithUnreadCounts()
    {
        var ann = await host.AddCustomerAsync("ann@example.test");
        // Sent one after another, so B003 is the newest and comes first.
        foreach (var code in new[] { "B001", "B002", "B003" }) await SendAsync(ann.Id, code);
        // A random recipient is neither the caller nor staff, so B004 shows up in neither list.
        await SendAsync(Guid.NewGuid(), "B004");
        await SendAsync(null, "R001");

        host.SignIn(ann.Id, "User");
        Assert.Equal(["B003", "B002"], await CodesAsync(2, 0));
        Assert.Equal(["B001"], await CodesAsync(2, 1));
        // TotalCount counts all three of the caller's notifications although the page holds two.
        Assert.Equal(3, (await Notifications.GetAllAsync(2, 0)).TotalCount);
        Assert.Equal(3, await Notifications.GetUnReadCountForUserAsync());

        // Any employee identity sees the recipient-less notifications.
        host.SignIn(Guid.NewGuid(), "Employee");
        Assert.Equal(["R001"], await CodesAsync(10, 0));
        Assert.Equal(1, await Notifications.GetUnReadCountForEmployeeAsync());
    }

    [Fact]
    public async Task ReadMarksOnlyTheCallersNotifications()
    {
        var ann = await host.AddCustomerAsync("ann@example.test");
        var bob = await host.AddCustomerAsync("bob@example.test");
        await SendAsync(ann.Id, "B001");
        await SendAsync(ann.Id, "B002");
        await SendAsync(bob.Id, "B003");
        await SendAsync(null, "R001");
        var bobs = await host.Get<LCDbContext>().Notification.Where(n => n.RecipientId == bob.Id).Select(n => n.Id).SingleAsync();

        host.SignIn(ann.Id, "User");
        // The first page of size 1 is the newest, B002, so only B001 stays unread.
        await Notifications.ReadOneAsync((await Notifications.GetAllAsync(1, 0)).Data.Single().Id);
        // Marking bob's notification as ann does not throw, and bob still has one unread
        // afterwards.
        await Notifications.ReadOneAsync(bobs);
        Assert.Equal(["B001"], (await Notifications.GetAllAsync(10, 0)).Data.Where(n => !n.IsRead).Select(n => n.ObjectCode));
        await Notifications.ReadAllAsync();
        Assert.Equal(0, await Notifications.GetUnReadCountForUserAsync());

        host.SignIn(bob.Id, "User");
        Assert.Equal(1, await Notifications.GetUnReadCountForUserAsync());
        // A super admin's ReadAll marks the staff notifications read, bringing the staff unread
        // count to zero.
        host.SignIn(Guid.NewGuid(), "SuperAdmin");
        await Notifications.ReadAllAsync();
        Assert.Equal(0, await Notifications.GetUnReadCountForEmployeeAsync());
    }

    [Fact]
    public async Task ChangesStoreTheCallersTokenAndLanguage()
    {
        var employee = await host.AddEmployeeAsync("a@example.test");
        var customer = await host.AddCustomerAsync("ann@example.test");
        host.SignIn(employee.Id, "Employee");
        await Notifications.ChangeEmployeeFcmTokenAsync("desk-9");
        await Notifications.ChangeEmployeeLanguageAsync("my");
        host.SignIn(customer.Id, "User");
        await Notifications.ChangeUserFcmTokenAsync("phone-9");
        await Notifications.ChangeUserLanguageAsync("en");

        var context = host.Get<LCDbContext>();
        // The test made exactly one employee and one user, so SingleAsync picks them.
        Assert.Equal(("desk-9", "my"), await context.Employee.AsNoTracking().Select(e => ValueTuple.Create(e.FCMToken, e.Language)).SingleAsync());
        Assert.Equal(("phone-9", "en"), await context.Users.AsNoTracking().Select(u => ValueTuple.Create(u.FCMToken, u.Language)).SingleAsync());
        host.SignIn(Guid.NewGuid(), "Employee");
        // A signed-in employee id with no stored employee is refused with this message.
        var error = await Assert.ThrowsAsync<NotFoundException>(() => Notifications.ChangeEmployeeLanguageAsync("en"));
        Assert.Equal("Employee not found", error.Message);
    }
}
