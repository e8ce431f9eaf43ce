using System.Text;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using NPOI.XSSF.UserModel;
using ObroVo_Database.Models.Auth;
using ObroVo_Database.Models.Category;
using ObroVo_Database.Models.Plan;
using ObroVo_Database.Models.Product;
using ObroVo_Database.SQLConnection;
using ObroVo_DTO.Order;
using ObroVo_SharedKernal.Enum;
using ObroVo_SharedKernal.Exceptions;
using PelmeLio.Order;

namespace PelmeLio.Tests;

public class OrderTests : IDisposable
{
    private readonly TestHost host = new();
    private readonly PlanModel plan = new() { Name = "Gold", Code = "PL001" };
    private readonly CategoryModel category = new() { Name = "Games", Code = "C001" };
    private IOrderRepository Orders => host.Get<IOrderRepository>();
    /// <summary>
    /// Cast to the concrete class for the members the interface does not have.
    /// </summary>
    private OrderRepository Repo => (OrderRepository)Orders;
    private LCDbContext Db => host.Get<LCDbContext>();

    public OrderTests()
    {
        // Runs in every test so all products and customers can refer to this plan and category.
        Db.AddRange(plan, category);
        Db.SaveChanges();
    }

    public void Dispose() => host.Dispose();

    /// <summary>A product priced for the plan, MMK price ten times that, with one batch of items expiring in 30 days.</summary>
    private async Task<ProductModel> ProductAsync(string code, double price, int items)
    {
        // Price is set to price + 1 so a total computed from the plan price can be told apart from
        // one using the product's own price; PriceMMK is ten times the plan price, e.g. 15.5 gives
        // Price 16.5 and PriceMMK 155.
        var product = new ProductModel { Name = "Card " + code, Code = code, Price = price + 1, PriceMMK = price * 10, CategoryId = category.Id };
        Db.PlanProduct.Add(new PlanProductModel { PlanId = plan.Id, Product = product, Price = price });
        await Db.SaveChangesAsync();
        // Item codes are the product code plus 1..items, e.g. P001-1, with serials "S" + code.
        await BatchAsync(product.Id, 30, Enumerable.Range(1, items).Select(i => $"{code}-{i}").ToArray());
        return product;
    }

    /// <summary>
    /// Days may be negative, which gives a batch that has already expired.
    /// </summary>
    private async Task BatchAsync(Guid productId, int days, params string[] codes)
    {
        Db.ProductExpire.Add(new ProductExpireModel
        {
            ProductId = productId, ExpireDate = DateTime.UtcNow.AddDays(days),
            Items = codes.Select(c => new ProductItemModel { Code = c, SerialNumber = "S" + c }).ToList()
        });
        await Db.SaveChangesAsync();
    }

    /// <summary>A customer on the plan, with a device token.</summary>
    private async Task<NormalUserModel> CustomerAsync(string email, double balance = 100)
    {
        var customer = await host.AddCustomerAsync(email, balance);
        // The token is the email so each push line can be traced to its customer; the change is
        // saved with the plan link below.
        customer.FCMToken = email;
        Db.PlanUser.Add(new PlanUserModel { PlanId = plan.Id, UserId = customer.Id });
        await Db.SaveChangesAsync();
        return customer;
    }

    private async Task<UserModel> AdminAsync()
    {
        var admin = new UserModel { UserName = "boss@x.test", Email = "boss@x.test", FirstName = "Super", LastName = "Admin", Code = "SA1", UserType = UserType.SuperAdmin };
        await host.Get<UserManager<UserModel>>().CreateAsync(admin, "Passw0rd!");
        return admin;
    }

    private Task<Guid> PlaceAsync(Guid productId, int quantity) => Orders.AddAsync([new() { ProductId = productId, Quantity = quantity }]);

    private Task<UserModel> UserAsync(Guid id) => Db.Users.AsNoTracking().FirstAsync(u => u.Id == id);

    private Task<ObroVo_Database.Models.Order.OrderModel> OrderAsync(Guid id) => Db.Order.AsNoTracking().FirstAsync(o => o.Id == id);

    private List<string> Outbox() => File.ReadAllLines(Path.Combine(host.Root, "outbox.txt")).ToList();

