/*
 * Places, confirms, cancels, deletes, edits and lists orders through the shared EF Core context,
 * taking the caller from _jwtVerification.UserId. Each write method opens a database transaction
 * and stages entity changes. It then calls SaveChangesAsync once, may push a notification through
 * fCMservice, and only then commits, so an exception inside the try rolls back the rows already
 * saved. AddOrder and BuyProduct build a WaitingPay order with its line rows and a Payment
 * transaction record, and ConfirmOrder moves an order to CONFIRM with a Purchase record.
 * CancelOrder, DeleteOrder, CancelUserOrder and Update pass the stored order to
 * UpdateQtyAndPriceAfterEdit before saving. GetOrderList only reads, returning one filtered,
 * newest-first page with paging metadata.
 */
using System.Linq;
using ObroVo_Database;
using ObroVo_Database.Models.Auth;
using ObroVo_Database.Models.Coin;
using ObroVo_Database.Models.Order;
using ObroVo_Database.Models.Product;
using ObroVo_DTO.Order;
using PelmeLio.Product;
using PelmeLio.Users;
using ObroVo_Services;
using ObroVo_SharedKernal.Exceptions;
using ObroVo_SharedKernal.Pagination;
using ObroVo_SharedKernal.Enum;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.EntityFrameworkCore;

namespace PelmeLio.Order
{
    public partial class OrderRepository : IOrderRepository
    {
        /// <summary>
        /// Builds a WaitingPay order for the current user from the posted lines and returns its id.
        /// It returns Guid.Empty when any line names an unknown product code or a quantity of zero
        /// or less. An early return leaves the transaction uncommitted, and the await using
        /// disposes it, so nothing from that call is written.
        /// </summary>
        public async Task<Guid> AddOrder(List<AddOrderFormDto> dto)
        {
            await using var transaction = await context.Database.BeginTransactionAsync();
            try
            {
                var orderModel = new OrderModel()
                {
                    Id = Guid.NewGuid(), // the lines and the transaction below take it before the order is added
                    Status = OrderStatus.WaitingPay,
                    TotalPrice = 0,
                    Qty = 0,
                    UserId = _jwtVerification.UserId
                };

                // Codes are gathered first so EF Core can turn Contains into one IN filter.
                // ToDictionaryAsync keyed by Code throws if two stored products share a code,
                // while a code repeated in the request simply maps both lines to the same product.
                var productCodes = dto.Select(o => o.ProductCode).ToList();
                // The user is loaded tracked, so the CardValue change further down is saved
                // together with the order.
                var user = await context.Users.FirstOrDefaultAsync(u => u.Id == _jwtVerification.UserId);

                // Fetch all matching products in one query
                var products = await context.Product
                    .Where(p => productCodes.Contains(p.Code))
                    .ToDictionaryAsync(p => p.Code);

                // Running total in the products' PriceMMK unit: lines of 2 × 1500 and 1 × 4000
                // give 7000, and orderModel.Qty ends at 3.
                var totalMmk = 0.0;

                var orderProducts = new List<OrderProductModel>();
                foreach (var o in dto)
                {

                    // A lookup miss covers any code that matched no row.
                    if (!products.TryGetValue(o.ProductCode, out var product))
                    {
                        return Guid.Empty; // Invalid product code — reject the entire request
                    }

                    if (o.Quantity <= 0)
                    {
                        return Guid.Empty; // Invalid quantity — reject the entire request
                    }

                    totalMmk += product.PriceMMK * o.Quantity;
                    orderModel.Qty += o.Quantity; // Accumulate absolute quantities
                    // Each line stores the unit price read now and takes the pre-assigned order
                    // id, because the order row itself is only staged further down.
                    orderProducts.Add(new OrderProductModel
                    {
                        Price = product.PriceMMK,
                        Quantity = o.Quantity,
                        ProductId = product.Id,
                        OrderId = orderModel.Id
                    });
                }

                // Update product statuses — batch sold products into a single query
                var soldProductCodes = dto.Where(o => o.OrderType == (int)OrderType.Sold)
                    .Select(o => o.ProductCode)
                    .ToList();
                // Only lines whose OrderType equals Sold are marked. The second query returns the
                // same tracked instances already held in products, so the Status change is saved
                // without calling Update.
                if (soldProductCodes.Any())
                {
                    var soldProducts = await context.Product
                        .Where(p => soldProductCodes.Contains(p.Code))
                        .ToListAsync();
                    foreach (var p in soldProducts)
                    {
                        p.Status = (int)OrderStatus.CONFIRM;
                    }
                }

                // Independently of the order type, any fetched product whose
                // ProductStatusForPublic is YourFailed also gets CONFIRM.
                foreach (var productModel in products.Values)
                {
                    if (productModel.ProductStatusForPublic == (int)AdminProductType.YourFailed)
                    {
                        productModel.Status = (int)OrderStatus.CONFIRM;
                        context.Product.Update(productModel);
                    }
                }
                
                
                orderModel.TotalPrice = totalMmk;

                // The sum runs in the database, so the status changes staged above are not visible
                // to it yet. It adds PriceMMK of products still stored as WaitingPay and approved
                // for the caller.
                var totalPrice = await context.Product
                    .Where(p => p.Status == (int)OrderStatus.WaitingPay && p.ApprovedUserId == _jwtVerification.UserId)
                    .SumAsync(p => p.PriceMMK);


                // That sum is added to the user's CardValue and recorded as SourceAmount, while
                // DestinationAmount holds this order's total.
                user.CardValue += totalPrice;
                
                // Create transaction record
                var transactionModel = new TransactionModel
                {
                    SourceAmount = totalPrice,
                    DestinationAmount = totalMmk,
                    TransactionType = (int)TransactionType.Payment,
                    UserId = _jwtVerification.UserId,
                    OrderId = orderModel.Id
                };
                // All rows are staged first and written by one SaveChangesAsync inside the open
                // transaction.
                var entity = await context.Order.AddAsync(orderModel);
                await context.TransactionModels.AddAsync(transactionModel);
                context.OrderProduct.AddRange(orderProducts);
                await context.SaveChangesAsync();

                // The notification is sent before CommitAsync, so if sending throws, the catch
                // rolls back the rows just saved.
                if (user.FCMToken != null)
                {
                    await fCMservice.SendNotificationAsync(new List<string> { user.FCMToken }, "Order Successful",
                        "Congratulations! You have successfully order.");
                }

                await transaction.CommitAsync();

                // entity.Entity.Id is the Guid assigned when the model was built.
                return entity.Entity.Id;
            }
            catch (Exception ex)
            {
                // Rolls back and rethrows, so callers see the original exception.
                await transaction.RollbackAsync();
                throw;
            }
        }


