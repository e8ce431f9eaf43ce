/*
 * Places an order for the current user from a list of product lines. It checks the quantities,
 * prices each distinct product at the plan price open to that user, checks and debits the user's
 * balance, and stores the order with its lines inside one database transaction. After the commit
 * it sends a confirmation email built from an HTML template and then a notification, each in its
 * own try block, so their failures leave the committed order in place. An exception in the
 * transactional part rolls the transaction back and is rethrown to the caller.
 */
using ObroVo_Database.Models.Auth;
using ObroVo_Database.Models.Order;
using ObroVo_Database.Models.Plan;
using ObroVo_DTO.Mail;
using ObroVo_DTO.Notification;
using ObroVo_DTO.Order;
using PelmeLio.Authentication;
using PelmeLio.Notification;
using ObroVo_SharedKernal.Enum;
using ObroVo_SharedKernal.Exceptions;
using ObroVo_SharedKernal.Helper;
using ObroVo_SharedKernal.Resource;
using ObroVo_Database.SQLConnection;
using ObroVo_Services;
using ObroVo_Services.MailService;
using ObroVo_SharedKernal.Pagination;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;

namespace PelmeLio.Order;

public partial class OrderRepository(
    LCDbContext context,
    IAuthenticationRepository authenticationRepository,
    IStringLocalizer<OrderRepository> orderLocalizer,
    IMailService mailService,
    INotificationRepo notificationRepo,
	IWebHostEnvironment hostingEnvironment,
	IFCMService fCMservice,
	JwtVerification _jwtVerification
	) : IOrderRepository
{
	#region Make Order Depricated

	/// <summary>
	/// Takes one entry per requested line, and several entries may name the same product. Returns
	/// the id of the new order.
	/// </summary>
	public async Task<Guid> AddAsync(List<AddOrderFormDto> dto)
    {
        // The whole list is rejected if any line has a zero or negative quantity, before any
        // database work starts.
        if (dto.Any(d => d.Quantity <= 0))
        {
            throw new ArgumentOutOfRangeException(nameof(dto));
        }
        try
        {
            // Opens the transaction that the commit below or the rollback in the outer catch
            // closes, and the order insert and the balance debit run inside it.
            await context.Database.BeginTransactionAsync();
            // Raises the command timeout to 500 seconds for the commands run on this context.
            context.Database.SetCommandTimeout(500);
            var user = await authenticationRepository.GetCurrentUser();

            dto = dto.OrderBy(x => x.ProductId).ToList();
            List<Guid> productIds = dto.Select(d => d.ProductId).ToList();

            var currentDate = DateTime.UtcNow.Date;

            // Loads each requested product once, keyed by id, in a single SQL query. Each product
            // comes with only its valid plan links, each plan's users, and its valid expiry rows
            // dated today or earlier. A product id requested twice still yields one entry.
            var productsWithPlanAndExpiry = await context.Product.AsNoTracking()
                .Where(p => productIds.Contains(p.Id))
                .Include(p => p.ProductPlans.Where(pp => pp.IsValid))
                .ThenInclude(p => p.Plan)
                .ThenInclude(p => p.Users)
                .Include(p => p.ProductExpires.Where(pe => pe.ExpireDate.Date <= currentDate && pe.IsValid))
                .AsSingleQuery()
                .ToDictionaryAsync(p => p.Id);
			double totalPrice = 0;
			List<OrderProductModel> orderProducts = [];
			foreach (var productModel in productsWithPlanAndExpiry)
            {
                // Takes the first valid plan link whose plan includes the current user, and that
                // link's Price and Discount are what the order line records.
                var userPlanProduct = productModel.Value.ProductPlans.FirstOrDefault(planProduct =>
                    planProduct.Plan.Users.Any(planUser => planUser.UserId == user.Id));
                if(userPlanProduct == null)
                {
                    throw new ValidException(orderLocalizer[ErrorMessages.ThisPlanIsNoLongerExsist]);
                }
				// Lines sharing a ProductId add up, e.g. two lines of 2 and 3 for one product price
				// as 5 on one order line. A productId with no row in the database adds nothing and
				// gets no order line.
				totalPrice += userPlanProduct.Price * dto.Where(d => d.ProductId == productModel.Value.Id).Sum(x => x.Quantity);

				orderProducts.Add(
                    new OrderProductModel()
                    {
                        ProductId = productModel.Key,
                        Price = userPlanProduct.Price,
                        Discount = userPlanProduct.Discount,
                        Quantity = dto.Where(d => d.ProductId == productModel.Key)
                            .Sum(d => d.Quantity)
                    });
            }

            // The balance is compared with the summed Price times Quantity, and the stored
            // Discount does not reduce totalPrice.
            if(user.Balance < totalPrice)
            {
                throw new ValidException(orderLocalizer[ErrorMessages.NoEnoughMoney]);
            }
            // Order numbers continue from the highest IncrementNumber among valid orders and start
            // at 1 when there are none. With a maximum of 41, the new order gets 42 and the code
            // O0042.
            int maxIncrementNumber = 0;
            if (await context.Order.Where(p => p.IsValid).AnyAsync())
            {
                maxIncrementNumber = await context.Order.Where(p => p.IsValid).MaxAsync(p => p.IncrementNumber);
            }
            // A random 10-character string stored as the order's Password.
            string password = StringHelper.GenerateRandomString(10);
            OrderModel orderModel = new OrderModel()
            {
                UserId = user.Id,
                TotalPrice = totalPrice,
                Code = "O00" + (maxIncrementNumber + 1),
                IncrementNumber = maxIncrementNumber + 1,
                Status = OrderStatus.WaitingPay,
                OrderProducts = orderProducts,
                Password = password
            };

            var orderEntry = await context.Order.AddAsync(orderModel);

            // The debit and the new order are saved and committed together, so from here on the
            // order stands even if the mail or notification fails.
            user.Balance -= totalPrice;
            await context.SaveChangesAsync();
            await context.Database.CommitTransactionAsync();

            #region msg and mail
            try
            {
                // Reads the order email template from the web root. It must hold placeholders {0}
                // to {5} for the string.Format call below.
                using var streamReader = new StreamReader(
                        hostingEnvironment.WebRootPath
                        + Constants.MakeOrderTemplatePath);
                string mail = await streamReader.ReadToEndAsync();
                streamReader.Close();
                string rows = string.Empty;
                // Builds one table row per loaded product, numbered from 1. The quantity is summed
                // from the request lines and the unit price comes from the matching order line, so
                // a quantity of 5 at price 20 shows a line total of 100.
                productsWithPlanAndExpiry.Select((value, index) => new { index, value })
                    .ToList()
                    .ForEach(numberedProduct =>
                    {
                        int productQuantity = dto.Where(d => d.ProductId == numberedProduct.value.Key).Sum(e => e.Quantity);
                        double productPrice = orderProducts.Where(x => x.ProductId == numberedProduct.value.Key).Select(x => x.Price).FirstOrDefault();
                        rows += @$"<tr>
  <td style=""padding: 8px; text-align: left; border-bottom: 1px solid #ddd;"">{numberedProduct.index + 1}</td>
  <td style=""padding: 8px; text-align: left; border-bottom: 1px solid #ddd;"">{numberedProduct.value.Value.Code}</td>
  <td style=""padding: 8px; text-align: left; border-bottom: 1px solid #ddd;"">{numberedProduct.value.Value.Name}</td>
  <td style=""padding: 8px; text-align: left; border-bottom: 1px solid #ddd;"">{productQuantity}</td>
  <td style=""padding: 8px; text-align: left; border-bottom: 1px solid #ddd;"">{productPrice}</td>
  <td style=""padding: 8px; text-align: left; border-bottom: 1px solid #ddd;"">{productPrice * productQuantity} </td>
</tr>";
                    });
                // The time shown in the email is UTC shifted by TimeZone minutes and formatted as
                // a 12-hour clock.
                var localTime = DateTime.UtcNow.AddMinutes(TimeZone);
                // Fills the template in this order: order code, user full name, user code, local
                // time, table rows and total price.
                mail = string.Format(
                    mail,
                    orderEntry.Entity.Code,
                    user.FullName,
                    user.Code,
                    localTime.ToString("yyyy-MM-dd hh:mm tt").Replace("م", "PM").Replace("ص", "AM"),
                    rows,
                    totalPrice);
                // The email goes to the current user's address, and any exception thrown inside
                // this block is caught and ignored.
                mailService.SendEmailAsync(new MailRequest()
                {
                    Body = mail,
                    Subject = "Make order",
                    ToEmails = { user.Email },
                });
            }
            catch (Exception ex)
            {

            }
            #endregion

            // The notification also runs after the commit, so its failure is swallowed as well.
            try
            {
                await notificationRepo.SendAsync(new SendNotificationDto()
                {
                    SenderId = user.Id,
                    ObjectId = orderEntry.Entity.Id,
                    ObjectCode = orderEntry.Entity.Code,
                    NotificationType = NotificationType.MakeAnOrder,
                });
            }
            catch (Exception ex)
            {

            }

            // Returns the id the order was given when it was saved.
            return orderEntry.Entity.Id;
        }
        catch (Exception e)
        {
            // Rolls back and rethrows the original exception, so the caller also receives the
            // validation messages for a missing plan or too little balance.
            await context.Database.RollbackTransactionAsync();
            throw;
        }
	}
    #endregion
}