    [Fact]
    public async Task AddPaysFromBalanceAndMailsReceipt()
    {
        var ann = await CustomerAsync("ann@x.test");
        var p = await ProductAsync("P001", 15.5, 3);
        host.SignIn(ann.Id, "User");
        var id = await PlaceAsync(p.Id, 2);
        var order = await OrderAsync(id);
        // 2 × plan price 15.5 = 31, not the product's own 16.5; the balance drops 100 − 31 = 69.
        Assert.Equal(("O001", 31.0, OrderStatus.WaitingPay), (order.Code, order.TotalPrice, order.Status));
        Assert.Equal(69, (await UserAsync(ann.Id)).Balance);
        Assert.Contains("O001", (await host.MailsAsync()).Single());
        // A push that fails after the commit leaves the order placed and reported as placed.
        await host.AddEmployeeAsync("staff@x.test", "staff");
        // A directory at the outbox path makes the stub's file append throw during that push.
        Directory.CreateDirectory(Path.Combine(host.Root, "outbox.txt"));
        Assert.Equal(OrderStatus.WaitingPay, (await OrderAsync(await PlaceAsync(p.Id, 1))).Status);
        // 69 − 15.5 = 53.5: the second order was charged even though its push failed.
        Assert.Equal(53.5, (await UserAsync(ann.Id)).Balance);
    }

    [Fact]
    public async Task AddIsRefusedWithoutEnoughBalance()
    {
        var ann = await CustomerAsync("ann@x.test", 30);
        var p = await ProductAsync("P001", 15.5, 3);
        host.SignIn(ann.Id, "User");
        // 2 × 15.5 = 31 exceeds the balance of 30, and neither the balance nor the order table
        // changes.
        var error = await Assert.ThrowsAsync<ValidException>(() => PlaceAsync(p.Id, 2));
        Assert.Equal("Not enough balance", error.Message);
        Assert.Equal(30, (await UserAsync(ann.Id)).Balance);
        Assert.False(await Db.Order.AnyAsync());
    }

    [Fact]
    public async Task AnswerConfirmHandsEarliestItemsAndRejectRefunds()
    {
        var ann = await CustomerAsync("ann@x.test");
        var p = await ProductAsync("P001", 10, 1);
        await BatchAsync(p.Id, 5, "E1");
        // Three batches: P001-1 expiring in 30 days, E1 in 5 days and X1 expired yesterday.
        await BatchAsync(p.Id, -1, "X1");
        host.SignIn(ann.Id, "User");
        var confirmed = await PlaceAsync(p.Id, 2);
        // Placing checks no stock: 2 + 3 units against three items, charging 20 + 30 from the
        // balance of 100.
        var rejected = await PlaceAsync(p.Id, 3);

        await Orders.ResponseOnOrderAsync(confirmed, OrderStatus.CONFIRM, "");
        await Orders.ResponseOnOrderAsync(rejected, OrderStatus.REJECT, "Out of region");
        // Confirm hands out the two earliest-expiring items that are still valid, E1 and P001-1,
        // and skips the expired X1.
        Assert.Equal(["E1", "P001-1"], await Db.ProductItem.Where(i => i.OrderId == confirmed).Select(i => i.Code).OrderBy(c => c).ToListAsync());
        var order = await OrderAsync(rejected);
        Assert.Equal((OrderStatus.REJECT, "Out of region"), (order.Status, order.Note));
        // The rejection refunds 30: 100 − 20 − 30 + 30 = 80.
        Assert.Equal(80, (await UserAsync(ann.Id)).Balance);
        Assert.Contains(await host.MailsAsync(4), m => m.Contains("Out of region"));
        // Each answer gives the customer one stored notification and one push line.
        Assert.Equal(2, await Db.Notification.CountAsync(n => n.RecipientId == ann.Id));
        Assert.Equal(2, Outbox().Count);
    }

    [Fact]
    public async Task AnswerNeedsStockAndComesOnce()
    {
        var ann = await CustomerAsync("ann@x.test");
        var p = await ProductAsync("P001", 10, 2);
        host.SignIn(ann.Id, "User");
        var big = await PlaceAsync(p.Id, 3);
        // 3 + 2 units placed against two items; the balance becomes 100 − 30 − 20 = 50.
        var small = await PlaceAsync(p.Id, 2);

        var error = await Assert.ThrowsAsync<ValidException>(() => Orders.ResponseOnOrderAsync(big, OrderStatus.CONFIRM, ""));
        Assert.Equal("Not enough stock", error.Message);
        // A confirm that lacks stock leaves the order waiting.
        Assert.Equal(OrderStatus.WaitingPay, (await OrderAsync(big)).Status);
        await Orders.ResponseOnOrderAsync(small, OrderStatus.CONFIRM, "");
        Assert.Equal(2, await Db.ProductItem.CountAsync(i => i.OrderId == small));
        // An order can be answered once; a later reject is refused.
        error = await Assert.ThrowsAsync<ValidException>(() => Orders.ResponseOnOrderAsync(small, OrderStatus.REJECT, "late"));
        Assert.Equal("This order was already answered", error.Message);
        // Still 50: neither the failed confirm nor the refused reject changed the balance.
        Assert.Equal(50, (await UserAsync(ann.Id)).Balance);
    }

