/*
 * Product catalog entities. A product belongs to one category and owns expiry batches; each batch
 * owns item rows with a code and an optional serial number. An item whose OrderId is set is tied
 * to that order. Plan, favorite and order links hang off the product as collections. The favorite
 * link has no back-navigation, so its foreign key is configured in LCDbContext.
 */
using ObroVo_Database.Models.Base;
using ObroVo_Database.Models.Category;
using ObroVo_Database.Models.Order;
using ObroVo_Database.Models.Plan;

namespace ObroVo_Database.Models.Product;

public class ProductModel : BaseModel
{
    public string Name { get; set; }
    public string Code { get; set; }
    public int IncrementNumber { get; set; }
    public int Order { get; set; }
    public double Price { get; set; }
    public string? PhotoUrl { get; set; }
    public Guid CategoryId { get; set; }
    public CategoryModel Category { get; set; }
    public List<ProductExpireModel> ProductExpires { get; set; } = [];
    public List<PlanProductModel> ProductPlans { get; set; } = [];
    /// <summary>
    /// ProductFavoriteModel carries only ids; its ProductId foreign key is set up in LCDbContext.
    /// </summary>
    public List<ProductFavoriteModel> ProductFavorites { get; set; } = [];
    public List<OrderProductModel> ProductOrders { get; set; } = [];

    // Card sale fields read by OrderRepository.ProductCodeOrders.cs.
    public double PriceMMK { get; set; }
    public double OriginalPrice { get; set; }
    public int Cents { get; set; }
    public double CardValue { get; set; }
    public double Discount { get; set; }
    /// <summary>
    /// These status and type values are stored as plain ints, not enums.
    /// </summary>
    public int ProductType { get; set; }
    public int GameTime { get; set; }
    public int Status { get; set; }
    public int ProductStatusForPublic { get; set; }
    public Guid? ApprovedUserId { get; set; }
}

public class ProductExpireModel : BaseModel
{
    public Guid ProductId { get; set; }
    public ProductModel Product { get; set; }
    public DateTime ExpireDate { get; set; }
    public List<ProductItemModel> Items { get; set; } = [];
}

public class ProductItemModel : BaseModel
{
    public Guid ProductExpireId { get; set; }
    public ProductExpireModel ProductExpire { get; set; }
    public string Code { get; set; }
    public string? SerialNumber { get; set; }
    /// <summary>
    /// Nullable: null while the item is not attached to any order.
    /// </summary>
    public Guid? OrderId { get; set; }
    public OrderModel? Order { get; set; }
}

public class ProductFavoriteModel : BaseModel
{
    /// <summary>
    /// Ids only, with no navigations. The product side is wired in LCDbContext, and UserId is a
    /// plain column.
    /// </summary>
    public Guid ProductId { get; set; }
    public Guid UserId { get; set; }
}
