/*
 * Order shapes for placing, showing, listing and summing orders. AddOrderFormDto names a product
 * by id and code with a quantity. BuyFormFileDto carries product codes with quantities, an
 * optional file and the buying user. OrderDetailsDto extends OrderDto with order lines and item
 * codes, and OrderListDto is a listing row with its own user and product shapes. OrderLogDto nests
 * per-category totals, each with per-product quantities.
 */
using Microsoft.AspNetCore.Http;
using ObroVo_DTO.Product;
using ObroVo_DTO.Users;
using ObroVo_SharedKernal.Enum;

namespace ObroVo_DTO.Order;

public class AddOrderFormDto
{
    public Guid ProductId { get; set; }
    public int Quantity { get; set; }
    public string ProductCode { get; set; }
    /// <summary>
    /// OrderType is a plain int, not an enum like OrderStatus.
    /// </summary>
    public int OrderType { get; set; }
}

public class OrderDto
{
    public Guid Id { get; set; }
    public string Code { get; set; }
    public OrderStatus Status { get; set; }
    public double TotalPrice { get; set; }
    public DateTime CreateDate { get; set; }
    public UserDto User { get; set; }
}

public class OrderDetailsDto : OrderDto
{
    public string? Note { get; set; }
    public List<OrderLineDto> Products { get; set; } = [];
    // The item codes handed to a confirmed order (staff details only).
    public List<OrderItemDto> Items { get; set; } = [];
}

public class OrderLineDto
{
    public Guid ProductId { get; set; }
    public string Code { get; set; }
    public string Name { get; set; }
    public double Price { get; set; }
    public int Quantity { get; set; }
}

public class OrderItemDto
{
    public string ProductName { get; set; }
    public string Code { get; set; }
    public string? SerialNumber { get; set; }
    public DateTime ExpireDate { get; set; }
}

public class OrderLogDto
{
    /// <summary>
    /// OrderLogDto has the same four totals as each OrderCategoryLogDto, plus the list of
    /// categories.
    /// </summary>
    public List<OrderCategoryLogDto> Categories { get; set; } = [];
    public double TotalPrice { get; set; }
    public double TotalRevenue { get; set; }
    public int TotalQuantity { get; set; }
    public int TotalQuantitySold { get; set; }
}

public class OrderCategoryLogDto
{
    public Guid Id { get; set; }
    public string Name { get; set; }
    public string DocCode { get; set; }
    public string? LogoUrl { get; set; }
    public int TotalQuantitySold { get; set; }
    public double TotalRevenue { get; set; }
    public int TotalQuantity { get; set; }
    public double TotalPrice { get; set; }
    public List<OrderProductLogDto> Products { get; set; } = [];
}

public class OrderProductLogDto
{
    /// <summary>
    /// A product from ObroVo_DTO.Product paired with its quantity in the log.
    /// </summary>
    public SimpleProductDto Product { get; set; }
    public int Quantity { get; set; }
}

/// <summary>
/// Names the product by code rather than by id, unlike AddOrderFormDto.
/// </summary>
public class BuyProduct
{
    public string ProductCode { get; set; }
    public int Qty { get; set; }
}

public class BuyFormFileDto
{
    public IFormFile? File { get; set; }
    public List<BuyProduct> BuyProducts { get; set; } = [];
    /// <summary>
    /// The buyer is given by UserId in the form itself.
    /// </summary>
    public Guid UserId { get; set; }
}

public class BuyProductResDto
{
    public Guid OrderId { get; set; }
    public string FullName { get; set; }
    public bool IsSuccess { get; set; }
    public double TotalPrice { get; set; }
}

public class UpdateOrderProduct
{
    public Guid ProductId { get; set; }
    public int Qty { get; set; }
}

public class OrderListDto
{
    /// <summary>
    /// OrderListDto uses UserWithoutTokenDto, declared below, where OrderDto uses UserDto.
    /// </summary>
    public UserWithoutTokenDto User { get; set; }
    public int Qty { get; set; }
    public double TotalPrice { get; set; }
    public Guid OrderId { get; set; }
    public OrderStatus OrderStatus { get; set; }
    /// <summary>
    /// OrderStatusStr holds a text form of OrderStatus alongside it.
    /// </summary>
    public string OrderStatusStr { get; set; }
    public DateTime? PostedDate { get; set; }
    /// <summary>
    /// An IEnumerable with no default, so it stays null unless set.
    /// </summary>
    public IEnumerable<PublicProductListDto> Products { get; set; }
    public string? VoucherURLFront { get; set; }
    public string? VoucherURLBack { get; set; }
}

public class UserWithoutTokenDto
{
    public Guid Id { get; set; }
    public bool IsActive { get; set; }
    public DateTime CreateDate { get; set; }
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public string? Password { get; set; }
    public string? PhotoUrl { get; set; }
    public string? RegionCode { get; set; }
    /// <summary>
    /// Role and IsActive come with text forms in RoleStr and IsActiveStr.
    /// </summary>
    public int Role { get; set; }
    public string? Phone { get; set; }
    public string RoleStr { get; set; }
    public string IsActiveStr { get; set; }
}

/// <summary>
/// Holds a product's prices and values in several fields; ProductType is a plain int.
/// </summary>
public class PublicProductListDto
{
    public Guid Id { get; set; }
    public string Code { get; set; }
    public DateTime CreatedAt { get; set; }
    public double OriginalCardValue { get; set; }
    public double MkValue { get; set; }
    public int Cents { get; set; }
    public double Price { get; set; }
    public double PriceMMK { get; set; }
    public double CardValue { get; set; }
    public double Discount { get; set; }
    public int ProductType { get; set; }
    public int PlayingTime { get; set; }
}