    [Fact]
    public async Task RemoveRefundsAWaitingOrder()
    {
        var ann = await CustomerAsync("ann@x.test");
        var p = await ProductAsync("P001", 10, 3);
        host.SignIn(ann.Id, "User");
        var id = await PlaceAsync(p.Id, 3);
        // Removing a waiting order refunds its 30 and marks it invalid instead of deleting the
        // row, so details then report it not found.
        await Orders.RemoveAsync(id);
        Assert.Equal(100, (await UserAsync(ann.Id)).Balance);
        Assert.False((await OrderAsync(id)).IsValid);
        await Assert.ThrowsAsync<NotFoundException>(() => Orders.GetDetailsAsync(id));
    }

    [Fact]
    public async Task GetAllFiltersSortsAndPages()
    {
        var ann = await CustomerAsync("ann@x.test");
        var bob = await CustomerAsync("bob1@x.test");
        var p = await ProductAsync("P001", 10, 9);
        host.SignIn(ann.Id, "User");
        await PlaceAsync(p.Id, 1);
        await PlaceAsync(p.Id, 3);
        host.SignIn(bob.Id, "User");
        await PlaceAsync(p.Id, 2);

        // Ascending by total with page size 2: totals 10, 30 and 20 sort to 10, 20, 30, and the
        // first page holds 10 and 20.
        var staff = await Orders.GetAllAsync(null, 2, 0, null, false, OrderSort.TotalPrice, true, null, null, null, null);
        Assert.Equal(3, staff.TotalCount);
        Assert.Equal([10.0, 20], staff.Data.Select(o => o.TotalPrice));
        // The website flag limits the list to the signed-in caller, now bob, whose only order is
        // O003.
        var website = await Orders.GetAllAsync(null, 10, 0, null, true, null, null, null, null, null, null);
        Assert.Equal(("O003", "bob1 Customer"), (website.Data.Single().Code, website.Data.Single().User.Name));
        // Ann's orders total 10 and 30; with these filters and her id only the 30 one remains.
        var anns = await Orders.GetAllAsync(OrderStatus.WaitingPay, 10, 0, "", false, null, null, DateTime.UtcNow, null, 15, null, ann.Id);
        Assert.Equal(30, anns.Data.Single().TotalPrice);
    }

    [Fact]
    public async Task DetailsShowLinesAndStaffSeeCodes()
    {
        var ann = await CustomerAsync("ann@x.test");
        var bob = await CustomerAsync("bob1@x.test");
        var p = await ProductAsync("P001", 10, 2);
        host.SignIn(ann.Id, "User");
        var id = await PlaceAsync(p.Id, 2);
        await Orders.ResponseOnOrderAsync(id, OrderStatus.CONFIRM, "");

        var staff = (await Orders.GetDetailsAsync(id)).Data;
        // The line price is the plan price per unit, 10, not the product's own price.
        Assert.Equal(("P001", 2, 10.0), (staff.Products.Single().Code, staff.Products.Single().Quantity, staff.Products.Single().Price));
        Assert.Equal(["P001-1", "P001-2"], staff.Items.Select(i => i.Code).Order());
        var website = (await Orders.GetDetailsForWebsiteAsync(id)).Data;
        // The customer's view of the details lists no handed-out items, while staff see both
        // codes.
        Assert.Equal((OrderStatus.CONFIRM, 1, 0), (website.Status, website.Products.Count, website.Items.Count));
        host.SignIn(bob.Id, "User");
        // Another customer cannot see the order at all.
        await Assert.ThrowsAsync<NotFoundException>(() => Orders.GetDetailsForWebsiteAsync(id));
    }

    /// <summary>
    /// Needs a signed-in customer; creates product P001 with a single item, so one confirm uses up
    /// the stock.
    /// </summary>
    private async Task<Guid> ConfirmedOrderAsync()
    {
        var p = await ProductAsync("P001", 10, 1);
        var id = await PlaceAsync(p.Id, 1);
        await Orders.ResponseOnOrderAsync(id, OrderStatus.CONFIRM, "");
        return id;
    }

