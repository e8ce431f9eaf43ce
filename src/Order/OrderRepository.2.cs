using System.Linq;
using ObroVo_Database;
using ObroVo_Database.Models.Auth;
using ObroVo_Database.Models.Coin;
using ObroVo_Database.Models.Order;
using ObroVo_Database.Models.Product;
using ObroVo_DTO.Order;
using PelmeLio.Product;
using PelmeLio.User;
using ObroVo_Services;
using ObroVo_SharedKernal;
using ObroVo_SharedKernal.Enum;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.EntityFrameworkCore;

namespace PelmeLio.Order
{
    public partial class OrderRepository : IOrderRepository
    {
        public async Task<Guid> AddOrder(List<AddOrderFormDto> dto)
        {
            var transaction = await _dbContext.Database.BeginTransactionAsync();
            try
            {
                var orderModel = new OrderModel()
                {
                    OrderStatus = (int)OrderStatus.Pending,
                    TotalPrice = 0,
                    Qty = 0,
                    UserId = _jwtVerification.UserId
                };

                var productCodes = dto.Select(o => o.ProductCode).ToList();
                var user = await _dbContext.Users.FirstOrDefaultAsync(_ => _.Id == _jwtVerification.UserId);

                // Fetch all matching products in one query
                var products = await _dbContext.Products
                    .Where(p => productCodes.Contains(p.Code))
                    .ToDictionaryAsync(p => p.Code);

                var totalMmk = 0.0;

                var orderProducts = new List<OrderProductModel>();
                foreach (var o in dto)
                {

                    if (!products.TryGetValue(o.ProductCode, out var product))
                    {
                        return Guid.Empty; // Invalid product code — reject the entire request
                    }

                    if (o.Qty <= 0)
                    {
                        return Guid.Empty; // Invalid quantity — reject the entire request
                    }

                    totalMmk += product.PriceMMK * o.Qty;
                    orderModel.Qty += o.Qty; // Accumulate absolute quantities
                    orderProducts.Add(new OrderProductModel
                    {
                        Price = product.PriceMMK,
                        Qty = o.Qty,
                        ProductId = product.Id,
                        OrderId = orderModel.Id
                    });
                }

                // Update product statuses — batch sold products into a single query
                var soldProductCodes = dto.Where(o => o.OrderType == (int)OrderType.Sold)
                    .Select(o => o.ProductCode)
                    .ToList();
                if (soldProductCodes.Any())
                {
                    var soldProducts = await _dbContext.Products
                        .Where(p => soldProductCodes.Contains(p.Code))
                        .ToListAsync();
                    foreach (var p in soldProducts)
                    {
                        p.Status = (int)OrderStatus.Complete;
                    }
                }

                foreach (var failedProductModel in products.Values)
                {
                    if (failedProductModel.ProductStatusForPublic == (int)AdminProductType.YourFailed)
                    {
                        failedProductModel.Status = (int)OrderStatus.Complete;
                        _dbContext.Products.Update(failedProductModel);
                    }
                }
                
                
                orderModel.TotalPrice = totalMmk;

                var totalPrice = await _dbContext.Products
                    .Where(p => p.Status == (int)OrderStatus.Pending && p.ApprovedUserId == _jwtVerification.UserId)
                    .SumAsync(p => p.PriceMMK);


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
                var entity = await _dbContext.Orders.AddAsync(orderModel);
                await _dbContext.TransactionModels.AddAsync(transactionModel);
                _dbContext.OrderProducts.AddRange(orderProducts);
                await _dbContext.SaveChangesAsync();

                if (user.FCMToken != null)
                {
                    await fCMservice.SendNotificationAsync(new List<string> { user.FCMToken }, "Order Successful",
                        "Congratulations! You have successfully order.");
                }

                await transaction.CommitAsync();

                return entity.Entity.Id;
            }
            catch (Exception ex)
            {
                await transaction.RollbackAsync();
                throw;
            }
        }


