/*
 * Builds a yearly sales report from confirmed order lines, grouped by product category, along with
 * stock figures for the products sold. GetLogByYearAsync loads matching order lines with their
 * products, valid stock items and categories in one split query. It then computes grand totals in
 * one pass and per-category details in a second pass over the same groups. GetAllPurchasedAsync
 * gives a plain quantity sum for a year.
 */
using ObroVo_Database.Models.Order;
using ObroVo_Database.SQLConnection;
using ObroVo_DTO.CommonDto;
using ObroVo_DTO.Order;
using ObroVo_SharedKernal.Enum;
using System.Security.Claims;
using Microsoft.EntityFrameworkCore;
using ObroVo_Database.Models.Product;
using ObroVo_Database.Models.Category;
using ObroVo_SharedKernal.Exceptions;
using ObroVo_DTO.Users;
using ObroVo_DTO.Product;
using ObroVo_DTO.Category;

namespace PelmeLio.Order
{
	public partial class OrderRepository : IOrderRepository
	{
		/// <summary>
		/// Every query in this class reads through this EF Core context.
		/// </summary>
		private readonly LCDbContext context = context;


        public async Task<CommonResponseDto<OrderLogDto>> GetLogByYearAsync(int year, string search,
			int pageSize, int pageNum, Guid? categoryId, OrderLogSort orderLogSort, bool isAsc)
		{	
			
			// This is a UTC calendar date, compared with each batch's expiry date when
			// RemainingCount is computed.
			DateTime today = DateTime.UtcNow.Date;

			// Only lines that are valid, on valid orders, and on orders with CONFIRM status are
			// included. An empty search or a null categoryId disables that filter. The filtered
			// include loads only valid stock items, so every later item count sees valid items
			// alone.
			List<IGrouping<CategoryModel, OrderProductModel>> linesByCategory = await context.OrderProduct
				.AsNoTracking()
				.Where(op => op.Order.CreateDate.Year == year && op.IsValid && op.Order.IsValid && op.Order.Status == OrderStatus.CONFIRM &&
				(string.IsNullOrEmpty(search) || op.Product.Code.Contains(search)) && (!categoryId.HasValue || op.Product.CategoryId == categoryId))
				.Include(op => op.Product)
					.ThenInclude(p => p.ProductExpires)
						.ThenInclude(pe => pe.Items.Where(i => i.IsValid))
				.Include(op => op.Product)
					.ThenInclude(p => p.Category)
				.AsSplitQuery()
				.GroupBy(op => op.Product.Category)
				.ToListAsync();

			// Stock totals must count each product once, even when it appears on many order lines.
			// This list records the products already counted.
			List<Guid> productIds = new List<Guid>();
			int totalSoldAmount = 0;
            int totalQuantity = 0;
            double totalPrice = 0;
			double totalRevenue = 0;

			foreach (var group in linesByCategory)
			{
				totalSoldAmount += group.Sum(p => p.Quantity);
				foreach(OrderProductModel orderProduct in group)
				{
					// Example: product A has lines of 3 at 10 and 1 at 12, 5 valid items, and a
					// current price of 11. Sold gives 4, revenue 42, quantity 5 and price 55.
					totalRevenue += orderProduct.Price * orderProduct.Quantity;
					if (productIds.Contains(orderProduct.ProductId))
					{
						continue;
					}
					totalQuantity += orderProduct.Product.ProductExpires.SelectMany(pe => pe.Items).Count();
					totalPrice += orderProduct.Product.ProductExpires.SelectMany(pe => pe.Items).Count() * orderProduct.Product.Price;
                    productIds.Add(orderProduct.ProductId);
				}
            }

			List<OrderCategoryLogDto> categories = new List<OrderCategoryLogDto>();
			foreach (var group in linesByCategory)
			{
				// Products are grouped by both id and sale price, so one product sold at two
				// prices shows up as two entries. RemainingCount counts unassigned items in
				// batches that have not expired.
				OrderCategoryLogDto orderCategoryLogDto = new OrderCategoryLogDto
				{
					Id = group.Key.Id,
					Name = group.Key.Name,
					DocCode = group.Key.Code,
					LogoUrl = group.Key.LogoUrl,
					TotalQuantitySold = group.Sum(x => x.Quantity),
					TotalRevenue = group.Sum(x => x.Price * x.Quantity),
					TotalQuantity = group.DistinctBy(c => c.ProductId).Sum(x => x.Product.ProductExpires.SelectMany(pe => pe.Items).Count()),
                    TotalPrice = group.DistinctBy(c => c.ProductId).Sum(x => x.Product.ProductExpires.SelectMany(pe => pe.Items).Count() * x.Product.Price),
                    Products = group.GroupBy(c => new { c.ProductId, c.Price }).Select(c => new OrderProductLogDto
					{
						Product = new SimpleProductDto
						{
							Price = c.Key.Price,
							Id = c.Key.ProductId,
							Name = c.Select(x => x.Product.Name).FirstOrDefault(),
							DocCode = c.Select(x => x.Product.Code).FirstOrDefault(),
							PhotoUrl = c.Select(x => x.Product.PhotoUrl).FirstOrDefault(),
							RemainingCount = c.Select(x => x.Product.ProductExpires
							    .Where(pe => today <= pe.ExpireDate.Date)
							    .SelectMany(pe => 
							        pe.Items.Where(i => !i.OrderId.HasValue)
							    ).Count()).FirstOrDefault()
						    },
						Quantity = c.Sum(x => x.Quantity),
					}).ToList()
				};
				categories.Add(orderCategoryLogDto);
			}

			OrderLogDto orderLogDto = new OrderLogDto
			{
				Categories = categories,
                TotalPrice = totalPrice,
				TotalRevenue = totalRevenue,
                TotalQuantity = totalQuantity,
                TotalQuantitySold = totalSoldAmount
            };
			return new CommonResponseDto<OrderLogDto>(orderLogDto);
		}

        public async Task<int> GetAllPurchasedAsync(int year)
		{
			// This sum ignores the order's status and validity and checks only the line's own
			// IsValid flag.
			return await context.OrderProduct.Where(op => op.Order.CreateDate.Year == year && op.IsValid).SumAsync(op => op.Quantity);
        }
	}
}