    [Fact]
    public async Task ExportOrderGivesItsItemsWithThePassword()
    {
        var ann = await CustomerAsync("ann@x.test");
        host.SignIn(ann.Id, "User");
        var id = await ConfirmedOrderAsync();
        var (file, _) = await Orders.ExportOrderToExcelFileAsync(id, (await OrderAsync(id)).Password);
        var sheet = new XSSFWorkbook(file.OpenReadStream()).GetSheetAt(0);
        Assert.Equal(1, sheet.LastRowNum);
        // The first three columns are product name, item code and serial.
        Assert.Equal(["Card P001", "P001-1", "SP001-1"], sheet.GetRow(1).Cells.Take(3).Select(c => c.StringCellValue));
    }

    [Fact]
    public async Task ExportOrderRefusesAWrongPassword()
    {
        var ann = await CustomerAsync("ann@x.test");
        host.SignIn(ann.Id, "User");
        var id = await ConfirmedOrderAsync();
        var error = await Assert.ThrowsAsync<ValidException>(() => Orders.ExportOrderToExcelFileAsync(id, "wrong"));
        Assert.Equal("Wrong order password", error.Message);
        // A null password is not refused here and yields the same one-row sheet.
        var (file, _) = await Orders.ExportOrderToExcelFileAsync(id, null);
        Assert.Equal(1, new XSSFWorkbook(file.OpenReadStream()).GetSheetAt(0).LastRowNum);
    }

    [Fact]
    public async Task ExportOrdersHoldsTheFilteredRows()
    {
        var ann = await CustomerAsync("ann@x.test");
        host.SignIn(ann.Id, "User");
        await ConfirmedOrderAsync();
        // A second order of the same product is placed but never confirmed, so the CONFIRM filter
        // below leaves only O001.
        await PlaceAsync((await Db.Product.FirstAsync()).Id, 2);
        var (file, _) = await Orders.ExportToExcelAsync(OrderStatus.CONFIRM, "ann", null, null, null, null);
        var sheet = new XSSFWorkbook(file.OpenReadStream()).GetSheetAt(0);
        Assert.Equal(1, sheet.LastRowNum);
        Assert.Equal(["O001", "ann Customer"], sheet.GetRow(1).Cells.Take(2).Select(c => c.StringCellValue));
    }

    [Fact]
    public async Task ResendMailsThePassword()
    {
        var ann = await CustomerAsync("ann@x.test");
        var p = await ProductAsync("P001", 10, 1);
        host.SignIn(ann.Id, "User");
        var id = await PlaceAsync(p.Id, 1);
        await Orders.ResendOrderPasswordAsync(id);
        // The order password is read from the database and must appear in one of the two mails.
        Assert.Contains(await host.MailsAsync(2), m => m.Contains((Db.Order.Single().Password)));
    }

    [Fact]
    public async Task YearlyLogsCountConfirmedSales()
    {
        var ann = await CustomerAsync("ann@x.test");
        host.SignIn(ann.Id, "User");
        await ConfirmedOrderAsync();
        var p = await Db.Product.FirstAsync();
        await BatchAsync(p.Id, 9, "A", "B", "C", "D", "E");
        // Item B is marked invalid directly in the database.
        await Db.ProductItem.Where(i => i.Code == "B").ExecuteUpdateAsync(s => s.SetProperty(i => i.IsValid, false));
        await Orders.ResponseOnOrderAsync(await PlaceAsync(p.Id, 1), OrderStatus.CONFIRM, "");
        // This last order is placed but not confirmed.
        await PlaceAsync(p.Id, 1);

        var year = DateTime.UtcNow.Year;
        var log = (await Orders.GetLogByYearAsync(year, null, 10, 0, null, default, true)).Data;
        var log2 = (await Orders.GetLogByYearAsync2(year, "P0", 10, 0, category.Id, default, true)).Data;
        // Two confirmed orders of one unit at plan price 10 give 2 units sold and 20 revenue.
        Assert.Equal((2, 20.0, 5), (log.TotalQuantitySold, log.TotalRevenue, log.TotalQuantity));
        Assert.Equal((2, 20.0, 3, 30.0), (log2.TotalQuantitySold, log2.TotalRevenue, log2.TotalQuantity, log2.TotalPrice));
        var games = log2.Categories.Single();
        Assert.Equal(("Games", 30.0, 2), (games.Name, games.TotalPrice, games.Products.Single().Quantity));
    }