        /// <summary>
        /// Places an order from either an uploaded CSV or the posted list, pricing only products
        /// approved for dto.UserId. It reports the outcome through BuyProductResDto instead of
        /// throwing.
        /// </summary>
        public async Task<BuyProductResDto> BuyProduct(BuyFormFileDto dto)
        {

            List<BuyProduct> buyProducts = new List<BuyProduct>();

            // When a file is present, the posted BuyProducts list is ignored; ReadCsv parses the
            // stream, which is disposed right after.
            if (dto.File is not null)
            {

                using (var stream = dto.File.OpenReadStream())
                {
                    buyProducts = ReadCsv(stream);
                }
            }
            else
            {
                buyProducts = dto.BuyProducts;
            }

            // Parsing happens before the try, so an exception from ReadCsv reaches the caller
            // rather than becoming IsSuccess false.
            await using var transaction = await context.Database.BeginTransactionAsync();
            try
            {
                var orderModel = new OrderModel()
                {
                    Id = Guid.NewGuid(), // the lines and the transaction below take it before the order is added
                    Status = OrderStatus.WaitingPay,
                    TotalPrice = 0,
                    Qty = 0,
                    UserId = _jwtVerification.UserId
                };

                var productCodes = buyProducts.Select(o => o.ProductCode).ToList();
                var user = await context.Users.FirstOrDefaultAsync(u => u.Id == _jwtVerification.UserId);

                // Unlike AddOrder, products are limited to ApprovedUserId equal to dto.UserId, so
                // a code approved for anyone else counts as unknown and fails the whole request.
                var products = await context.Product
                    .Where(p => productCodes.Contains(p.Code) && p.ApprovedUserId == dto.UserId)
                    .ToDictionaryAsync(p => p.Code);

                var totalMmk = 0.0;

                var orderProducts = new List<OrderProductModel>();
                foreach (var o in buyProducts)
                {
                    // Any miss or non-positive Qty returns IsSuccess false with no other fields
                    // set; the uncommitted transaction is disposed by await using.
                    if (!products.TryGetValue(o.ProductCode, out var product))
                        return new BuyProductResDto()
                        {
                            IsSuccess = false,
                        };

                    if (o.Qty <= 0)
                        return new BuyProductResDto()
                        {
                            IsSuccess = false,
                        };

                    totalMmk += product.PriceMMK * o.Qty;
                    orderModel.Qty += o.Qty;
                    orderProducts.Add(new OrderProductModel
                    {
                        Price = product.PriceMMK,
                        Quantity = o.Qty,
                        ProductId = product.Id,
                        OrderId = orderModel.Id
                    });
                }

                // Every listed code is marked CONFIRM here with no OrderType filter, and this
                // query matches by code alone, without the ApprovedUserId condition.
                var soldProductCodes = buyProducts
                    .Select(o => o.ProductCode)
                    .ToList();
                if (soldProductCodes.Any())
                {
                    var soldProducts = await context.Product
                        .Where(p => soldProductCodes.Contains(p.Code))
                        .ToListAsync();
                    foreach (var p in soldProducts)
                    {
                        p.Status = (int)OrderStatus.CONFIRM;
                    }
                }

                foreach (var productModel in products.Values)
                {
                    if (productModel.ProductStatusForPublic == (int)AdminProductType.YourFailed)
                    {
                        productModel.Status = (int)OrderStatus.CONFIRM;
                        context.Product.Update(productModel);
                    }
                }

                orderModel.TotalPrice = totalMmk;

                // SourceAmount is zero here, and the user's CardValue is not changed by this
                // method.
                var transactionModel = new TransactionModel
                {
                    SourceAmount = 0,
                    DestinationAmount = totalMmk,
                    TransactionType = (int)TransactionType.Payment,
                    UserId = _jwtVerification.UserId,
                    OrderId = orderModel.Id
                };
                await context.Order.AddAsync(orderModel);
                await context.TransactionModels.AddAsync(transactionModel);
                context.OrderProduct.AddRange(orderProducts);
                await context.SaveChangesAsync();

                // As in AddOrder, a notification that throws rolls back the saved order.
                if (user.FCMToken != null)
                {
                    await fCMservice.SendNotificationAsync(new List<string> { user.FCMToken }, "Order Successful",
                        "Congratulations! You have successfully order.");
                }

                await transaction.CommitAsync();

                // FullName joins the first and last name with one space.
                return new BuyProductResDto()
                {
                    OrderId = orderModel.Id,
                    FullName = user.FirstName + " " + user.LastName,
                    IsSuccess = true,
                    TotalPrice = totalMmk
                };
            }
            catch (Exception ex)
            {
                // Any exception, including one from the save or the notification, ends in rollback
                // and is reported only as IsSuccess false.
                await transaction.RollbackAsync();
                return new BuyProductResDto()
                {
                    IsSuccess = false,
                };
            }

        }

