using System.Linq.Expressions;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using ObroVo_Database.Models.Coin;
using ObroVo_Database.Models.Order;
using ObroVo_Database.Models.Product;
using ObroVo_DTO.CommonDto;
using ObroVo_DTO.Mail;
using ObroVo_DTO.Notification;
using ObroVo_DTO.Order;
using ObroVo_DTO.Users;
using ObroVo_SharedKernal.Enum;
using ObroVo_SharedKernal.Exceptions;
using ObroVo_SharedKernal.Helper;
using ObroVo_SharedKernal.Resource;

namespace PelmeLio.Order;

public partial class OrderRepository
{
    // Minutes from UTC of the server's local time, used for the receipt's time.
    private static double TimeZone => TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow).TotalMinutes;

    /// <summary>
    /// Soft delete; a WaitingPay order's price goes back to the customer's balance.
    /// </summary>
    public async Task RemoveAsync(Guid orderId)
    {
        // The customer is loaded because a WaitingPay deletion credits their balance.
        var order = await context.Order.Include(o => o.User).FirstOrDefaultAsync(o => o.IsValid && o.Id == orderId)
            ?? throw new NotFoundException(orderLocalizer[ErrorMessages.OrderNotFound]);
        // Refused orders were already refunded when answered, so only an unanswered order gives
        // its price back here.
        if (order.Status == OrderStatus.WaitingPay)
        {
            order.User.Balance += order.TotalPrice;
        }
        // The row stays; every lookup here filters on IsValid, so the order disappears without
        // losing its items or history.
        order.IsValid = false;
        order.DeleteDate = DateTime.UtcNow;
        await context.SaveChangesAsync();
    }

    /// <summary>
    /// Answers a WaitingPay order. CONFIRM hands every line that many valid unsold items of its
    /// product from unexpired batches, earliest expiry first; any other status refuses the order,
    /// stores the note and refunds the price to the balance. The customer is mailed and notified.
    /// </summary>
    public async Task ResponseOnOrderAsync(Guid orderId, OrderStatus status, string note)
    {
        var order = await context.Order.Include(o => o.User).Include(o => o.OrderProducts)
            .FirstOrDefaultAsync(o => o.IsValid && o.Id == orderId)
            ?? throw new NotFoundException(orderLocalizer[ErrorMessages.OrderNotFound]);
        // A second answer would hand items over again or refund twice.
        if (order.Status != OrderStatus.WaitingPay)
        {
            throw new ValidException(orderLocalizer[ErrorMessages.OrderAlreadyAnswered]);
        }

        if (status == OrderStatus.CONFIRM)
        {
            // Only dates are compared, so a batch expiring today still counts.
            var today = DateTime.UtcNow.Date;
            List<ProductItemModel> items = [];
            // Items are only handed over once every line has enough, so a refusal changes nothing.
            foreach (var productQuantities in order.OrderProducts.Where(op => op.IsValid).GroupBy(op => op.ProductId, op => op.Quantity))
            {
                // Lines of the same product are summed so one query takes enough for all of them;
                // lines of 2 and 3 take 5 items.
                var quantity = productQuantities.Sum();
                // Unsold means no OrderId; earliest expiry first, so older batches leave stock
                // before newer ones.
                var lineItems = await context.ProductItem
                    .Where(i => i.IsValid && !i.OrderId.HasValue && i.ProductExpire.IsValid &&
                                i.ProductExpire.ProductId == productQuantities.Key && i.ProductExpire.ExpireDate.Date >= today)
                    .OrderBy(i => i.ProductExpire.ExpireDate).Take(quantity).ToListAsync();
                // Nothing has been assigned yet, so throwing here leaves stock and order
                // untouched.
                if (lineItems.Count < quantity)
                {
                    throw new ValidException(orderLocalizer[ErrorMessages.NoEnoughStock]);
                }
                items.AddRange(lineItems);
            }
            // Items are assigned only after every product has passed its check.
            items.ForEach(i => i.OrderId = order.Id);
        }
        else
        {
            // The note is stored only on refusal; CONFIRM ignores it.
            order.Note = note;
            order.User.Balance += order.TotalPrice;
        }
        order.Status = status;
        // Item assignment, status and refund are written together in this one save.
        await context.SaveChangesAsync();

        // A mail failure is swallowed: the answer is already saved and the notification below is
        // still sent.
        try
        {
            // ConfirmOrder takes {0} order code, {1} name, {2} order password; RejectOrder takes
            // {0} order code, {1} name, {2} note, {3} refunded amount.
            if (status == OrderStatus.CONFIRM)
            {
                await SendMailAsync(Constants.ConfirmOrderTemplatePath, "Order confirmed", order.User.Email,
                    order.Code, order.User.FullName, order.Password);
            }
            else
            {
                await SendMailAsync(Constants.RejectOrderTemplatePath, "Order refused", order.User.Email,
                    order.Code, order.User.FullName, note, order.TotalPrice);
            }
        }
        catch (Exception ex) { }

        await notificationRepo.SendAsync(new SendNotificationDto()
        {
            ObjectId = order.Id,
            ObjectCode = order.Code,
            RecipientId = order.UserId,
            NotificationType = status == OrderStatus.CONFIRM ? NotificationType.ConfirmOrder : NotificationType.RejectOrder,
        });
    }

    /// <summary>
    /// Zero-based pages. fromWebsite lists only the caller's orders, else userId when given.
    /// </summary>
    public async Task<CommonResponseDto<List<OrderDto>>> GetAllAsync(OrderStatus? orderStatus, int pageSize,
        int pageNum, string? search, bool fromWebsite, OrderSort? orderSort, bool? isAsc, DateTime? from, DateTime? to,
        double? fromTotalPrice, double? toTotalPrice, Guid? userId = null)
    {
        // The website caller always sees only their own orders, whatever userId was passed.
        if (fromWebsite)
        {
            userId = _jwtVerification.UserId;
        }
        var filter = Filter(orderStatus, search, from, to, fromTotalPrice, toTotalPrice, userId);
        var query = context.Order.Where(filter);
        // A null or unknown sort lists newest first; isAsc null counts as descending.
        query = orderSort switch
        {
            OrderSort.Code => isAsc == true ? query.OrderBy(o => o.IncrementNumber) : query.OrderByDescending(o => o.IncrementNumber),
            OrderSort.Date => isAsc == true ? query.OrderBy(o => o.CreateDate) : query.OrderByDescending(o => o.CreateDate),
            OrderSort.TotalPrice => isAsc == true ? query.OrderBy(o => o.TotalPrice) : query.OrderByDescending(o => o.TotalPrice),
            OrderSort.Status => isAsc == true ? query.OrderBy(o => o.Status) : query.OrderByDescending(o => o.Status),
            OrderSort.UserName => isAsc == true ? query.OrderBy(o => o.User.FullName) : query.OrderByDescending(o => o.User.FullName),
            _ => query.OrderByDescending(o => o.CreateDate),
        };

        // pageNum is zero-based: page 2 at size 10 skips 20 orders.
        var data = await query.Skip(pageSize * pageNum).Take(pageSize).Select(o => new OrderDto
        {
            Id = o.Id,
            Code = o.Code,
            Status = o.Status,
            TotalPrice = o.TotalPrice,
            CreateDate = o.CreateDate,
            User = new UserDto { Id = o.UserId, Code = o.User.Code, Name = o.User.FullName }
        }).ToListAsync();

        // Counts every filtered order, not just this page.
        var count = await context.Order.Where(filter).CountAsync();

        return new CommonResponseDto<List<OrderDto>>(data, pageSize, pageNum, count);
    }

    /// <summary>
    /// Staff details: the valid lines, and the item codes once the order is confirmed.
    /// </summary>
    public Task<CommonResponseDto<OrderDetailsDto>> GetDetailsAsync(Guid orderId) => GetDetailsAsync(orderId, null);

    /// <summary>
    /// The caller's own order only; its codes come through ExportOrderToExcelFileAsync.
    /// </summary>
    public Task<CommonResponseDto<OrderDetailsDto>> GetDetailsForWebsiteAsync(Guid orderId) =>
        GetDetailsAsync(orderId, _jwtVerification.UserId);

    private async Task<CommonResponseDto<OrderDetailsDto>> GetDetailsAsync(Guid orderId, Guid? userId)
    {
        // A null userId is staff access and finds any customer's order.
        var order = await context.Order.Where(o => o.IsValid && o.Id == orderId && (!userId.HasValue || o.UserId == userId))
            .Select(o => new OrderDetailsDto
            {
                Id = o.Id,
                Code = o.Code,
                Status = o.Status,
                TotalPrice = o.TotalPrice,
                CreateDate = o.CreateDate,
                Note = o.Note,
                User = new UserDto { Id = o.UserId, Code = o.User.Code, Name = o.User.FullName },
                Products = o.OrderProducts.Where(op => op.IsValid).Select(op => new OrderLineDto
                {
                    ProductId = op.ProductId,
                    Code = op.Product.Code,
                    Name = op.Product.Name,
                    Price = op.Price,
                    Quantity = op.Quantity
                }).ToList()
            }).FirstOrDefaultAsync() ?? throw new NotFoundException(orderLocalizer[ErrorMessages.OrderNotFound]);

        // Item codes go only to staff, and only once items exist, i.e. after CONFIRM.
        if (!userId.HasValue && order.Status == OrderStatus.CONFIRM)
        {
            order.Items = await GetOrderItemsAsync(orderId);
        }
        return new CommonResponseDto<OrderDetailsDto>(order);
    }

    /// <summary>
    /// Sorted by product code, then expiry, so one product's items sit together.
    /// </summary>
    private Task<List<OrderItemDto>> GetOrderItemsAsync(Guid orderId) => context.ProductItem
        .Where(i => i.OrderId == orderId)
        .OrderBy(i => i.ProductExpire.Product.Code).ThenBy(i => i.ProductExpire.ExpireDate)
        .Select(i => new OrderItemDto
        {
            ProductName = i.ProductExpire.Product.Name,
            Code = i.Code,
            SerialNumber = i.SerialNumber,
            ExpireDate = i.ProductExpire.ExpireDate
        }).ToListAsync();

    /// <summary>
    /// The sheet of the order's items. A given password must be the order's; staff pass none.
    /// </summary>
    public async Task<(IFormFile file, MemoryStream stream)> ExportOrderToExcelFileAsync(Guid orderId, string? password)
    {
        var order = await context.Order.AsNoTracking().FirstOrDefaultAsync(o => o.IsValid && o.Id == orderId)
            ?? throw new NotFoundException(orderLocalizer[ErrorMessages.OrderNotFound]);
        // A null password skips the check; otherwise it must equal the stored one exactly.
        if (password != null && password != order.Password)
        {
            throw new ValidException(orderLocalizer[ErrorMessages.WrongOrderPassword]);
        }

        var items = await GetOrderItemsAsync(orderId);
        // A missing serial number becomes an empty cell; dates are written as yyyy-MM-dd.
        return ToExcelFile($"Order {order.Code}", ["Product", "Code", "Serial number", "Expiry date"],
            items.Select(i => new[] { i.ProductName, i.Code, i.SerialNumber ?? "", i.ExpireDate.ToString("yyyy-MM-dd") }));
    }

    public async Task<(IFormFile file, MemoryStream stream)> ExportToExcelAsync(OrderStatus? orderStatus, string? search,
        DateTime? from, DateTime? to, double? fromTotalPrice, double? toTotalPrice, Guid? userId = null)
    {
        // No paging: every matching order is read into memory.
        var orders = await context.Order.Where(Filter(orderStatus, search, from, to, fromTotalPrice, toTotalPrice, userId))
            .Include(o => o.User).OrderByDescending(o => o.CreateDate).AsNoTracking().ToListAsync();

        // Total prices use the server culture's number format.
        return ToExcelFile("List of orders", ["Document number", "User name", "Date", "Total price", "Status"],
            orders.Select(o => new[] { o.Code, o.User.FullName, o.CreateDate.ToString("yyyy-MM-dd"), o.TotalPrice.ToString(), o.Status.ToString() }));
    }

    /// <summary>
    /// Mails the order's password to its customer.
    /// </summary>
    public async Task ResendOrderPasswordAsync(Guid orderId)
    {
        var order = await context.Order.Include(o => o.User).FirstOrDefaultAsync(o => o.IsValid && o.Id == orderId)
            ?? throw new NotFoundException(orderLocalizer[ErrorMessages.OrderNotFound]);
        // OrderPassword takes {0} order code, {1} password.
        await SendMailAsync(Constants.OrderPasswordTemplatePath, "Order password", order.User.Email, order.Code, order.Password);
    }

    /// <summary>
    /// Customers ranked by the units on their valid lines of valid confirmed orders; zero-based pages.
    /// </summary>
    public async Task<CommonResponseDto<List<UserDto>>> GetMostUserBuyAsync(int pageSize, int pageNum)
    {
        // Grouping on id, code and name together keeps one group per customer.
        var query = context.OrderProduct
            .Where(op => op.IsValid && op.Order.IsValid && op.Order.Status == OrderStatus.CONFIRM)
            .GroupBy(op => new { op.Order.UserId, op.Order.User.Code, op.Order.User.FullName })
            .Select(g => new { g.Key, Quantity = g.Sum(op => op.Quantity) });

        // Ties on quantity are ordered by customer code so pages neither repeat nor skip anyone.
        var data = await query.OrderByDescending(g => g.Quantity).ThenBy(g => g.Key.Code)
            .Skip(pageSize * pageNum).Take(pageSize)
            .Select(g => new UserDto { Id = g.Key.UserId, Code = g.Key.Code, Name = g.Key.FullName })
            .ToListAsync();

        // Counts customers, not lines.
        var count = await query.CountAsync();

        return new CommonResponseDto<List<UserDto>>(data, pageSize, pageNum, count);
    }

    /// <summary>
    /// Product code and quantity per line, separated by a comma; the first line is a header.
    /// </summary>
    private List<BuyProduct> ReadCsv(Stream stream)
    {
        using var reader = new StreamReader(stream);
        // Splitting on newline and trimming also drops a carriage return, and blank lines are
        // removed; a line without a comma or with a non-integer quantity throws.
        return reader.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Skip(1)
            .Select(line => line.Split(','))
            .Select(cells => new BuyProduct { ProductCode = cells[0].Trim(), Qty = int.Parse(cells[1]) })
            .ToList();
    }

    /// <summary>
    /// Replaces the order's valid lines (soft delete) with the given ones at their products' MMK
    /// price, sets its total, and gives the difference back to the customer's card value,
    /// recorded as a Refund transaction with the reason. The caller saves.
    /// </summary>
    private async Task UpdateQtyAndPriceAfterEdit(OrderModel orderModel, double totalPrice, List<UpdateOrderProduct> products, string reason)
    {
        var productIds = products.Select(p => p.ProductId).ToList();
        // Prices come from the product now, not from the old lines; an id not in the database
        // throws when its line is built.
        var prices = await context.Product.Where(p => productIds.Contains(p.Id)).ToDictionaryAsync(p => p.Id, p => p.PriceMMK);
        // Old lines are soft-deleted so they remain as history.
        foreach (var orderProduct in orderModel.OrderProducts.Where(op => op.IsValid))
        {
            orderProduct.IsValid = false;
            orderProduct.DeleteDate = DateTime.UtcNow;
        }
        orderModel.OrderProducts.AddRange(products.Select(p => new OrderProductModel
        {
            ProductId = p.ProductId,
            Quantity = p.Qty,
            Price = prices[p.ProductId]
        }));
        // An empty list leaves Qty at 0.
        orderModel.Qty = products.Sum(p => p.Qty);

        var user = await context.Users.FirstAsync(u => u.Id == orderModel.UserId);
        // Must run before TotalPrice is overwritten: old 5000, new 3000 credits 2000; a higher new
        // total debits.
        user.CardValue += orderModel.TotalPrice - totalPrice;
        // Records the old total as source and the new total as destination.
        await context.TransactionModels.AddAsync(new TransactionModel
        {
            SourceAmount = orderModel.TotalPrice,
            DestinationAmount = totalPrice,
            TransactionType = (int)TransactionType.Refund,
            UserId = orderModel.UserId,
            OrderId = orderModel.Id,
            Reason = reason
        });
        orderModel.TotalPrice = totalPrice;
    }

    /// <summary>
    /// Date bounds are inclusive whole days; search matches the order code, the customer's code or
    /// their name.
    /// </summary>
    private static Expression<Func<OrderModel, bool>> Filter(OrderStatus? orderStatus, string? search, DateTime? from,
        DateTime? to, double? fromTotalPrice, double? toTotalPrice, Guid? userId) => o => o.IsValid &&
        (!userId.HasValue || o.UserId == userId) &&
        (!orderStatus.HasValue || o.Status == orderStatus) &&
        (string.IsNullOrEmpty(search) || o.Code.Contains(search) || o.User.Code.Contains(search) || o.User.FullName.Contains(search)) &&
        (!from.HasValue || o.CreateDate.Date >= from.Value.Date) &&
        (!to.HasValue || o.CreateDate.Date <= to.Value.Date) &&
        (!fromTotalPrice.HasValue || o.TotalPrice >= fromTotalPrice) &&
        (!toTotalPrice.HasValue || o.TotalPrice <= toTotalPrice);

    /// <summary>
    /// Reads the template, fills its placeholders in order and mails it.
    /// </summary>
    private async Task SendMailAsync(string templatePath, string subject, string email, params object[] values)
    {
        // The template path is appended to WebRootPath as it stands.
        using var streamReader = new StreamReader(hostingEnvironment.WebRootPath + templatePath);
        // The template goes through string.Format, so literal braces must be doubled and every
        // placeholder needs a value, or it throws.
        var mail = string.Format(await streamReader.ReadToEndAsync(), values);
        await mailService.SendEmailAsync(new MailRequest()
        {
            Body = mail,
            Subject = subject,
            ToEmails = { email },
        });
    }

    /// <summary>
    /// One sheet with a bold header row, returned the way CategoryRepository.ExportToExcelAsync does.
    /// </summary>
    private static (IFormFile file, MemoryStream stream) ToExcelFile(string name, string[] headers, IEnumerable<string[]> rows)
    {
        IWorkbook workbook = new XSSFWorkbook();
        var sheet = workbook.CreateSheet(name);
        var headerStyle = workbook.CreateCellStyle();
        var font = workbook.CreateFont();
        font.IsBold = true;
        headerStyle.SetFont(font);

        var rowNumber = 0;
        // The header is prepended so it becomes row 0, the only bold row.
        foreach (var cells in rows.Prepend(headers))
        {
            var row = sheet.CreateRow(rowNumber);
            for (var columnNumber = 0; columnNumber < cells.Length; columnNumber++)
            {
                row.CreateCell(columnNumber).SetCellValue(cells[columnNumber]);
                if (rowNumber == 0)
                {
                    row.Cells[columnNumber].CellStyle = headerStyle;
                }
            }
            rowNumber++;
        }

        var memoryStream = new MemoryStream();
        // Writing with leaveOpen false closes this stream; ToArray still works on a closed
        // MemoryStream, so the bytes are copied into a fresh readable stream.
        workbook.Write(memoryStream, false);
        var fileStream = new MemoryStream(memoryStream.ToArray());
        IFormFile formFile = new FormFile(fileStream, 0, fileStream.Length, null, name + ".xlsx")
        {
            Headers = new HeaderDictionary(),
            ContentType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"
        };
        // The caller owns the returned stream and must keep it open while the file is read.
        return (formFile, fileStream);
    }
}