        public async Task<BuyProductResDto> BuyProduct(BuyFormFileDto dto)
        {

            List<BuyProduct> buyProducts = new List<BuyProduct>();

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

            var transaction = await _dbContext.Database.BeginTransactionAsync();
            try
            {
                var orderModel = new OrderModel()
                {
                    OrderStatus = (int)OrderStatus.Pending,
                    TotalPrice = 0,
                    Qty = 0,
                    UserId = _jwtVerification.UserId
                };

                var productCodes = buyProducts.Select(o => o.ProductCode).ToList();
                var user = await _dbContext.Users.FirstOrDefaultAsync(_ => _.Id == _jwtVerification.UserId);

                var products = await _dbContext.Products
                    .Where(p => productCodes.Contains(p.Code) && p.ApprovedUserId == dto.UserId)
                    .ToDictionaryAsync(p => p.Code);

                var totalMmk = 0.0;

                var orderProducts = new List<OrderProductModel>();
                foreach (var o in buyProducts)
                {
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
                        Qty = o.Qty,
                        ProductId = product.Id,
                        OrderId = orderModel.Id
                    });
                }

                var soldProductCodes = buyProducts
                    .Select(o => o.ProductCode)
                    .ToList();
                if (soldProductCodes.Any())
                {
                    var soldProducts = await _dbContext.Products
                        .Where(p => soldProductCodes.Contains(p.Code))
                        .ToListAsync();
                    foreach (var p in soldProducts)
                    {
                        p.Status = (int)OrderStatus.Complete;
                    }
                }

                foreach (var failedProductModel in products.Values)
                {
                    if (failedProductModel.ProductStatusForPublic == (int)AdminProductType.YourFailed)
                    {
                        failedProductModel.Status = (int)OrderStatus.Complete;
                        _dbContext.Products.Update(failedProductModel);
                    }
                }

                orderModel.TotalPrice = totalMmk;

                var totalPrice = 0;

                var transactionModel = new TransactionModel
                {
                    SourceAmount = totalPrice,
                    DestinationAmount = totalMmk,
                    TransactionType = (int)TransactionType.Payment,
                    UserId = _jwtVerification.UserId,
                    OrderId = orderModel.Id
                };
                var entity = await _dbContext.Orders.AddAsync(orderModel);
                await _dbContext.TransactionModels.AddAsync(transactionModel);
                _dbContext.OrderProducts.AddRange(orderProducts);
                await _dbContext.SaveChangesAsync();

                if (user.FCMToken != null)
                {
                    await fCMservice.SendNotificationAsync(new List<string> { user.FCMToken }, "Order Successful",
                        "Congratulations! You have successfully order.");
                }

