/*
 * Order entities: an OrderModel belongs to one user and owns its OrderProductModel lines, and each
 * line points back to its order through OrderId and to one product through ProductId.
 */
using ObroVo_Database.Models.Auth;
using ObroVo_Database.Models.Base;
using ObroVo_Database.Models.Product;
using ObroVo_SharedKernal.Enum;

namespace ObroVo_Database.Models.Order;

public class OrderModel : BaseModel
{
    public Guid UserId { get; set; }
    public UserModel User { get; set; }
    // Orders placed through OrderRepository.ProductCodeOrders.cs (AddOrder, BuyProduct) get no code or password.
    public string? Code { get; set; }
    /// <summary>
    /// AddAsync sets this to the highest number among valid orders plus one.
    /// </summary>
    public int IncrementNumber { get; set; }
    /// <summary>
    /// AddAsync sums each line's Price times Quantity here and does not subtract Discount.
    /// </summary>
    public double TotalPrice { get; set; }
    public OrderStatus Status { get; set; }
    public string? Password { get; set; }
    // The staff's note when an order is refused.
    public string? Note { get; set; }
    public List<OrderProductModel> OrderProducts { get; set; } = [];

    // Card sale fields of OrderRepository.ProductCodeOrders.cs.
    public int Qty { get; set; }
    public DateTime? PostedDate { get; set; }
    public string? VoucherURLFront { get; set; }
    public string? VoucherURLBack { get; set; }
}

public class OrderProductModel : BaseModel
{
    public Guid OrderId { get; set; }
    public OrderModel Order { get; set; }
    public Guid ProductId { get; set; }
    public ProductModel Product { get; set; }
    public double Price { get; set; }
    public double Discount { get; set; }
    /// <summary>
    /// AddAsync makes one line per product, summing the quantities of request lines that share a
    /// ProductId.
    /// </summary>
    public int Quantity { get; set; }
}