    [Fact]
    public async Task MostBuyersRankConfirmedUnits()
    {
        var ann = await CustomerAsync("ann@x.test");
        var bob = await CustomerAsync("bob1@x.test");
        var p = await ProductAsync("P001", 10, 9);
        host.SignIn(ann.Id, "User");
        await Orders.ResponseOnOrderAsync(await PlaceAsync(p.Id, 1), OrderStatus.CONFIRM, "");
        // Ann's order of 5 stays unconfirmed, so ranking counts bob's 3 confirmed units above
        // ann's 1.
        await PlaceAsync(p.Id, 5);
        host.SignIn(bob.Id, "User");
        await Orders.ResponseOnOrderAsync(await PlaceAsync(p.Id, 3), OrderStatus.CONFIRM, "");

        var buyers = await Orders.GetMostUserBuyAsync(10, 0);
        Assert.Equal(2, buyers.TotalCount);
        Assert.Equal([bob.Id, ann.Id], buyers.Data.Select(u => u.Id));
    }

    [Fact]
    public async Task PurchasedCountsTheYearsUnits()
    {
        var ann = await CustomerAsync("ann@x.test");
        var p = await ProductAsync("P001", 10, 1);
        host.SignIn(ann.Id, "User");
        await PlaceAsync(p.Id, 2);
        await PlaceAsync(p.Id, 3);
        // Placed but unconfirmed orders count: 2 + 3 = 5 units this year, none in the year before.
        Assert.Equal(5, await Orders.GetAllPurchasedAsync(DateTime.UtcNow.Year));
        Assert.Equal(0, await Orders.GetAllPurchasedAsync(DateTime.UtcNow.Year - 1));
    }

    [Fact]
    public async Task AddOrderByCodesPushes()
    {
        var ann = await CustomerAsync("ann@x.test");
        await ProductAsync("P001", 10, 1);
        // Every product's ApprovedUserId is set to the customer before ordering by code.
        await Db.Product.ExecuteUpdateAsync(s => s.SetProperty(p => p.ApprovedUserId, ann.Id));
        host.SignIn(ann.Id, "User");
        var id = await Repo.AddOrder([new() { ProductCode = "P001", Quantity = 2 }]);
        var order = await Db.Order.AsNoTracking().Include(o => o.OrderProducts).FirstAsync(o => o.Id == id);
        // The total is 2 × PriceMMK 100 = 200, not the plan price.
        Assert.Equal((200.0, 2, 2), (order.TotalPrice, order.Qty, order.OrderProducts.Single().Quantity));
        var payment = await Db.TransactionModels.AsNoTracking().SingleAsync();
        Assert.Equal((100.0, 200.0), (payment.SourceAmount, payment.DestinationAmount));
        // The customer's token gets one push containing "Order Successful".
        Assert.Contains("Order Successful", Outbox().Single());
    }

    [Fact]
    public async Task BuyProductReadsACsvFile()
    {
        var ann = await CustomerAsync("ann@x.test");
        await ProductAsync("P001", 10, 1);
        await ProductAsync("P002", 5, 1);
        await Db.Product.ExecuteUpdateAsync(s => s.SetProperty(p => p.ApprovedUserId, ann.Id));
        host.SignIn(ann.Id, "User");
        // A header row, then one product code and quantity per line.
        var csv = TestHost.File("buy.csv", Encoding.UTF8.GetBytes("code,qty\nP001,2\nP002,1\n"));
        var result = await Repo.BuyProduct(new BuyFormFileDto { File = csv, UserId = ann.Id });
        // 2 × 100 + 1 × 50 = 250 from the products' PriceMMK, over 3 units.
        Assert.Equal((true, 250.0, "ann Customer"), (result.IsSuccess, result.TotalPrice, result.FullName));
        Assert.Equal(3, (await OrderAsync(result.OrderId)).Qty);
    }

    [Fact]
    public async Task ConfirmOrderRecordsTheAdmin()
    {
        var ann = await CustomerAsync("ann@x.test");
        var p = await ProductAsync("P001", 10, 1);
        host.SignIn(ann.Id, "User");
        var id = await PlaceAsync(p.Id, 1);
        host.SignIn((await AdminAsync()).Id, "SuperAdmin");
        // The first confirm returns the order id; a repeat returns "Already updated" and changes
        // nothing.
        Assert.Equal(id.ToString(), await Repo.ConfirmOrder(id));
        Assert.Equal(OrderStatus.CONFIRM, (await OrderAsync(id)).Status);
        // The recorded admin name is the signed-in admin's first and last names.
        Assert.Equal("Super Admin", (await Db.TransactionModels.SingleAsync()).ReceiverAdminName);
        Assert.Equal("Already updated", await Repo.ConfirmOrder(id));
    }

