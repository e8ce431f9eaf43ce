/*
 * Reads one product's details and changes the expiry date of a single expiry batch, both through
 * the shared database context. The read projects the product, its category and its valid expiry
 * batches with their free items into a details DTO in one query. The update stamps the batch with
 * the current user from the JWT and a UTC time.
 */
using ObroVo_DTO.CommonDto;
using ObroVo_DTO.Product;
using ObroVo_SharedKernal.Exceptions;
using ObroVo_SharedKernal.Enum;
using ObroVo_SharedKernal.Resource;
using Microsoft.Extensions.Localization;
using ObroVo_Database;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using ObroVo_Database.Models.Product;
using ObroVo_DTO.Category;
using System.Security.Claims;
using Microsoft.Extensions.Options;
using ObroVo_DTO.Order;
using ObroVo_Database.Models.Order;
using FirebaseAdmin.Messaging;
using ObroVo_SharedKernal;
using ObroVo_SharedKernal.Extensions;
using Microsoft.AspNetCore.Identity;
using NPOI.HSSF.UserModel;
using NPOI.XSSF.UserModel;
using ExcelDataReader;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore.Storage;

namespace PelmeLio.Product
{
    /// <summary>
    /// Product repository.
    /// </summary>
    public partial class ProductRepository : IProductRepository
    {
        #region product
        /// <summary>
        /// Get product.
        /// </summary>
        public async Task<CommonResponseDto<ProductDetailsDto>> GetAsync(Guid id)
        {
            // The Stock count takes unordered valid items from every batch, but the ProductExpires
            // list keeps only valid batches, sorted by earliest expiry. For example, free items of
            // 3 and 2 in two batches, plus one ordered item, give a Stock of 5. A missing or
            // invalid product throws NotFoundException with a localized message instead of
            // returning null.
            var product = await context.Product.Where(p => p.IsValid && p.Id == id).Select(p => new ProductDetailsDto()
            {
                Id = p.Id,
                Name = p.Name,
                Code = p.Code,
                Price = p.Price,
                Order = p.Order,
                PhotoUrl = p.PhotoUrl,
                Stock = p.ProductExpires.SelectMany(x => x.Items).Where(e => e.IsValid && !e.OrderId.HasValue).Count(),
                Category = new()
                {
                    Id = p.CategoryId,
                    Code = p.Category.Code,
                    Name = p.Category.Name,
                    LogoUrl = p.Category.LogoUrl
                },
                ProductExpires = p.ProductExpires.Where(pe => pe.IsValid).OrderBy(pe => pe.ExpireDate).Select(pe => new ProductExpireDto()
                {
                    Id = pe.Id,
                    ExpireDate = pe.ExpireDate,
                    Items = pe.Items.Where(pi => !pi.OrderId.HasValue && pi.IsValid).Select(pi => new ProductItemDto()
                    {
                        Id = pi.Id,
                        Code = pi.Code,
                        SerialNumber = pi.SerialNumber,
                        IsRedeemed = pi.OrderId.HasValue
                    }).ToList()
                }).ToList()
            }).FirstOrDefaultAsync() ?? throw new NotFoundException(productLocalizer[ErrorMessages.ProductNotFound]);
            // The found DTO is wrapped in the common response envelope.
            return new(product);
        }
        #endregion

        /// <summary>
        /// Update product expire date.
        /// </summary>
        public async Task UpdateProductExpireDateAsync(Guid productExpireDateId, DateTime newExpireDate)
        {
            // The update is applied straight from the query, without loading the entity. An id
            // that matches no row changes nothing and raises no error. The batch's IsValid flag is
            // not checked.
            await context.ProductExpire.Where(e => e.Id == productExpireDateId).UpdateFromQueryAsync(s => new() 
            { 
                ExpireDate = newExpireDate,
                ModifierId = jwtVerification.UserId,
                DateUpdated = DateTime.UtcNow
            });
        }
    }
}