                await transaction.CommitAsync();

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
                await transaction.RollbackAsync();
                return new BuyProductResDto()
                {
                    IsSuccess = false,
                };
            }

        }

        public async Task<string> ConfirmOrder(Guid id)
        {
            var orderModel = await _dbContext.Orders.FirstOrDefaultAsync(o => o.Id == id);
            var userModel = await _dbContext.Users.FirstOrDefaultAsync(o => o.Id == orderModel.UserId);
            if (orderModel.OrderStatus != (int)OrderStatus.Pending)
                return "Already updated";


            var reciverUserModel = await _dbContext.Users.FirstOrDefaultAsync(o => o.Id == _jwtVerification.UserId);

            var transaction = await _dbContext.Database.BeginTransactionAsync();

            var amount = Math.Round(orderModel.TotalPrice - 200.0 / 41.5 * 100.0, 2);

            try
            {
                orderModel.OrderStatus = (int)OrderStatus.Complete;
                var transactionModel = new TransactionModel
                {
                    SourceAmount = orderModel.TotalPrice,
                    DestinationAmount = amount,
                    TransactionType = (int)TransactionType.Purchase,
                    UserId = orderModel.UserId,
                    OrderId = orderModel.Id,
                    ReceiverAdminId = reciverUserModel.Id,
                    ReceiverAdminName = $"{reciverUserModel.FirstName} {reciverUserModel.LastName}"
                };

                await _dbContext.TransactionModels.AddAsync(transactionModel);
                var entity = _dbContext.Orders.Update(orderModel);
                await _dbContext.SaveChangesAsync();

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
        
        public async Task CancelOrder(Guid id)
        {
            var orderModel = await _dbContext.Orders.Include(order => order.OrderProducts).FirstOrDefaultAsync(o => o.Id == id);
            var userModel = await _dbContext.Users.FirstOrDefaultAsync(o => o.Id == orderModel.UserId);
            if (orderModel.OrderStatus != (int)OrderStatus.Pending)
                throw new Exception("Order already updated.");

            var transaction = await _dbContext.Database.BeginTransactionAsync();
            try
            {
                orderModel.OrderStatus = (int) OrderStatus.Cancel;
                await UpdateQtyAndPriceAfterEdit(orderModel, 0, [], "Refund Balance");
                var entity = _dbContext.Orders.Update(orderModel);

                if (userModel.FCMToken != null)
                {
                    await fCMservice.SendNotificationAsync(new List<string> { userModel.FCMToken }, "Order Cancelled",
                        $"{(userModel.Language == "en" ? "Sorry, that your order has been cancelled. This refunded amount will counted back to your card value soon except Bank fees upon order conversion process" : "ဆုမဲမရခဲ့တဲ့ အတွက်စာရင်းခ်ဳပ်သွားပြီးပြီဖြစ်ကြောင်းသိရှိသလောက်တောင်းပန်ပါတယ် ။ ဒီစာရင်းပြန်ထုတ်ငွေ ကို ဘဏ် ကုန်ကျစရိတ် ကုန်မှပဲ ရရှိပါမယ်")}");
                }

                await _dbContext.SaveChangesAsync();
                await transaction.CommitAsync();
            }
            catch (Exception ex)
            {
                await transaction.RollbackAsync();
                throw;
            }

        }
        
        public async Task DeleteOrder(Guid id)
        {
            var orderModel = await _dbContext.Orders.Include(order => order.OrderProducts).FirstOrDefaultAsync(o => o.Id == id);
            var userModel = await _dbContext.Users.FirstOrDefaultAsync(o => o.Id == orderModel.UserId);

            var transaction = await _dbContext.Database.BeginTransactionAsync();
            try
            {
                orderModel.OrderStatus = (int) OrderStatus.Delete;
                await UpdateQtyAndPriceAfterEdit(orderModel, 0, [], "Refund Balance");
                var entity = _dbContext.Orders.Update(orderModel);

                if (userModel.FCMToken != null)
                {
                    await fCMservice.SendNotificationAsync(new List<string> { userModel.FCMToken }, "Order Cancelled",
                        $"{(userModel.Language == "en" ? "Sorry, that your order has been cancelled. This refunded amount will counted back to your card value soon except Bank fees upon order conversion process" : "ဆုမဲမရခဲ့တဲ့ အတွက်စာရင်းခ်ဳပ်သွားပြီးပြီဖြစ်ကြောင်းသိရှိသလောက်တောင်းပန်ပါတယ် ။ ဒီစာရင်းပြန်ထုတ်ငွေ ကို ဘဏ် ကုန်ကျစရိတ် ကုန်မှပဲ ရရှိပါမယ်")}");
                }

                await _dbContext.SaveChangesAsync();
                await transaction.CommitAsync();
            }
            catch (Exception ex)
            {
                await transaction.RollbackAsync();
                throw;
            }

        }
        
        public async Task<string> CancelUserOrder(Guid id)
        {
            var orderModel = await _dbContext.Orders.Include(order => order.OrderProducts).FirstOrDefaultAsync(o => o.Id == id);
            var userModel = await _dbContext.Users.FirstOrDefaultAsync(o => o.Id == orderModel.UserId);
            if (orderModel.OrderStatus != (int)OrderStatus.Pending)
                throw new Exception("Order already updated.");

            var reciverUserModel = await _dbContext.Users.FirstOrDefaultAsync(o => o.Id == _jwtVerification.UserId);
            var transaction = await _dbContext.Database.BeginTransactionAsync();
            try
            {
                orderModel.OrderStatus = (int)OrderStatus.Cancel;
                await UpdateQtyAndPriceAfterEdit(orderModel, 0, [], "");
                var entity = _dbContext.Orders.Update(orderModel);
                await _dbContext.SaveChangesAsync();
                await transaction.CommitAsync();
                return entity.Entity.Id.ToString();
            }
            catch (Exception ex)
            {
                await transaction.RollbackAsync();
                throw;
            }

        }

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
            var orderModel = _dbContext.Orders.Include(o => o.User)
                .Include(o => o.OrderProducts)
                .ThenInclude(o => o.Product).AsQueryable();

            if (userId != null)
                orderModel = orderModel.Where(model => model.UserId == userId);

            if (orderStatus != null)
                orderModel = orderModel.Where(model => model.OrderStatus == (int)orderStatus);

            if (!string.IsNullOrEmpty(search))
                orderModel = orderModel.Where(model =>
                    model.User.Phone.Contains(search) || model.User.FirstName.Contains(search) ||
                    model.User.LastName.Contains(search));

            if (fromTotalPrice.HasValue && toTotalPrice.HasValue && toTotalPrice != 0)
            {
                orderModel = orderModel.Where(model =>
                    model.TotalPrice >= fromTotalPrice.Value && model.TotalPrice <= toTotalPrice.Value);
            }
            else if (fromTotalPrice.HasValue)
            {
                orderModel = orderModel.Where(model => model.TotalPrice >= fromTotalPrice.Value);
            }
            else if (toTotalPrice.HasValue)
            {
                orderModel = orderModel.Where(model => model.TotalPrice <= toTotalPrice.Value);
            }

            if (from != null && to != null)
            {
                orderModel = orderModel.Where(model => model.CreatedDate >= from && model.CreatedDate <= to);
            }
            else if (from != null)
            {
                orderModel = orderModel.Where(model => model.CreatedDate >= from);
            }
            else if (to != null)
            {
                orderModel = orderModel.Where(model => model.CreatedDate <= to);
            }

            orderModel = orderModel.OrderByDescending(o => o.CreatedDate);

            var query = orderModel
                .Skip((page - 1) * count)
                .Take(count)
                .AsNoTracking();

            var products = await query
                .Select(m => new OrderListDto
                {
                    User = new UserWithoutTokenDto
                    {
                        Id = m.User.Id,
                        IsActive = m.User.IsActive == (int)UserActiveStatus.Active,
                        CreatedDate = m.CreatedDate,
                        FirstName = m.User.FirstName,
                        LastName = m.User.LastName,
                        Password = m.User.PasswordHash,
                        PhotoUrl = m.User.PhotoUrl,
                        RegionCode = m.User.RegionCode,
                        Role = m.User.Role,
                        Phone = m.User.Phone,
                        RoleStr = ((UserRole)m.User.Role).ToString(),
                        IsActiveStr = ((UserActiveStatus)m.User.IsActive).ToString()
                    },
                    Qty = m.Qty,
                    TotalPrice = m.TotalPrice,
                    OrderId = m.Id,
                    OrderStatus = (OrderStatus)m.OrderStatus,
                    OrderStatusStr = ((OrderStatus)m.OrderStatus).ToString(),
                    PostedDate = m.PostedDate,
                    Products = m.OrderProducts.Select(m => m.Product).ToList().Select(
                        p=>new PublicProductListDto()
                        {
                            Code = p.Code,
                            CreatedAt = p.CreatedAt,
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

            var totalCount = await orderModel.CountAsync();

            var meta = new MetaModel
            {
                CurrentPage = page,
                ItemsPerPage = count,
                TotalPage = (int)Math.Ceiling((double)totalCount / count),
                TotalItem = totalCount,
            };

            return (meta, products);
        }

        public async Task Update(Guid orderId, double TotalMmk, List<UpdateOrderProduct> products)
        {
            var orderModel = await _dbContext.Orders.Include(o => o.User).Include(o => o.OrderProducts).ThenInclude(o => o.Product)
                .FirstOrDefaultAsync(o => o.Id == orderId);
            if (orderModel is null)
                throw new EntityNullException();
            if (orderModel.OrderStatus != (int)OrderStatus.Pending)
                throw new Exception("Order already updated.");

            var transaction = await _dbContext.Database.BeginTransactionAsync();
            try
            {
                await UpdateQtyAndPriceAfterEdit(orderModel, TotalMmk, products, "");
                await _dbContext.SaveChangesAsync();
                await transaction.CommitAsync();
            }
            catch (Exception ex)
            {
                await transaction.RollbackAsync();
                throw;
            }
        }
    }
}