        /// <summary>
        /// Moves a WaitingPay order to CONFIRM and records a Purchase transaction credited to the
        /// calling admin, returning the order id as text. For any other status it returns "Already
        /// updated" and writes nothing.
        /// </summary>
        public async Task<string> ConfirmOrder(Guid id)
        {
            // A missing order throws NotFoundException before any transaction is opened.
            var orderModel = await context.Order.FirstOrDefaultAsync(o => o.Id == id) ?? throw new NotFoundException("Order not found");
            var userModel = await context.Users.FirstOrDefaultAsync(u => u.Id == orderModel.UserId);
            if (orderModel.Status != OrderStatus.WaitingPay)
                return "Already updated";


            // receiverAdmin is the caller; its id and full name are copied into the transaction
            // record.
            var receiverAdmin = await context.Users.FirstOrDefaultAsync(u => u.Id == _jwtVerification.UserId);

            var transaction = await context.Database.BeginTransactionAsync();

            // Division and multiplication bind before the subtraction, so a fixed amount of about
            // 481.93 is taken off the total. A TotalPrice of 10000 gives 9518.07 after rounding to
            // two decimals.
            var amount = Math.Round(orderModel.TotalPrice - 200.0 / 41.5 * 100.0, 2);

            try
            {
                orderModel.Status = OrderStatus.CONFIRM;
                var transactionModel = new TransactionModel
                {
                    SourceAmount = orderModel.TotalPrice,
                    DestinationAmount = amount,
                    TransactionType = (int)TransactionType.Purchase,
                    UserId = orderModel.UserId,
                    OrderId = orderModel.Id,
                    ReceiverAdminId = receiverAdmin.Id,
                    ReceiverAdminName = $"{receiverAdmin.FirstName} {receiverAdmin.LastName}"
                };

                await context.TransactionModels.AddAsync(transactionModel);
                // Update marks the whole order as modified, and it is saved together with the new
                // transaction row.
                var entity = context.Order.Update(orderModel);
                await context.SaveChangesAsync();

                // Sent before the commit, so a failing send rolls back the confirmation.
                if (userModel.FCMToken != null)
                {
                    await fCMservice.SendNotificationAsync(new List<string> { userModel.FCMToken }, "Order Confirmed",
                        "Congratulations! Your product order has been confirmed");
                }

                await transaction.CommitAsync();

                return entity.Entity.Id.ToString();
            }
            catch (Exception ex)
            {
                await transaction.RollbackAsync();
                throw;
            }
        }
        