    [Fact]
    public async Task CancelAndDeleteRefundTheCardValue()
    {
        var ann = await CustomerAsync("ann@x.test");
        var p = await ProductAsync("P001", 10, 1);
        host.SignIn(ann.Id, "User");
        var cancelled = await PlaceAsync(p.Id, 1);
        var deleted = await PlaceAsync(p.Id, 2);
        await Repo.CancelOrder(cancelled);
        await Repo.DeleteOrder(deleted);
        // Cancelling also sets the order's total to zero.
        Assert.Equal((OrderStatus.Cancel, 0.0), ((await OrderAsync(cancelled)).Status, (await OrderAsync(cancelled)).TotalPrice));
        Assert.Equal(OrderStatus.Delete, (await OrderAsync(deleted)).Status);
        // Refunds go to CardValue, not Balance: 1 × 10 + 2 × 10 = 30.
        Assert.Equal(30, (await UserAsync(ann.Id)).CardValue);
        Assert.Equal(["Refund Balance", "Refund Balance"], await Db.TransactionModels.Select(t => t.Reason).ToListAsync());
        // Delete also pushes an "Order Cancelled" message, one per order.
        Assert.Equal(2, Outbox().Count(l => l.Contains("Order Cancelled")));
    }

    [Fact]
    public async Task UserCancelsOwnPendingOrder()
    {
        var ann = await CustomerAsync("ann@x.test");
        var p = await ProductAsync("P001", 10, 1);
        host.SignIn(ann.Id, "User");
        var id = await PlaceAsync(p.Id, 2);
        Assert.Equal(id.ToString(), await Repo.CancelUserOrder(id));
        Assert.Equal(OrderStatus.Cancel, (await OrderAsync(id)).Status);
        // 2 × 10 refunded to CardValue.
        Assert.Equal(20, (await UserAsync(ann.Id)).CardValue);
        // Every line of the cancelled order is marked invalid.
        Assert.False(await Db.OrderProduct.AnyAsync(op => op.IsValid));
    }

    [Fact]
    public async Task OrderListGivesPageMeta()
    {
        var ann = await CustomerAsync("ann@x.test");
        var p = await ProductAsync("P001", 10, 1);
        host.SignIn(ann.Id, "User");
        await PlaceAsync(p.Id, 1);
        await PlaceAsync(p.Id, 2);
        // The last two arguments read as page 2 of size 1: two orders give two pages, and that
        // page holds one order.
        var (meta, orders) = await Repo.GetOrderList(ann.Id, OrderStatus.WaitingPay, "ann", 5, null, null, null, 2, 1);
        Assert.Equal((2, 2, 2), (meta.TotalItem, meta.TotalPage, meta.CurrentPage));
        // The list leaves the user's Password empty.
        Assert.Equal(("ann", "P001", null), (orders.Single().User.FirstName, orders.Single().Products.Single().Code, orders.Single().User.Password));
    }

    [Fact]
    public async Task UpdateReplacesLinesAndRefundsTheDifference()
    {
        var ann = await CustomerAsync("ann@x.test");
        var p = await ProductAsync("P001", 10, 1);
        var q = await ProductAsync("P002", 3, 1);
        host.SignIn(ann.Id, "User");
        var id = await PlaceAsync(p.Id, 2);
        // The order becomes one unit of P002 at a total of 15, replacing the P001 line.
        await Repo.Update(id, 15, [new() { ProductId = q.Id, Qty = 1 }]);
        var order = await Db.Order.AsNoTracking().Include(o => o.OrderProducts.Where(op => op.IsValid)).FirstAsync(o => o.Id == id);
        // The new line's price, 30, is P002's PriceMMK (3 × 10), while the total is the 15 passed
        // in.
        Assert.Equal((15.0, 1, q.Id, 30.0), (order.TotalPrice, order.Qty, order.OrderProducts.Single().ProductId, order.OrderProducts.Single().Price));
        // The difference between the old total 20 and the new 15 goes to CardValue: 5.
        Assert.Equal(5, (await UserAsync(ann.Id)).CardValue);
        Assert.Equal("", (await Db.TransactionModels.SingleAsync()).Reason);
        // The single order now lists only P002.
        Assert.Equal("P002", (await Repo.GetOrderList(null, null, null, null, null, null, null, 1, 10)).Item2.Single().Products.Single().Code);
    }
}
