/*
 * Product shapes for the list, detail, simple and edit views. ProductDetailsDto nests expiry
 * batches, and each batch holds its item codes, following the product, expire and item chain of
 * the database models. UpdateProductDto extends the add form with an Id, so both forms share every
 * field, including the optional photo upload.
 */
using Microsoft.AspNetCore.Http;
using ObroVo_DTO.Category;

namespace ObroVo_DTO.Product;

public class ProductDto
{
    public Guid Id { get; set; }
    public string Name { get; set; }
    public string Code { get; set; }
    public int Order { get; set; }
    public string? PhotoUrl { get; set; }
    public double Price { get; set; }
    public double PlanPrice { get; set; }
    public Guid PlanProductId { get; set; }
    public int Stock { get; set; }
    public bool IsFavorite { get; set; }
    public bool IsAvailable { get; set; }
    public CategoryDto Category { get; set; }
}

public class ProductDetailsDto
{
    public Guid Id { get; set; }
    public string Name { get; set; }
    public string Code { get; set; }
    public double Price { get; set; }
    public int Order { get; set; }
    public string? PhotoUrl { get; set; }
    public int Stock { get; set; }
    public CategoryDto Category { get; set; }
    /// <summary>
    /// Starts as an empty list, so a product with no batches serializes as [] rather than null.
    /// </summary>
    public List<ProductExpireDto> ProductExpires { get; set; } = [];
}

public class ProductExpireDto
{
    public Guid Id { get; set; }
    public DateTime ExpireDate { get; set; }
    /// <summary>
    /// Starts empty, so a batch with no items still returns an empty list.
    /// </summary>
    public List<ProductItemDto> Items { get; set; } = [];
}

public class ProductItemDto
{
    public Guid Id { get; set; }
    public string Code { get; set; }
    /// <summary>
    /// Nullable: an item may have a code with no serial number.
    /// </summary>
    public string? SerialNumber { get; set; }
    public bool IsRedeemed { get; set; }
}

public class SimpleProductDto
{
    public Guid Id { get; set; }
    public string Name { get; set; }
    public string DocCode { get; set; }
    public string? PhotoUrl { get; set; }
    public double Price { get; set; }
    public int RemainingCount { get; set; }
}

public class AddProductDto
{
    public string Name { get; set; }
    public double Price { get; set; }
    public int Order { get; set; }
    public Guid CategoryId { get; set; }
    /// <summary>
    /// Declared nullable, so a form posted without a file still binds instead of failing the
    /// required check for non-nullable reference types.
    /// </summary>
    public IFormFile? PhotoFile { get; set; }
}

/// <summary>
/// Update inherits every add field, so a field added to AddProductDto also becomes part of the
/// update form.
/// </summary>
public class UpdateProductDto : AddProductDto
{
    public Guid Id { get; set; }
}