        /// <summary>
        /// Cancels a WaitingPay order and throws for any other status. Before saving, it passes the
        /// order to UpdateQtyAndPriceAfterEdit with a zero total, an empty product list and the
        /// "Refund Balance" label.
        /// </summary>
        public async Task CancelOrder(Guid id)
        {
            // OrderProducts are loaded with the order so its lines are available to
            // UpdateQtyAndPriceAfterEdit.
            var orderModel = await context.Order.Include(order => order.OrderProducts).FirstOrDefaultAsync(o => o.Id == id) ?? throw new NotFoundException("Order not found");
            var userModel = await context.Users.FirstOrDefaultAsync(u => u.Id == orderModel.UserId);
            if (orderModel.Status != OrderStatus.WaitingPay)
                throw new Exception("Order already updated.");

            var transaction = await context.Database.BeginTransactionAsync();
            try
            {
                orderModel.Status = OrderStatus.Cancel;
                await UpdateQtyAndPriceAfterEdit(orderModel, 0, [], "Refund Balance");
                context.Order.Update(orderModel);
                await context.SaveChangesAsync();

                if (userModel.FCMToken != null)
                {
                    // The English text is sent only when Language is exactly "en"; any other
                    // value, including null, gets the second message.
                    await fCMservice.SendNotificationAsync(new List<string> { userModel.FCMToken }, "Order Cancelled",
                        userModel.Language == "en" ? "Sorry, that your order has been cancelled. This refunded amount will counted back to your card value soon except Bank fees upon order conversion process" : "ဆုမဲမရခဲ့တဲ့ အတွက်စာရင်းခ်ဳပ်သွားပြီးပြီဖြစ်ကြောင်းသိရှိသလောက်တောင်းပန်ပါတယ် ။ ဒီစာရင်းပြန်ထုတ်ငွေ ကို ဘဏ် ကုန်ကျစရိတ် ကုန်မှပဲ ရရှိပါမယ်");
                }

                await transaction.CommitAsync();
            }
            catch (Exception ex)
            {
                await transaction.RollbackAsync();
                throw;
            }

        }
        
