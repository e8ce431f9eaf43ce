/*
 * Returns one page of valid, unexpired products for the current website user, with a price
 * specific to that user. A single filter expression is built first and used twice: once for the
 * sorted, paged query that is projected to DTOs, and once for the total count. That way the page
 * and the total always describe the same set of products. The user's Id is read once and used
 * throughout for the favorite, purchase and plan-price checks.
 */
using ObroVo_Database;
using ObroVo_Database.Models.Base;
using ObroVo_Database.Models.Category;
using ObroVo_Database.Models.Order;
using ObroVo_Database.Models.Plan;
using ObroVo_Database.Models.Product;
using ObroVo_DTO.CommonDto;
using ObroVo_DTO.Order;
using ObroVo_DTO.Product;
using PelmeLio.Authentication;
using PelmeLio.Notification;
using ObroVo_SharedKernal.Enum;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text.Json;
using System.Threading.Tasks;

namespace PelmeLio.Product
{
    public partial class ProductRepository : IProductRepository
    {
        /// <summary>
        /// pageNum is zero-based. Any non-null getAllFavorite or previouslyPurchase, including
        /// false, turns on its filter. A null or empty search matches every name.
        /// </summary>
        public async Task<CommonResponseDto<List<ProductDto>>> GetAllForWebsiteAsync(string? search, IEnumerable<Guid> categoryIds,
            int pageSize, int pageNum, bool? getAllFavorite, bool? previouslyPurchase, ProductSort? productSort, bool? isAsc,
            double? fromPrice, double? toPrice, DateTime? from, DateTime? to)
        {
            // Awaited before the expression is built because the lambdas capture currentUser.Id.
            var currentUser = await authenticationRepository.GetCurrentUser();

            // Kept as an Expression so EF can translate it to SQL and reuse it for the count. A
            // product needs at least one expiry whose date is after today's UTC date. The from and
            // to bounds may each be met by a different expiry. The price bounds check the user's
            // valid plan prices when any valid plan of this product includes the user, and
            // otherwise check the list price. For example, with fromPrice 50, a plan price of 40
            // and a list price of 60, the product is excluded.
            Expression<Func<ProductModel, bool>> where = p => p.IsValid &&
            (String.IsNullOrEmpty(search) || p.Name.Contains(search)) &&
            (getAllFavorite == null || p.ProductFavorites.Any(pf => pf.UserId == currentUser.Id)) &&
            (previouslyPurchase == null || p.ProductOrders.Any(po => po.Order.UserId == currentUser.Id)) &&
            (
                !categoryIds.Any() ||
                categoryIds.Contains(p.CategoryId)
            ) &&
            p.ProductExpires.Any(pe => DateTime.UtcNow.Date < pe.ExpireDate.Date) &&
            (!from.HasValue || p.ProductExpires.Any(pe => pe.ExpireDate.Date >= from.Value.Date)) &&
            (!to.HasValue || p.ProductExpires.Any(pe => pe.ExpireDate.Date <= to.Value.Date)) &&
            (
                fromPrice == null ||
                (p.ProductPlans.Where(pp => pp.IsValid && pp.Plan.Users.Where(u => u.UserId == currentUser.Id).Any()).Any() ?
                    p.ProductPlans.Where(pp => pp.IsValid && pp.Plan.Users.Any(u => u.UserId == currentUser.Id) && pp.Price >= fromPrice).Any() :
                    p.Price >= fromPrice)
            ) &&
            (
                toPrice == null ||
                (p.ProductPlans.Where(pp => pp.IsValid && pp.Plan.Users.Where(u => u.UserId == currentUser.Id).Any()).Any() ?
                    p.ProductPlans.Where(pp => pp.IsValid && pp.Plan.Users.Any(u => u.UserId == currentUser.Id) && pp.Price <= toPrice).Any() :
                    p.Price <= toPrice)
            );

            // The filter is applied to Product before ordering and paging are added.
            IQueryable<ProductModel> query = context.Product
                .Where(where)
                .Include(p => p.ProductPlans.Where(pp => pp.IsValid)).ThenInclude(pp => pp.Plan)
                .ThenInclude(plan => plan.Users.Where(pu => pu.IsValid));

            // With no sort, newest CreateDate comes first.
            if (productSort.HasValue)
            {
                switch (productSort.Value)
                {
                    case ProductSort.Name:
                        // Only isAsc == true sorts ascending; both null and false sort descending.
                        // The same rule applies to every case below.
                        if (isAsc == true)
                            query = query.OrderBy(p => p.Name);
                        else
                            query = query.OrderByDescending(p => p.Name);
                        break;
                    case ProductSort.Code:
                        if (isAsc == true)
                            query = query.OrderBy(p => p.Code);
                        else
                            query = query.OrderByDescending(p => p.Code);
                        break;
                    // Orders by the related category's name, which EF resolves through a join.
                    case ProductSort.CategoryName:
                        if (isAsc == true)
                            query = query.OrderBy(p => p.Category.Name);
                        else
                            query = query.OrderByDescending(p => p.Category.Name);
                        break;
                    case ProductSort.Order:
                        if (isAsc == true)
                            query = query.OrderBy(p => p.Order);
                        else
                            query = query.OrderByDescending(p => p.Order);
                        break; 
                    case ProductSort.Price:
                        if (isAsc == true)
                            query = query.OrderBy(p => p.Price);
                        else
                            query = query.OrderByDescending(p => p.Price);
                        break;
                    // Any ProductSort value without its own case falls back to newest first.
                    default:
                        query = query.OrderByDescending(p => p.CreateDate);
                        break;

                }
            }
            else
            {
                query = query.OrderByDescending(p => p.CreateDate);
            }

            // Paging comes after ordering. For example, pageSize 20 with pageNum 2 skips 40 rows
            // and returns rows 41–60.
            query = query.Skip(pageSize * pageNum).Take(pageSize);
            // Price uses the same plan test as the filter. If several valid plans include the
            // user, FirstOrDefault takes one with no explicit order. IsAvailable is true when some
            // expiry still has a valid item that has no OrderId.
            var products = await query.Select(p => new ProductDto
            {
                Id = p.Id,
                Name = p.Name,
                Code = p.Code,
                Order = p.Order,
                PhotoUrl = p.PhotoUrl,
                Price = p.ProductPlans.Where(pp => pp.IsValid &&
                    pp.Plan.Users.Where(u =>
                        u.UserId == currentUser.Id
                    ).Any()
                ).Any() ? 
                p.ProductPlans.Where(pp => pp.IsValid &&
                    pp.Plan.Users.Where(u =>
                        u.UserId == currentUser.Id
                    ).Any()
                ).Select(pp => pp.Price).FirstOrDefault() : p.Price,
                IsFavorite = p.ProductFavorites.Any(pf => pf.UserId == currentUser.Id),
                IsAvailable = p.ProductExpires.Any(pe => pe.Items.Any(pi => !pi.OrderId.HasValue && pi.IsValid)),
                Category = new()
                {
                    Id = p.CategoryId,
                    Code = p.Category.Code,
                    Name = p.Category.Name,
                    LogoUrl = p.Category.LogoUrl
                }
            }).ToListAsync();

            // Re-runs the filter without Skip and Take, so the total counts every match.
            int total = await context.Product.Where(where).CountAsync();

            // The page size and number are passed back alongside the total so the caller can
            // compute how many pages there are.
            return new CommonResponseDto<List<ProductDto>>(products, pageSize, pageNum, total);
        }
    }
}
