/*
 * Builds a yearly sales log of confirmed orders. One database query loads each valid order line
 * from the year, optionally filtered by a product code substring and a category, along with its
 * product, its category and per-expiry counts of unsold stock. The rows are then grouped in memory
 * by category. Each group takes its sold quantity and revenue from the order lines, and its
 * remaining stock and that stock's value from the expiry counts, counted once per product. Grand
 * totals are built in the same pass and returned with the category list.
 */
using ObroVo_Database.SQLConnection;
using ObroVo_Database.Models.Order;
using ObroVo_DTO.CommonDto;
using ObroVo_DTO.Notification;
using ObroVo_DTO.Order;
using ObroVo_DTO.Product;
using ObroVo_SharedKernal.Enum;
using Microsoft.EntityFrameworkCore;
using NPOI.SS.Formula.Functions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace PelmeLio.Order
{
    public partial class OrderRepository : IOrderRepository
    {
        /// <summary>
        /// Year is compared with the order's creation date year. An empty or null search and a null
        /// categoryId each skip their filter. When nothing matches, the result has an empty
        /// category list and all totals are zero.
        /// </summary>
        public async Task<CommonResponseDto<OrderLogDto>> GetLogByYearAsync2(int year, string? search, int pageSize, int pageNum,
            Guid? categoryId, OrderLogSort orderLogSort, bool isAsc)
        {
            // 🔹 Apply filters in SQL using proper navigation properties
            var rows = await context.OrderProduct
                .Where(op =>
                    op.Order.CreateDate.Year == year &&
                    op.IsValid &&
                    op.Order.IsValid &&
                    op.Order.Status == OrderStatus.CONFIRM &&
                    (string.IsNullOrEmpty(search) || op.Product.Code.Contains(search)) &&
                    (!categoryId.HasValue || op.Product.CategoryId == categoryId))
                .AsNoTracking()
                .Include(op => op.Product)
                    .ThenInclude(p => p.Category)
                .Include(op => op.Product)
                    .ThenInclude(p => p.ProductExpires)
                        .ThenInclude(pe => pe.Items!.Where(i => i.IsValid))
                .AsSplitQuery()
                .Select(op => new
                {
                    op.Price,
                    op.Quantity,
                    op.ProductId,
                    ProductName = op.Product.Name,
                    ProductCode = op.Product.Code,
                    op.Product.CategoryId,
                    ProductPhotoUrl = op.Product.PhotoUrl,
                    CategoryName = op.Product.Category.Name,
                    CategoryCode = op.Product.Category.Code,
                    CategoryLogoUrl = op.Product.Category.LogoUrl,

                    ProductExpires = op.Product.ProductExpires
                        .Select(pe => new
                        {
                            pe.ExpireDate,
                            ItemsCount = pe.Items!.Count(i => i.IsValid && i.OrderId == null)
                        }).ToList()
                })
                .ToListAsync();

            // 🔹 Group categories
            var categories = new List<OrderCategoryLogDto>();
            // totalQuantity and totalPrice describe stock still unsold. totalQuantitySold and
            // totalRevenue describe the order lines themselves.
            int totalQuantity = 0;
            double totalPrice = 0;
            int totalQuantitySold = 0;
            double totalRevenue = 0;

            // Shared across all category groups, so a product's stock enters the grand totals
            // once, however many order lines it has.
            var uniqueProductIds = new HashSet<Guid>();
            foreach (var grp in rows.GroupBy(
                p => new { p.CategoryId, p.CategoryName, p.CategoryCode, p.CategoryLogoUrl }))
            {
                // For example, lines of 2 units at 5.0 and 3 units at 4.0 give 5 units sold and
                // 22.0 revenue for the category.
                var categoryQuantitySold = grp.Sum(x => x.Quantity);
                var categoryDto = new OrderCategoryLogDto
                {
                    Id = grp.Key.CategoryId,
                    Name = grp.Key.CategoryName,
                    DocCode = grp.Key.CategoryCode,
                    LogoUrl = grp.Key.CategoryLogoUrl,
                    TotalQuantitySold = categoryQuantitySold,
                    TotalRevenue = grp.Sum(x => x.Price * x.Quantity),

                    TotalQuantity = 0,
                    TotalPrice = 0,
                    Products = new List<OrderProductLogDto>()
                };

                // Every row adds to the sold and revenue grand totals, but only a product's first
                // row adds to the stock totals.
                foreach (var p in grp)
                {
                    totalQuantitySold += p.Quantity;
                    totalRevenue += p.Price * p.Quantity;
                    // Only a product's first row adds its remaining stock and its entry in the
                    // list. Later rows add their quantity to that entry.
                    if (uniqueProductIds.Add(p.ProductId))
                    {
                        // ItemsCount counts valid items with no order assigned. So expiries
                        // holding 3 and 2 such items give 5. At a first-row price of 10.0, this
                        // adds 50.0 to totalPrice.
                        var productTotalQuantity = p.ProductExpires.Sum(pe => pe.ItemsCount);
                        totalQuantity += productTotalQuantity;
                        totalPrice += productTotalQuantity * p.Price;
                        categoryDto.Products.Add(new OrderProductLogDto
                        {
                            Quantity = p.Quantity,
                            Product = new SimpleProductDto
                            {
                                Price = p.Price,
                                Id = p.ProductId,
                                Name = p.ProductName,
                                DocCode = p.ProductCode,
                                RemainingCount = productTotalQuantity,
                                PhotoUrl = p.ProductPhotoUrl,
                            }
                        });
                    }
                    else
                        categoryDto.Products.First(x => x.Product.Id == p.ProductId).Quantity += p.Quantity;
                }

                // Recomputed from the product entries, so these stock figures cover only the
                // products first seen in this category.
                categoryDto.TotalQuantity =
                    categoryDto.Products.Sum(p => p.Product.RemainingCount);
                categoryDto.TotalPrice =
                    categoryDto.Products.Sum(p => p.Product.RemainingCount * p.Product.Price);

                categories.Add(categoryDto);
            }
            // The per-category lists and the grand totals come from the same rows, so the category
            // sold and revenue figures add up to the grand ones.
            return new CommonResponseDto<OrderLogDto>(
                data: new OrderLogDto
                {
                    Categories = categories,
                    TotalPrice = totalPrice,
                    TotalRevenue = totalRevenue,
                    TotalQuantity = totalQuantity,
                    TotalQuantitySold = totalQuantitySold
                });
        }
    }
}