        /// <summary>
        /// Same flow as CancelOrder but with no status check, so an order in any status, confirmed
        /// ones included, is set to Delete. It is still passed through UpdateQtyAndPriceAfterEdit
        /// with "Refund Balance".
        /// </summary>
        public async Task DeleteOrder(Guid id)
        {
            var orderModel = await context.Order.Include(order => order.OrderProducts).FirstOrDefaultAsync(o => o.Id == id) ?? throw new NotFoundException("Order not found");
            var userModel = await context.Users.FirstOrDefaultAsync(u => u.Id == orderModel.UserId);

            var transaction = await context.Database.BeginTransactionAsync();
            try
            {
                orderModel.Status = OrderStatus.Delete;
                await UpdateQtyAndPriceAfterEdit(orderModel, 0, [], "Refund Balance");
                context.Order.Update(orderModel);
                await context.SaveChangesAsync();

                if (userModel.FCMToken != null)
                {
                    // The title stays "Order Cancelled", with the same texts as CancelOrder.
                    await fCMservice.SendNotificationAsync(new List<string> { userModel.FCMToken }, "Order Cancelled",
                        userModel.Language == "en" ? "Sorry, that your order has been cancelled. This refunded amount will counted back to your card value soon except Bank fees upon order conversion process" : "ဆုမဲမရခဲ့တဲ့ အတွက်စာရင်းခ်ဳပ်သွားပြီးပြီဖြစ်ကြောင်းသိရှိသလောက်တောင်းပန်ပါတယ် ။ ဒီစာရင်းပြန်ထုတ်ငွေ ကို ဘဏ် ကုန်ကျစရိတ် ကုန်မှပဲ ရရှိပါမယ်");
                }

                await transaction.CommitAsync();
            }
            catch (Exception ex)
            {
                await transaction.RollbackAsync();
                throw;
            }

        }
        
        /// <summary>
        /// Cancels a WaitingPay order like CancelOrder, but passes an empty label, sends no
        /// notification and returns the order id as text.
        /// </summary>
        public async Task<string> CancelUserOrder(Guid id)
        {
            var orderModel = await context.Order.Include(order => order.OrderProducts).FirstOrDefaultAsync(o => o.Id == id) ?? throw new NotFoundException("Order not found");
            var userModel = await context.Users.FirstOrDefaultAsync(u => u.Id == orderModel.UserId);
            if (orderModel.Status != OrderStatus.WaitingPay)
                throw new Exception("Order already updated.");

            var receiverAdmin = await context.Users.FirstOrDefaultAsync(u => u.Id == _jwtVerification.UserId);
            var transaction = await context.Database.BeginTransactionAsync();
            try
            {
                orderModel.Status = OrderStatus.Cancel;
                await UpdateQtyAndPriceAfterEdit(orderModel, 0, [], "");
                var entity = context.Order.Update(orderModel);
                await context.SaveChangesAsync();
                await transaction.CommitAsync();
                return entity.Entity.Id.ToString();
            }
            catch (Exception ex)
            {
                await transaction.RollbackAsync();
                throw;
            }

        }

        /// <summary>
        /// Builds a filtered query, pages it newest first and projects each order to OrderListDto.
        /// A null or empty argument leaves its filter off.
        /// </summary>
        public async Task<(MetaModel, IEnumerable<OrderListDto>)> GetOrderList(
            Guid? userId,
            OrderStatus? orderStatus,
            string? search,
            double? fromTotalPrice,
            double? toTotalPrice,
            DateTime? from,
            DateTime? to,
            int page,
            int count)
        {
            var orders = context.Order.Include(o => o.User)
                .Include(o => o.OrderProducts)
                .ThenInclude(o => o.Product).AsQueryable();

            // Filters are chained on the same IQueryable, so they combine with AND.
            if (userId != null)
                orders = orders.Where(model => model.UserId == userId);

            if (orderStatus != null)
                orders = orders.Where(model => model.Status == orderStatus);

            // search matches a substring of the user's phone number, first name or last name.
            if (!string.IsNullOrEmpty(search))
                orders = orders.Where(model =>
                    model.User.PhoneNumber.Contains(search) || model.User.FirstName.Contains(search) ||
                    model.User.LastName.Contains(search));

            // Bounds are inclusive. A zero upper bound alongside a lower bound falls to the next
            // branch and drops the upper limit, so from 100 and to 0 return totals of 100 or more.
            // An upper bound given alone, even 0, is still applied.
            if (fromTotalPrice.HasValue && toTotalPrice.HasValue && toTotalPrice != 0)
            {
                orders = orders.Where(model =>
                    model.TotalPrice >= fromTotalPrice.Value && model.TotalPrice <= toTotalPrice.Value);
            }
            else if (fromTotalPrice.HasValue)
            {
                orders = orders.Where(model => model.TotalPrice >= fromTotalPrice.Value);
            }
            else if (toTotalPrice.HasValue)
            {
                orders = orders.Where(model => model.TotalPrice <= toTotalPrice.Value);
            }

            // Both date bounds are inclusive and compared as full DateTime values, so a to value
            // at midnight excludes later times that day.
            if (from != null && to != null)
            {
                orders = orders.Where(model => model.CreateDate >= from && model.CreateDate <= to);
            }
            else if (from != null)
            {
                orders = orders.Where(model => model.CreateDate >= from);
            }
            else if (to != null)
            {
                orders = orders.Where(model => model.CreateDate <= to);
            }

            orders = orders.OrderByDescending(o => o.CreateDate);

            // page is 1-based: page 3 with count 10 skips 20 rows and takes the next 10.
            var query = orders
                .Skip((page - 1) * count)
                .Take(count)
                .AsNoTracking();

            // Only lines with IsValid set are listed. Price is PriceMMK divided by 5500.0 and
            // MkValue is OriginalPrice times 5500, so a PriceMMK of 11000 shows a Price of 2.
            var orderList = await query
                .Select(m => new OrderListDto
                {
                    User = new UserWithoutTokenDto
                    {
                        Id = m.User.Id,
                        IsActive = m.User.AccountStatus == AccountStatus.Active,
                        CreateDate = m.CreateDate,
                        FirstName = m.User.FirstName,
                        LastName = m.User.LastName,
                        PhotoUrl = m.User.PhotoUrl,
                        RegionCode = m.User.RegionCode,
                        Role = (int)m.User.UserType,
                        Phone = m.User.PhoneNumber,
                        RoleStr = m.User.UserType.ToString(),
                        IsActiveStr = m.User.AccountStatus.ToString()
                    },
                    Qty = m.Qty,
                    TotalPrice = m.TotalPrice,
                    OrderId = m.Id,
                    OrderStatus = m.Status,
                    OrderStatusStr = m.Status.ToString(),
                    PostedDate = m.PostedDate,
                    Products = m.OrderProducts.Where(op => op.IsValid).Select(op => op.Product).Select(
                        p=>new PublicProductListDto()
                        {
                            Code = p.Code,
                            CreatedAt = p.CreateDate,
                            OriginalCardValue = p.OriginalPrice,
                            MkValue = p.OriginalPrice * 5500,
                            Cents = p.Cents,
                            Id = p.Id,
                            Price = p.PriceMMK / 5500.0,
                            PriceMMK = p.PriceMMK,
                            CardValue = p.CardValue,
                            Discount = p.Discount,
                            ProductType = p.ProductType,
                            PlayingTime = p.GameTime
                        }
                    ),
                    VoucherURLFront = m.VoucherURLFront,
                    VoucherURLBack = m.VoucherURLBack,
                }).ToListAsync();

            // Counts the filtered, unpaged query, so TotalItem reflects every match rather than
            // the page.
            var totalCount = await orders.CountAsync();

            // TotalPage rounds up: 25 matches at 10 per page gives 3.
            var meta = new MetaModel
            {
                CurrentPage = page,
                ItemsPerPage = count,
                TotalPage = (int)Math.Ceiling((double)totalCount / count),
                TotalItem = totalCount,
            };

            return (meta, orderList);
        }

        /// <summary>
        /// Applies an edit to a WaitingPay order through UpdateQtyAndPriceAfterEdit with the given
        /// total and products, then saves and commits. A missing order throws EntityNullException,
        /// and any other status throws.
        /// </summary>
        public async Task Update(Guid orderId, double TotalMmk, List<UpdateOrderProduct> products)
        {
            // The user and each line's product are loaded with the order, so
            // UpdateQtyAndPriceAfterEdit receives the full graph.
            var orderModel = await context.Order.Include(o => o.User).Include(o => o.OrderProducts).ThenInclude(o => o.Product)
                .FirstOrDefaultAsync(o => o.Id == orderId);
            if (orderModel is null)
                throw new EntityNullException();
            if (orderModel.Status != OrderStatus.WaitingPay)
                throw new Exception("Order already updated.");

            var transaction = await context.Database.BeginTransactionAsync();
            try
            {
                await UpdateQtyAndPriceAfterEdit(orderModel, TotalMmk, products, "");
                await context.SaveChangesAsync();
                await transaction.CommitAsync();
            }
            catch (Exception ex)
            {
                // Rolls back and rethrows, so nothing from a failed edit is kept.
                await transaction.RollbackAsync();
                throw;
            }
        }
    }
}
